/*
 * Creates per-device credentials and normalizes license strings.
 */
using System.Security.Cryptography;

namespace Obvirex.Core;

public sealed class DeviceIdentity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// 32 random bytes rendered as 64 lowercase hex characters.
    /// </summary>
    public string Secret { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

public static class Credentials
{
    /// <summary>
    /// Lowercase hex SHA-256 of the license's UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Digest(string license) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(license)));
    public static string Validate(string license)
    {
        var value = license.Trim();
        // Only outer whitespace is trimmed. The result must be 8 to 1024 characters with no inner
        // whitespace or control characters.
        if (value.Length is < 8 or > 1024 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) throw new ObvirexException("license_invalid");
        return value;
    }
}
