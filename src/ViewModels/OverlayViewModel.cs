/*
 * Runs the always-on-top Live Ping overlay window, keeps it in the right place, and controls how
 * it looks. It also handles the admin-mode switches for stream ping measuring. Device refreshes
 * feed EvaluateAutoOverlay, which opens the window when players first connect and closes a window
 * it opened itself after a grace period with nobody connected. Each settings setter writes into
 * Shell.Settings, saves at once, and pushes the change onto the live window if one is open.
 * ShowOverlay and HideOverlay keep four things in step: the single window reference, the topmost
 * timer, the remembered visibility, and the device auto-refresh setting. The admin install and
 * removal run a helper off the UI thread, then re-raise every derived stream flag together.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using DorraVan.Core;
using DorraVan.Services;
using DorraVan.Views;

namespace DorraVan.ViewModels;

/// <summary>The Live Ping page (always-visible overlay) and its settings.</summary>
public sealed class OverlayViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// How long an auto-shown overlay keeps its place after the last connected player leaves.
    /// </summary>
    private static readonly TimeSpan AutoHideGrace = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Shortcut text only; nothing in this class registers these keys.
    /// </summary>
    public const string ToggleHotkey = "Ctrl + Alt + P";
    public const string LockHotkey = "Ctrl + Alt + L";

    /// <summary>Periodic re-assert of topmost so games/fullscreen don't bury it.</summary>
    private readonly DispatcherTimer _topmostTimer;

    /// <summary>
    /// The single overlay instance; null means hidden, and IsOverlayVisible is derived from it.
    /// </summary>
    private OverlayWindow? _window;
    private ListCollectionView? _overlayDevices;
    /// <summary>
    /// Cached result of the installed-task check. It reads false until RefreshAdminModeAsync
    /// completes.
    /// </summary>
    private bool _adminModeInstalled;
    /// <summary>
    /// Set for the length of an install or removal; both admin commands' CanExecute read it.
    /// </summary>
    private bool _adminBusy;
    /// <summary>
    /// True only for a window opened by EvaluateAutoOverlay. Only such a window is ever closed
    /// automatically.
    /// </summary>
    private bool _autoShown;
    /// <summary>
    /// UTC time at which an auto-shown overlay was first seen with nobody connected; null whenever
    /// that condition is not running.
    /// </summary>
    private DateTime? _emptySince;
    /// <summary>Connected-count from the previous poll; -1 before the first poll has landed.</summary>
    private int _lastConnected = -1;

    public OverlayViewModel(ShellViewModel shell) : base(shell)
    {
        ToggleOverlayCommand = new RelayCommand(Toggle);
        HideOverlayCommand = new RelayCommand(() => HideOverlay());
        ToggleLockCommand = new RelayCommand(ToggleLock);

        // Started in ShowOverlay and stopped in HideOverlay, so it only ticks while a window
        // exists.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _topmostTimer.Tick += (_, _) => _window?.KeepOnTop();

        Shell.Network.PeersPolled += () => Raise(nameof(RecentPeersText));
        Shell.Network.StreamStatusChanged += RaiseStream;
        Shell.Devices.Refreshed += EvaluateAutoOverlay;

        EnableAdminModeCommand = new AsyncRelayCommand(EnableAdminModeAsync, () => !_adminBusy);
        DisableAdminModeCommand = new AsyncRelayCommand(DisableAdminModeAsync, () => !_adminBusy);
        RestartElevatedCommand = new RelayCommand(App.RestartViaTask);
        // Fire-and-forget: the admin-mode flag and its dependent properties update whenever the
        // background check returns.
        _ = RefreshAdminModeAsync();

        // EmptyText picks its wording from IsConnected, so it must follow the shell's connection
        // flag.
        Shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellViewModel.IsConnected)) Raise(nameof(EmptyText)); };
    }

    public override string TitleKey => "Nav.LivePing";
    public override string? TourId => "liveping";
    public override string IconKey => "I.Wifi";

    /// <summary>The overlay works without the relay link.</summary>
    public override bool RequiresConnection => false;

    public RelayCommand ToggleOverlayCommand { get; }
    public RelayCommand HideOverlayCommand { get; }
    public RelayCommand ToggleLockCommand { get; }

    private AppSettings Settings => Shell.Settings;

    public ObservableCollection<DeviceViewModel> Devices => Shell.Devices.Devices;

    /// <summary>Only the players checked for the overlay - the same view the overlay window binds to.</summary>
    public ICollectionView OverlayDevices => _overlayDevices ??= CreateOverlayDevices();

    /// <summary>How many players are on the overlay right now - drives the footer.</summary>
    public int OverlayCount => (OverlayDevices as ListCollectionView)?.Count ?? 0;

    /// <summary>True when nothing is checked for the overlay - the empty state is shown instead of rows.</summary>
    public bool OverlayIsEmpty => OverlayCount == 0;

    /// <summary>
    /// Example: 0 gives an empty label that hides the footer text, 1 gives "1 player", and 3 gives
    /// "3 players".
    /// </summary>
    public string OverlayCountLabel => OverlayCount switch
    {
        0 => "",
        1 => "1 player",
        var n => $"{n} players",
    };

    /// <summary>The empty-state hint explains why the list is blank.</summary>
    public string EmptyText => Loc.T(Shell.IsConnected ? "Ping.NoPlayers" : "Ping.NotConnected");

    public string RecentPeersText
    {
        get
        {
            var peers = Shell.Network.RecentPeers;
            // Peers are joined with a comma and two spaces; an empty list shows the localised
            // placeholder instead.
            return peers.Count == 0 ? Loc.T("Ping.NoPeers") : string.Join(",  ", peers);
        }
    }

    public AsyncRelayCommand EnableAdminModeCommand { get; }
    public AsyncRelayCommand DisableAdminModeCommand { get; }
    public RelayCommand RestartElevatedCommand { get; }

    public bool IsElevated => ElevationManager.IsElevated;

    public bool IsAdminModeInstalled
    {
        get => _adminModeInstalled;
        // Set reports whether the value actually changed. Only then are the stream properties that
        // depend on it re-raised.
        private set { if (Set(ref _adminModeInstalled, value)) RaiseStream(); }
    }

    public bool StreamPingEnabled
    {
        get => Settings.StreamPingEnabled;
        set
        {
            // There is no equality guard, so every write saves and starts or stops capture again.
            Settings.StreamPingEnabled = value;
            SettingsStore.Save(Settings);
            if (value) Shell.Network.StartStreamCapture();
            else Shell.Network.StopStreamCapture();
            RaiseStream();
        }
    }

    public bool IsStreamMeasuring => Shell.Network.IsStreamCaptureActive;
    public bool ShowEnableAdmin => !IsElevated && !IsAdminModeInstalled;
    public bool ShowRestartElevated => !IsElevated && IsAdminModeInstalled;
    public bool ShowStreamToggle => IsElevated;

    public string StreamStatusText
    {
        get
        {
            // Elevated: off, measuring, or capture failed with the network's own status text. Not
            // elevated: a restart hint if the task is installed, otherwise an admin hint.
            if (IsElevated)
                return !StreamPingEnabled ? Loc.T("Ping.State.Off")
                    : IsStreamMeasuring ? Loc.T("Ping.State.Measuring")
                    : Loc.F("Ping.State.CaptureFailed", Shell.Network.StreamStatus);
            return IsAdminModeInstalled ? Loc.T("Ping.State.NeedRestart") : Loc.T("Ping.State.NeedAdmin");
        }
    }

    private async Task RefreshAdminModeAsync()
        => IsAdminModeInstalled = await Task.Run(ElevationManager.IsTaskInstalled);

    private async Task EnableAdminModeAsync()
    {
        // The finally block clears the flag on every exit path, including the early return and any
        // exception.
        _adminBusy = true;
        try
        {
            if (!await Task.Run(() => ElevationManager.RunElevatedHelper("--install-admin-task")))
            {
                Shell.Notify(Loc.T("Ping.Toast.AdminFailed"), NoticeKind.Warning);
                return;
            }

            IsAdminModeInstalled = true;
            Shell.Notify(Loc.T("Ping.Toast.AdminOn"), NoticeKind.Success);
            // The short pause gives the success toast time to appear before the app restarts
            // through the task.
            await Task.Delay(900);
            App.RestartViaTask();
        }
        finally
        {
            _adminBusy = false;
        }
    }

    private async Task DisableAdminModeAsync()
    {
        _adminBusy = true;
        try
        {
            if (!await Task.Run(() => ElevationManager.RunElevatedHelper("--remove-admin-task")))
            {
                Shell.Notify(Loc.T("Ping.Toast.AdminRemoveFailed"), NoticeKind.Warning);
                return;
            }

            IsAdminModeInstalled = false;
            // An elevated process keeps its rights until restart, so it gets the "takes effect
            // later" message.
            Shell.Notify(IsElevated ? Loc.T("Ping.Toast.AdminOffLater") : Loc.T("Ping.Toast.AdminOff"), NoticeKind.Success);
        }
        finally
        {
            _adminBusy = false;
        }
    }

    /// <summary>
    /// These values all derive from elevation, the installed task, the enabled setting and capture
    /// state, so they are raised as one group.
    /// </summary>
    private void RaiseStream()
    {
        Raise(nameof(IsAdminModeInstalled));
        Raise(nameof(StreamPingEnabled));
        Raise(nameof(IsStreamMeasuring));
        Raise(nameof(ShowEnableAdmin));
        Raise(nameof(ShowRestartElevated));
        Raise(nameof(ShowStreamToggle));
        Raise(nameof(StreamStatusText));
    }

    internal bool AutoShown => _autoShown;
    internal int LastConnectedCount => _lastConnected;

    public bool AutoOverlay
    {
        get => Settings.OverlayAuto;
        set
        {
            Settings.OverlayAuto = value;
            SettingsStore.Save(Settings);
            Raise();
            if (!value) return;
            // Resetting to -1 makes the next evaluation treat the state as "before the first
            // poll". The overlay then opens if players are already connected.
            _lastConnected = -1;
            EvaluateAutoOverlay();
        }
    }

    /// <summary>
    /// Drives <see cref="AutoOverlay"/>: the overlay opens when players connect, and an auto-shown
    /// overlay closes once the last player has been gone for the grace period.
    /// </summary>
    private void EvaluateAutoOverlay()
    {
        // While disconnected from the shell, the count is forced to 0 whatever the device rows
        // say.
        var connected = Shell.IsConnected ? Shell.Devices.Devices.Count(d => d.Connected) : 0;
        var previous = _lastConnected;
        // The count is recorded even when auto mode is off, so the 0-to-some edge is measured from
        // the latest poll.
        _lastConnected = connected;

        if (!Settings.OverlayAuto)
        {
            _emptySince = null;
            return;
        }

        if (connected > 0)
        {
            _emptySince = null;
            // Only on the 0 -> some edge, not every poll - otherwise something that closed the
            // overlay by hand would spring back open on the next one.
            if (previous <= 0 && !IsOverlayVisible)
                ShowOverlay(auto: true);
            return;
        }

        // An overlay the player opened by hand, or one already closed, is never closed
        // automatically.
        if (!_autoShown || !IsOverlayVisible) return;

        // This is evaluated only on device refreshes. For example, if the first empty refresh
        // comes at t and the next ones at t+5s and t+10s, the window closes at t+10s.
        // HideOverlay's default also records the overlay as hidden.
        _emptySince ??= DateTime.UtcNow;
        if (DateTime.UtcNow - _emptySince >= AutoHideGrace)
            HideOverlay();
    }

    public bool IsOverlayVisible => _window is not null;

    public string OverlayButtonLabel => Loc.T(IsOverlayVisible ? "Ping.CloseOverlay" : "Ping.PopOverlay");

    public bool ClickThrough
    {
        get => Settings.OverlayClickThrough;
        set
        {
            Settings.OverlayClickThrough = value;
            SettingsStore.Save(Settings);
            // The live window follows the setting straight away; a closed window picks it up in
            // ShowOverlay.
            _window?.SetClickThrough(value);
            Raise();
        }
    }

    public bool HideFromCapture
    {
        get => Settings.OverlayHideFromCapture;
        set
        {
            Settings.OverlayHideFromCapture = value;
            SettingsStore.Save(Settings);
            // This is a hand change, so a failure to hide from capture is reported to the player.
            ApplyCaptureAffinity(reportFailure: true);
            Raise();
        }
    }

    public bool PingOfflineDevices
    {
        get => Settings.PingOfflineDevices;
        set
        {
            Settings.PingOfflineDevices = value;
            SettingsStore.Save(Settings);
            // Re-resolves targets so that offline devices are added to or dropped from pinging
            // under the new setting.
            Shell.Network.Resolve();
            Raise();
        }
    }

    public double OverlayOpacity
    {
        get => Settings.OverlayOpacity;
        set
        {
            // Opacity is kept between 0.3 and 1.0, so the overlay can never be faded out entirely.
            Settings.OverlayOpacity = Math.Clamp(value, 0.3, 1.0);
            SettingsStore.Save(Settings);
            if (_window is not null) _window.Opacity = Settings.OverlayOpacity;
            Raise();
        }
    }

    public double OverlayScale
    {
        get => Settings.OverlayScale;
        set
        {
            Settings.OverlayScale = Math.Clamp(value, 0.75, 1.5);
            SettingsStore.Save(Settings);
            Raise();
        }
    }

    /// <summary>Ping interval in seconds (settings store milliseconds, ticking in 0.25s steps).</summary>
    public double PingIntervalSeconds
    {
        get => Settings.PingIntervalMs / 1000.0;
        set
        {
            // The value is clamped to 0.5–5 s, then rounded to 250 ms steps. For example, 1.3
            // gives 1300/250 = 5.2, rounded to 5, so 1250 ms; 9 is clamped to 5 and gives 5000 ms.
            Settings.PingIntervalMs = (int)(Math.Round(Math.Clamp(value, 0.5, 5) * 1000.0 / 250) * 250);
            SettingsStore.Save(Settings);
            Shell.Network.ApplyInterval();
            Raise(nameof(PingIntervalSeconds));
            Raise(nameof(PingIntervalLabel));
        }
    }

    /// <summary>
    /// The "0.##" format drops trailing zeros: 1250 ms shows as 1.25 and 1000 ms as 1.
    /// </summary>
    public string PingIntervalLabel => Loc.F("Ping.Every", $"{Settings.PingIntervalMs / 1000.0:0.##}");

    /// <summary>
    /// Radio-button pattern: writes of false are ignored, and choosing a corner raises all the
    /// corner flags through SetCorner.
    /// </summary>
    public bool CornerTopLeft { get => IsCorner("TopLeft"); set { if (value) SetCorner("TopLeft"); } }
    public bool CornerTopRight { get => IsCorner("TopRight"); set { if (value) SetCorner("TopRight"); } }
    public bool CornerBottomLeft { get => IsCorner("BottomLeft"); set { if (value) SetCorner("BottomLeft"); } }
    public bool CornerBottomRight { get => IsCorner("BottomRight"); set { if (value) SetCorner("BottomRight"); } }

    /// <summary>True while the overlay sits at a position the user chose by dragging it.</summary>
    public bool IsCustomPosition => IsCorner("Custom");

    public void Toggle()
    {
        if (IsOverlayVisible) HideOverlay();
        else ShowOverlay();
    }

    /// <summary>
    /// Lock is the click-through setting inverted, so it saves and applies through that setter.
    /// </summary>
    public void ToggleLock() => ClickThrough = !ClickThrough;

    /// <summary>Opens the overlay, or brings it back on top if it is already open.</summary>
    public void ShowOverlay(bool auto = false)
    {
        // For a window that is already open, only topmost is re-asserted. _autoShown keeps its
        // earlier value.
        if (_window is not null)
        {
            _window.KeepOnTop();
            return;
        }

        _autoShown = auto;
        _emptySince = null;
        // The window binds to this view model, so it reads the same OverlayDevices view as the
        // page.
        _window = new OverlayWindow { DataContext = this, Opacity = Settings.OverlayOpacity };
        _window.UserMoved += OnUserMoved;
        // Re-placing on resize keeps the window pinned to its corner as rows are added or removed.
        _window.SizeChanged += (_, _) => Place();
        _window.Show();
        _window.SetClickThrough(ClickThrough);
        ApplyCaptureAffinity(reportFailure: false);
        // UpdateLayout measures the window first, so Place reads real ActualWidth and ActualHeight
        // values.
        _window.UpdateLayout();
        Place();
        _topmostTimer.Start();

        if (!auto)
        {
            Settings.OverlayVisible = true;   // an auto-open is not remembered
            SettingsStore.Save(Settings);
        }

        // Called after _window changes, so the devices service sees the new visibility.
        Shell.Devices.ApplyAutoRefreshSetting();
        RaiseVisibility();
    }

    public void HideOverlay(bool remember = true)
    {
        if (_window is null) return;

        _autoShown = false;
        _emptySince = null;

        _topmostTimer.Stop();
        // The field is cleared before Close, so any Place or OnUserMoved triggered during closing
        // returns early.
        var w = _window;
        _window = null;
        w.Close();

        // Dispose passes false, so the saved visibility survives an app shutdown.
        if (remember)
        {
            Settings.OverlayVisible = false;
            SettingsStore.Save(Settings);
        }

        Shell.Devices.ApplyAutoRefreshSetting();
        RaiseVisibility();
    }

    private bool IsCorner(string corner) =>
        string.Equals(Settings.OverlayCorner, corner, StringComparison.OrdinalIgnoreCase);

    private void SetCorner(string corner)
    {
        Settings.OverlayCorner = corner;
        // Stored drag coordinates are dropped, so a later choice of "Custom" without a new drag
        // falls back to a corner.
        Settings.OverlayLeft = Settings.OverlayTop = null;
        SettingsStore.Save(Settings);
        RaiseCorners();
        Place();
    }

    /// <summary>The player dragged the overlay - remember where they put it.</summary>
    private void OnUserMoved()
    {
        if (_window is null) return;
        Settings.OverlayCorner = "Custom";
        Settings.OverlayLeft = _window.Left;
        Settings.OverlayTop = _window.Top;
        SettingsStore.Save(Settings);
        RaiseCorners();
    }

    private void Place()
    {
        if (_window is null) return;
        var area = SystemParameters.WorkArea;
        var w = _window.ActualWidth;
        var h = _window.ActualHeight;

        // Custom placement is used only when both coordinates exist. Otherwise, "Custom" reaches
        // the default top-right case below.
        if (IsCorner("Custom") && Settings.OverlayLeft is { } left && Settings.OverlayTop is { } top)
        {
            var vx = SystemParameters.VirtualScreenLeft;
            var vy = SystemParameters.VirtualScreenTop;
            // The window is clamped inside the virtual screen that spans all monitors. Math.Max
            // stops the upper bound from dropping below the lower one when the window is wider
            // than that area; Math.Clamp would throw in that case.
            _window.Left = Math.Clamp(left, vx, Math.Max(vx, vx + SystemParameters.VirtualScreenWidth - w));
            _window.Top = Math.Clamp(top, vy, Math.Max(vy, vy + SystemParameters.VirtualScreenHeight - h));
            return;
        }

        // Corners use the work area with a 10-unit margin. Any unknown corner value lands
        // top-right.
        var (x, y) = Settings.OverlayCorner switch
        {
            "TopLeft" => (area.Left + 10, area.Top + 10),
            "BottomLeft" => (area.Left + 10, area.Bottom - h - 10),
            "BottomRight" => (area.Right - w - 10, area.Bottom - h - 10),
            _ => (area.Right - w - 10, area.Top + 10),
        };
        _window.Left = x;
        _window.Top = y;
    }

    /// <summary>
    /// Applies the hide-from-capture setting to the overlay window. A failure is only reported
    /// when the player changed the setting by hand, not when the overlay merely opens.
    /// </summary>
    private void ApplyCaptureAffinity(bool reportFailure)
    {
        if (_window is null) return;
        // The window reports whether the hide-from-capture request succeeded; a false result
        // matters only when hiding was asked for.
        var applied = _window.SetHiddenFromCapture(HideFromCapture);

        if (!applied && HideFromCapture && reportFailure)
            Shell.Notify(Loc.T("Ping.Toast.NoHideCapture"), NoticeKind.Warning);
    }

    private void RaiseVisibility()
    {
        Raise(nameof(IsOverlayVisible));
        Raise(nameof(OverlayButtonLabel));
    }

    private void RaiseCorners()
    {
        Raise(nameof(CornerTopLeft));
        Raise(nameof(CornerTopRight));
        Raise(nameof(CornerBottomLeft));
        Raise(nameof(CornerBottomRight));
        Raise(nameof(IsCustomPosition));
    }

    /// <summary>Builds the filtered view on first use - after that it filters live as rows change.</summary>
    private ListCollectionView CreateOverlayDevices()
    {
        // The view wraps the shared device collection directly. Live filtering on ShowInOverlay
        // re-filters a row the moment its checkbox changes.
        var view = new ListCollectionView(Shell.Devices.Devices)
        {
            Filter = o => o is DeviceViewModel d && d.ShowInOverlay,
            IsLiveFiltering = true,
        };
        view.LiveFilteringProperties.Add(nameof(DeviceViewModel.ShowInOverlay));
        ((System.Collections.Specialized.INotifyCollectionChanged)view).CollectionChanged += (_, _) => RaiseCounts();
        return view;
    }

    private void RaiseCounts()
    {
        Raise(nameof(OverlayCount));
        Raise(nameof(OverlayIsEmpty));
        Raise(nameof(OverlayCountLabel));
    }

    public void Dispose() => HideOverlay(remember: false);   // closing the app is not "closing the overlay"
}
