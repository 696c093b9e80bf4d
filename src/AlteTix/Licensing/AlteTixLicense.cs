using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlteTix.Licensing
{
    /// <summary>
    /// The AlteTix licence checker for our apps. Give it a few lines of configuration and it:
    ///
    /// * Checks that the licence for this app (<see cref="Current"/>) is valid, with a trial period
    ///   for those who have not bought yet. Answers from the server are signed and checked against
    ///   our public key, then saved so the app keeps working offline.
    /// * Accepts activations and move requests (<see cref="ActivateAsync"/>).
    /// * Applies the "app made free" signal: once a signed "free forever" token is found, it is
    ///   saved and the app stays unlocked.
    /// * Reports the machine id to the server for the admin area (move counts, revocation).
    /// </summary>
    public static partial class AlteTixLicense
    {
        /// <summary>AlteTix's public key. Share it, don't keep it secret — it can only verify a licence, not create one.</summary>
        public const string AlteTixPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETyJ2f4EYYePXta1k5OgmgEaJ6Gle4yOlKyO4DVfH1f5gFe/0d3B6WyI2xzLBEzD7vOfegpXcHMCOljFGfmGFEA==";

        // ---------------------------------------------------------------- public surface

        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null };

        /// <summary>The settings you set up at startup.</summary>
        public static LicenseConfig Config { get; private set; } = new LicenseConfig();

        /// <summary>Who may currently use this app. Check it in <c>Changed</c> and at the start of any work you want to protect.</summary>
        public static LicenseState Current { get; private set; } = LicenseState.Unknown;

        /// <summary>Fires whenever <see cref="Current"/> changes.</summary>
        public static event Action<LicenseState>? Changed;

        static Timer? _timer;
        static bool _lastUnknownApp;

        /// <summary>Optional override for the machine id.</summary>
        public static string? DeviceIdOverride { get; set; }

        /// <summary>Optional override for the folder the licence is stored in.</summary>
        public static string? StoreDirectoryOverride { get; set; }

        /// <summary>Call once at application start, before anything else.</summary>
        public static void Configure(LicenseConfig config)
        {
            // A null config fails here with a NullReferenceException, before the AppId check.
            if (string.IsNullOrWhiteSpace(config.AppId))
                throw new ArgumentException("AppId is required.");

            // This writes AppName back into the caller's own config object.
            if (string.IsNullOrWhiteSpace(config.AppName))
                config.AppName = config.AppId;

            Config = config;
        }

        /// <summary>
        /// Run this when the app starts, off the UI thread. It returns quickly using what the app
        /// already knows — a saved "free forever" signal or a verified saved licence — and checks
        /// online in the background when a check is due.
        /// Network problems do not by themselves block a valid licence that has been used before.
        /// </summary>
        public static async Task<LicenseState> StartAsync(CancellationToken ct = default)
        {
            EnsureConfigured();

            // A saved "free forever" token always wins over any licence state, and no network is
            // needed.
            var sunset = SavedSunset();
            if (sunset != null)
                return Set(sunset);

            var deviceId = DeviceId.Get();
            var saved = LicenseStore.Load();

            // The token must verify for this app and this machine. A token saved on another PC
            // fails here and falls through to the online check below.
            if (saved != null && SignedToken.VerifyFor(saved.Token, Config.AppId, deviceId) is { } t)
            {
                // The clock must never move backwards, otherwise it could be turned back to stretch a trial or licence.
                saved.MaxSeen = Math.Max(saved.MaxSeen, UnixNow());
                // The raised MaxSeen is saved before Evaluate reads it. If MaxSeen is 1,000,000
                // and the clock is turned back to 900,000, the time used stays 1,000,000.
                LicenseStore.Save(saved);

                var local = Evaluate(t, saved, fresh: false);

                if (local.IsAllowed)
                {
                    Set(local);

                    // Work touches the network at most once an interval.
                    if (DueForCheck(saved))
                        _ = Task.Run(() => RefreshAsync());

                    return local;
                }

                // The recorded licence is no longer valid. Check online once, then fall back to
                // the "free forever" signal.
                var answer = await CheckOnlineAsync(saved.Lid, ct);
                if (answer != null)
                    return Set(answer);

                // When no sunset token is found, the local refusal is kept so its message still
                // says why.
                return Set(await TrySunsetAsync(ct) ?? local);
            }

            // Nothing usable is saved (or it belongs to another PC) — one online check is needed.
            var checkedOnline = await CheckOnlineAsync(saved?.Lid ?? 0, ct);
            if (checkedOnline != null)
                return Set(checkedOnline);

            var published = await TrySunsetAsync(ct);
            if (published != null)
                return Set(published);

            // This holds the outcome of the check just above, because TrySunsetAsync never touches
            // it.
            if (_lastUnknownApp)
                return Set(LicenseState.Failure(
                    Config.AppName + " is not available for activation right now. Please contact support.",
                    Config.AppName + " غير متاح للتفعيل حاليًا. تواصل مع الدعم."));

            // The flag is true only when no licence file exists at all.
            return Set(LicenseState.NeedsInternet(!LicenseStore.Exists()));
        }

        /// <summary>Check the licence again now (the "Check again" button). Returns the resulting state.</summary>
        public static async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
        {
            EnsureConfigured();

            var sunset = SavedSunset();
            if (sunset != null)
                return Set(sunset);

            var saved = LicenseStore.Load();

            // With nothing saved, the id shown in the current state is sent instead.
            var answer = await CheckOnlineAsync(saved?.Lid ?? Current.LicenceId, ct);
            if (answer != null)
                return Set(answer);

            // When the server gave no answer and the saved token does not verify, an allowed state
            // is kept as it is. Only a refused state tries the sunset signal.
            if (saved == null
                || SignedToken.VerifyFor(saved.Token, Config.AppId, DeviceId.Get()) is not { } t)
                return Current.IsAllowed ? Current : Set(await TrySunsetAsync(ct) ?? Current);

            saved.MaxSeen = Math.Max(saved.MaxSeen, UnixNow());
            LicenseStore.Save(saved);

            var local = Evaluate(t, saved, fresh: false);
            if (local.IsAllowed)
                return Set(local);

            return Set(await TrySunsetAsync(ct) ?? local);
        }

        /// <summary>
        /// Call this after <see cref="StartAsync"/> if the app stays open for long periods. Checks
        /// run at least 5 minutes apart.
        /// </summary>
        public static void StartBackgroundChecks()
        {
            // Disposing the old timer means repeated calls never run two timers at once.
            _timer?.Dispose();

            // Example: a CheckEvery of 1 minute is raised to 5 minutes here, but DueForCheck still
            // uses the raw value.
            var every = Config.CheckEvery < TimeSpan.FromMinutes(5)
                ? TimeSpan.FromMinutes(5)
                : Config.CheckEvery;

            // The first tick comes one full interval after this call, not at once.
            _timer = new Timer(
                _ => _ = RefreshAsync(),
                state: null,
                dueTime: every,
                period: every);
        }

        /// <summary>
        /// Activate with the person's licence key. Returns one of these bilingual messages on failure:
        /// key too short · key not valid for this app · moved this month too many times · too many tries
        /// in an hour · the server had a problem · no internet.
        /// </summary>
        public static async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default)
        {
            EnsureConfigured();

            // A null key counts as empty. The 20-character minimum applies after trimming.
            key = (key ?? "").Trim();
            if (key.Length < 20)
                return Fail("Please enter the full licence key (it starts with CB-).",
                            "أدخل مفتاح الترخيص كاملًا (يبدأ بـ CB-).");

            var body = new Dictionary<string, object?>
            {
                ["app"] = Config.AppId,
                ["dev"] = DeviceId.Get(),
                ["dname"] = DeviceId.Name,
                ["ver"] = Config.AppVersion,
                ["key"] = key,
            };

            var (got, token, error) = await PostAsync("activate", body, ct);

            if (got && token != null)
            {
                // Null means the token did not verify for this app and PC. Nothing is saved in
                // that case.
                var s = Accept(token);
                // A verified answer that is not Licensed (moved, trial, revoked) counts as a
                // failure and carries the server state's own message.
                return s == null
                    ? Fail("The licence server's answer could not be verified. Check your internet connection and try again.",
                           "تعذّر التحقق من رد خادم التراخيص. تحقّق من اتصالك بالإنترنت وحاول مجددًا.")
                    : s.Status == LicenseStatus.Licensed
                        ? new ActivationResult(true, s,
                            $"Activated. {Config.AppName} is licensed on this PC — thank you!",
                            $"تم التفعيل. {Config.AppName} مرخّص على هذا الجهاز — شكرًا لك!")
                        : new ActivationResult(false, s, s.MessageEn, s.MessageAr);
            }

            // A null error means no usable answer came back. Any code not listed here, including
            // "server", gets the generic message.
            return error switch
            {
                "bad_key" => Fail($"That key isn't valid for {Config.AppName}. Check it and try again.",
                                  $"هذا المفتاح غير صالح لـ {Config.AppName}. تحقّق منه وحاول مجددًا."),
                "move_limit" => Fail("This key has moved to a new PC too many times this month. Contact support and it will be sorted.",
                                     "نُقل هذا المفتاح إلى جهاز جديد مرات كثيرة هذا الشهر. تواصل مع الدعم وسنحلّ الأمر."),
                "too_many" => Fail("Too many attempts. Please wait an hour and try again.",
                                   "محاولات كثيرة جدًا. انتظر ساعة ثم حاول مجددًا."),
                null  => Fail("No internet connection. Activation needs internet once — connect and try again.",
                              "لا يوجد اتصال بالإنترنت. يحتاج التفعيل إلى الإنترنت مرة واحدة — اتصل وحاول مجددًا."),
                _     => Fail("The licence server had a problem. Please try again in a few minutes.",
                              "واجه خادم التراخيص مشكلة. حاول مجددًا بعد دقائق."),
            };
        }

        /// <summary>The signed token saved for this PC, if it verifies; otherwise null.</summary>
        public static string? CurrentToken
        {
            get
            {
                // Any exception, including a missing Configure call, gives null, so this getter
                // never throws.
                try
                {
                    EnsureConfigured();
                    var s = LicenseStore.Load();
                    return s != null && SignedToken.VerifyFor(s.Token, Config.AppId, DeviceId.Get()) != null
                        ? s.Token
                        : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>Remove the licence from this PC (the "use a different key" button). The person's key stays valid — they can activate here again later.</summary>
        public static void ForgetThisPc() => LicenseStore.Delete();
    }
}
