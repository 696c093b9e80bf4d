using Microsoft.Win32;

namespace DorraVan.Services;

/// <summary>
/// Where Moonlight lives. The installer registers it in the standard uninstall list, which yields the version.
/// </summary>
public static class MoonlightLocator
{
    private const string DisplayName = "Moonlight Game Streaming Client";

    public static string DefaultExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Moonlight Game Streaming", "Moonlight.exe");

    /// <summary>"" if installed but the version key is absent; null if not installed at all.</summary>
    public static string? Version
    {
        get
        {
            // 64-bit and 32-bit machine-wide registrations are checked before the per-user list,
            // and the first match wins.
            foreach (var (hive, view) in new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Default),
            })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall == null) continue;
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        using var app = uninstall.OpenSubKey(sub);
                        var name = app?.GetValue("DisplayName") as string;
                        // Only an exact, case-insensitive display-name match counts, so similarly
                        // named entries are ignored.
                        if (name != null && name.Equals(DisplayName, StringComparison.OrdinalIgnoreCase))
                            return app!.GetValue("DisplayVersion") as string ?? "";
                    }
                }
                catch
                {
                    // Try the next hive.
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The default executable path covers installs that left no uninstall entry.
    /// </summary>
    public static bool IsInstalled => Version != null || File.Exists(DefaultExe);
}
