using Microsoft.Win32;

namespace DorraVan.Services
{
    /// <summary>
    /// Finds the Apollo/Sunshine install so the app can read the web UI address
    /// from its configuration instead of asking for it.
    /// </summary>
    public static class ApolloLocator
    {
        /// <summary>
        /// Stock base port. The web UI sits one above it, so 47989 gives a web port of 47990.
        /// </summary>
        public const int DefaultBasePort = 47989;
        public const int DefaultWebPort = DefaultBasePort + 1;

        /// <summary>
        /// Checked in this order, so when both services exist the first name's path is tried first.
        /// </summary>
        private static readonly string[] ServiceNames = { "ApolloService", "SunshineService" };
        private static readonly string[] ProductNames = { "Apollo", "Sunshine" };

        /// <summary>Folder holding sunshine.exe, or null when no install is found.</summary>
        public static string? InstallDirectory =>
            Candidates().FirstOrDefault(IsInstallDirectory);

        public static bool IsInstalled => InstallDirectory != null;

        public static string? ConfigFile =>
            InstallDirectory is { } dir ? Path.Combine(dir, "config", "sunshine.conf") : null;

        /// <summary>
        /// The configured base port (Apollo's web UI port is BasePort + 1). Read live from
        /// config/sunshine.conf — falls back to the stock 47989 when nothing is found.
        /// </summary>
        public static int BasePort()
        {
            try
            {
                var path = ConfigFile;
                if (path != null && File.Exists(path))
                {
                    // With Multiline anchoring, only a line holding exactly "port = N" matches. A
                    // commented-out "# port = ..." line does not, and the first matching line
                    // wins.
                    var match = System.Text.RegularExpressions.Regex.Match(
                        File.ReadAllText(path), @"^\s*port\s*=\s*(\d+)\s*$",
                        System.Text.RegularExpressions.RegexOptions.Multiline);
                    // Values outside 1025..65513, or too large for an int, fall through to the
                    // default. For example, "port = 48000" gives 48000 and a web port of 48001.
                    if (match.Success && int.TryParse(match.Groups[1].Value, out var fromConfig)
                        && fromConfig is > 1024 and < 65514)
                        return fromConfig;
                }
            }
            catch { }
            // Reached on a missing file, no match, an out-of-range value or any read error.
            return DefaultBasePort;
        }

        public static int WebPort() => BasePort() + 1;

        /// <summary>
        /// Keeps the saved port in line with the live install. Only applies to a local
        /// address — a custom remote host keeps its own port. Returns true if it changed.
        /// </summary>
        public static bool SyncLocalPort(AppSettings settings)
        {
            var host = (settings.Host ?? "").Trim().ToLowerInvariant();
            // The host is trimmed and lower-cased first, so "LocalHost " counts. Any other address
            // is left alone.
            var local = host is "localhost" or "127.0.0.1" or "::1" or "[::1]";
            // Without an install there is no config to read, so the saved port is kept.
            if (!local || !IsInstalled) return false;

            var port = WebPort();
            if (port == settings.Port) return false;
            settings.Port = port;
            return true;
        }

        private static bool IsInstallDirectory(string dir) =>
            !string.IsNullOrWhiteSpace(dir) &&
            File.Exists(Path.Combine(dir, "sunshine.exe"));

        /// <summary>
        /// Candidates come back in priority order and may repeat. InstallDirectory takes the first
        /// one holding sunshine.exe, so the order of these steps decides which folder is used.
        /// </summary>
        private static List<string> Candidates()
        {
            var found = new List<string>();

            // 1. A service's own binary path — the most reliable signal.
            foreach (var service in ServiceNames)
            {
                var dir = DirectoryOf(ReadValue(Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Services\" + service, "ImagePath"));
                if (dir != null)
                {
                    // The parent goes in before the folder itself, so it is tested first.
                    var parent = Path.GetDirectoryName(dir); // service binary usually lives in a subfolder
                    if (parent != null) found.Add(parent);
                    found.Add(dir);
                }
            }

            // 2. The uninstall registry entry.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var product in ProductNames)
            {
                // Each view/product pair is tried on its own, so an unreadable key skips only that
                // pair.
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var sub = baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product);
                    if (sub?.GetValue("InstallLocation") is string dir)
                        found.Add(dir.Trim('"'));
                    if (DirectoryOf(sub?.GetValue("UninstallString") as string) is { } parent)
                        found.Add(parent);
                }
                catch { }
            }

            // 3. A live sunshine process.
            try
            {
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName("sunshine"))
                {
                    using (proc)
                    {
                        try
                        {
                            var path = proc.MainModule?.FileName;
                            if (path != null && Path.GetDirectoryName(path) is { } dir)
                                found.Add(dir);
                        }
                        catch { } // access denied when Apollo runs elevated
                    }
                }
            }
            catch { }

            // 4. Default install locations.
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // These are added last, so they are only used when nothing earlier points to a valid
            // folder.
            found.AddRange(ProductNames.Select(name => Path.Combine(programFiles, name)));
            return found;
        }

        private static string? ReadValue(RegistryKey hive, string path, string name)
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                return key?.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Pulls a directory out of a command line, handling both `"C:\Apollo\apollo.exe" svc`
        /// and a bare `C:\Apollo\apollo.exe /quiet` (cut right after the ".exe").
        /// </summary>
        private static string? DirectoryOf(string? commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return null;
            // Registry command lines may hold variables such as %ProgramFiles%, which must be
            // expanded before the path can be used.
            var value = Environment.ExpandEnvironmentVariables(commandLine.Trim());
            string exe;
            if (value.StartsWith('"'))
            {
                var end = value.IndexOf('"', 1);
                // Between the first two quotes: in `"C:\A\b.exe" svc` the closing quote is at 11,
                // giving C:\A\b.exe. A missing or empty pair (end of -1 or 1) falls back to
                // stripping quotes from the whole value.
                exe = end > 1 ? value.Substring(1, end - 1) : value.Trim('"');
            }
            else
            {
                // Unquoted paths may contain spaces, so the cut is after the first ".exe": in
                // `C:\A\b.exe /q` the match is at 6 and the first 10 characters are kept. With no
                // ".exe", or one at index 0, the whole value is kept.
                var dot = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                exe = dot > 0 ? value.Substring(0, dot + 4) : value;
            }
            try
            {
                return Path.GetDirectoryName(exe);
            }
            catch { return null; }
        }
    }
}
