using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using DorraVan.Services.RemoteAccess;
using Microsoft.Win32;

namespace DorraVan.Services;

/// <summary>
/// The single executable is both installer and panel. The user-side half (<see cref="Install"/>,
/// <see cref="Uninstall"/>) starts this executable elevated for the machine-wide half
/// (<see cref="ApplyElevated"/>, <see cref="UninstallElevated"/>) and waits for it. Windows only.
/// </summary>
public static class InstallManager
{
    /// <summary>
    /// Also names the install folder, the uninstall key and both shortcuts, so changing it leaves
    /// an existing install unrecognised.
    /// </summary>
    private const string ProductName = "ColdStream";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName;
    private const string PayloadPrefix = "payload.";
    private const string ApolloPrefix = "Apollo";
    private const string MoonlightPrefix = "MoonlightSetup";

    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);

    public static string InstalledExe => Path.Combine(InstallDirectory, "cpanel.exe");

    /// <summary>
    /// "Installed" means only that the executable exists in the install folder.
    /// </summary>
    public static bool IsInstalled => File.Exists(InstalledExe);

    public static string? InstalledVersion
    {
        get
        {
            try
            {
                return IsInstalled && Version.TryParse(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var v)
                    ? v.ToString(3) : null;
            }
            catch
            {
                return null;
            }
        }
    }

    private static string InstallersDirectory => Path.Combine(InstallDirectory, "installers");
    private static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ProductName + ".lnk");
    private static string DesktopShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk");

    /// <summary>Setup when asked for, or when this executable is not the installed one.</summary>
    public static bool IsSetupMode(string[] args) =>
        args.Contains("--setup")
        || !string.Equals(Path.GetFullPath(ElevationManager.ExecutablePath), InstalledExe, StringComparison.OrdinalIgnoreCase);

    // ---- bundled installers -------------------------------------------------

    private static IEnumerable<string> Payloads() =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith(PayloadPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Matches the text after "payload." case-insensitively; payload.MoonlightSetup-6.1.0.exe
    /// matches MoonlightSetup. If several match, the first resource name wins.
    /// </summary>
    private static string? Payload(string prefix) =>
        Payloads().FirstOrDefault(n => n[PayloadPrefix.Length..].StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static bool HasApolloPayload => Payload(ApolloPrefix) is not null;
    /// <summary>
    /// Null rather than "" when the resource name carries no version.
    /// </summary>
    public static string? ApolloPayloadVersion => VersionOf(Payload(ApolloPrefix)) is { Length: > 0 } v ? v : null;
    public static bool HasMoonlightPayload => Payload(MoonlightPrefix) is not null;
    public static string? MoonlightPayloadVersion => VersionOf(Payload(MoonlightPrefix)) is { Length: > 0 } v ? v : null;

    /// <summary>Writes every bundled installer into <paramref name="folder"/>; returns how many.</summary>
    public static int ExtractAllTo(string folder)
    {
        int count = 0;
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var name in Payloads())
            {
                // The names come from the assembly's own resource list, so the stream is taken as
                // present.
                using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
                // The file name is the resource name without "payload.". An existing file is
                // overwritten.
                using var target = File.Create(Path.Combine(folder, name[PayloadPrefix.Length..]));
                source.CopyTo(target);
                count++;
            }
        }
        catch (Exception ex)
        {
            // A failure stops the loop. Files already written stay on disk and are included in the
            // count.
            LaunchLog.Write("extract failed: " + ex.Message);
        }
        return count;
    }

    /// <summary>The newest installer kept in the install folder whose name starts with <paramref name="prefix"/>.</summary>
    public static string? SavedInstaller(string prefix)
    {
        try
        {
            if (!Directory.Exists(InstallersDirectory)) return null;
            // Highest version first; names with no parsable version rank as 0.0. Ties go to the
            // latest write time.
            return Directory.GetFiles(InstallersDirectory, prefix + "*")
                .OrderByDescending(f => Version.TryParse(VersionOf(f), out var v) ? v : new Version())
                .ThenByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The version in an installer's file name ("MoonlightSetup-6.1.0.exe" gives 6.1.0); "" when none.</summary>
    public static string VersionOf(string? path) =>
        path is null ? "" : Regex.Match(Path.GetFileNameWithoutExtension(path), @"\d+(\.\d+)+").Value;

    /// <summary>Runs a kept installer elevated and waits; false when it could not start (UAC declined, no file).</summary>
    public static async Task<bool> RunSavedInstallerAsync(string prefix, string arguments)
    {
        if (SavedInstaller(prefix) is not { } path) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = "runas" });
            if (p is null) return false;
            await p.WaitForExitAsync();
            // True once the installer exits, whatever its exit code.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---- install ------------------------------------------------------------

    /// <summary>Installs or updates; null on success, else a message for the setup window.</summary>
    public static string? Install(InstallOptions options)
    {
        // Flags for the elevated half. The admin task is created unless --no-admin-task is
        // present.
        var args = "--setup-apply"
                   + (options.AdminMode ? "" : " --no-admin-task")
                   + (options.InstallApollo ? " --with-apollo" : "") + (options.ApolloSilent ? " --apollo-silent" : "")
                   + (options.InstallMoonlight ? " --with-moonlight" : "") + (options.MoonlightSilent ? " --moonlight-silent" : "");
        // Blocks until the elevated half exits. A declined prompt and exit code 1 both land here.
        if (!ElevationManager.RunElevatedHelper(args))
            return Loc.T("Install.Failed");

        // The user's own part: the startup entry (and the setting the panel reconciles it with),
        // the desktop shortcut, and the first start.
        var settings = SettingsStore.Load();
        // These steps run as the user, not elevated, so the startup entry and desktop shortcut go
        // into the user's own profile.
        settings.RunAtStartup = options.RunAtStartup;
        SettingsStore.Save(settings);
        StartupManager.Set(options.RunAtStartup, InstalledExe);
        if (options.DesktopShortcut) CreateShortcut(DesktopShortcut, InstalledExe);
        if (options.Launch)
        {
            // A failed launch is only logged; the install still counts as successful.
            try { Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true }); }
            catch (Exception ex) { LaunchLog.Write("launch after install failed: " + ex.Message); }
        }
        return null;
    }

    /// <summary>The elevated half of the installer; exit code 0 or 1.</summary>
    public static int ApplyElevated(bool createAdminTask, bool installApollo, bool apolloSilent, bool installMoonlight, bool moonlightSilent)
    {
        try
        {
            // Running installed panels are ended first so their files can be overwritten.
            EndOtherPanels(keep: null);

            // Trimmed so a trailing separator does not break the comparison with InstallDirectory.
            var source = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Running from the install folder itself skips the copy, because the files are already
            // in place.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(InstallDirectory), StringComparison.OrdinalIgnoreCase))
            {
                // The program ships as one executable; only a framework-dependent build (cpanel.dll
                // beside it, e.g. under dotnet run) needs its whole output folder.
                if (File.Exists(Path.Combine(source, "cpanel.dll")))
                    CopyFolder(source, InstallDirectory);
                else
                {
                    Directory.CreateDirectory(InstallDirectory);
                    File.Copy(ElevationManager.ExecutablePath, InstalledExe, overwrite: true);
                }
            }

            CreateShortcut(StartMenuShortcut, InstalledExe);

            // The HKLM entry makes Windows list the program as installed. NoModify and NoRepair
            // hide those options.
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", ProductName);
                key.SetValue("DisplayVersion", CurrentVersion);
                key.SetValue("Publisher", ProductName);
                key.SetValue("DisplayIcon", InstalledExe);
                key.SetValue("InstallLocation", InstallDirectory);
                // Quoted because the path under Program Files contains a space.
                key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
                key.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall --silent");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // The task must start the installed copy, so the installed copy creates it.
            if (createAdminTask) RunAndWait(InstalledExe, "--install-admin-task");

            // Kept in the install folder so SavedInstaller can find them later. An extraction
            // failure is logged, not fatal.
            ExtractAllTo(InstallersDirectory);
            // Silent runs pass /S to Apollo and /quiet /norestart to Moonlight; otherwise no
            // arguments are passed. Installer exit codes are not checked.
            if (installApollo && SavedInstaller(ApolloPrefix) is { } apollo)
                RunAndWait(apollo, apolloSilent ? "/S" : "");
            if (installMoonlight && SavedInstaller(MoonlightPrefix) is { } moonlight)
                RunAndWait(moonlight, moonlightSilent ? "/quiet /norestart" : "");
            return 0;
        }
        catch (Exception ex)
        {
            LaunchLog.Write("setup-apply failed: " + ex.Message);
            return 1;
        }
    }

    // ---- uninstall ----------------------------------------------------------

    /// <summary>Uninstalls; null on success, else a message.</summary>
    public static string? Uninstall()
    {
        // The pid lets the elevated half spare this process and wait for it before removing the
        // folder.
        if (!ElevationManager.RunElevatedHelper($"--uninstall-apply --caller-pid={Environment.ProcessId}"))
            return Loc.T("Uninstall.Failed");
        // The user-side cleanup runs only after the elevated half succeeded.
        StartupManager.Set(false);
        try { File.Delete(DesktopShortcut); } catch { /* already gone */ }
        return null;
    }

    /// <summary>
    /// --caller-pid=4120 gives 4120. A missing or non-numeric value gives null.
    /// </summary>
    public static int? CallerPid(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith("--caller-pid=", StringComparison.Ordinal)) is { } arg
        && int.TryParse(arg["--caller-pid=".Length..], out var pid) ? pid : null;

    /// <summary>The elevated half of the uninstaller; exit code 0 or 1.</summary>
    public static int UninstallElevated(int? callerPid)
    {
        try
        {
            // The caller is spared so it can still report the result.
            EndOtherPanels(keep: callerPid);
            ElevationManager.RemoveTask(out _);
            // A ColdLink failure is logged and the rest of the uninstall goes on.
            try { ColdLinkStore.RemoveEverything(); }
            catch (Exception ex) { LaunchLog.Write("ColdLink removal failed: " + ex.Message); }
            try { File.Delete(StartMenuShortcut); } catch { /* already gone */ }
            // A missing key is not treated as an error.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

            // The folder holds the running executables (the caller's and this one), so it goes
            // once both have exited.
            var wait = string.Join(",", new[] { callerPid, Environment.ProcessId }.OfType<int>());
            // With caller 4120 and this process 5088, this runs Wait-Process -Id 4120,5088 and
            // then deletes the folder. A null caller pid is dropped by OfType. The script is not
            // awaited.
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {wait} -ErrorAction SilentlyContinue; " +
                $"Remove-Item -LiteralPath '{InstallDirectory}' -Recurse -Force -ErrorAction SilentlyContinue\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            });
            // Returns at once; the folder disappears later, once the PowerShell process has
            // finished waiting.
            return 0;
        }
        catch (Exception ex)
        {
            LaunchLog.Write("uninstall-apply failed: " + ex.Message);
            return 1;
        }
    }

    // ---- helpers ------------------------------------------------------------

    /// <summary>Ends the running installed panels, whose files are about to be replaced or removed.</summary>
    private static void EndOtherPanels(int? keep)
    {
        foreach (var p in Process.GetProcessesByName("cpanel"))
        {
            using (p)
            {
                // Skips this process and the spared caller. A null keep matches no id.
                if (p.Id == Environment.ProcessId || p.Id == keep) continue;
                try
                {
                    // Only panels running from the installed path are ended; a copy run from
                    // elsewhere is left alone. MainModule throws for processes it cannot read, and
                    // the catch covers that.
                    if (!string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) continue;
                    // Waits up to 5 seconds for each process so its files are released before the
                    // copy.
                    p.Kill(); p.WaitForExit(5000);
                }
                catch { /* already exiting, or not readable */ }
            }
        }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Copies every file recursively, overwriting. Files that are in the target but not the
        // source are left in place.
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void RunAndWait(string file, string arguments)
    {
        // The exit code is ignored. A null process is not waited for.
        using var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
        p?.WaitForExit();
    }

    private static void CreateShortcut(string path, string target)
    {
        try
        {
            // WScript.Shell through late-bound COM, so no interop assembly is needed. Any failure
            // is only logged.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Save();
        }
        catch (Exception ex)
        {
            LaunchLog.Write($"shortcut {path} failed: {ex.Message}");
        }
    }
}
