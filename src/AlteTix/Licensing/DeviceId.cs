using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlteTix.Licensing
{
    /// <summary>This PC's id as the licence server knows it.</summary>
    public static class DeviceId
    {
        static string? _id;

        /// <summary><see cref="AlteTixLicense.DeviceIdOverride"/>, else a hash of the Windows MachineGuid,
        /// else an id made once and kept in the store folder.</summary>
        public static string Get()
        {
            if (!string.IsNullOrWhiteSpace(AlteTixLicense.DeviceIdOverride)) return AlteTixLicense.DeviceIdOverride;
            return _id ??= FromMachineGuid() ?? Kept();
        }

        public static string Name => Environment.MachineName;

        /// <summary>A short form to show the user, e.g. 3F2A-9C01.</summary>
        public static string Short
        {
            get
            {
                var id = Get();
                return id.Length >= 8 ? $"{id[..4]}-{id[4..8]}".ToUpperInvariant() : id.ToUpperInvariant();
            }
        }

        static string? FromMachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") is string guid && guid.Length > 0 ? Hash(guid) : null;
            }
            catch
            {
                return null;
            }
        }

        static string Kept()
        {
            var path = Path.Combine(LicenseStore.Folder, "device.id");
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } kept) return kept;
            }
            catch { /* made anew below */ }
            var id = Hash(Guid.NewGuid().ToString());
            LicenseStore.Write(path, id);
            return id;
        }

        static string Hash(string text)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("AlteTix|" + text)))[..32].ToLowerInvariant();
    }
}
