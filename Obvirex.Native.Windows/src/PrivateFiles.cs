using System.Security.AccessControl;
using System.Security.Principal;

namespace Obvirex.Windows;

/// <summary>
/// The tunnel's configuration holds its private key, so its folder grants access to SYSTEM and
/// the Administrators group only. The WireGuard tunnel service names the tunnel after the file.
/// </summary>
public static class PrivateFiles
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obvirex-i");
    public static string Configuration { get; } = Path.Combine(Folder, WireGuardTunnel.TunnelName + ".conf");

    public static async Task WriteAsync(string text, CancellationToken ct)
    {
        if (!Directory.Exists(Folder))
        {
            // Protected with no inherited entries, so the two grants below are the whole access list.
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(Folder).Create(security);
        }
        await File.WriteAllTextAsync(Configuration, text, ct);
    }

    public static void Delete()
    {
        if (File.Exists(Configuration)) File.Delete(Configuration);
    }
}
