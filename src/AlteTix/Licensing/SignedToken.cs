using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlteTix.Licensing
{
    /// <summary>What a signed token carries. Kind is "licence", "trial", "update" or "sunset"; times are Unix seconds.</summary>
    public sealed class TokenData
    {
        public string? Kind { get; set; }
        public string? App { get; set; }
        public string? Dev { get; set; }
        public long Lid { get; set; }
        public long Iat { get; set; }
        public long? Exp { get; set; }
        public string? Status { get; set; }
        public string? Sub { get; set; }
        public long? Paid { get; set; }
        public string? Email { get; set; }
        public string? Key { get; set; }
        public int MovesLeft { get; set; } = -1;
        public string? Buy { get; set; }
        public long TrialEnds { get; set; }
        public string? Latest { get; set; }
        public string? Notes { get; set; }
        public string? Url { get; set; }
        public bool Mandatory { get; set; }
    }

    /// <summary>
    /// A token is <c>base64url(payload JSON) "." base64url(signature)</c>: ECDSA P-256 with SHA-256
    /// over the payload bytes, checked against <see cref="LicenseConfig.PublicKey"/>.
    /// </summary>
    public static class SignedToken
    {
        static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        /// <summary>The token's data when it is signed, for <paramref name="appId"/> and, unless
        /// <paramref name="deviceId"/> is empty, for that device; otherwise null.</summary>
        public static TokenData? VerifyFor(string? token, string appId, string deviceId)
        {
            var t = Verify(token);
            if (t == null || t.App != appId) return null;
            return string.IsNullOrEmpty(deviceId) || t.Dev == deviceId ? t : null;
        }

        /// <summary>The "free forever" signal for <paramref name="appId"/>, or null.</summary>
        public static TokenData? VerifySunset(string? token, string appId)
            => Verify(token) is { Kind: "sunset" } t && t.App == appId ? t : null;

        static TokenData? Verify(string? token)
        {
            try
            {
                var parts = (token ?? "").Split('.');
                if (parts.Length != 2) return null;
                var payload = FromBase64Url(parts[0]);
                var signature = FromBase64Url(parts[1]);

                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AlteTixLicense.Config.PublicKey), out _);
                var format = signature.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
                if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, format)) return null;

                return JsonSerializer.Deserialize<TokenData>(Encoding.UTF8.GetString(payload), Json);
            }
            catch
            {
                return null;
            }
        }

        static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
