using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AlteTix.Licensing
{
    /// <summary>
    /// In-app updates: ask the server "is there a newer build than ours?", and when there is,
    /// download the installer itself and start it — the app needs no website at all.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>The server's answer: whether there is a newer build, its version and download link.</summary>
        /// <remarks>
        /// The answer travels signed: Latest, Notes and Url are only ever read from a verified
        /// token for this app — on the wire they are JSON fields like any other, and therefore
        /// just as forgeable. Without the token a caller could claim any version with any
        /// download link and have the next DownloadAndRunAsync run it.
        /// </remarks>
        public static async Task<UpdateInfo> CheckAsync(CancellationToken ct = default)
        {
            var cfg = AlteTixLicense.Config;
            string current = cfg.AppVersion;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    cfg.ServerUrl + "?a=version" + "&app=" + Uri.EscapeDataString(cfg.AppId));
                req.Headers.TryAddWithoutValidation(
                    "User-Agent", $"AlteTix-Licensing/1 ({cfg.AppId} {current})");

                using var resp = await AlteTixLicense.Client.SendAsync(req, ct);

                var answer = JsonSerializer.Deserialize<Answer>(
                    await resp.Content.ReadAsStringAsync(ct));

                // Only a token that verifies for this app is read at all; a false Ok, a missing
                // token or one that fails verification all end in the "couldn't check" answer
                // below.
                var token = answer is {Ok: true} ? SignedToken.VerifyFor(answer.Token, cfg.AppId, "") : null;
                // The kind check keeps a validly signed token issued for some other purpose from
                // being read as an update offer.
                if (token?.Kind != "update")
                {
                    // An unsigned answer is indistinguishable from a forged one, so it never counts.
                    return None(
                        en: "Couldn't check for updates right now.",
                        ar: "تعذّر التحقق من التحديثات حاليًا.");
                }

                var latest = token.Latest;
                // A verified update token with no version is read as "nothing newer", not as an
                // error.
                if (string.IsNullOrWhiteSpace(latest))
                    return None(
                        en: "You're on the latest version.",
                        ar: "لديك أحدث إصدار.");

                // Url and Mandatory are passed on even when the build is not newer; callers should
                // act on the first field, not on a non-empty link.
                bool newer = IsNewer(latest, current);
                return new UpdateInfo(
                    newer,
                    latest,
                    token.Notes,
                    token.Url,
                    token.Mandatory,
                    newer
                        ? $"Version {latest} is available (you have {current})."
                        : "You're on the latest version.",
                    newer
                        ? $"الإصدار {latest} متاح (لديك {current})."
                        : "لديك أحدث إصدار.");
            }
            catch
            {
                // Any failure, whether network, cancellation or malformed JSON, ends here, so
                // CheckAsync never throws and a cancelled check looks like an unreachable server.
                return None(
                    en: "Couldn't reach the update server.",
                    ar: "تعذّر الوصول إلى خادم التحديثات.");
            }
        }

        /// <summary>An answer that offers no update, only a message; it reports this build's own version.</summary>
        private static UpdateInfo None(string en, string ar) =>
            new(false, AlteTixLicense.Config.AppVersion, "", "", false, en, ar);

        /// <summary>
        /// Download the installer to a temp file and launch it. Nothing is installed in place: the
        /// installer's own wizard does that, so it shows its normal UI and the user stays in
        /// control of the upgrade.
        /// </summary>
        /// <returns>Success flag plus a user-facing message (English — the host app can wrap it).</returns>
        public static async Task<(bool Ok, string Message)> DownloadAndRunAsync(
            string url, IProgress<double>? progress = null, CancellationToken ct = default)
        {
            // Only https links are fetched; anything else is refused before touching the disk.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (false, "No valid download link is set for this update.");

            var cfg = AlteTixLicense.Config;
            // Temp, so it never touches the install folder or the user profile.
            string part = Path.Combine(Path.GetTempPath(), cfg.AppName + "-Setup.download");

            try
            {
                // A dedicated client with a 20-minute timeout, because a large installer can
                // outlast the shared client's timeout.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    // ContentLength is -1 when the server sends no length; progress is then never
                    // reported, not reported as zero.
                    long total = resp.Content.Headers.ContentLength ?? -1;

                    await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                    await using (var fs = File.Create(part))
                    {
                        var buf = new byte[81920];
                        long read = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            await fs.WriteAsync(buf.AsMemory(0, n), ct);
                            read += n;
                            // Fraction in 0..1, e.g. 40,960 of 81,920 bytes reports 0.5.
                            if (total > 0) progress?.Report((double)read / total);
                        }
                    }
                }

                // Trust the content, not the name — a file that isn't an installer must never be
                // handed to the shell.
                byte[] head = new byte[2];
                // The download stream is closed before this reopen, so the file is complete on
                // disk. A file shorter than two bytes leaves zeros in head and is rejected below.
                await using (var fs = File.OpenRead(part))
                    _ = await fs.ReadAsync(head, ct);

                string ext = head[0] == 0x50 && head[1] == 0x4B ? ".zip"    // "PK" — a zip archive
                           : head[0] == 0x4D && head[1] == 0x5A ? ".exe"    // "MZ" — an executable installer
                           : "";
                if (ext == "")
                {
                    File.Delete(part);
                    return (false, "Update failed: the download is not an installer.");
                }

                string dest = Path.Combine(Path.GetTempPath(), cfg.AppName + "-Setup" + ext);
                // The file is renamed only after its first two bytes match, so the runnable name
                // never belongs to an unchecked file.
                File.Move(part, dest, overwrite: true);

                if (ext == ".zip")
                {
                    // A zip cannot be run as such: show it in Explorer so the user can run the
                    // setup inside.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dest + "\"")
                        { UseShellExecute = true });
                    return (true, "Update downloaded — open the zip and run the setup inside.");
                }

                // UseShellExecute lets Windows handle the .exe, including any elevation prompt the
                // installer asks for.
                Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
                return (true, $"Installer launched — {cfg.AppName} will close so it can update.");
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result with its message; a partial ".download"
                // file may stay in temp.
                return (false, "Update failed: " + ex.Message);
            }
        }

        /// <summary>True when the server's version is genuinely newer than the one running.</summary>
        /// <remarks>
        /// When both sides parse as numeric versions they are compared as such, so "v1.10" reads
        /// as newer than "v1.9"; otherwise any difference counts.
        /// </remarks>
        private static bool IsNewer(string candidate, string current)
        {
            // Both sides must parse; a single unparsable side falls through to plain inequality,
            // so "1.2" against "beta" counts as newer.
            if (Version.TryParse(Normalize(candidate), out var a) && Version.TryParse(Normalize(current), out var b))
                return a > b;

            return !string.Equals(candidate.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops the leading "v" and any pre-release or build tail: "v1.2.3-beta" → "1.2.3".
        /// </summary>
        private static string Normalize(string version)
        {
            // TrimStart removes every leading v or V, so "vv1.0" also becomes "1.0".
            string v = version.Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new[] { '-', '+' });
            return cut >= 0 ? v[..cut] : v;
        }

        /// <summary>The panel's answer: <c>{"ok":true,"token":"..."}</c> (the rest rides signed inside it).</summary>
        private sealed class Answer
        {
            [JsonPropertyName("ok")]    public bool Ok { get; set; }
            [JsonPropertyName("token")] public string? Token { get; set; }
        }
    }
}
