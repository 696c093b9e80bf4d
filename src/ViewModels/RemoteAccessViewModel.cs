/*
 * Backs the page that points a dynamic-DNS host name at this PC, keeps it updated, and shows what
 * to type into Moonlight. Activation loads the saved DnsConfig once, when the app runs elevated,
 * and then refreshes live status at most every 30 seconds. Saving validates the name and token,
 * proves them with a real provider update, encrypts the token, and then writes config, state and
 * log. A home lock ties updates to one router, keyed by a gateway fingerprint held in _currentMac.
 * The _busy flag disables most commands while any long operation runs. The background-updater
 * toggle stays in sync with the scheduled task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorraVan.Core;
using DorraVan.Models;
using DorraVan.Services;
using DorraVan.Services.RemoteAccess;

namespace DorraVan.ViewModels;

/// <summary>
/// The "connect from anywhere" page. Points a free DuckDNS name at the house and
/// keeps it pointed there, so the Moonlight apps work from any network with
/// nothing to type but the name.
/// </summary>
public sealed class RemoteAccessViewModel : PageViewModel
{
    private bool _apolloFound;
    /// <summary>
    /// Re-read from ApolloLocator by RefreshPorts on every activation and status refresh, so a port
    /// change elsewhere shows up without a restart.
    /// </summary>
    private int _basePort = ApolloLocator.DefaultBasePort;
    private DnsConfig? _config;
    /// <summary>
    /// With IsConfigured, picks the view: setup when nothing is configured or while editing, status
    /// otherwise.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Set on the first elevated activation so the config is loaded and the background task taken
    /// over only once per page instance.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// MinValue makes the first elevated activation always count as overdue for a status refresh.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;
    private bool _busy;
    private bool _backgroundEnabled;
    /// <summary>
    /// True only while SyncBackground writes BackgroundEnabled, so code reflecting the real task
    /// state does not trigger an install or removal.
    /// </summary>
    private bool _syncingBackground;

    private string _provider = "duckdns";
    private string _nameInput = "";
    private string _tokenInput = "";
    private bool _useIPv6;

    private LinkState _statusState = LinkState.Idle;
    private string _statusText = "";
    private string _statusDetail = "";
    private bool _statusDetailFailed;
    /// <summary>
    /// The current network's gateway fingerprint, compared with the stored HomeGatewayMac; it stays
    /// null until RefreshStatusAsync or RefreshNetworkAsync runs.
    /// </summary>
    private string? _currentMac;

    private string? _message;
    private LinkState _messageState = LinkState.Idle;
    private string? _setupMessage;
    private LinkState _setupMessageState = LinkState.Idle;

    // A DuckDNS name is one label. A full domain is a dotted host name.
    private static readonly System.Text.RegularExpressions.Regex DuckName =
        new(@"^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$");
    /// <summary>
    /// Needs at least one dot and an alphabetic top-level part of two or more letters:
    /// "gaming.example.com" matches, "gaming" does not. Input is lowercased before matching, so
    /// capitals never reach either pattern.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FullName =
        new(@"^([a-z0-9-]+\.)+[a-z]{2,}$");

    /// <summary>
    /// Most commands are disabled while _busy is set, and those acting on an existing setup also
    /// need IsConfigured. IsBusy re-queries these predicates whenever it changes.
    /// </summary>
    public RemoteAccessViewModel(ShellViewModel shell) : base(shell)
    {
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !_busy);
        UpdateNowCommand = new AsyncRelayCommand(UpdateNowAsync, () => !_busy && IsConfigured);
        RefreshCommand = new AsyncRelayCommand(RefreshStatusAsync, () => !_busy && IsConfigured);
        EditCommand = new RelayCommand(BeginEdit, () => !_busy);
        CancelEditCommand = new RelayCommand(CancelEdit, () => !_busy);
        CopyAddressCommand = new RelayCommand(CopyAddress, () => IsConfigured);
        OpenLogCommand = new RelayCommand(OpenLog);
        // Provider is read when the command runs, so the token page follows the radio button
        // currently selected.
        GetTokenCommand = new RelayCommand(() => OpenInBrowser(DnsProviders.TokenUrl(Provider)));
        RemoveCommand = new AsyncRelayCommand(RemoveAsync, () => !_busy && IsConfigured);
        LockHereCommand = new AsyncRelayCommand(LockHereAsync, () => !_busy && IsConfigured);

        RefreshPorts();
    }

    public override string TitleKey => "Nav.Remote";
    public override string TourId => "remote";
    public override string IconKey => "I.Globe";
    public override async Task OnActivatedAsync()
    {
        RefreshPorts();
        RaiseModes();

        // Without elevation nothing is loaded; NeedsAdmin is raised by RaiseModes above so the
        // page can ask for admin rights.
        if (!IsElevated)
        {
            return;
        }

        if (!_loaded)
        {
            _loaded = true;
            LoadConfig();
            await TakeOverBackgroundTaskAsync();
        }

        // Throttles network checks: coming back to the page 10 seconds after a refresh skips it,
        // and coming back after 31 seconds runs it again.
        if (IsConfigured &&
            DateTime.UtcNow - _lastRefresh > TimeSpan.FromSeconds(30))
        {
            await RefreshStatusAsync();
        }
    }
    public override bool RequiresConnection => false;

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand UpdateNowCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public RelayCommand CopyAddressCommand { get; }
    public RelayCommand OpenLogCommand { get; }
    public RelayCommand GetTokenCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }
    public AsyncRelayCommand LockHereCommand { get; }
    public bool IsElevated => ElevationManager.IsElevated;
    public bool NeedsAdmin => !IsElevated;
    /// <summary>
    /// A config counts as set up only once it has a host name; a loaded config without one shows
    /// the setup view.
    /// </summary>
    public bool IsConfigured => _config?.Hostname is not null;
    public bool ShowSetup => IsElevated && (!IsConfigured || _editing);
    public bool ShowStatus => IsElevated && IsConfigured && !_editing;
    public bool ShowCancel => IsConfigured;
    public string SetupTitle =>
        Loc.T(IsConfigured ? "Rem.SetupTitle.Change" : "Rem.SetupTitle.New");

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // WPF caches CanExecute results, so without this requery the buttons would stay greyed
            // or enabled after an operation ends.
            if (Set(ref _busy, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    // ---- What to type into Moonlight ---------------------------------------

    /// <summary>The one string that goes into every Moonlight app.</summary>
    public string MoonlightAddress
    {
        get
        {
            var host = _config?.Hostname;
            if (host is null)
            {
                return "";
            }

            // The port is appended only when it differs from the default: host
            // "gamerhome.duckdns.org" with base port 50000 gives "gamerhome.duckdns.org:50000".
            return _basePort == ApolloLocator.DefaultBasePort ? host : $"{host}:{_basePort}";
        }
    }

    public string ServiceName =>
        _config is null ? "—" : DnsProviders.DisplayName(_config.Provider);

    /// <summary>
    /// Every port is an offset from the base port. For base 50000 this reads TCP 49995, 50000,
    /// 50021 and UDP 50009–50011, 50013, 50021.
    /// </summary>
    public string PortsText =>
        $"TCP {_basePort - 5}, {_basePort}, {_basePort + 21}     UDP {_basePort + 9}–{_basePort + 11}, {_basePort + 13}, {_basePort + 21}";

    public string PortsNote =>
        !_apolloFound
            ? Loc.T("Rem.Ports.NoApollo")
            : _basePort == ApolloLocator.DefaultBasePort
                ? Loc.T("Rem.Ports.Default")
                : Loc.F("Rem.Ports.Custom", _basePort);

    // ---- Home lock ---------------------------------------------------------

    public bool HasHomeLock => _config?.HomeGatewayMac is not null;
    /// <summary>
    /// Compares the stored gateway with _currentMac, so the result is only as fresh as the last
    /// fingerprint refresh.
    /// </summary>
    public bool IsOnHomeNetwork =>
        HomeNetwork.IsHome(_config?.HomeGatewayMac, _currentMac);
    /// <summary>
    /// At most one of ShowLockOff, ShowLockOn and ShowLockAway is true, and exactly one when
    /// configured: no lock, lock present and at home, lock present and away.
    /// </summary>
    public bool ShowLockOff => IsConfigured && !HasHomeLock;
    public bool ShowLockOn => IsConfigured && HasHomeLock && IsOnHomeNetwork;
    public bool ShowLockAway => IsConfigured && HasHomeLock && !IsOnHomeNetwork;
    /// <summary>
    /// Shows the router IP beside the MAC when one was stored, and only the MAC otherwise.
    /// </summary>
    public string HomeLockDetail =>
        _config?.HomeGatewayMac is not { } mac
            ? ""
            : _config.HomeGatewayIp is { } ip
                ? Loc.F("Rem.Lock.Router", ip, mac)
                : Loc.F("Rem.Lock.RouterMac", mac);

    // ---- Live status -------------------------------------------------------

    public LinkState StatusState
    {
        get => _statusState;
        private set
        {
            if (Set(ref _statusState, value))
            {
                // ShowTroubleshooting is computed from StatusState, so it has to be raised
                // whenever the state changes.
                Raise(nameof(ShowTroubleshooting));
            }
        }
    }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string StatusDetail { get => _statusDetail; private set => Set(ref _statusDetail, value); }
    public bool StatusDetailFailed { get => _statusDetailFailed; private set => Set(ref _statusDetailFailed, value); }

    public bool ShowTroubleshooting =>
        StatusState is LinkState.Bad or LinkState.Poor;

    public bool BackgroundEnabled
    {
        get => _backgroundEnabled;
        // A user flip starts ToggleBackgroundAsync without awaiting it. Writes made through
        // SyncBackground only update the box.
        set
        {
            if (_backgroundEnabled == value)
            {
                return;
            }

            _backgroundEnabled = value;
            Raise();
            if (!_syncingBackground)
            {
                _ = ToggleBackgroundAsync(value);
            }
        }
    }

    // ---- Messages ----------------------------------------------------------

    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public LinkState MessageState
    {
        get => _messageState;
        private set => Set(ref _messageState, value);
    }

    // ---- Editor fields -----------------------------------------------------

    public string Provider
    {
        get => _provider;
        private set
        {
            // Nothing is raised when the value is unchanged. Otherwise every provider-dependent
            // label and radio flag is refreshed together.
            if (!Set(ref _provider, value))
            {
                return;
            }

            Raise(nameof(IsDuckDns));
            Raise(nameof(IsDynv6));
            Raise(nameof(IsCloudflare));
            Raise(nameof(ServiceHint));
            Raise(nameof(NamePlaceholder));
            Raise(nameof(ShowSuffix));
            Raise(nameof(TokenPlaceholder));
        }
    }

    public bool IsDuckDns
    {
        get => Provider == "duckdns";
        // Only a true value acts, because the radio button being unchecked must not reset the
        // provider; the same holds for the two setters below.
        set { if (value) Provider = "duckdns"; }
    }

    public bool IsDynv6
    {
        get => Provider == "dynv6";
        set { if (value) Provider = "dynv6"; }
    }

    public bool IsCloudflare
    {
        get => Provider == "cloudflare";
        set { if (value) Provider = "cloudflare"; }
    }

    /// <summary>
    /// Any provider other than dynv6 or cloudflare gets the DuckDNS hint, matching the default used
    /// by LoadFields.
    /// </summary>
    public string ServiceHint => Provider switch
    {
        "dynv6" => Loc.T("Rem.Hint.Dynv6"),
        "cloudflare" => Loc.T("Rem.Hint.Cloudflare"),
        _ => Loc.T("Rem.Hint.DuckDns")
    };

    public string NamePlaceholder => Provider switch
    {
        "dynv6" => "gamerhome.dynv6.net",
        "cloudflare" => "gaming.yourdomain.com",
        _ => "gamerhome"
    };

    public bool ShowSuffix => Provider == "duckdns";

    /// <summary>For DuckDNS this is the label only (".duckdns.org" is added); for
    /// the other providers it is the whole host name.</summary>
    public string NameInput
    {
        get => _nameInput;
        // Null from the binding becomes "", so Trim and Length in SaveAsync never see null.
        set => Set(ref _nameInput, value ?? "");
    }

    public string TokenInput
    {
        get => _tokenInput;
        set
        {
            if (Set(ref _tokenInput, value ?? ""))
            {
                Raise(nameof(TokenIsEmpty));
            }
        }
    }

    public bool TokenIsEmpty => TokenInput.Length == 0;

    /// <summary>
    /// "Saved" appears only when the stored token belongs to the selected provider, the same rule
    /// SaveAsync uses to reuse it, so switching provider asks for a new token.
    /// </summary>
    public string TokenPlaceholder =>
        _config?.Token is not null && _config.Provider == Provider
            ? Loc.T("Rem.Token.Saved")
            : Loc.T("Rem.Token.Paste");

    public bool UseIPv6
    {
        get => _useIPv6;
        set => Set(ref _useIPv6, value);
    }

    public string? SetupMessage
    {
        get => _setupMessage;
        private set => Set(ref _setupMessage, value);
    }

    public LinkState SetupMessageState
    {
        get => _setupMessageState;
        private set => Set(ref _setupMessageState, value);
    }

    // ---- Loading -----------------------------------------------------------

    private static string? BackgroundExe =>
        File.Exists(InstallManager.InstalledExe) ? InstallManager.InstalledExe : null;

    private void RefreshPorts()
    {
        _apolloFound = ApolloLocator.IsInstalled;
        _basePort = ApolloLocator.BasePort();

        Raise(nameof(MoonlightAddress));
        Raise(nameof(PortsText));
        Raise(nameof(PortsNote));
    }

    /// <summary>
    /// A config that fails to load is treated as absent, which brings back the setup view with the
    /// error shown above the form.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            _config = DnsConfig.Load();
        }
        catch (Exception ex)
        {
            _config = null;
            SaySetup(Loc.F("Rem.Msg.Damaged", ex.Message), LinkState.Bad);
        }

        LoadFields();
        RaiseModes();
    }

    /// <summary>
    /// The token box is always cleared: the stored secret is never put back into the UI, and an
    /// empty box keeps it at save time. DuckDNS shows only the label and other providers the full
    /// host name.
    /// </summary>
    private void LoadFields()
    {
        Provider = _config?.Provider ?? "duckdns";
        NameInput = _config is null
            ? ""
            : Provider == "duckdns" ? _config.Name ?? "" : _config.Hostname ?? "";
        UseIPv6 = _config?.UseIPv6 ?? false;
        TokenInput = "";
        Raise(nameof(TokenPlaceholder));
    }

    /// <summary>
    /// If a background updater task exists but runs a different program, points
    /// it at the installed app instead.
    /// </summary>
    private async Task TakeOverBackgroundTaskAsync()
    {
        if (!IsConfigured || BackgroundExe is not { } exe)
        {
            return;
        }

        try
        {
            var took = await Task.Run(() =>
            {
                if (!ColdLinkScheduler.Exists() ||
                    string.Equals(ColdLinkScheduler.Command(), exe, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                ColdLinkScheduler.Install(exe);
                ColdLinkStore.Log($"Background updater now runs from ColdStream ({exe}).");
                return true;
            });

            if (took)
            {
                Say(Loc.T("Rem.Msg.TookOver"), LinkState.Good);
            }
        }
        catch (Exception ex)
        {
            Say(Loc.F("Rem.Msg.TakeOverFailed", ex.Message), LinkState.Poor);
        }
    }

    // ---- Status ------------------------------------------------------------

    private async Task RefreshStatusAsync()
    {
        RefreshPorts();

        if (_config?.Hostname is not { } host)
        {
            return;
        }

        _lastRefresh = DateTime.UtcNow;
        StatusState = LinkState.Waiting;
        StatusText = Loc.T("Rem.State.Checking");

        var publicTask = DnsNet.PublicIpAsync();
        var dnsTask = DnsNet.ResolveAAsync(host);
        var taskTask = Task.Run(ColdLinkScheduler.Exists);
        var macTask = Task.Run(HomeNetwork.Fingerprint);

        await Task.WhenAll(publicTask, dnsTask, taskTask, macTask);
        _currentMac = macTask.Result;
        RaiseLock();
        var publicIp = publicTask.Result;
        var dnsIp = dnsTask.Result;
        var taskExists = taskTask.Result;

        (LinkState state, string text) status;
        if (publicIp is null)
        {
            status = (LinkState.Bad, Loc.T("Rem.State.Offline"));
        }
        else if (dnsIp is null)
        {
            status = (LinkState.Poor, Loc.T("Rem.State.NotFound"));
        }
        else if (dnsIp == publicIp)
        {
            status = (LinkState.Good, Loc.F("Rem.State.Working", publicIp));
        }
        else
        {
            status = (LinkState.Poor, taskExists
                ? Loc.F("Rem.State.Stale", dnsIp, publicIp, ColdLink.IntervalMinutes)
                : Loc.F("Rem.State.StaleManual", dnsIp, publicIp));
        }

        StatusState = status.state;
        StatusText = status.text;

        // A recorded error takes precedence over a success time, and the detail turns red through
        // StatusDetailFailed only in that case.
        var state = DnsState.Load();
        StatusDetailFailed = state.LastError is not null;
        StatusDetail = state.LastError is not null
            ? $"{ServiceName} · last update failed: {state.LastError}"
            : state.LastSuccess is not null
                ? $"{ServiceName} · updated {DnsUpdater.ParseDate(state.LastSuccess):g}"
                : $"{ServiceName} · not updated yet";

        // The toggle reflects whether the task really exists, without installing or removing
        // anything.
        SyncBackground(taskExists);
    }

    // ---- Editing / saving --------------------------------------------------

    private void BeginEdit()
    {
        // Entering and leaving edit mode both reload the fields from the saved config, so unsaved
        // typing is discarded.
        _editing = true;
        LoadFields();
        SaySetup(null, LinkState.Idle);
        RaiseModes();
    }

    private void CancelEdit()
    {
        _editing = false;
        LoadFields();
        SaySetup(null, LinkState.Idle);
        RaiseModes();
    }

    private async Task SaveAsync()
    {
        var config = new DnsConfig { Provider = Provider, UseIPv6 = UseIPv6 };

        // " GamerHome.DuckDNS.org " becomes "gamerhome.duckdns.org", then "gamerhome" after the
        // suffix is cut, and the host name is rebuilt as "gamerhome.duckdns.org".
        var name = NameInput.Trim().ToLowerInvariant();
        if (config.Provider == "duckdns")
        {
            if (name.EndsWith(".duckdns.org", StringComparison.Ordinal))
            {
                name = name[..^".duckdns.org".Length];
            }

            if (!DuckName.IsMatch(name))
            {
                SaySetup(Loc.T("Rem.Msg.BadName"), LinkState.Bad);
                return;
            }

            config.Name = name;
            config.Hostname = name + ".duckdns.org";
        }
        else
        {
            if (!FullName.IsMatch(name))
            {
                SaySetup(Loc.F("Rem.Msg.BadFullName", NamePlaceholder), LinkState.Bad);
                return;
            }

            config.Hostname = name;
        }

        // Leaving the box empty keeps the stored token, so editing never forces
        // re-typing a secret the user cannot easily get back out.
        var secret = TokenInput.Trim();
        // A stored token is reused only for the same provider, since a token from one service is
        // useless at another.
        if (secret.Length == 0 && _config?.Token is not null && _config.Provider == config.Provider)
        {
            secret = DataProtector.UnprotectMachine(_config.Token) ?? "";
        }

        if (secret.Length == 0)
        {
            SaySetup(Loc.T("Rem.Msg.NoToken"), LinkState.Bad);
            return;
        }

        // Read before anything changes: a first setup turns background updates on, and a re-save
        // keeps whatever the toggle currently shows.
        var keepBackground = !IsConfigured || BackgroundEnabled;

        IsBusy = true;
        SaySetup(Loc.T("Rem.Msg.Testing"), LinkState.Waiting);

        try
        {
            // A missing public IP aborts the save through the catch below, which turns the
            // exception into the setup message.
            var ipv4 = await DnsNet.PublicIpAsync()
                       ?? throw new InvalidOperationException(Loc.T("Rem.Msg.NoPublicIp"));

            string? ipv6 = null;
            if (config.UseIPv6)
            {
                ipv6 = await DnsNet.StableIPv6Async();
            }

            // This is what proves the hostname and the token are both real.
            await DnsProviders.UpdateAsync(config, secret, ipv4, ipv6);

            // Encryption happens after the provider has accepted the update; if it fails, nothing
            // is written and the error is shown in the setup view.
            config.Token = DataProtector.ProtectMachine(secret)
                           ?? throw new InvalidOperationException(Loc.T("Rem.Msg.NoEncrypt"));

            // Remember returns false when the gateway cannot be identified. Away from an existing
            // home lock it is not asked at all, since moving the lock needs the confirmation of
            // Lock here. Either way the earlier lock is copied over, so a save neither clears nor
            // moves it.
            await RefreshNetworkAsync();
            // The || short-circuits, so Remember is never called when an existing lock says the PC
            // is away.
            if ((HasHomeLock && !IsOnHomeNetwork) || !await Task.Run(() => HomeNetwork.Remember(config)))
            {
                config.HomeGatewayMac = _config?.HomeGatewayMac;
                config.HomeGatewayIp = _config?.HomeGatewayIp;
            }

            // The config and a fresh DnsState are written together, so the status detail reports
            // this save as the last success.
            await Task.Run(() =>
            {
                config.Save();
                new DnsState { IPv4 = ipv4, IPv6 = ipv6, LastSuccess = DateTime.Now.ToString("o") }.Save();

                ColdLinkStore.Log($"Setup saved: {config.Hostname} ({config.Provider}) -> {ipv4}");

                if (config.HomeGatewayMac is not null)
                {
                    ColdLinkStore.Log(
                        $"Home network locked to gateway {config.HomeGatewayIp ?? "?"} ({config.HomeGatewayMac}).");
                }
            });

            var note = "";
            // A missing installed executable does not fail the save; it only adds a note and
            // lowers the message to Poor.
            if (keepBackground)
            {
                if (BackgroundExe is { } exe)
                {
                    await Task.Run(() => ColdLinkScheduler.Install(exe));
                }
                else
                {
                    note = "  " + Loc.T("Rem.Msg.NeedInstalled");
                }
            }

            // The in-memory config is replaced only after every step has succeeded, so a failed
            // save leaves the previous setup in force.
            _config = config;
            _editing = false;
            LoadFields();
            SaySetup(null, LinkState.Idle);
            RaiseModes();
            Say(Loc.F("Rem.Msg.Connected", config.Hostname, ipv4) + note,
                note.Length == 0 ? LinkState.Good : LinkState.Poor);
        }
        catch (Exception ex)
        {
            // Capitalize makes the described error read as a sentence, for example "no route"
            // becomes "No route".
            SaySetup(Capitalize(DnsNet.Describe(ex)), LinkState.Bad);
        }
        finally
        {
            IsBusy = false;
        }

        // Outside the finally, so IsBusy is already cleared. The success path leaves _editing
        // false with a config in place, which makes ShowStatus true and runs the refresh.
        if (ShowStatus)
        {
            await RefreshStatusAsync();
        }
    }

    private async Task UpdateNowAsync()
    {
        await RefreshNetworkAsync();

        // Updating from another network would point the name away from home, so it needs explicit
        // confirmation and is logged as a warning.
        if (HasHomeLock && !IsOnHomeNetwork)
        {
            var confirmed = await Shell.ConfirmAsync(
                Loc.T("Rem.Lock.Confirm.Title"),
                Loc.F("Rem.Lock.Confirm.Body", _config?.Hostname ?? ""),
                Loc.T("Rem.Lock.Confirm.Ok"),
                true);
            if (!confirmed)
            {
                Say(Loc.T("Rem.Lock.Cancelled"), LinkState.Waiting);
                return;
            }

            ColdLinkStore.Log(
                $"Manual update from a different network, confirmed by the user " +
                $"(gateway {_currentMac ?? "unknown"}, home {_config?.HomeGatewayMac}).",
                "WARN");
        }

        IsBusy = true;
        Say(Loc.T("Rem.Msg.Updating"), LinkState.Waiting);

        try
        {
            // Forced, because the user asked for an update now; the home lock was already checked
            // (and any away-from-home update confirmed) above.
            var result = await Task.Run(() => DnsUpdater.RunAsync(force: true, enforceHome: false));
            Say(result.Message, result.Ok ? LinkState.Good : LinkState.Bad);

            // A pre-lock config learns its network from the first update that
            // actually reaches the provider. A failed update is not evidence of
            // where the PC is, so it teaches nothing.
            if (result.Ok && !HasHomeLock)
            {
                await LearnHomeAsync(announce: false);
            }
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshStatusAsync();
    }

    private async Task LockHereAsync()
    {
        // Moving an existing lock from another network needs confirmation; locking at home or with
        // no lock yet goes straight through.
        if (HasHomeLock && !IsOnHomeNetwork)
        {
            var confirmed = await Shell.ConfirmAsync(
                Loc.T("Rem.Lock.Move.Title"),
                Loc.T("Rem.Lock.Move.Body"),
                Loc.T("Rem.Lock.Move.Ok"),
                true);
            if (!confirmed)
            {
                return;
            }
        }

        await LearnHomeAsync(announce: true);
    }

    private async Task LearnHomeAsync(bool announce)
    {
        // There is no config to attach a lock to before the first save.
        if (_config is not { } config)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // config is the same object as _config, so what Remember records and Save writes is
            // what RaiseLock shows afterwards.
            var saved = await Task.Run(() =>
            {
                if (!HomeNetwork.Remember(config))
                {
                    return false;
                }

                config.Save();
                ColdLinkStore.Log(
                    $"Home network locked to gateway {config.HomeGatewayIp ?? "?"} ({config.HomeGatewayMac}).");
                return true;
            });

            if (saved)
            {
                await RefreshNetworkAsync();
                if (announce)
                {
                    Say(Loc.T("Rem.Lock.Saved"), LinkState.Good);
                }
            }
            else if (announce)
            {
                Say(Loc.T("Rem.Lock.Unknown"), LinkState.Poor);
            }
        }
        catch (Exception ex)
        {
            Say(ex.Message, LinkState.Bad);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshNetworkAsync()
    {
        // The fingerprint lookup runs off the UI thread, and the lock properties are raised only
        // after _currentMac is set.
        var mac = await Task.Run(HomeNetwork.Fingerprint);
        _currentMac = mac;
        RaiseLock();
    }

    private void RaiseLock()
    {
        Raise(nameof(HasHomeLock));
        Raise(nameof(IsOnHomeNetwork));
        Raise(nameof(ShowLockOff));
        Raise(nameof(ShowLockOn));
        Raise(nameof(ShowLockAway));
        Raise(nameof(HomeLockDetail));
    }

    private async Task ToggleBackgroundAsync(bool on)
    {
        // Switching on needs the installed executable, so the box is put back to off without going
        // through the setter's toggle path.
        if (on && BackgroundExe is null)
        {
            Say(Loc.T("Rem.Msg.InstallFirst"), LinkState.Bad);
            SyncBackground(false);
            return;
        }

        IsBusy = true;

        try
        {
            var exe = BackgroundExe;
            await Task.Run(() =>
            {
                if (on)
                {
                    ColdLinkScheduler.Install(exe!);
                }
                else
                {
                    ColdLinkScheduler.Remove();
                }
            });

            Say(on ? Loc.T("Rem.Msg.BgOn") : Loc.T("Rem.Msg.BgOff"),
                on ? LinkState.Good : LinkState.Poor);
        }
        catch (Exception ex)
        {
            Say(ex.Message, LinkState.Bad);
            // On failure the box returns to its previous value so it keeps matching the scheduler.
            SyncBackground(!on);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RemoveAsync()
    {
        var confirmed = await Shell.ConfirmAsync(
            Loc.T("Rem.Confirm.Title"),
            Loc.T("Rem.Confirm.Body"),
            Loc.T("Rem.Remove"),
            danger: true);

        if (!confirmed)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // RemoveEverything runs off the UI thread. The in-memory config is cleared only if it
            // succeeds, so a failure leaves the page as it was.
            await Task.Run(ColdLinkStore.RemoveEverything);
            _config = null;
            _editing = false;
            LoadFields();
            Say(null, LinkState.Idle);
            RaiseModes();
            SaySetup(Loc.T("Rem.Msg.Removed"), LinkState.Good);
        }
        catch (Exception ex)
        {
            SaySetup(ex.Message, LinkState.Bad);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CopyAddress()
    {
        try
        {
            // The clipboard can be held open by another process; that failure is reported instead
            // of thrown.
            Clipboard.SetText(MoonlightAddress);
            Say(Loc.T("Rem.Msg.Copied"), LinkState.Good);
        }
        catch
        {
            Say(Loc.T("Rem.Msg.ClipboardBusy"), LinkState.Poor);
        }
    }

    private void OpenLog()
    {
        if (File.Exists(ColdLink.LogPath))
        {
            // The path is quoted so a folder name with spaces reaches Notepad as one argument.
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{ColdLink.LogPath}\"") { UseShellExecute = false });
        }
        else
        {
            Say(Loc.T("Rem.Msg.NoLog"), LinkState.Waiting);
        }
    }

    private static void OpenInBrowser(string url)
    {
        try
        {
            // The URL is handed to explorer.exe, which opens it in the default browser.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{url}\"") { UseShellExecute = false });
        }
        catch
        {
            // No browser is not worth an error box.
        }
    }

    /// <summary>
    /// Setting the flag first makes the BackgroundEnabled setter only update the box and raise the
    /// change.
    /// </summary>
    private void SyncBackground(bool value)
    {
        _syncingBackground = true;
        BackgroundEnabled = value;
        _syncingBackground = false;
    }

    private void Say(string? text, LinkState state)
    {
        MessageState = state;
        Message = text;
    }

    private void SaySetup(string? text, LinkState state)
    {
        SetupMessageState = state;
        SetupMessage = text;
    }

    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Raises every view-mode and derived property at once and requeries commands; it is called
    /// after any change to _config or _editing.
    /// </summary>
    private void RaiseModes()
    {
        Raise(nameof(IsElevated));
        Raise(nameof(NeedsAdmin));
        Raise(nameof(IsConfigured));
        Raise(nameof(ShowSetup));
        Raise(nameof(ShowStatus));
        Raise(nameof(ShowCancel));
        Raise(nameof(SetupTitle));
        Raise(nameof(MoonlightAddress));
        Raise(nameof(ServiceName));
        Raise(nameof(TokenPlaceholder));
        RaiseLock();
        CommandManager.InvalidateRequerySuggested();
    }
}
