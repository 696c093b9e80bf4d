using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace DorraVan.Services.P2P;

// =============================================================================
//  WireGuard binaries — EMBEDDED as manifest resources ("wireguard.<file>").
//
//  Each file is extracted next to the application into the "wireguard" folder.
//  A copy already on disk is kept only when its SHA-256 matches the embedded
//  bytes; otherwise it is rewritten.
// =============================================================================
public static class WireGuardBinaries
{
    private static readonly string[] Files = { "wireguard.exe", "wg.exe", "wintun.dll" };
    private static readonly object Gate = new();
    /// <summary>
    /// This is process-wide and only read or written under Gate. Once it is true, files deleted
    /// from disk later are not checked again in this process.
    /// </summary>
    private static bool _verified;

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "wireguard");

    public static void EnsureExtracted()
    {
        // The lock only orders threads in this process. Other processes can still write the same
        // files, which is why an IOException is handled below.
        lock (Gate)
        {
            // Fast path: already extracted and verified in this process.
            if (_verified) { return; }

            Directory.CreateDirectory(Folder);
            var asm = typeof(WireGuardBinaries).Assembly;

            foreach (var file in Files)
            {
                // A missing resource throws before _verified is set, so the next call retries
                // every file.
                using var s = asm.GetManifestResourceStream(ResourcePrefix + file)
                              ?? throw new InvalidOperationException(
                                   $"Embedded {file} is missing from this build.");
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                var bytes = ms.ToArray();

                var target = Path.Combine(Folder, file);
                if (File.Exists(target))
                {
                    var existing = File.ReadAllBytes(target);
                    if (SHA256.HashData(existing).SequenceEqual(SHA256.HashData(bytes)))
                        continue;   // already correct
                    // else: damaged (e.g. truncated by another process) — fall through & rewrite.
                }

                try
                {
                    // WriteAllBytes replaces the whole file, so a shorter damaged copy cannot
                    // leave bytes behind.
                    File.WriteAllBytes(target, bytes);
                }
                catch (IOException) when (File.Exists(target))
                {
                    // A concurrent extraction already wrote the correct file; verify integrity.
                    var written = File.ReadAllBytes(target);
                    if (!SHA256.HashData(written).SequenceEqual(SHA256.HashData(bytes)))
                        throw;             // truly damaged — surface it.
                    // Otherwise the file is fine; continue with the next one.
                }
            }

            // This is reached only after all three files match the embedded bytes.
            _verified = true;
        }
    }

    private const string ResourcePrefix = "wireguard.";
}
