/*
 * Connects the app to the licensing library. Configure passes the app identity and language, and
 * lets ApiClient fetch the licence token as proof. It also relays the library's change events to
 * the WPF dispatcher as StateChanged. EnsureStartedAsync runs startup under a lock so concurrent
 * callers share one attempt, and Proof stays null until an attempt has succeeded.
 */
using AlteTix.Licensing;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DorraVan.Services.P2P
{
    /// <summary>
    /// Configures the licence pipeline for the P2P add-on.
    /// </summary>
    public static class P2PAddon
    {
        public const string AppId = "YOUR_APP_ID";
        public const string AppName = "ColdStream Play with Friends";

        public const string BuyUrlAr = "https://shop.example/buy.html?app=YOUR_APP_ID";
        public const string BuyUrlEn = "https://shop.example/en/buy.html?app=YOUR_APP_ID";
        public const string ContactUrl = "https://shop.example";

        /// <summary>True when the current licence allows the feature.</summary>
        public static bool IsUnlocked => AlteTixLicense.Current.IsAllowed;
        public static LicenseState State => AlteTixLicense.Current;
        public static event Action<LicenseState>? StateChanged;
        /// <summary>
        /// Any language other than "ar" becomes "en". Each call adds another Changed handler, so
        /// calling it twice raises StateChanged twice per change.
        /// </summary>
        public static void Configure(string appVersion, string language)
        {
            AlteTixLicense.Configure(new LicenseConfig
            {
                AppId = AppId, AppName = AppName, AppVersion = appVersion,
                Language = language == "ar" ? "ar" : "en",
            });
            Services.P2P.ApiClient.LicenceProof = () => Proof;

            // Queued on the UI thread without waiting; if no WPF Application exists, the change is
            // not forwarded.
            AlteTixLicense.Changed += s => System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                new System.Action(() => StateChanged?.Invoke(s)));
        }
        public static void SetLanguage(string language)
        {
            AlteTixLicense.Config.Language = language == "ar" ? "ar" : "en";
        }

        public static bool Started { get; private set; }
        private static readonly object Gate = new();
        private static Task? _starting;

        /// <summary>Starts and evaluates the licence once per application process.</summary>
        public static Task EnsureStartedAsync(AppSettings settings)
        {
            lock (Gate)
            {
                // An unfinished attempt is shared and a successful one is not repeated; a finished
                // attempt that left Started false lets a new one begin.
                if (_starting is { IsCompleted: false } || Started)
                {
                    return _starting ?? Task.CompletedTask;
                }

                _starting = StartCoreAsync(settings);
                return _starting;
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so the task completes normally and Started stays false, which
        /// lets the next EnsureStartedAsync call retry.
        /// </summary>
        private static async Task StartCoreAsync(AppSettings settings)
        {
            try
            {
                await AlteTixLicense.StartAsync();
                AlteTixLicense.StartBackgroundChecks();
                Started = true;

                if (!settings.FriendsLicenceStarted)
                {
                    settings.FriendsLicenceStarted = true;
                    SettingsStore.Save(settings);
                }
            }
            catch
            {
            }
        }

        /// <summary>Forces an immediate licence recheck.</summary>
        public static Task<LicenseState> RefreshAsync() =>
            AlteTixLicense.RefreshAsync();

        /// <summary>
        /// The key is trimmed, upper-cased and stripped of spaces, so " abcd-ef 12 " becomes
        /// "ABCD-EF12"; null becomes empty.
        /// </summary>
        public static Task<ActivationResult> ActivateAsync(string key) =>
            AlteTixLicense.ActivateAsync((key ?? "").Trim().ToUpperInvariant().Replace(" ", ""));
        public static string? Proof => Started ? AlteTixLicense.CurrentToken : null;

        public static string BuyUrl(string language)
        {
            // English always uses the built-in English link. Other languages use the licence's
            // link when it is non-blank; otherwise "ar" gets the Arabic link and anything else,
            // such as "fr", gets the English one.
            var purchaseBase = string.IsNullOrWhiteSpace(AlteTixLicense.Current.BuyUrl) || language == "en"
                ? (language == "ar" ? BuyUrlAr : BuyUrlEn)
                : AlteTixLicense.Current.BuyUrl!;
            return purchaseBase;
        }

        public static string ShortDeviceId
        {
            // Returns an empty string if the library throws.
            get { try { return global::AlteTix.Licensing.DeviceId.Short; } catch { return ""; } }
        }
    }
}
