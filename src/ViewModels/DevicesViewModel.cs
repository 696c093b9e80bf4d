/*
 * Keeps the list of paired client devices in step with the host, filters it for display, runs
 * repeated refreshes and drives bulk actions on devices and guests. RefreshAsync fetches the
 * client list through Shell.Api and passes it to Merge. Merge updates existing DeviceViewModel
 * items in place, inserts new ones at the server's position and drops those that are gone, then
 * tells Shell.Network and Refreshed listeners. A DispatcherTimer, set up again by
 * ApplyAutoRefreshSetting after each successful fetch, repeats silent refreshes; a failed fetch
 * stops it. Guest-lock state comes from Shell.Guard.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using DorraVan.Core;
using DorraVan.Models;
using DorraVan.Services;

namespace DorraVan.ViewModels;

public sealed class DevicesViewModel : PageViewModel
{
    private readonly DispatcherTimer _timer;
    private bool _isLoading;
    /// <summary>
    /// Set after the first successful fetch and reset by Clear; OnActivatedAsync uses it to load
    /// only once until then.
    /// </summary>
    private bool _hasLoaded;

    public ObservableCollection<DeviceViewModel> Devices { get; } = new();
    public ICollectionView DevicesView { get; }

    /// <summary>
    /// Starts as true and is worked out again from the platform field of each fetched list.
    /// </summary>
    public bool IsWindowsHost { get; private set; } = true;

    /// <summary>
    /// MinValue lets the first RequestImmediateRefresh pass the 3-second throttle.
    /// </summary>
    private System.DateTime _lastImmediateRefresh = System.DateTime.MinValue;

    public DevicesViewModel(ShellViewModel shell) : base(shell)
    {
        // The view wraps Devices, so Merge's inserts, moves and removals show through it with
        // FilterDevice applied.
        var view = new ListCollectionView(Devices);
        view.Filter = FilterDevice;
        DevicesView = view;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Unpair-all is enabled only while at least one device is listed.
        UnpairAllCommand = new AsyncRelayCommand(UnpairAllAsync, () => Devices.Count > 0);
        ClearFilterCommand = new RelayCommand(() => Filter = "");

        _timer = new DispatcherTimer();
        _timer.Tick += async (_, _) => await AutoRefreshTickAsync();
    }

    public override string TitleKey => "Nav.Devices";
    public override string TourId => "devices";
    public override string IconKey => "I.Devices";

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UnpairAllCommand { get; }
    public RelayCommand ClearFilterCommand { get; }

    public string Filter
    {
        get => field;
        set
        {
            // Returns early when the text is unchanged. Otherwise the view is filtered again, and
            // the empty message switches between the plain wording and the no-match wording.
            if (!Set(ref field, value)) return;
            DevicesView.Refresh();
            Raise(nameof(EmptyMessage));
        }
    } = "";

    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    public bool IsEmpty => Devices.Count == 0;
    public string CountLabel
    {
        get
        {
            var connected = Devices.Count(d => d.Connected);
            // Example: 3 devices with 1 connected use Dev.Count.Many with 3 and 1. A single device
            // uses Dev.Count.One with only its connected count, 0 or 1.
            return Devices.Count == 1
                ? Loc.F("Dev.Count.One", connected)
                : Loc.F("Dev.Count.Many", Devices.Count, connected);
        }
    }

    protected override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(CountLabel));
        Raise(nameof(EmptyMessage));
        Raise(nameof(ForgottenText));
        // Each device also refreshes its own localized text.
        foreach (var d in Devices) d.RefreshLanguage();
    }

    public string EmptyMessage => string.IsNullOrWhiteSpace(Filter)
        ? Loc.T("Dev.Empty")
        : Loc.F("Dev.NoMatch", Filter);

    public override async Task OnActivatedAsync()
    {
        // Activation fetches only while connected and only if nothing has been loaded since the
        // last Clear.
        if (Shell.IsConnected && !_hasLoaded) await RefreshAsync();
    }

    private bool FilterDevice(object obj)
    {
        if (obj is not DeviceViewModel d) return false;
        // A blank filter shows every device.
        if (string.IsNullOrWhiteSpace(Filter)) return true;

        // The trimmed text is matched as a case-insensitive substring of the name, UUID or badge.
        // For example, " pc " matches a device named "Office PC".
        var f = Filter.Trim();
        return d.DisplayName.Contains(f, System.StringComparison.OrdinalIgnoreCase)
            || d.Uuid.Contains(f, System.StringComparison.OrdinalIgnoreCase)
            || d.Badge.Contains(f, System.StringComparison.OrdinalIgnoreCase);
    }

    public void ApplyAutoRefreshSetting()
    {
        // Stopping first means every early return below leaves the timer off.
        _timer.Stop();

        // El overlay necesita la lista de dispositivos fresca, aunque el auto-refresco esté apagado.
        if (!Shell.IsConnected) return;
        var overlayAuto = Shell.Overlay?.AutoOverlay == true;
        if (!Shell.Settings.AutoRefresh && !overlayAuto) return;

        // Example: 30 seconds becomes 2 while the overlay is visible, 3 with only overlay auto on,
        // and stays 30 with neither. A stored 1 is raised to 2, and 500 is lowered to 120.
        var wanted = System.Math.Clamp(Shell.Settings.AutoRefreshSeconds, 2, 120);
        if (Shell.Overlay?.IsOverlayVisible == true) wanted = System.Math.Min(wanted, 2);
        else if (overlayAuto) wanted = System.Math.Min(wanted, 3);

        _timer.Interval = System.TimeSpan.FromSeconds(wanted);
        _timer.Start();
    }

    public void RequestImmediateRefresh()
    {
        // Skipped while disconnected, or while a user-started refresh is showing its spinner.
        if (!Shell.IsConnected || IsLoading) return;
        // Throttle: vale tanto pintar rápido como no martillear el vigilado.
        if (System.DateTime.UtcNow - _lastImmediateRefresh < System.TimeSpan.FromSeconds(3)) return;
        _lastImmediateRefresh = System.DateTime.UtcNow;
        // Starts a silent refresh without awaiting it, so no spinner shows and errors are not
        // reported. The throttle time is stamped before the refresh starts.
        _ = RefreshAsync(silent: true);
    }


    public void StopAutoRefresh() => _timer.Stop();

    public void Clear()
    {
        // Network receives the now-empty collection, and _hasLoaded is reset so the next
        // activation fetches again.
        Devices.Clear();
        _hasLoaded = false;
        Shell.Network.OnDevicesRefreshed(Devices);
        RaiseCounts();
    }

    public void CloseOtherEditors(DeviceViewModel keep)
    {
        // Cancels every other device still being edited, leaving only keep open.
        foreach (var d in Devices.Where(d => d != keep && d.IsEditing).ToList())
            d.CancelEdit();
    }

    private async Task AutoRefreshTickAsync()
    {
        // Ticks are skipped while disconnected, while a spinner refresh runs, or while
        // Shell.Confirm holds a pending confirmation.
        if (!Shell.IsConnected || IsLoading || Shell.Confirm is not null) return;
        await RefreshAsync(silent: true);
    }

    public Task RefreshAsync() => RefreshAsync(silent: false);

    public async Task RefreshAsync(bool silent)
    {
        // A disconnected shell returns before IsLoading is touched.
        if (!Shell.IsConnected) return;
        if (!silent) IsLoading = true;

        try
        {
            var list = await Shell.Api.ListClientsAsync();
            IsWindowsHost = string.Equals(list.Platform, "windows", System.StringComparison.OrdinalIgnoreCase);
            // A missing NamedCerts list counts as empty, which makes Merge remove every device.
            Merge(list.NamedCerts ?? new());
            _hasLoaded = true;
            // This is re-applied after each success, which restarts a timer that an earlier
            // failure stopped.
            ApplyAutoRefreshSetting();
        }
        catch (System.Exception ex)
        {
            // Si el host se cae y no paráramos, reventaría un diálogo cada tick.
            _timer.Stop();
            // Errors are shown only for user-started refreshes.
            if (!silent) Shell.ReportError(ex);
        }
        finally
        {
            // A silent run never set the flag, so it leaves a user-started refresh's spinner alone.
            if (!silent) IsLoading = false;
        }
    }

    private void Merge(System.Collections.Generic.List<NamedCertDto> incoming)
    {
        // Looks up the items that were present before the merge, by UUID, ignoring case.
        var byUuid = Devices.ToDictionary(d => d.Uuid, System.StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < incoming.Count; i++)
        {
            var client = incoming[i];

            if (byUuid.TryGetValue(client.Uuid, out var existing))
            {
                existing.Apply(client);
                var current = Devices.IndexOf(existing);
                // Example: with Devices [A, B] and incoming [B, C, A], i=0 moves B from 1 to 0,
                // giving [B, A]. i=1 inserts C at 1, giving [B, C, A]. i=2 finds A already at 2.
                // After the loop, the first incoming.Count slots follow the server's order.
                if (current != i && i < Devices.Count) Devices.Move(current, i);
            }
            else
            {
                var created = new DeviceViewModel(this, client);
                // When i is past the end, the new item is added at the end instead.
                if (i < Devices.Count) Devices.Insert(i, created);
                else Devices.Add(created);
            }
        }

        var keep = new System.Collections.Generic.HashSet<string>(
            incoming.Select(c => c.Uuid),
            System.StringComparer.OrdinalIgnoreCase);

        // Devices no longer reported are removed. ToList takes a snapshot first, because removing
        // items while enumerating Devices would throw.
        foreach (var gone in Devices.Where(d => !keep.Contains(d.Uuid)).ToList())
            Devices.Remove(gone);

        // Items updated in place by Apply are not tested again by the view on their own, so a
        // non-blank filter is run again.
        if (!string.IsNullOrWhiteSpace(Filter)) DevicesView.Refresh();

        // Network and Refreshed subscribers see the collection only after the removals.
        Shell.Network.OnDevicesRefreshed(Devices);
        RaiseCounts();
    }

    public event System.Action? Refreshed;
    private void RaiseCounts()
    {
        Raise(nameof(IsEmpty));
        Raise(nameof(CountLabel));
        Raise(nameof(EmptyMessage));
        Refreshed?.Invoke();
    }

    // ---------- control de invitados ----------

    private AsyncRelayCommand? _lockAllGuestsCommand;
    private AsyncRelayCommand? _lockForgottenCommand;

    /// <summary>
    /// Created on first use. Locking all guests needs a marked device and at least one guest who
    /// still has access.
    /// </summary>
    public AsyncRelayCommand LockAllGuestsCommand => _lockAllGuestsCommand ??= new AsyncRelayCommand(
        LockAllGuestsAsync,
        () => Shell.Guard.HasMarkedDevice && Shell.Guard.GuestsWithAccess.Count > 0);
    /// <summary>
    /// Locks the forgotten guests directly, with no confirmation and no can-execute condition.
    /// </summary>
    public AsyncRelayCommand LockForgottenCommand => _lockForgottenCommand ??= new AsyncRelayCommand(
        () => Shell.Guard.LockAsync(Shell.Guard.ForgottenGuests, Loc.T("Guard.Reason.You")));

    public bool GuestResetOnLeave
    {
        get => Shell.Settings.GuestResetOnLeave;
        set { Shell.Settings.GuestResetOnLeave = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public bool GuestResetOnRestart
    {
        get => Shell.Settings.GuestResetOnRestart;
        set { Shell.Settings.GuestResetOnRestart = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    /// <summary>
    /// True when devices are listed but Shell.Guard has no marked device.
    /// </summary>
    public bool NeedsMarking => !IsEmpty && !Shell.Guard.HasMarkedDevice;
    public bool HasForgottenGuests => Shell.Guard.HasMarkedDevice && Shell.Guard.ForgottenGuests.Count > 0;

    public string ForgottenText
    {
        get
        {
            var g = Shell.Guard.ForgottenGuests;
            // Example: two forgotten guests named A and B produce Dev.Forgotten.Many with 2 and
            // "A, B". No forgotten guests gives an empty string.
            return g.Count switch
            {
                0 => "",
                1 => Loc.F("Dev.Forgotten.One", g[0].DisplayName),
                _ => Loc.F("Dev.Forgotten.Many", g.Count, string.Join(", ", g.Select(d => d.DisplayName))),
            };
        }
    }

    // Número en la pestaña: es justo el aviso de "tienes uno sin bloquear".
    public override string? Badge => HasForgottenGuests ? Shell.Guard.ForgottenGuests.Count.ToString() : null;

    /// <summary>
    /// Raises every property built from guest state and forces a requery, because
    /// LockAllGuestsCommand's can-execute reads Shell.Guard.
    /// </summary>
    internal void OnGuestStateChanged()
    {
        Raise(nameof(NeedsMarking));
        Raise(nameof(HasForgottenGuests));
        Raise(nameof(ForgottenText));
        Raise(nameof(Badge));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task LockAllGuestsAsync()
    {
        // The guest list is read once, so the list counted in the prompt is the same one that gets
        // locked.
        var guests = Shell.Guard.GuestsWithAccess;
        if (!await Shell.ConfirmAsync(
                Loc.T("Dev.LockAll"),
                Loc.F("Dev.LockAll.Confirm", guests.Count),
                Loc.T("Dev.LockGuests"), danger: true))
            return;
        await Shell.Guard.LockAsync(guests, Loc.T("Guard.Reason.You"));
    }

    private async Task UnpairAllAsync()
    {
        if (!await Shell.ConfirmAsync(
                Loc.T("Dev.UnpairAll.Title"),
                Loc.F("Dev.UnpairAll.Confirm", Devices.Count),
                Loc.T("Dev.UnpairAll.Ok"), danger: true))
            return;

        try
        {
            var r = await Shell.Api.UnpairAllAsync();
            // On failure, the server's message is used before the generic text.
            Shell.Notify(r.Status ? Loc.T("Dev.Toast.AllUnpaired") : r.Message ?? Loc.T("Dev.Toast.UnpairFailed"),
                         r.Status ? NoticeKind.Success : NoticeKind.Error);
            // A spinner refresh follows whatever the status, so the list shows the result of the
            // unpairing.
            await RefreshAsync();
        }
        catch (System.Exception ex) { Shell.ReportError(ex); }
    }
}
