using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace DorraVan.Services;

/// <summary>
/// Admin mode: a scheduled task, created once with the user's consent, that starts the panel
/// elevated without a UAC prompt. Windows only; elsewhere every call simply fails.
/// </summary>
public static class ElevationManager
{
    public const string TaskName = "ColdStream Admin";
    public const string ViaTaskArgument = "--via-task";

    private static string PendingTrayPath => Path.Combine(SettingsStore.Directory, "start-to-tray.flag");

    public static bool IsElevated
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    public static string ExecutablePath => Environment.ProcessPath!;

    /// <summary>Creates (or replaces) the task: highest run level, the user's interactive session,
    /// started on demand only. Needs elevation.</summary>
    public static bool InstallTask(out string? error)
    {
        var xmlPath = Path.Combine(Path.GetTempPath(), $"coldstream-task-{Environment.ProcessId}.xml");
        try
        {
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            var task = new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "UserId", WindowsIdentity.GetCurrent().Name),
                    new XElement(ns + "LogonType", "InteractiveToken"),
                    new XElement(ns + "RunLevel", "HighestAvailable"))),
                new XElement(ns + "Settings",
                    new XElement(ns + "AllowStartOnDemand", true),
                    new XElement(ns + "DisallowStartIfOnBatteries", false),
                    new XElement(ns + "StopIfGoingOnBatteries", false),
                    new XElement(ns + "ExecutionTimeLimit", "PT0S"),
                    new XElement(ns + "MultipleInstancesPolicy", "Parallel")),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(ns + "Exec",
                        new XElement(ns + "Command", ExecutablePath),
                        new XElement(ns + "Arguments", ViaTaskArgument)))));
            File.WriteAllText(xmlPath, task.ToString(), Encoding.Unicode);
            return Schtasks.Run($"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F", out _, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            try { File.Delete(xmlPath); } catch { }
        }
    }

    public static bool RemoveTask(out string? error)
    {
        if (!IsTaskInstalled()) { error = null; return true; }
        return Schtasks.Run($"/Delete /TN \"{TaskName}\" /F", out _, out error);
    }

    public static bool IsTaskInstalled() => Schtasks.Exists(TaskName);

    /// <summary>Hands the tray choice to the task's panel through a small file, then starts the task.</summary>
    public static bool LaunchViaTask(bool startInTray)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Directory);
            File.WriteAllText(PendingTrayPath, startInTray ? "1" : "0");
        }
        catch { /* the new panel then opens as a window */ }
        if (Schtasks.Run($"/Run /TN \"{TaskName}\"", out _, out _)) return true;
        try { File.Delete(PendingTrayPath); } catch { }
        return false;
    }

    public static bool ConsumePendingStartToTray()
    {
        try
        {
            if (!File.Exists(PendingTrayPath)) return false;
            var tray = File.ReadAllText(PendingTrayPath).Trim() == "1";
            File.Delete(PendingTrayPath);
            return tray;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Re-creates the task when its action starts another executable (the panel moved or
    /// was reinstalled elsewhere).</summary>
    public static void RefreshTaskIfStale()
    {
        // An unreadable definition (null command) is left as it is.
        if (Schtasks.Command(TaskName) is { } command && !string.Equals(command, ExecutablePath, StringComparison.OrdinalIgnoreCase))
            InstallTask(out _);
    }

    /// <summary>Runs this executable with <paramref name="argument"/> through the UAC prompt and
    /// waits; false when the prompt was declined or the helper failed.</summary>
    public static bool RunElevatedHelper(string argument)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ExecutablePath, argument)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (p is null) return false;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch
        {
            // Declined at the UAC prompt (Win32Exception), or not startable at all.
            return false;
        }
    }
}
