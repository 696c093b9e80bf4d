/*
 * Holds the internal steps of the static licence checker: talking to the licence server, turning a
 * signed token into a bilingual LicenseState, and finding the signed "free forever" token. A
 * server answer goes through PostAsync, then Accept, which verifies it for this app and device,
 * saves it with LicenseStore and hands it to Evaluate. Set then publishes the result as Current.
 * The saved record's LastCheck and MaxSeen are shared with the startup and refresh code: LastCheck
 * drives DueForCheck, and MaxSeen keeps the evaluation clock from running backwards. Configure
 * must run first, or EnsureConfigured throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AlteTix.Licensing
{
    public static partial class AlteTixLicense
    {
        /// <summary>
        /// Builds an unsuccessful activation result that still carries the current state, so the
        /// caller can keep showing it next to the message.
        /// </summary>
        static ActivationResult Fail(string en, string ar) => new(false, Current, en, ar);

        /// <summary>
        /// Config starts as a fresh LicenseConfig whose AppId is empty, and Configure rejects a
        /// blank AppId. So this throws exactly until Configure has been called.
        /// </summary>
        static void EnsureConfigured()
        {
            if (string.IsNullOrWhiteSpace(Config.AppId))
                throw new InvalidOperationException("Call AlteTixLicense.Configure(...) first.");
        }

        static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static bool DueForCheck(SavedLicence s)
        {
            var now = UnixNow();
            // A check is due when more seconds than CheckEvery have passed since the last one, or
            // when LastCheck lies over a day (86400 s) in the future, as after the clock was
            // turned back. With the 6-hour default, 21600 s, a LastCheck 30000 s ago is due. A
            // LastCheck of 0 (never checked) is always due.
            return now - s.LastCheck > (long)Config.CheckEvery.TotalSeconds || s.LastCheck > now + 86400;
        }

        // ------------------------------------------------------------ talking to the server

        static async Task<LicenseState?> CheckOnlineAsync(long lid, CancellationToken ct)
        {
            // Sends the "check" request with the app id, this device's id and name, the app
            // version and the licence id (0 when none is known).
            var body = new Dictionary<string, object?>
            {
                ["app"] = Config.AppId,
                ["dev"] = DeviceId.Get(),
                ["dname"] = DeviceId.Name,
                ["ver"] = Config.AppVersion,
                ["lid"] = lid,
            };

            var (got, token, error) = await PostAsync("check", body, ct);
            // Reset on every call, so it reflects only this answer. An offline result gives a null
            // error and clears it. StartAsync reads it to choose the "not available for
            // activation" message.
            _lastUnknownApp = error == "unknown_app";
            // Returns null when offline, when the server refused, or when the token fails
            // verification in Accept.
            return got && token != null ? Accept(token) : null;
        }

        // ------------------------------------------------------------ the "free forever" signal

        /// <summary>If this app is already saved as free globally, nothing online is needed.</summary>
        static LicenseState? SavedSunset()
            => SignedToken.VerifySunset(LicenseStore.LoadSunset(), Config.AppId) != null
                ? LicenseState.UnlockedForever(Config.AppName)
                : null;

        /// <summary>Ask the download mirrors for a signed "free forever" token.</summary>
        static async Task<LicenseState?> TrySunsetAsync(CancellationToken ct)
        {
            // Mirrors are tried in order, and the first verified token wins. A null or empty list
            // simply returns null.
            foreach (var url in Config.SunsetUrls ?? Array.Empty<string>())
            {
                // Any failure, including a timeout or cancellation, moves on to the next mirror
                // rather than ending the loop.
                try
                {
                    var token = (await Http.GetStringAsync(url, ct)).Trim();
                    if (SignedToken.VerifySunset(token, Config.AppId) != null)
                    {
                        // Saving it lets SavedSunset unlock the app at the next start without
                        // going online.
                        LicenseStore.SaveSunset(token);
                        return LicenseState.UnlockedForever(Config.AppName);
                    }
                }
                catch
                {
                    // to the next mirror
                }
            }

            return null;
        }

        // ------------------------------------------------------------ reaching a state

        static LicenseState? Accept(string token)
        {
            // The token must be signed for this app and this device. Otherwise nothing is saved
            // and the caller sees null.
            if (SignedToken.VerifyFor(token, Config.AppId, DeviceId.Get()) is not { } t)
                return null;

            // Only licence tokens keep their Lid; trial tokens save 0. LastCheck set to now
            // restarts the DueForCheck interval, and MaxSeen starts the clock floor at the issue
            // time.
            var saved = new SavedLicence
            {
                Token = token,
                Lid = t.Kind == "licence" ? t.Lid : 0,
                LastCheck = UnixNow(),
                MaxSeen = t.Iat,
            };

            LicenseStore.Save(saved);
            // The token is saved before evaluation, so a later offline start re-evaluates the same
            // token.
            return Set(Evaluate(t, saved, fresh: true));
        }

        static LicenseState Evaluate(TokenData t, SavedLicence s, bool fresh)
        {
            // When freshly signed a PC's clock may run behind — trust the number issued with the
            // token so a licence is never locked on arrival. From there on the clock can't move back.
            var now = fresh ? t.Iat : Math.Max(Math.Max(UnixNow(), s.MaxSeen), t.Iat);
            var name = Config.AppName;

            // A LastCheck of 0 means never checked, and shows as null rather than 1970.
            DateTime? checkedAt = s.LastCheck > 0 ? DateTimeOffset.FromUnixTimeSeconds(s.LastCheck).UtcDateTime : null;
            // exp, paid and isSub are filled only in the licence branch. The Res helper captures
            // them, so trial states and failures never carry them.
            DateTime? exp = null;
            DateTime? paid = null;
            var isSub = false;

            if (t.Kind == "licence")
            {
                exp = t.Exp is { } ex ? DateTimeOffset.FromUnixTimeSeconds(ex).UtcDateTime : null;
                // Only an "active" status is downgraded, and only strictly after Exp. With Exp
                // 5000, a now of 5000 is still active and 5001 is expired. Other statuses pass
                // through unchanged.
                var status = t.Status == "active" && t.Exp is { } e && now > e ? "expired" : t.Status;

                // A subscription renews by itself. If it is "expired", the period ran out without
                // renewing: show the renewal message, not a dead end.
                isSub = !string.IsNullOrEmpty(t.Sub);
                paid = t.Paid is { } p ? DateTimeOffset.FromUnixTimeSeconds(p).UtcDateTime : null;

                // Checked before the switch, so an expired subscription gets the renewal text
                // instead of the plain "expired" one.
                if (isSub && status == "expired")
                    return Res(LicenseStatus.Expired,
                        "Subscription ended",
                        "انتهى الاشتراك",
                        $"Your {name} subscription has ended. Renew it with the same email address and your key keeps working.",
                        $"انتهى اشتراكك في {name}. جدّده بالبريد نفسه ويبقى مفتاحك يعمل.");

                // Any status the switch does not list becomes a failure state instead of throwing.
                return status switch
                {
                    "active" => Res(LicenseStatus.Licensed,
                        "Licensed",
                        "مرخّص",
                        $"Licensed to {t.Email}. It works on this PC; to use it on a new PC, just enter the key there.",
                        $"مرخّص لـ {t.Email}. يعمل على هذا الجهاز؛ ولاستخدامه على جهاز جديد أدخل المفتاح هناك."),

                    "moved" => Res(LicenseStatus.Moved,
                        "Licence moved to another PC",
                        "انتقل الترخيص إلى جهاز آخر",
                        $"This licence is now active on another PC. Enter your key here to move it back{MovesNote(t.MovesLeft)}.",
                        $"هذا الترخيص مفعّل الآن على جهاز آخر. أدخل مفتاحك هنا لنقله إلى هذا الجهاز{MovesNote(t.MovesLeft, ar: true)}."),

                    "revoked" => Res(LicenseStatus.Revoked,
                        "Licence revoked",
                        "تم إلغاء الترخيص",
                        "This licence has been revoked. If you think this is a mistake, please contact support.",
                        "تم إلغاء هذا الترخيص. إن كنت تظن أن هذا خطأ، تواصل مع الدعم."),

                    "suspended" => Res(LicenseStatus.Suspended,
                        "Licence paused",
                        "الترخيص موقوف مؤقتًا",
                        "This licence is paused. Please contact support.",
                        "هذا الترخيص موقوف مؤقتًا. تواصل مع الدعم."),

                    "expired" => Res(LicenseStatus.Expired,
                        "Licence expired",
                        "انتهى الترخيص",
                        $"This {name} licence has expired. Enter a new key to continue.",
                        $"انتهت صلاحية ترخيص {name}. أدخل مفتاحًا جديدًا للمتابعة."),

                    _ => LicenseState.Failure("Unexpected licence answer. Please try again.",
                                              "رد غير متوقع من خادم التراخيص. حاول مجددًا."),
                };
            }

            if (t.Kind == "trial")
            {
                DateTime end = DateTimeOffset.FromUnixTimeSeconds(t.TrialEnds).UtcDateTime;

                // Revocation wins over the dates, so a blocked trial stays blocked even with days
                // left.
                if (t.Status == "revoked")
                    return new LicenseState
                    {
                        Status = LicenseStatus.Revoked, TrialEndsUtc = end, BuyUrl = t.Buy, LastCheckUtc = checkedAt,
                        TitleEn = "Trial blocked", TitleAr = "تم إيقاف النسخة التجريبية",
                        MessageEn = $"The {name} trial on this PC has been blocked. Enter a licence key, or contact support.",
                        MessageAr = $"تم إيقاف النسخة التجريبية من {name} على هذا الجهاز. أدخل مفتاح ترخيص أو تواصل مع الدعم.",
                    };

                // The comparison is strict: at exactly TrialEnds the trial counts as ended.
                if (now < t.TrialEnds)
                {
                    // A throwaway state is built only to reuse its TrialDaysLeft calculation for
                    // the titles.
                    var days = new LicenseState { Status = LicenseStatus.Trial, TrialEndsUtc = end, BuyUrl = t.Buy, LastCheckUtc = checkedAt }.TrialDaysLeft;
                    // The Arabic title picks different wordings for 1 day, 2 days, 3 to 10 days
                    // and more than 10.
                    return new LicenseState
                    {
                        Status = LicenseStatus.Trial, TrialEndsUtc = end, BuyUrl = t.Buy, LastCheckUtc = checkedAt,
                        TitleEn = days == 1 ? "Free trial — last day" : $"Free trial — {days} days left",
                        TitleAr = days switch { 1 => "نسخة تجريبية — اليوم الأخير", 2 => "نسخة تجريبية — متبقٍ يومان", _ => days <= 10 ? $"نسخة تجريبية — متبقٍ {days} أيام" : $"نسخة تجريبية — متبقٍ {days} يومًا" },
                        MessageEn = $"You're using the free trial of {name}. Enter a licence key any time to keep it after the trial.",
                        MessageAr = $"أنت تستخدم النسخة التجريبية المجانية من {name}. أدخل مفتاح ترخيص في أي وقت لتحتفظ به بعد انتهائها.",
                    };
                }

                return new LicenseState
                {
                    Status = LicenseStatus.TrialEnded, TrialEndsUtc = end, BuyUrl = t.Buy, LastCheckUtc = checkedAt,
                    TitleEn = "Your free trial has ended", TitleAr = "انتهت النسخة التجريبية",
                    MessageEn = $"Thanks for trying {name}! Enter a licence key to keep using it.",
                    MessageAr = $"شكرًا لتجربتك {name}! أدخل مفتاح ترخيص لمواصلة استخدامه.",
                };
            }

            // Reached for any token kind other than "licence" or "trial".
            return LicenseState.Failure("Unexpected licence answer. Please try again.",
                                        "رد غير متوقع من خادم التراخيص. حاول مجددًا.");

            // helper local to Evaluate — kept as a nested function so the switch reads top-down
            LicenseState Res(LicenseStatus st, string te, string ta, string me, string ma) => new()
            {
                Status = st,
                LicenceId = t.Lid,
                KeyMasked = t.Key,
                EmailMasked = t.Email,
                ExpiresUtc = exp,
                MovesLeft = t.MovesLeft,
                LastCheckUtc = checkedAt,
                PaidUntilUtc = paid,
                IsSubscription = isSub,
                BuyUrl = t.Buy,
                TitleEn = te,
                TitleAr = ta,
                MessageEn = me,
                MessageAr = ma,
            };
        }

        /// <summary>
        /// A negative count gives empty text, so the sentence ends at "move it back". A count of 3
        /// appends " (moves left this month: 3)".
        /// </summary>
        static string MovesNote(int movesLeft, bool ar = false)
            => movesLeft < 0 ? "" : ar ? $" (مرات النقل المتبقية هذا الشهر: {movesLeft})" : $" (moves left this month: {movesLeft})";

        static LicenseState Set(LicenseState s)
        {
            var before = Current;
            // Current is always replaced, even when nothing is announced. So a change only in
            // PaidUntilUtc, IsSubscription, BuyUrl or the texts updates Current silently.
            Current = s;

            // Only announce REAL changes. The same state arrives again every time the network
            // answers, and the app shows a "licence updated" toast on each announcement — so,
            // without this, a licensed app with a perfect connection pops the message every
            // few hours. The timestamps are deliberately left out: they change on every answer
            // without the licence changing.
            var changed = before.Status != s.Status
                          || before.LicenceId != s.LicenceId
                          || before.KeyMasked != s.KeyMasked
                          || before.EmailMasked != s.EmailMasked
                          || before.TrialEndsUtc != s.TrialEndsUtc
                          || before.ExpiresUtc != s.ExpiresUtc
                          || before.MovesLeft != s.MovesLeft;

            if (changed)
            {
                try { Changed?.Invoke(s); } catch { /* a UI hiccup must not break licensing */ }
            }

            // Returning the state lets callers write return Set(...) in one step.
            return s;
        }

        // ------------------------------------------------------------ the HTTP plumbing

        sealed class ApiAnswer
        {
            /// <summary>
            /// Deserialize is called without options, so these attribute names are what match the
            /// server's JSON keys.
            /// </summary>
            [JsonPropertyName("ok")]    public bool Ok { get; set; }
            [JsonPropertyName("token")] public string? Token { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
        }

        internal static async Task<(bool got, string? token, string? error)> PostAsync(
            string action, Dictionary<string, object?> body, CancellationToken ct)
        {
            try
            {
                // The action travels in the query string ("?a=check" or "?a=activate"), and the
                // fields travel in the JSON body.
                using var req = new HttpRequestMessage(HttpMethod.Post, Config.ServerUrl + "?a=" + action);
                // The Json options have no naming policy, so the dictionary keys are sent exactly
                // as written ("app", "dev", "lid" and so on).
                req.Content = JsonContent.Create(body, options: Json);
                req.Headers.TryAddWithoutValidation("User-Agent", $"AlteTix-Licensing/1 ({Config.AppId} {Config.AppVersion})");

                // The HTTP status code is not checked. Any body that parses as this JSON shape is
                // used, whatever the status.
                using var resp = await Http.SendAsync(req, ct);
                var raw = await resp.Content.ReadAsStringAsync(ct);

                ApiAnswer? a;
                try { a = JsonSerializer.Deserialize<ApiAnswer>(raw); }
                catch { return (false, null, null); } // HTML / non-JSON = server trouble, treat as no internet

                // A body of literal "null" parses to null and is treated like no connection.
                if (a == null) return (false, null, null);

                // The three outcomes are: (true, token, null) on success; (false, null, error) for
                // a refusal, with "server" when no error is named; and (false, null, null) for no
                // usable answer. ActivateAsync reads a null error as "no internet".
                return a.Ok && !string.IsNullOrEmpty(a.Token) ? (true, a.Token, null) : (false, null, a.Error ?? "server");
            }
            catch
            {
                // This covers connection failures, the 12-second client timeout and cancellation.
                return (false, null, null); // offline — that is a normal state, not an error
            }
        }

        /// <summary>The shared HttpClient the licence checker uses.</summary>
        internal static HttpClient Client => Http;
    }
}
