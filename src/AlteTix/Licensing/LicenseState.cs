/*
 * Status values and the immutable state and result objects that licence and update checks hand
 * back. All user-facing text exists in English and Arabic, and the Title and Message properties
 * choose Arabic only when the configured language is exactly "ar". The static factories build the
 * fixed states, each setting its status and texts together at construction.
 */
using System;

namespace AlteTix.Licensing
{
    /// <summary>
    /// Only Licensed, Trial and Unlocked make IsAllowed true; every other status leaves it false.
    /// </summary>
    public enum LicenseStatus { Unknown, Trial, TrialEnded, Licensed, Expired, Moved, Revoked, Suspended, NeedsInternet, NoInternet, Error, Unlocked }

    /// <summary>Who may use the app right now, with a bilingual title and message that say why.</summary>
    public sealed class LicenseState
    {
        public LicenseStatus Status { get; init; }
        public long LicenceId { get; init; }
        public string? KeyMasked { get; init; }
        public string? EmailMasked { get; init; }
        public DateTime? ExpiresUtc { get; init; }
        public DateTime? TrialEndsUtc { get; init; }
        public DateTime? PaidUntilUtc { get; init; }
        public DateTime? LastCheckUtc { get; init; }
        /// <summary>Moves left this month; -1 when the server gave none.</summary>
        public int MovesLeft { get; init; } = -1;
        public bool IsSubscription { get; init; }
        public string? BuyUrl { get; init; }
        public string TitleEn { get; init; } = "";
        public string TitleAr { get; init; } = "";
        public string MessageEn { get; init; } = "";
        public string MessageAr { get; init; } = "";

        public bool IsAllowed => Status is LicenseStatus.Licensed or LicenseStatus.Trial or LicenseStatus.Unlocked;

        /// <summary>Whole days left in the trial, rounded up; never below 0.</summary>
        public int TrialDaysLeft => TrialEndsUtc is { } end
            ? Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays))
            : 0;

        /// <summary>
        /// The comparison is exact and case-sensitive, so "AR" or "ar-SA" falls back to the English
        /// text.
        /// </summary>
        public string Title => AlteTixLicense.Config.Language == "ar" ? TitleAr : TitleEn;
        public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;

        /// <summary>
        /// This is one shared instance, and its properties are init-only, so no caller can change
        /// it for the others.
        /// </summary>
        public static LicenseState Unknown { get; } = new() { Status = LicenseStatus.Unknown };

        /// <summary>
        /// The caller supplies the explanation in both languages, while the title is the same for
        /// every failure.
        /// </summary>
        public static LicenseState Failure(string en, string ar) => new()
        {
            Status = LicenseStatus.Error,
            TitleEn = "Licence check failed", TitleAr = "تعذّر التحقق من الترخيص",
            MessageEn = en, MessageAr = ar,
        };

        /// <summary>No answer from the server: NeedsInternet before the first activation, NoInternet after.</summary>
        public static LicenseState NeedsInternet(bool neverActivated) => neverActivated
            ? new()
            {
                Status = LicenseStatus.NeedsInternet,
                TitleEn = "Internet needed", TitleAr = "يلزم الاتصال بالإنترنت",
                MessageEn = $"{AlteTixLicense.Config.AppName} needs internet once to start. Connect and try again.",
                MessageAr = $"يحتاج {AlteTixLicense.Config.AppName} إلى الإنترنت مرة واحدة للبدء. اتصل وحاول مجددًا.",
            }
            : new()
            {
                Status = LicenseStatus.NoInternet,
                TitleEn = "Can't reach the licence server", TitleAr = "تعذّر الوصول إلى خادم التراخيص",
                MessageEn = "The licence couldn't be checked. Connect to the internet and try again.",
                MessageAr = "تعذّر التحقق من الترخيص. اتصل بالإنترنت وحاول مجددًا.",
            };

        /// <summary>
        /// Takes the app name as an argument, unlike NeedsInternet, which reads it from the config.
        /// </summary>
        public static LicenseState UnlockedForever(string appName) => new()
        {
            Status = LicenseStatus.Unlocked,
            TitleEn = "Free for everyone", TitleAr = "مجاني للجميع",
            MessageEn = $"{appName} is now free for everyone. Enjoy!",
            MessageAr = $"أصبح {appName} مجانيًا للجميع. استمتع!",
        };
    }

    /// <summary>
    /// Success is reported apart from State, and the result's messages are separate from the
    /// state's own Title and Message.
    /// </summary>
    public sealed record ActivationResult(bool Success, LicenseState State, string MessageEn, string MessageAr)
    {
        public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;
    }

    /// <summary>
    /// Notes and Url may be null, and Message follows the same language rule as the licence state.
    /// </summary>
    public sealed record UpdateInfo(bool UpdateAvailable, string Latest, string? Notes, string? Url, bool Mandatory, string MessageEn, string MessageAr)
    {
        public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;
    }
}
