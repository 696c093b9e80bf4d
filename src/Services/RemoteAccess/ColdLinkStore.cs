using System.Diagnostics;
using System.IO;
using System.Text;

namespace DorraVan.Services.RemoteAccess;

/// <summary>The helper's folder, its log and its clean-up in one place.</summary>
public static class ColdLinkStore
{
    /// <summary>Creates the folder if absent, and strips ACL inheritance so the saved token is readable only by SYSTEM and admins.
    /// Pass lockDown to redo this on a folder that existed before (say, written by the helper as SYSTEM first).</summary>
    public static void EnsureHome(bool lockDown)
    {
        bool created = !Directory.Exists(ColdLink.HomeDir);
        if (created) Directory.CreateDirectory(ColdLink.HomeDir);
        // An existing folder is left alone unless lockDown is set, so most calls cost one Exists
        // check and start no process.
        if (!created && !lockDown) return;
        try
        {
            // Strip the inherited ACEs and grant only SYSTEM and Administrators. SYSTEM must stay writable:
            // it's the account the helper's own task runs as.
            var pi = new ProcessStartInfo("icacls.exe", $"\"{ColdLink.HomeDir}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(pi);
            // Waits at most 15 seconds so a hung icacls can't stall the caller.
            p?.WaitForExit(15000);
        }
        catch { /* best effort — the token is DPAPI-encrypted to this PC anyway, which is the part that matters most */ }
    }

    public static void Log(string message, string level = "INFO")
    {
        try
        {
            EnsureHome(false);
            var info = new FileInfo(ColdLink.LogPath);
            // Past 512 KiB (524,288 bytes) the log moves to .old, replacing any earlier one, so at
            // most two logs stay on disk.
            if (info.Exists && info.Length > 512 * 1024) { File.Copy(ColdLink.LogPath, ColdLink.LogPath + ".old", true); File.Delete(ColdLink.LogPath); }
            // One line per call, local time, CRLF endings.
            File.AppendAllText(ColdLink.LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}\r\n", new UTF8Encoding(false));
        }
        catch { /* logging never fails the run */ }
    }

    /// <summary>Everything the helper keeps — task, settings, state, log and folder.</summary>
    public static void RemoveEverything()
    {
        ColdLinkScheduler.Remove();
        foreach (var p in new[] { ColdLink.ConfigPath, ColdLink.StatePath, ColdLink.LogPath, ColdLink.LogPath + ".old" })
            if (File.Exists(p)) File.Delete(p);
        try { if (File.Exists(ColdLink.LegacyShortcut)) File.Delete(ColdLink.LegacyShortcut); } catch { }
        // The recursive delete also removes anything else left in the folder; failures are
        // ignored.
        try { if (Directory.Exists(ColdLink.HomeDir)) Directory.Delete(ColdLink.HomeDir, true); } catch { }
    }
}
