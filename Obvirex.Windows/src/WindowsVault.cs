using System.IO;
using System.Security.Cryptography;
using System.Text;
using Obvirex.Core;

namespace Obvirex.Windows;

/// <summary>
/// One file per account, encrypted with DPAPI for the current Windows user, so only this user's
/// account on this PC can read a secret back.
/// </summary>
internal sealed class WindowsVault : ISecureStore
{
    private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvirex-i", "Vault");

    public string? Read(string account)
    {
        var path = Path.Combine(folder, account);
        return File.Exists(path)
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
            : null;
    }

    public void Save(string account, string value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, account), ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public void Remove(string account)
    {
        var path = Path.Combine(folder, account);
        if (File.Exists(path)) File.Delete(path);
    }
}
