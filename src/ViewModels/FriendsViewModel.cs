/*
 * Drives a P2PEngine for a WPF friends page: going online and offline, adding friends, removing
 * them and setting whether each may connect. The engine's JSON events are mirrored into bindable
 * properties and an ObservableCollection of FriendItem. Engine callbacks are marshalled through
 * OnUi before they touch collections or properties. A licence section reads P2PAddon.State live
 * and re-raises every dependent property through RaiseLicence whenever the add-on reports a
 * change, and going online stops early while the add-on is locked. The _busy flag serializes
 * toggling and adding, and most setters call CommandManager.InvalidateRequerySuggested so the
 * commands' canExecute predicates are evaluated again.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorraVan.Core;
using DorraVan.Services;
using DorraVan.Services.P2P;
using AlteTix.Licensing;

namespace DorraVan.ViewModels
{
    public sealed class FriendsViewModel : PageViewModel
    {
        /// <summary>
        /// Upper bound for LogLines; AddLog drops the oldest entries so the list never holds more
        /// than this many lines.
        /// </summary>
        private const int MaxLogLines = 300;

        /// <summary>
        /// Created lazily by Engine() and cleared by Shutdown; AddFriendAsync, RemoveFriendAsync
        /// and SetAllowedAsync do nothing while it is still null.
        /// </summary>
        private P2PEngine? _engine;

        /// <summary>
        /// _busy is written only through IsBusy, so every change re-evaluates the command
        /// predicates that read it.
        /// </summary>
        private bool _isOnline, _busy;
        private string _tunnelIp = "", _pin = "", _pinInput = "", _statusText = "", _lastSync = "";

        public ObservableCollection<FriendItem> Friends { get; } = new();
        public ObservableCollection<string> LogLines { get; } = new();

        public FriendsViewModel(ShellViewModel shell) : base(shell)
        {
            // Going online needs elevation and an unlocked add-on, and is blocked while a toggle
            // or add is in flight.
            ToggleOnlineCommand = new AsyncRelayCommand(ToggleOnlineAsync,
                canExecute: () => !_busy && IsElevated && IsAddonUnlocked);
            // The command needs at least four characters after trimming, while AddFriendAsync
            // itself only rejects an empty pin.
            AddFriendCommand = new AsyncRelayCommand(AddFriendAsync,
                canExecute: () => !_busy && IsOnline && PinInput.Trim().Length >= 4);
            // The copy commands are enabled only when there is text; CopyText repeats the empty
            // check for direct callers.
            CopyMyAddressCommand = new RelayCommand(() => CopyText(MyAddress),
                canExecute: () => !string.IsNullOrEmpty(MyAddress));
            CopyPinCommand = new RelayCommand(() => CopyText(Pin), canExecute: () => !string.IsNullOrEmpty(Pin));
            OpenLogCommand = new RelayCommand(OpenLogFolder);
            ClearLogCommand = new RelayCommand(() => LogLines.Clear());

            SubscribeCommand = new RelayCommand(() => OpenUrl(P2PAddon.BuyUrl(Loc.Language)));
            ContactCommand = new RelayCommand(() => OpenUrl("https://altetix.example"));
            // Licence commands are gated by _licenceBusy, not _busy, so activation or a check can
            // run while a connection attempt is in progress.
            ActivateCommand = new AsyncRelayCommand(ActivateAsync,
                canExecute: () => !_licenceBusy && KeyInput.Trim().Length > 0);
            CheckNowCommand = new AsyncRelayCommand(CheckNowAsync, canExecute: () => !_licenceBusy);

            // Assigned to the field directly because no binding exists yet during construction.
            _statusText = Loc.T("Fr.Status.Offline");

            // P2PAddon raises this static event; the handler refreshes licence bindings and may
            // take the page offline or refresh the registration.
            P2PAddon.StateChanged += OnLicenceChanged;

            // Auto-online only runs when the process is already elevated.
            if (Shell.Settings.P2PAutoOnline && IsElevated)
            {
                // Makes OnActivatedAsync skip its own friend load, so the boot start is the only
                // first start.
                _autoStarted = true;
                // Queued on the UI dispatcher: after a 3 second delay it starts the add-on and
                // goes online only if the add-on is unlocked and no toggle is running or already
                // done.
                Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(3000);
                    await P2PAddon.EnsureStartedAsync(Shell.Settings);
                    if (P2PAddon.IsUnlocked && !IsOnline && !_busy) await ToggleOnlineAsync();
                });
            }
        }

        public override string TitleKey => "Nav.Friends";
        public override string IconKey => "I.Link";
        public override bool RequiresConnection => false;

        public AsyncRelayCommand ToggleOnlineCommand { get; }
        public AsyncRelayCommand AddFriendCommand { get; }
        public RelayCommand CopyMyAddressCommand { get; }
        public RelayCommand CopyPinCommand { get; }
        public RelayCommand OpenLogCommand { get; }
        public RelayCommand ClearLogCommand { get; }

        public RelayCommand SubscribeCommand { get; }
        public RelayCommand ContactCommand { get; }
        public AsyncRelayCommand ActivateCommand { get; }
        public AsyncRelayCommand CheckNowCommand { get; }

        /// <summary>Raised with a title and a text for messages worth surfacing on their own.</summary>
        public event Action<string, string>? Attention;

        /// <summary>True in a shipped build.</summary>
        public static bool IsReleaseBuild => true;

        /// <summary>
        /// IsReleaseBuild returns true, so this is always false.
        /// </summary>
        public bool ShowDevTools => !IsReleaseBuild;

        /// <summary>
        /// Read live each time; nothing here notifies on change, so OnActivatedAsync raises it and
        /// NeedsAdmin explicitly.
        /// </summary>
        public bool IsElevated => ElevationManager.IsElevated;
        public bool NeedsAdmin => !IsElevated;

        /// <summary>True once the add-on is unlocked.</summary>
        public bool IsAddonUnlocked => P2PAddon.IsUnlocked;

        /// <summary>Connection controls only when elevated and unlocked.</summary>
        public bool ShowMain => IsElevated && IsAddonUnlocked;


        public bool IsOnline
        {
            get => _isOnline;
            private set
            {
                // Set returns false when the value is unchanged, which skips the dependent
                // notifications below.
                if (!Set(ref _isOnline, value)) return;
                Raise(nameof(OnlineButtonText));
                Raise(nameof(HasFriends));
                // Each friend's link display depends on whether this side is online, so every row
                // is told to refresh.
                foreach (var friend in Friends) friend.RaiseLink();
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Setting this re-evaluates the ToggleOnline and AddFriend predicates, which read _busy.
        /// </summary>
        public bool IsBusy
        {
            get => _busy;
            private set
            {
                if (Set(ref _busy, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Re-raised by the IsOnline setter and on language change, since the text depends on both.
        /// </summary>
        public string OnlineButtonText => Loc.T(IsOnline ? "Fr.GoOffline" : "Fr.GoOnline");

        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        public string LastSync
        {
            get => _lastSync;
            private set => Set(ref _lastSync, value);
        }

        public string Pin
        {
            get => _pin;
            private set
            {
                // Re-checks CopyPinCommand, which is enabled only when a pin exists.
                if (Set(ref _pin, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public string TunnelIp
        {
            get => _tunnelIp;
            private set
            {
                // MyAddress is derived from this value, so it is raised here and the copy command
                // re-checked.
                if (!Set(ref _tunnelIp, value)) return;
                Raise(nameof(MyAddress));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// What a friend types to connect. The port is appended when it is not 47989.
        /// </summary>
        public string MyAddress
        {
            get
            {
                // No tunnel address means nothing to share, and an empty result also disables
                // CopyMyAddressCommand.
                if (string.IsNullOrEmpty(TunnelIp)) return "";
                var port = ApolloLocator.BasePort();
                return port == ApolloLocator.DefaultBasePort ? TunnelIp : $"{TunnelIp}:{port}";
            }
        }

        /// <summary>
        /// Public setter for two-way binding; each change re-checks the AddFriend length rule.
        /// </summary>
        public string PinInput
        {
            get => _pinInput;
            set
            {
                if (Set(ref _pinInput, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool HasFriends => Friends.Count > 0;
        public string DeviceName => Environment.MachineName;

        public string ServerAddress
        {
            get => Shell.Settings.P2PServer;
            set
            {
                // Null becomes empty and whitespace is trimmed before the value is stored and
                // saved. ToggleOnlineAsync ignores this value in a release build and passes an
                // empty server.
                var trimmed = (value ?? "").Trim();
                Shell.Settings.P2PServer = trimmed;
                SettingsStore.Save(Shell.Settings);
                Raise(nameof(ServerAddress));
            }
        }

        public string ServerPlaceholder => "moonlight-handshake.example (built-in)";

        /// <summary>
        /// Persisted on each change but applied by ToggleOnlineAsync only when IsReleaseBuild is
        /// false.
        /// </summary>
        public bool ForceRelay
        {
            get => Shell.Settings.P2PForceRelay;
            set
            {
                Shell.Settings.P2PForceRelay = value;
                SettingsStore.Save(Shell.Settings);
                Raise(nameof(ForceRelay));
            }
        }

        /// <summary>
        /// Checked by the engine's Notification handler; when false, notifications raise no
        /// Attention event.
        /// </summary>
        public bool Popups
        {
            get => Shell.Settings.P2PPopups;
            set
            {
                Shell.Settings.P2PPopups = value;
                SettingsStore.Save(Shell.Settings);
                Raise(nameof(Popups));
            }
        }

        /// <summary>Go online at startup.</summary>
        public bool AutoOnline
        {
            // Within this class it is read only by the constructor, so a change takes effect the
            // next time the page model is built.
            get => Shell.Settings.P2PAutoOnline;
            set
            {
                Shell.Settings.P2PAutoOnline = value;
                SettingsStore.Save(Shell.Settings);
                Raise(nameof(AutoOnline));
            }
        }

        /// <summary>
        /// Elevation and the base port have no change notifications of their own, so activation
        /// raises the properties that depend on them.
        /// </summary>
        public override async Task OnActivatedAsync()
        {
            Raise(nameof(IsElevated));
            Raise(nameof(NeedsAdmin));
            Raise(nameof(ShowMain));
            Raise(nameof(MyAddress));
            Shell.Apps.Refresh();
            // RaiseLicence runs before and after starting the add-on, so the page shows the
            // current state while the start is awaited.
            RaiseLicence();

            if (IsElevated) await P2PAddon.EnsureStartedAsync(Shell.Settings);
            RaiseLicence();

            // Loads the friend list only for an offline, idle, unlocked and elevated page with an
            // empty list, and never after an auto-start.
            if (!ShowMain || IsOnline || _busy || Friends.Count > 0 || _autoStarted) return;
            // Load failures are swallowed; the page simply stays empty.
            try { await Engine().LoadFriendsAsync(); } catch { }
        }

        public void Shutdown()
        {
            // The field is cleared before disposing, so later calls see no engine and a second
            // Shutdown returns early.
            var engine = _engine;
            _engine = null;
            if (engine is null) return;
            try { engine.Dispose(); } catch { }
        }

        /// <summary>
        /// Handlers are attached once, when the engine is first created; each one runs its work on
        /// the UI thread through OnUi.
        /// </summary>
        private P2PEngine Engine()
        {
            if (_engine is not null) return _engine;
            var engine = new P2PEngine();
            engine.Event += (type, data) => OnUi(() => OnEngineEvent(type, data));
            engine.LogLine += (level, message) => OnUi(() => AddLog(level, message));
            engine.Notification += (title, text, warning) => OnUi(() =>
            {
                // With popups disabled, engine notifications are dropped entirely.
                if (!Popups) return;
                if (IsReleaseBuild)
                {
                    // The first word of the text is used as the peer name: "Desk connected" gives
                    // "Desk". The warning flag chooses the bridge texts over the direct texts.
                    var name = text.Split(' ', 2)[0];   // peer name comes first
                    Attention?.Invoke(Loc.T(warning ? "Fr.Pop.Bridge.Title" : "Fr.Pop.Direct.Title"),
                                      Loc.F(warning ? "Fr.Pop.Bridge.Body" : "Fr.Pop.Direct.Body", name));
                }
                else Attention?.Invoke(title, text);
            });
            _engine = engine;
            return engine;
        }

        // Engine events arrive on worker threads; the collections belong to the UI thread.
        private static void OnUi(Action action)
        {
            // Without a running Application or dispatcher the action is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            // Runs inline when already on the UI thread; otherwise it is queued without waiting
            // for it to finish.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        private async Task ToggleOnlineAsync()
        {
            // Guards re-entry for callers that bypass the command predicate, such as auto-start
            // and licence changes.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                var engine = Engine();
                if (IsOnline)
                {
                    StatusText = Loc.T("Fr.Status.GoingOffline");
                    // This path does not set IsOnline itself; online state changes arrive through
                    // engine events.
                    await Task.Run(engine.GoOfflineAsync);
                    return;
                }

                await P2PAddon.EnsureStartedAsync(Shell.Settings);
                // If the add-on is still locked, only the licence bindings are refreshed and the
                // page stays offline.
                if (!P2PAddon.IsUnlocked) { RaiseLicence(); return; }

                // Release builds send an empty server address and never force relay, whatever the
                // settings hold.
                engine.Options.ServerAddress = IsReleaseBuild ? "" : ServerAddress;
                engine.Options.ForceRelay = !IsReleaseBuild && ForceRelay;
                StatusText = Loc.T("Fr.Status.Connecting");
                await Task.Run(engine.GoOnlineAsync);
                // The "online" event sets the Online status; if the engine did not come online,
                // the Connecting text is replaced here.
                if (!engine.IsOnline) StatusText = Loc.T("Fr.Status.Offline");
            }
            finally { IsBusy = false; }
        }

        private async Task AddFriendAsync()
        {
            // The pin is trimmed before sending, and PinInput is cleared only if the engine call
            // completes without throwing.
            var pin = PinInput.Trim();
            if (pin.Length == 0 || _engine is null) return;
            IsBusy = true;
            try
            {
                await Task.Run(() => _engine.AddFriendAsync(pin));
                PinInput = "";
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Removal requires an online engine and a confirmed dialog. The Friends list is not
        /// changed here; the "friendRemoved" event removes the row.
        /// </summary>
        internal async Task RemoveFriendAsync(FriendItem friend)
        {
            if (_engine is null || !IsOnline) return;
            var ok = await Shell.ConfirmAsync(Loc.T("Fr.Remove.Title"),
                                              Loc.F("Fr.Remove.Body", friend.Name),
                                              Loc.T("Fr.Remove.Confirm"), danger: true);
            if (!ok) return;
            await Task.Run(() => _engine.RemoveFriendAsync(friend.ClientId));
        }

        /// <summary>
        /// Only sends the request; the "friendAllowUpdated" event applies the resulting state to
        /// the row.
        /// </summary>
        internal async Task SetAllowedAsync(FriendItem friend, bool allowed)
        {
            if (_engine is null || !IsOnline) return;
            await Task.Run(() => _engine.SetFriendAllowAsync(friend.ClientId, allowed));
        }

        internal void CopyText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Clipboard failures are swallowed, and the success notice is shown only if SetText
            // does not throw.
            try { System.Windows.Clipboard.SetText(text); Shell.Notify(Loc.F("Fr.Copied", text), NoticeKind.Success); }
            catch { }
        }

        private void OpenLogFolder()
        {
            try
            {
                // The logs folder is created first so that opening it does not fail on a fresh
                // install.
                var dir = Path.Combine(P2PEngine.DataDir, "logs");
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        private void AddLog(string level, string message)
        {
            // The level argument is not shown; each line gets a local HH:mm:ss stamp, and the loop
            // removes lines from the front until at most MaxLogLines remain.
            LogLines.Add($"{DateTime.Now:HH:mm:ss}  {message}");
            while (LogLines.Count > MaxLogLines) LogLines.RemoveAt(0);
        }

        // ---------- engine events ----------

        private void OnEngineEvent(string type, JsonObject data)
        {
            // Event types not listed here are ignored.
            switch (type)
            {
                case "online":
                    // IsOnline is set first, so its setter refreshes friend links before peers are
                    // merged.
                    IsOnline = true;
                    TunnelIp = Str(data, "tunnelIp");
                    Pin = Str(data, "pin");
                    StatusText = Loc.T("Fr.Status.Online");
                    UpdatePeers(data["peers"] as JsonArray);
                    break;

                case "offline":
                    IsOnline = false;
                    Pin = "";
                    LastSync = "";
                    StatusText = Loc.T("Fr.Status.Offline");
                    // Going offline keeps the friend rows but clears every link.
                    foreach (var friend in Friends) friend.Link = null;
                    break;

                case "peersUpdated":
                    UpdatePeers(data["peers"] as JsonArray);
                    break;

                case "peerLink":
                    // Events for peers not in the list are ignored.
                    if (Find(Str(data, "peerId")) is { } bridged) bridged.Link = Str(data, "link");
                    break;

                case "p2pUpgraded":
                    if (Find(Str(data, "peerId")) is { } upgraded) upgraded.Link = "direct";
                    break;

                case "friendAllowUpdated":
                    if (Find(Str(data, "friendId")) is { } permitted)
                        permitted.SetAllowedQuiet(data["allowed"]?.GetValue<bool>() ?? true);
                    break;

                case "friendAdded":
                    Shell.Notify(Loc.F("Fr.Added", Str(data, "friendName")), NoticeKind.Success);
                    break;

                case "friendRemoved":
                    if (Find(Str(data, "friendId")) is { } removed)
                    {
                        Friends.Remove(removed);
                        Raise(nameof(HasFriends));
                    }
                    break;

                case "updateField":
                    // Only the "heartbeatStatus" field is used, and it sets the last-sync text.
                    if (Str(data, "id") == "heartbeatStatus") LastSync = Str(data, "text");
                    break;

                case "error":
                    var message = Str(data, "message");
                    // The text after the prefix is the refusal code, for example
                    // "licence_required:stale" gives "stale"; the handler runs without being
                    // awaited.
                    if (message.StartsWith("licence_required:", StringComparison.Ordinal))
                        _ = HandleLicenceRefusedAsync(message["licence_required:".Length..]);
                    else
                        Shell.Notify(message, NoticeKind.Error);
                    break;
            }
        }


        // ---------- Licence ----------

        private static LicenseState Lic => P2PAddon.State;

        public bool IsLocked => !P2PAddon.IsUnlocked;
        /// <summary>
        /// Unknown and NeedsInternet both count as a licence check still in progress.
        /// </summary>
        public bool IsChecking => Lic.Status is LicenseStatus.Unknown or LicenseStatus.NeedsInternet;

        /// <summary>
        /// A subscription past PaidUntilUtc shows the grace text with ExpiresUtc; a subscription
        /// still within PaidUntilUtc shows that date; any other Licensed state shows the plain
        /// text. Statuses without their own case show the state's Title, or the checking text when
        /// it is blank.
        /// </summary>
        public string LicenceHeadline => Lic.Status switch
        {
            LicenseStatus.Unknown      => Loc.T("Fr.Lic.Checking"),
            LicenseStatus.Trial        => Loc.F("Fr.Lic.Trial", Lic.TrialDaysLeft),
            LicenseStatus.Licensed     => Lic.IsSubscription && Lic.PaidUntilUtc is { } g
                                             && DateTime.UtcNow > g
                                             ? Loc.F("Fr.Lic.Grace", LocalDate(Lic.ExpiresUtc))
                                             : Lic.IsSubscription && Lic.PaidUntilUtc is { } p
                                             ? Loc.F("Fr.Lic.PaidUntil", LocalDate(p))
                                             : Loc.T("Fr.Lic.Licensed"),
            _                          => string.IsNullOrWhiteSpace(Lic.Title)
                                              ? Loc.T("Fr.Lic.Checking") : Lic.Title,
        };

        /// <summary>
        /// Trial-ended and expired states add the free-use note below the state's message; Licensed
        /// shows nothing.
        /// </summary>
        public string LicenceDetail => Lic.Status switch
        {
            LicenseStatus.Unknown      => Loc.T("Fr.Lic.CheckingHint"),
            LicenseStatus.Trial        => Loc.T("Fr.Lic.TrialPrice"),
            LicenseStatus.Licensed     => "",
            LicenseStatus.TrialEnded or LicenseStatus.Expired
                                       => Lic.Message + "\n" + Loc.T("Fr.Lic.FreeNote"),
            _                          => Lic.Message,
        };
        /// <summary>True when the buy button renews an existing licence.</summary>
        private bool IsRenewal => Lic.Status == LicenseStatus.Expired
            || (Lic.Status == LicenseStatus.Licensed && Lic.IsSubscription);

        public bool HasLicenceDetail => !string.IsNullOrWhiteSpace(LicenceDetail);

        /// <summary>
        /// Subscribe is offered during the trial, after it ends, after expiry, and to current
        /// subscribers for renewal.
        /// </summary>
        public bool ShowSubscribe => Lic.Status is LicenseStatus.Trial or LicenseStatus.TrialEnded or LicenseStatus.Expired
            || (Lic.Status == LicenseStatus.Licensed && Lic.IsSubscription);
        public string SubscribeText => Loc.T(IsRenewal ? "Fr.Lic.Renew" : "Fr.Lic.Subscribe");
        public bool ShowRenewHint => ShowSubscribe;

        public bool ShowKeyBox => Lic.Status is LicenseStatus.Trial or LicenseStatus.TrialEnded
            or LicenseStatus.Licensed or LicenseStatus.Expired
            or LicenseStatus.NoInternet or LicenseStatus.NeedsInternet
            or LicenseStatus.Error;
        public bool ShowContact => Lic.Status is LicenseStatus.Licensed
            or LicenseStatus.Expired
            or LicenseStatus.NoInternet;
        /// <summary>
        /// Hidden only for the Unlocked status.
        /// </summary>
        public bool ShowCheckNow => Lic.Status != LicenseStatus.Unlocked;

        public string LicenceSmallPrint
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(Lic.KeyMasked)) parts.Add(Loc.F("Fr.Lic.Key", Lic.KeyMasked));
                if (!string.IsNullOrEmpty(Lic.EmailMasked)) parts.Add(Lic.EmailMasked);
                // The moves count is shown only alongside a key and when MovesLeft is zero or
                // more, so a negative value hides it.
                if (Lic.MovesLeft >= 0 && !string.IsNullOrEmpty(Lic.KeyMasked))
                    parts.Add(Loc.F("Fr.Lic.Moves", Lic.MovesLeft));
                var device = P2PAddon.ShortDeviceId;
                if (device.Length > 0) parts.Add(Loc.F("Fr.Lic.Pc", device));
                // Each part is isolated as one bidi unit so its direction cannot reorder
                // the separators around it.
                return string.Join("  ·  ", parts.Select(p => "\u2068" + p + "\u2069"));
            }
        }

        public string KeyInput
        {
            get => _keyInput;
            set { if (Set(ref _keyInput, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
        }

        public string? LicenceMessage
        {
            get => _licenceMessage;
            private set => Set(ref _licenceMessage, value);
        }

        private string? _licenceMessage;
        /// <summary>
        /// Set by ActivateAsync and CheckNowAsync for their duration; it disables both licence
        /// commands.
        /// </summary>
        private bool _licenceBusy;
        private string _keyInput = "";
        private bool _autoStarted;     // one-shot: boot already owns the first start
        private bool _retriedStale;    // one-shot: a stale refusal gets one immediate retry

        /// <summary>
        /// Null prints a dash; otherwise the date is shown in local time as yyyy-MM-dd in the
        /// invariant culture.
        /// </summary>
        private static string LocalDate(DateTime? utc) => utc is { } u
            ? u.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "—";

        /// <summary>
        /// Every listed property reads P2PAddon.State live, so all of them are raised together and
        /// the commands re-checked.
        /// </summary>
        private void RaiseLicence()
        {
            foreach (var n in new[] { nameof(IsLocked), nameof(IsChecking), nameof(IsAddonUnlocked),
                                      nameof(ShowMain), nameof(LicenceHeadline),
                                      nameof(LicenceDetail), nameof(HasLicenceDetail),
                                      nameof(ShowSubscribe), nameof(SubscribeText), nameof(ShowRenewHint),
                                      nameof(ShowKeyBox), nameof(ShowContact), nameof(ShowCheckNow),
                                      nameof(LicenceSmallPrint) }) Raise(n);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void OnLicenceChanged(LicenseState state)
        {
            RaiseLicence();
            // Go offline when the licence no longer allows it; otherwise refresh the registration.
            if (!state.IsAllowed && IsOnline && !_busy) _ = ToggleOnlineAsync();
            else if (state.IsAllowed && IsOnline)
            {
                var engine = _engine;
                if (engine is not null) _ = Task.Run(engine.RefreshRegistrationAsync);
            }

            // Trial notices appear only after the settings flag FriendsLicenceStarted is true.
            if (!Shell.Settings.FriendsLicenceStarted) return;

            // Each notice is shown once: its flag is saved before raising Attention, so later
            // changes and restarts skip it. With 3 or fewer trial days left the warning fires; at
            // 4 it does not.
            if (state.Status == LicenseStatus.Trial && state.TrialDaysLeft <= 3
                && !Shell.Settings.FriendsTrialWarned)
            {
                Shell.Settings.FriendsTrialWarned = true;
                SettingsStore.Save(Shell.Settings);
                Attention?.Invoke(Loc.T("Fr.Lic.Note3Title"),
                    Loc.F("Fr.Lic.Note3", state.TrialDaysLeft));
            }
            else if (state.Status == LicenseStatus.TrialEnded
                && !Shell.Settings.FriendsTrialEndedNoted)
            {
                Shell.Settings.FriendsTrialEndedNoted = true;
                SettingsStore.Save(Shell.Settings);
                Attention?.Invoke(Loc.T("Fr.Lic.NoteEndTitle"), Loc.T("Fr.Lic.NoteEnd"));
            }
        }

        private async Task ActivateAsync()
        {
            // The flag is set and the predicates re-checked before any await, so the command
            // disables at once.
            _licenceBusy = true;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            try
            {
                await P2PAddon.EnsureStartedAsync(Shell.Settings);
                var result = await P2PAddon.ActivateAsync(KeyInput);
                LicenceMessage = result.Message;
                // The key box is cleared only on success, so a rejected key stays for correction.
                if (result.Success) KeyInput = "";
            }
            finally
            {
                // The finally block always releases the flag and refreshes bindings, even when
                // activation throws.
                _licenceBusy = false;
                RaiseLicence();
            }
        }

        private async Task CheckNowAsync()
        {
            _licenceBusy = true;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            try
            {
                await P2PAddon.EnsureStartedAsync(Shell.Settings);
                var state = await P2PAddon.RefreshAsync();
                // The message is cleared when the licence allows use, and shows the refusal reason
                // otherwise.
                LicenceMessage = state.IsAllowed ? null : state.Message;
            }
            finally
            {
                _licenceBusy = false;
                RaiseLicence();
            }
        }

        /// <summary>
        /// Handles a registration refused for licence reasons: refreshes the licence and,
        /// for a stale refusal, retries going online once before warning.
        /// </summary>
        private async Task HandleLicenceRefusedAsync(string code)
        {
            // Registration was refused, so the status is reset and the licence refreshed before
            // deciding whether to retry.
            StatusText = Loc.T("Fr.Status.Offline");
            await P2PAddon.RefreshAsync();
            RaiseLicence();
            if (code == "stale" && !_retriedStale && P2PAddon.IsUnlocked)
            {
                _retriedStale = true;
                // Waits up to 50 × 200 ms = 10 s for an in-flight toggle to finish before
                // retrying.
                for (var i = 0; i < 50 && IsBusy; i++) await Task.Delay(200);
                if (!IsOnline) await ToggleOnlineAsync();
                // Success clears the flag so a later stale refusal retries again; after a failed
                // retry the flag stays set, and the next stale refusal goes straight to the
                // warning.
                if (IsOnline) _retriedStale = false;
                return;
            }
            _retriedStale = false;
            Shell.Notify(Loc.T("Fr.Lic.ServerRefused"), NoticeKind.Warning);
        }

        private static void OpenUrl(string url)
        {
            // Shell execution opens the URL with the system's default handler; failures are
            // swallowed.
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        // ---------- Peers ----------

        private void UpdatePeers(JsonArray? peers)
        {
            // A missing or non-array "peers" value leaves the list untouched.
            if (peers is null) return;

            // Case-insensitive, matching Find, so IDs that differ only in case map to one row.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in peers)
            {
                if (node is not JsonObject peer) continue;
                // Only entries marked as friends are kept, and the local device is skipped.
                if (!(peer["isFriend"]?.GetValue<bool>() ?? false)) continue;
                if (peer["isSelf"]?.GetValue<bool>() ?? false) continue;

                var id = Str(peer, "clientId");
                // Entries without a client ID cannot be matched and are skipped.
                if (id.Length == 0) continue;

                seen.Add(id);
                var friend = Find(id);
                if (friend is null)
                {
                    friend = new FriendItem(this, id);
                    Friends.Add(friend);
                }

                var name = Str(peer, "deviceName");
                // The client ID stands in for the name when "deviceName" is empty.
                friend.Name = name.Length > 0 ? name : id;

                var ip = Str(peer, "assignedIp");
                // An absent IP keeps the previous value instead of blanking it.
                if (ip.Length > 0) friend.TunnelIp = ip;

                friend.IsOnline = peer["isOnline"]?.GetValue<bool>() ?? false;
                // A missing "allowsMe" counts as true; an offline friend also loses its link.
                friend.AllowsMe = peer["allowsMe"]?.GetValue<bool>() ?? true;
                if (!friend.IsOnline) friend.Link = null;
            }

            // Rows missing from this snapshot are removed; ToList copies them first so Friends is
            // not changed while being enumerated.
            foreach (var stale in Friends.Where(f => !seen.Contains(f.ClientId)).ToList())
                Friends.Remove(stale);

            // Online friends first, then by name.
            var ordered = Friends.OrderByDescending(f => f.IsOnline).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Rows are moved into place rather than cleared and re-added, so existing FriendItem
            // objects keep their identity. For example, [Bo offline, Al online] becomes [Al, Bo]
            // with one Move.
            for (var i = 0; i < ordered.Count; i++)
            {
                var from = Friends.IndexOf(ordered[i]);
                if (from != i) Friends.Move(from, i);
            }

            Raise(nameof(HasFriends));
        }

        /// <summary>
        /// Linear, case-insensitive lookup; returns null when no row matches.
        /// </summary>
        private FriendItem? Find(string id)
            => Friends.FirstOrDefault(f => string.Equals(f.ClientId, id, StringComparison.OrdinalIgnoreCase));

        private static string Str(JsonObject o, string key)
        {
            try
            {
                var node = o[key];
                // String values come back unchanged, other nodes through ToString (the number 5
                // gives "5"), and a missing key gives an empty string.
                return node is JsonValue value && value.TryGetValue<string>(out var text)
                    ? text
                    : node?.ToString() ?? "";
            }
            catch { return ""; }
        }

        protected override void OnLanguageChanged()
        {
            base.OnLanguageChanged();
            Raise(nameof(OnlineButtonText));
            // The status text is rebuilt from IsOnline, so a transient Connecting text is replaced
            // by Online or Offline.
            StatusText = Loc.T(IsOnline ? "Fr.Status.Online" : "Fr.Status.Offline");
            foreach (var friend in Friends) friend.RaiseLink();
            RaiseLicence();
        }
    }
}
