using System.Diagnostics;
using System.Xml.Linq;

namespace DorraVan.Services;

/// <summary>Windows' schtasks.exe, run hidden: the admin task and the ColdLink helper's task both go through it.</summary>
internal static class Schtasks
{
    /// <summary>True on exit code 0; <paramref name="error"/> is schtasks' own message otherwise.</summary>
    public static bool Run(string arguments, out string output, out string? error)
    {
        output = "";
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) { error = "schtasks did not start"; return false; }
            var stderr = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            error = p.ExitCode == 0 ? null : (stderr.Result.Trim() is { Length: > 0 } e ? e : output.Trim());
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool Exists(string taskName) => Run($"/Query /TN \"{taskName}\"", out _, out _);

    /// <summary>The executable the task's action starts; null when there is no such task.</summary>
    public static string? Command(string taskName)
    {
        if (!Run($"/Query /TN \"{taskName}\" /XML", out var xml, out _)) return null;
        try
        {
            return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim().Trim('"');
        }
        catch
        {
            return null;
        }
    }
}
