/*
 * Turns strings into Base64 Windows DPAPI ciphertext and back. Protect and Unprotect use per-user
 * scope, and the Machine variants add local-machine scope. Every entry point goes through
 * ProtectCore or UnprotectCore, which map null or empty input to null. Those then call Transform,
 * which copies the bytes into unmanaged memory, calls crypt32 and copies the result back out.
 * Failures come back as null rather than exceptions, so AppSettings.Password reads null for a
 * missing or unreadable secret.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DorraVan.Services
{
    /// <summary>Windows DPAPI protection for stored secrets.</summary>
    internal static class DataProtector
    {
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, out DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, uint dwFlags, out DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Field order must match the native blob (length, then pointer) for marshalling to line
        /// up.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>CRYPTPROTECT_UI_FORBIDDEN: never pop a prompt, fail instead.</summary>
        private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>CRYPTPROTECT_LOCAL_MACHINE: protect to the machine, not this user.</summary>
        private const uint CRYPTPROTECT_LOCAL_MACHINE = 0x4;

        /// <summary>
        /// Per-user scope: only the same Windows account can unprotect the result.
        /// </summary>
        public static string? Protect(string? plainText)
        {
            return ProtectCore(plainText, CRYPTPROTECT_UI_FORBIDDEN);
        }

        public static string? Unprotect(string? protectedBase64)
        {
            return UnprotectCore(protectedBase64, CRYPTPROTECT_UI_FORBIDDEN);
        }

        /// <summary>
        /// Machine-scoped DPAPI: any local account on this machine can unprotect the data.
        /// </summary>
        public static string? ProtectMachine(string? plainText)
        {
            return ProtectCore(plainText, CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN);
        }

        public static string? UnprotectMachine(string? protectedBase64)
        {
            return UnprotectCore(protectedBase64, CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN);
        }

        /// <summary>
        /// An empty string gives null, so Protect("") followed by Unprotect yields null, not "".
        /// </summary>
        private static string? ProtectCore(string? plainText, uint flags)
        {
            if (string.IsNullOrEmpty(plainText)) return null;
            var protectedBytes = Transform(Encoding.UTF8.GetBytes(plainText), flags, protect: true);
            return protectedBytes == null ? null : Convert.ToBase64String(protectedBytes);
        }

        private static string? UnprotectCore(string? protectedBase64, uint flags)
        {
            // A Base64 string that cannot be parsed throws FormatException, which is caught below
            // and returned as null.
            if (string.IsNullOrEmpty(protectedBase64)) return null;
            try
            {
                var plainBytes = Transform(Convert.FromBase64String(protectedBase64), flags, protect: false);
                return plainBytes == null ? null : Encoding.UTF8.GetString(plainBytes);
            }
            catch (FormatException) { return null; }
        }

        private static byte[]? Transform(byte[] input, uint flags, bool protect)
        {
            var inputBlob = new DATA_BLOB();
            var outputBlob = new DATA_BLOB();
            try
            {
                // This unmanaged copy is owned here and released with FreeHGlobal in the finally
                // block.
                inputBlob.pbData = Marshal.AllocHGlobal(input.Length);
                inputBlob.cbData = input.Length;
                Marshal.Copy(input, 0, inputBlob.pbData, input.Length);

                bool ok = protect
                    ? CryptProtectData(ref inputBlob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, out outputBlob)
                    : CryptUnprotectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, out outputBlob);
                // On failure outputBlob still holds a zero pointer, so the finally block skips
                // LocalFree.
                if (!ok) return null;

                var result = new byte[outputBlob.cbData];
                Marshal.Copy(outputBlob.pbData, result, 0, outputBlob.cbData);
                return result;
            }
            catch { return null; }
            finally
            {
                // Each buffer is freed by the allocator that made it: AllocHGlobal for the input,
                // and LocalFree for the output that DPAPI allocated.
                if (inputBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(inputBlob.pbData);
                if (outputBlob.pbData != IntPtr.Zero) LocalFree(outputBlob.pbData);
            }
        }
    }
}
