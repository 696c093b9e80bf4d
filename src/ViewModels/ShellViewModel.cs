using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// <summary>A transient message for the toast strip.</summary>
public sealed class Notice : ObservableObject
{
    public Notice(string text, NoticeKind kind) { Text = text; Kind = kind; }

    public string Text { get; }
    public NoticeKind Kind { get; }

    public bool IsSuccess => Kind == NoticeKind.Success;
    public bool IsError => Kind == NoticeKind.Error;
    public bool IsWarning => Kind == NoticeKind.Warning;
}

/// <summary>
/// Backs the in-app confirmation dialog. Await <see cref="Result"/> and it
/// resolves to true when the user confirms.
/// </summary>
public sealed class ConfirmRequest : ObservableObject
{
    /// <summary>
    /// The task stays pending until Complete runs; a caller awaiting Result waits for as long as
    /// the dialog stays open.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    public ConfirmRequest(string title, string message, string confirmLabel, bool danger)
    {
        Title = title;
        Message = message;
        ConfirmLabel = confirmLabel;
        IsDanger = danger;

        ConfirmCommand = new RelayCommand(() => Complete(true));
        CancelCommand = new RelayCommand(() => Complete(false));
    }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmLabel { get; }
    public bool IsDanger { get; }

    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelCommand { get; }

    public Task<bool> Result => _tcs.Task;

    public event Action<ConfirmRequest>? Closed;

    public void Complete(bool value)
    {
        // TrySetResult succeeds only once, so Closed fires a single time even if both commands or
        // a repeated click reach here.
        if (_tcs.TrySetResult(value)) Closed?.Invoke(this);
    }
}

public sealed class ShellViewModel : ObservableObject
{
    private PageViewModel? _selectedPage;
    private bool _isConnected;
    private bool _isBusy;
    private bool _signedOutByUser;
    private Notice? _notice;
    private ConfirmRequest? _confirm;
    private readonly DispatcherTimer _noticeTimer;
    private readonly DispatcherTimer _reconnectTimer;

    public ObservableCollection<PageViewModel> Pages { get; } = new();

    public ShellViewModel()
    {
        // Settings must load before Loc starts, because the saved language picks the initial
        // strings.
        Settings = SettingsStore.Load();
        Loc.Initialise(Settings.Language);
        Loc.LanguageChanged += OnLanguageChanged;

        // If Apollo moved, repair the saved setting now rather than letting
        // the first request fail with a generic error.
        if (ApolloLocator.SyncLocalPort(Settings)) SettingsStore.Save(Settings);

        Api = new ApolloApi();

        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); Notice = null; };

        // Background priority keeps reconnect attempts behind input and rendering work on the UI
        // thread.
        _reconnectTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(20) };
        // This handler is async void in effect; TryReconnectAsync catches every exception itself,
        // so nothing escapes onto the dispatcher.
        _reconnectTimer.Tick += async (_, _) => await TryReconnectAsync();
        _reconnectTimer.Start();

        BuildPages();

        DismissNoticeCommand = new RelayCommand(() => Notice = null);
        DisconnectCommand = new RelayCommand(Disconnect, () => IsConnected);
        ReconnectCommand = new AsyncRelayCommand(() => ConnectAsync(showSuccess: true));
    }

    /// <summary>
    /// Quietly signs back in when a connection has dropped but the app is
    /// still open, so coming back online doesn't need a password again.
    /// </summary>
    private async Task TryReconnectAsync()
    {
        // Checking IsBusy keeps a quiet attempt from overlapping a manual ConnectAsync, and the
        // sign-out flag honours an explicit Disconnect.
        if (IsConnected || IsBusy || _signedOutByUser) return;
        if (!Settings.AutoConnect) return;
        // Connection is only set by BuildPages, which has already run before the first tick can
        // fire.
        if (string.IsNullOrWhiteSpace(Connection.Username) || string.IsNullOrEmpty(Connection.Password)) return;

        // Busy for its whole run, so a manual ConnectAsync waits for it instead of reconfiguring
        // the client under it.
        IsBusy = true;
        try
        {
            Api.Configure(Settings.Host, Settings.Port, Settings.IgnoreCertErrors);
            await Api.LoginAsync(Connection.Username, Connection.Password);
            IsConnected = true;
            // Connected is set before the device refresh, so a refresh failure lands in the catch
            // and flips the state back to offline.
            Notify(Loc.F("Toast.Reconnected", Api.Host, Api.Port), NoticeKind.Success);
            await Devices.RefreshAsync();
        }
        catch
        {
            // Still offline; stay quiet and try again on the next tick.
            IsConnected = false;
        }
        finally { IsBusy = false; }
    }

    public ApolloApi Api { get; }
    public AppSettings Settings { get; }

    public CompanionAppsViewModel Apps { get; private set; } = null!;
    public FriendsViewModel Friends { get; private set; } = null!;
    public ConnectionViewModel Connection { get; private set; } = null!;
    public DevicesViewModel Devices { get; private set; } = null!;
    public PairingViewModel Pairing { get; private set; } = null!;
    public OverlayViewModel Overlay { get; private set; } = null!;
    public NetworkMonitor Network { get; private set; } = null!;

    public RelayCommand DismissNoticeCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand ReconnectCommand { get; }

    public string AppTitle => "ColdStream";

    public string AppVersion
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            return "v" + (v is not null ? $"{v.Major}.{v.Minor}" : "1.1");
        }
    }

    public PageViewModel? SelectedPage
    {
        get => _selectedPage;
        set
        {
            var previous = _selectedPage;
            // Nothing happens when the same page is selected again, so it is not deactivated and
            // reactivated.
            if (!Set(ref _selectedPage, value)) return;
            previous?.OnDeactivated();

            if (value is null) return;
            // The activation task is not awaited, so the setter returns before the page finishes
            // loading.
            value.OnActivatedAsync();

            // Offer a brief look at a screen the first time it opens.
            if (!Tour.IsActive) Tour.StartIfNew(value.TourId);
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (!Set(ref _isConnected, value)) return;
            Raise(nameof(ConnectionLabel));
            Raise(nameof(ConnectionDetail));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => Set(ref _isBusy, value);
    }

    public string ConnectionLabel => Loc.T(IsConnected ? "Status.Connected" : "Status.Offline");
    public string ConnectionDetail => IsConnected ? $"{Api.Host}:{Api.Port}" : Loc.T("Status.NotSignedIn");

    public bool IsEnglish
    {
        get => Loc.Language == "en";
        // Setting false does nothing; the radio pair switches language only through the button
        // that becomes true.
        set { if (value) SetLanguage("en"); }
    }

    public bool IsArabic
    {
        get => Loc.Language == "ar";
        set { if (value) SetLanguage("ar"); }
    }

    public void SetLanguage(string code)
    {
        // Returning early avoids an extra save and a LanguageChanged round trip.
        if (Loc.Language == code) return;
        Loc.Language = code;

        // Remember the choice, or it flips back to the OS on next launch.
        Settings.Language = Loc.Language;
        SettingsStore.Save(Settings);
    }

    private void OnLanguageChanged()
    {
        Raise(nameof(ConnectionLabel));
        Raise(nameof(ConnectionDetail));
        Raise(nameof(IsEnglish));
        Raise(nameof(IsArabic));
        LanguageChanged?.Invoke();
    }

    /// <summary>Lets the window re-read its arrow direction.</summary>
    public event Action? LanguageChanged;

    /// <summary>Finds a page by its tour id, for the welcome window.</summary>
    public PageViewModel? PageFor(string tourId)
    {
        return Pages.FirstOrDefault(p => string.Equals(p.TourId, tourId, StringComparison.OrdinalIgnoreCase));
    }

    public bool ApolloMissing => !ApolloLocator.IsInstalled;

    /// <summary>Asks the window to reopen the overview card.</summary>
    public void ShowWelcomeWindow() => WelcomeRequested?.Invoke();

    public event Action? WelcomeRequested;

    public Notice? Notice
    {
        get => _notice;
        private set => Set(ref _notice, value);
    }

    public ConfirmRequest? Confirm
    {
        get => _confirm;
        private set => Set(ref _confirm, value);
    }

    public GuestGuard Guard { get; private set; } = null!;
    public TourViewModel Tour { get; private set; } = null!;

    private void BuildPages()
    {
        // Order matters: Tour must exist before any page is selected, and Devices before
        // Connection and the refresh calls.
        Network = new NetworkMonitor(this);
        Tour = new TourViewModel(this);
        Apps = new CompanionAppsViewModel(this);
        Pairing = new PairingViewModel(this);
        Devices = new DevicesViewModel(this);
        Guard = new GuestGuard(this);
        Overlay = new OverlayViewModel(this);
        Connection = new ConnectionViewModel(this);

        Pages.Add(Pairing);
        Pages.Add(Devices);
        Pages.Add(Overlay);
        Pages.Add(new RemoteAccessViewModel(this));
        Friends = new FriendsViewModel(this);
        Pages.Add(Friends);
        Pages.Add(Connection);
        Pages.Add(new GuideViewModel(this));
        Pages.Add(new AboutViewModel(this));

        // The field is set directly so the setter does not activate a page or start a tour during
        // construction.
        _selectedPage = Pairing;
    }

    public void Notify(string text, NoticeKind kind = NoticeKind.Info)
    {
        Notice = new Notice(text, kind);
        // Stopping first restarts the countdown, so a new notice always gets its full time instead
        // of the remainder of the old one.
        _noticeTimer.Stop();
        // Errors stay 8 seconds and other notices 4.5; the 5-second interval set in the
        // constructor is always overwritten here.
        _noticeTimer.Interval = TimeSpan.FromSeconds(kind == NoticeKind.Error ? 8 : 4.5);
        _noticeTimer.Start();
    }

    /// <summary>
    /// Shows the in-app confirmation dialog and waits for a decision.
    /// When the user has turned confirmations off, returns true at once.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string? confirmLabel = null, bool danger = false)
    {
        // With confirmations off, the caller proceeds as if the user had confirmed.
        if (!Settings.ConfirmDestructive) return Task.FromResult(true);

        var request = new ConfirmRequest(title, message, confirmLabel ?? Loc.T("Common.Confirm"), danger);
        // Clearing Confirm on close hides the dialog. A later request cancels the current one
        // first, so its caller gets false instead of waiting for ever.
        Confirm?.Complete(false);
        request.Closed += _ => Confirm = null;
        Confirm = request;
        return request.Result;
    }

    public async Task<bool> ConnectAsync(bool showSuccess)
    {
        // A quiet reconnect still signing in is waited for, so its outcome can't land after this one's.
        while (IsBusy) await Task.Delay(200);
        IsBusy = true;
        try
        {
            Api.Configure(Settings.Host, Settings.Port, Settings.IgnoreCertErrors);
            await Api.LoginAsync(Connection.Username, Connection.Password);

            IsConnected = true;
            Settings.Username = Connection.Username;
            // The password is stored only when remembering is on, and set to null otherwise so an
            // older saved one is cleared.
            Settings.Password = Settings.RememberPassword ? Connection.Password : null;
            SettingsStore.Save(Settings);

            // A successful manual connect re-enables the quiet reconnect.
            _signedOutByUser = false;

            if (showSuccess) Notify(Loc.F("Toast.Connected", Api.Host, Api.Port), NoticeKind.Success);
            await Devices.RefreshAsync();
            return true;
        }
        catch (ApolloApiException ex)
        {
            IsConnected = false;
            Notify(ex.Message, NoticeKind.Error);
            return false;
        }
        catch (Exception ex)
        {
            IsConnected = false;
            Notify(Loc.F("Toast.Unexpected", ex.Message), NoticeKind.Error);
            return false;
        }
        finally { IsBusy = false; }
    }

    public void Disconnect()
    {
        Devices.StopAutoRefresh();
        Devices.Clear();
        IsConnected = false;

        // Stay signed out until the user connects again, so the quiet
        // reconnect doesn't immediately sign back in.
        _signedOutByUser = true;

        // Reconfiguring without logging in resets the client for the current host and drops the
        // session.
        Api.Configure(Settings.Host, Settings.Port, Settings.IgnoreCertErrors);
        Notify(Loc.T("Toast.SignedOut"), NoticeKind.Info);
        // Selecting Connection also deactivates whichever page was open.
        SelectedPage = Connection;
    }

    /// <summary>Surfaces any failure raised by background work.</summary>
    public void ReportError(Exception ex)
    {
        if (ex is ApolloApiException apiEx)
        {
            Notify(apiEx.Message, NoticeKind.Error);

            // An unauthorised call means the session expired.
            if (!Api.IsAuthenticated) IsConnected = false;
        }
        else
        {
            Notify(Loc.F("Toast.Unexpected", ex.Message), NoticeKind.Error);
        }
    }

    /// <summary>Runs once the main window is shown.</summary>
    public async Task StartupAsync()
    {
        Connection.LoadFromSettings();

        if (ApolloMissing && Settings.WarnApolloMissing && Settings.WelcomeSeen)
            Notify(Loc.T("Toast.ApolloMissing"), NoticeKind.Warning);

        // Auto-connect runs only with a stored password, so it never starts a login with empty
        // credentials.
        if (Settings.AutoConnect && !string.IsNullOrWhiteSpace(Settings.Username) && Settings.Password is { Length: > 0 })
        {
            var ok = await ConnectAsync(showSuccess: false);
            if (ok)
            {
                // Go straight to the working screen.
                SelectedPage = Devices;
                return;
            }
        }

        // On a failed or skipped login the client still points at the configured host.
        Api.Configure(Settings.Host, Settings.Port, Settings.IgnoreCertErrors);
        SelectedPage = Connection;
    }

    public void Shutdown()
    {
        // Friends shuts down first; Api is disposed last because the services before it may still
        // use it.
        Friends.Shutdown();

        Devices.StopAutoRefresh();
        Overlay.Dispose();
        Network.Dispose();
        SettingsStore.Save(Settings);
        Api.Dispose();
    }
}
