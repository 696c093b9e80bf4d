using Microsoft.Win32;

namespace DorraVan.Services;

/// <summary>
/// The per-user Run key, because that is what "start with Windows" means here and it
/// needs no elevation.
/// </summary>
public static class StartupManager
{
    public const string StartupArgument = "--startup";

    /// <summary>
    /// The running executable, so a moved install writes its new location.
    /// </summary>
    public static string ExecutablePath => Environment.ProcessPath!;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MelroraCPanel";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                var value = key?.GetValue(ValueName) as string;
                // Only presence is checked, not whether the stored path is still this executable.
                return value is { Length: > 0 };
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool Set(bool enabled)
    {
        return Set(enabled, ExecutablePath);
    }

    public static bool Set(bool enabled, string? exePath)
    {
        try
        {
            // Opens the key for writing, or creates it when this user has no Run key yet.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                         ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key is null) return false;

            if (!enabled)
            {
                // Disabling succeeds whether or not the value existed.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return true;
            }

            var path = exePath;
            if (string.IsNullOrEmpty(path)) return false;

            // Quoted so a path with spaces still resolves, and flagged so the app can
            // tell an automatic start apart from the user opening it by hand.
            key.SetValue(ValueName, $"\"{path}\" {StartupArgument}", RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites the entry to match the wanted state, using the current executable path.
    /// </summary>
    public static void Reconcile(bool shouldBeEnabled)
    {
        // Run even when already enabled, so the entry is rewritten with the current executable
        // path.
        Set(shouldBeEnabled);
    }

    /// <summary>
    /// Windows has no argument-free way to say "I was started at login", so the flag
    /// this application writes is the whole of that knowledge.
    /// </summary>
    public static bool WasLaunchedByWindows(string[] args)
    {
        return args.Any(a => string.Equals(a, StartupArgument, StringComparison.OrdinalIgnoreCase));
    }
}
