using System.Text.Json.Serialization;
using DorraVan.Models;

namespace DorraVan.Services
{
    /// <summary>
    /// Persisted as JSON by SettingsStore. A key missing from the file keeps its initialiser below,
    /// so these defaults also fill gaps in older files.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// SyncLocalPort only rewrites Port when this is a loopback name. Any other host keeps the
        /// port stored here.
        /// </summary>
        [JsonPropertyName("host")] public string Host { get; set; } = "localhost";

        // Apollo serves its web API on (configured base port + 1) = 47989 + 1.
        [JsonPropertyName("port")] public int Port { get; set; } = ApolloLocator.DefaultWebPort;
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        /// <summary>
        /// DPAPI blob in base64, tied to the Windows account that wrote it. On another account,
        /// Password reads back as null.
        /// </summary>
        [JsonPropertyName("password_protected")] public string? PasswordProtected { get; set; }

        /// <summary>The password in plain text, kept on disk only in DPAPI-protected form.</summary>
        [JsonIgnore]
        public string? Password
        {
            // Decrypts on every read. A blob that cannot be decrypted yields null rather than
            // throwing.
            get => DataProtector.Unprotect(PasswordProtected);
            // Null clears the stored value. An empty string also stores null, since Protect
            // returns null for empty input.
            set => PasswordProtected = value == null ? null : DataProtector.Protect(value);
        }

        [JsonPropertyName("remember_password")] public bool RememberPassword { get; set; } = true;
        [JsonPropertyName("ignore_cert_errors")] public bool IgnoreCertErrors { get; set; } = true;

        [JsonPropertyName("auto_refresh")] public bool AutoRefresh { get; set; } = true;
        /// <summary>
        /// This is in seconds, while PingIntervalMs below is in milliseconds. Neither is
        /// range-checked here.
        /// </summary>
        [JsonPropertyName("auto_refresh_seconds")] public int AutoRefreshSeconds { get; set; } = 5;
        [JsonPropertyName("auto_connect")] public bool AutoConnect { get; set; } = true;
        [JsonPropertyName("confirm_destructive")] public bool ConfirmDestructive { get; set; } = true;
        [JsonPropertyName("run_at_startup")] public bool RunAtStartup { get; set; } = true;
        [JsonPropertyName("minimize_to_tray")] public bool MinimizeToTray { get; set; } = true;
        [JsonPropertyName("close_to_tray")] public bool CloseToTray { get; set; } = true;
        [JsonPropertyName("ping_interval_ms")] public int PingIntervalMs { get; set; } = 1000;
        [JsonPropertyName("stream_ping")] public bool StreamPingEnabled { get; set; } = true;
        [JsonPropertyName("ping_offline_devices")] public bool PingOfflineDevices { get; set; }

        [JsonPropertyName("p2p_server")] public string P2PServer { get; set; } = "";
        [JsonPropertyName("p2p_popups")] public bool P2PPopups { get; set; } = true;
        [JsonPropertyName("p2p_force_relay")] public bool P2PForceRelay { get; set; }

        // overlay window
        [JsonPropertyName("overlay_auto")] public bool OverlayAuto { get; set; } = true;
        [JsonPropertyName("overlay_corner")] public string OverlayCorner { get; set; } = "TopRight";
        [JsonPropertyName("overlay_opacity")] public double OverlayOpacity { get; set; } = 0.92;
        [JsonPropertyName("overlay_scale")] public double OverlayScale { get; set; } = 1.0;
        [JsonPropertyName("overlay_visible")] public bool OverlayVisible { get; set; }
        /// <summary>
        /// These stay null until a position is stored.
        /// </summary>
        [JsonPropertyName("overlay_left")] public double? OverlayLeft { get; set; }
        [JsonPropertyName("overlay_top")] public double? OverlayTop { get; set; }
        [JsonPropertyName("overlay_click_through")] public bool OverlayClickThrough { get; set; }

        /// <summary>Keeps the stats overlay out of screen captures. On by default.</summary>
        [JsonPropertyName("overlay_hide_from_capture")] public bool OverlayHideFromCapture { get; set; } = true;

        /// <summary>Devices the user marked as their own.</summary>
        [JsonPropertyName("my_devices")] public HashSet<string> MyDevices { get; set; } = new();

        /// <summary>Devices added as a one-time connection.</summary>
        [JsonPropertyName("one_time_devices")] public HashSet<string> OneTimeDevices { get; set; } = new();

        /// <summary>One-time devices that have already been used.</summary>
        [JsonPropertyName("one_time_used")] public HashSet<string> OneTimeUsed { get; set; } = new();

        /// <summary>Per-device address overrides, keyed by device UUID (or name).</summary>
        [JsonPropertyName("device_addresses"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] public Dictionary<string, string> DeviceAddresses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Addresses seen working for a device, keyed by device UUID.</summary>
        [JsonPropertyName("detected_addresses"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] public Dictionary<string, string> DetectedAddresses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonPropertyName("guest_reset_on_leave")] public bool GuestResetOnLeave { get; set; }
        [JsonPropertyName("guest_reset_on_restart")] public bool GuestResetOnRestart { get; set; }

        [JsonPropertyName("language")] public string Language { get; set; } = "en";
        [JsonPropertyName("show_tips")] public bool ShowTips { get; set; } = true;
        [JsonPropertyName("seen_tours")] public HashSet<string> SeenTours { get; set; } = new();
        [JsonPropertyName("warn_apollo_missing")] public bool WarnApolloMissing { get; set; } = true;

        // ------------------------------------------------------ one-time startup actions --

        /// <summary>Whether the first-run defaults have been applied.</summary>
        [JsonPropertyName("startup_initialised")] public bool StartupInitialised { get; set; }

        /// <summary>Whether the Welcome message has been shown.</summary>
        [JsonPropertyName("welcome_seen")] public bool WelcomeSeen { get; set; } = false;

        /// <summary>Whether the Apollo Friends licence has been started on this PC.</summary>
        [JsonPropertyName("friends_licence_started")] public bool FriendsLicenceStarted { get; set; }

        /// <summary>Whether the trial-ending warning has been shown.</summary>
        [JsonPropertyName("friends_trial_warned")] public bool FriendsTrialWarned { get; set; }

        /// <summary>Whether the note that the Apollo Friends licence has ended has been shown.</summary>
        [JsonPropertyName("friends_trial_ended_noted")] public bool FriendsTrialEndedNoted { get; set; }

        [JsonPropertyName("p2p_auto_online")] public bool P2PAutoOnline { get; set; }
    }
}
