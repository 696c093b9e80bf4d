using DorraVan.Models;
using DorraVan.ViewModels;

namespace DorraVan.Services;

// Per-guest revocation. A device the user never marked as theirs has its permissions reset to
// zero once it leaves. A one-time device is unpaired instead.
//
// Detection is diff-based on each device refresh: a device that was connected and isn't any
// more. A grace period stops a quick reconnect from being mistaken for a permanent leave.
public sealed class GuestGuard
{
    // How long after a disconnect is observed before it's treated as a permanent leave.
    public static readonly TimeSpan LeaveGrace = TimeSpan.FromSeconds(20);

    // How long a guest can sit disconnected with permissions before it's worth a warning.
    static readonly TimeSpan WarnAfter = TimeSpan.FromMinutes(10);

    readonly ShellViewModel _shell;
    bool _startupHandled;

    // A one-time pairing in progress. The next unknown device that pairs under that name (or is
    // the only unknown device when no name was entered) is marked one-time, until the deadline.
    PendingOneTime? _pendingOneTime;

    // uuid → was connected at the last observation.
    readonly Dictionary<string, bool> _wasConnected = new(StringComparer.OrdinalIgnoreCase);
    // uuid → when a once-seen guest was first observed gone.
    readonly Dictionary<string, DateTime> _leftAt = new(StringComparer.OrdinalIgnoreCase);
    // Guests marked as reset after they leave, even if "reset guests on leave" is off.
    readonly HashSet<string> _resetWhenTheyLeave = new(StringComparer.OrdinalIgnoreCase);
    // uuid → when it first appeared as not-yours-but-has-permissions (for the warning).
    readonly Dictionary<string, DateTime> _openSince = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);
    // Devices whose action is mid-flight, so a second refresh doesn't start one twice.
    readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    List<DeviceViewModel> _devices = new();

    // Guests that are not connected, not marked yours, and still hold permissions.
    public IReadOnlyList<DeviceViewModel> ForgottenGuests { get; private set; } = [];

    public GuestGuard(ShellViewModel shell)
    {
        _shell = shell;
        shell.Devices.Refreshed += OnDevicesRefreshed;
    }

    // (title, message) — the attention channel the tray balloon uses.
    public event Action<string, string>? Attention;

    AppSettings Settings => _shell.Settings;

    public bool IsMine(string uuid) => Settings.MyDevices.Contains(uuid);

    public bool IsOneTime(string uuid) => Settings.OneTimeDevices.Contains(uuid);

    // Whether any device has been marked as yours — without one marked, guards do nothing,
    // because then nobody counts as mine and they'd act on everyone.
    public bool HasMarkedDevice => _devices.Any(d => IsMine(d.Uuid));

    // Devices not marked yours that still have permissions.
    public IReadOnlyList<DeviceViewModel> GuestsWithAccess =>
        _devices.Where(d => !IsMine(d.Uuid) && d.Perm != 0).ToList();

    // The one call that decides guestness.
    public void SetMine(string uuid, bool mine)
    {
        if (mine)
        {
            Settings.MyDevices.Add(uuid);
            // Marking as yours clears one-time state, so a device marked yours is never unpaired.
            Settings.OneTimeDevices.Remove(uuid);     // guest → mine is one way
            Settings.OneTimeUsed.Remove(uuid);
        }
        else
        {
            Settings.MyDevices.Remove(uuid);
        }
        SettingsStore.Save(Settings);
        // The name lookup can miss if the device list hasn't loaded, hence the generic fallback.
        var name = _devices.FirstOrDefault(d => d.Uuid == uuid)?.DisplayName ?? "Device";
        GuestLog.Write($"{name} {(mine ? "marked as yours" : "unmarked — now a guest")}");

        // Marking changes who counts as a guest, so the flags and warnings are recomputed.
        Recompute(new HashSet<string>(), startup: false);
    }

    // ---------------------------------------------------------------- actions

    public Task LockAsync(IEnumerable<DeviceViewModel> devices, string why) =>
        RunAsync(devices.Where(d => d.Perm != 0).Select(d => new GuardAction(d, false, why)).ToList());

    // After a kick: a one-time device is unpaired; any other guest is reset when the
    // reset-after-leaving rules apply to it.
    public async Task OnKickedAsync(DeviceViewModel device)
    {
        _leftAt.Remove(device.Uuid);
        // The leave timer is cleared first, and the device counted as already gone, so the next
        // refresh doesn't arm it again and the same departure isn't also handled later as a
        // permanent leave.
        _wasConnected[device.Uuid] = false;
        if (IsOneTime(device.Uuid))
            await RunAsync([new GuardAction(device, true, Loc.T("Guard.Reason.Kicked"))]);
        else if (ShouldResetAfterLeaving(device, kicked: true))
            await RunAsync([new GuardAction(device, false, Loc.T("Guard.Reason.Kicked"))]);
    }

    // Arms a one-time pairing: `knownUuids` is every device already on the list, `name` what was
    // entered (empty = any single new device), `window` how long the pairing may take.
    public void ExpectOneTimePairing(string name, IEnumerable<string> knownUuids, TimeSpan window) =>
        _pendingOneTime = new PendingOneTime((name ?? "").Trim(), knownUuids.ToHashSet(StringComparer.OrdinalIgnoreCase),
                                             DateTime.UtcNow + window);

    // The dialog closed (paired or cancelled) — whatever was armed is spent or stale.
    public void CancelOneTimePairing() => _pendingOneTime = null;

    // Resets every device not marked yours that still has permissions to none, waiting at most
    // `timeout` for it to finish.
    public void ResetGuestsNow(string why, TimeSpan timeout)
    {
        // Needs the setting on, at least one device marked yours and a live connection; otherwise
        // nothing is reset.
        if (!Settings.GuestResetOnRestart || !HasMarkedDevice || !_shell.IsConnected) return;

        var targets = _devices
            .Where(d => !IsMine(d.Uuid) && d.Perm != 0 && !_inFlight.Contains(d.Uuid))
            .Select(d => (d.DisplayName, Request: ZeroRequest(d.LastDto)))
            .ToList();
        if (targets.Count == 0) return;

        // Reading Api on the worker thread could pick up a different client if the shell swaps it
        // while the task runs.
        var api = _shell.Api;     // capture now, before the task runs
        try
        {
            // Blocking with a timeout lets a shutdown caller run the resets without hanging for
            // ever; resets still pending when the timeout passes are abandoned with no log line.
            Task.Run(async () =>
            {
                foreach (var (name, request) in targets)
                {
                    try
                    {
                        var response = await api.UpdateClientAsync(request).ConfigureAwait(false);
                        GuestLog.Write(response.Status ? $"reset {name} to no permissions ({why})"
                                                       : $"Apollo refused to reset {name} ({why}): {response.Message}");
                    }
                    catch (Exception ex) { GuestLog.Write($"couldn't reset {name} ({why}): {ex.Message}"); }
                }
            }).Wait(timeout);
        }
        catch {}
    }

    // Marks the device that paired during an armed one-time pairing as one-time.
    void ClaimOneTimePairing()
    {
        var pending = _pendingOneTime;
        if (pending is null) return;

        if (DateTime.UtcNow > pending.Expires)
        {
            _pendingOneTime = null;
            return;
        }

        // Devices already on the list when the pairing was armed can never be claimed, even if
        // renamed.
        var unknown = _devices.Where(d => !pending.Known.Contains(d.Uuid)).ToList();
        if (unknown.Count == 0) return;

        var match = pending.Name.Length > 0
            ? unknown.FirstOrDefault(d => string.Equals(d.Name, pending.Name, StringComparison.OrdinalIgnoreCase))
            : null;
        // With a name entered but no name match, a single unknown device is still taken; with
        // several unknown and no match, nothing is claimed until the list narrows or the deadline
        // passes.
        match ??= unknown.Count == 1 ? unknown[0] : null;
        if (match is null) return;          // no single candidate yet — try again on the next refresh

        // Disarmed before saving, so one arming marks at most one device.
        _pendingOneTime = null;
        Settings.OneTimeDevices.Add(match.Uuid);
        Settings.MyDevices.Remove(match.Uuid);
        SettingsStore.Save(Settings);
        GuestLog.Write($"{match.DisplayName} paired as a one-time device");
        _shell.Notify(Loc.F("Guard.OneTimeMarked", match.DisplayName), NoticeKind.Success);
    }

    // A one-time guest has connected, so its visit is used up; it is removed once it is gone again.
    void MarkOneTimeUsed(string uuid)
    {
        if (Settings.OneTimeUsed.Add(uuid))
            SettingsStore.Save(Settings);
    }

    // ---------------------------------------------------------------- detection

    void OnDevicesRefreshed()
    {
        _devices = _shell.Devices.Devices.ToList();
        var now = DateTime.UtcNow;
        var actions = new List<GuardAction>();

        ClaimOneTimePairing();

        // Startup only counts once a non-empty device list arrives; an empty first refresh leaves
        // startup pending, so the baseline isn't taken from a list that hasn't loaded yet.
        bool startup = !_startupHandled && _devices.Count > 0;
        if (startup)
        {
            _startupHandled = true;
            foreach (var d in _devices)
            {
                _wasConnected[d.Uuid] = d.Connected;
                if (d.Connected && IsOneTime(d.Uuid)) MarkOneTimeUsed(d.Uuid);

                // A one-time device that was used and is offline at startup has already ended its
                // visit, so it is unpaired right away with no grace period.
                if (IsOneTime(d.Uuid) && Settings.OneTimeUsed.Contains(d.Uuid) && !d.Connected)
                    actions.Add(new GuardAction(d, true, Loc.T("Guard.Reason.OneTimeEnded")));   // their session is already over
                else if (Settings.GuestResetOnRestart && HasMarkedDevice && !IsMine(d.Uuid) && d.Perm != 0)
                {
                    // Connected right now: reset them once they leave instead of cutting
                    // their session.
                    if (d.Connected) _resetWhenTheyLeave.Add(d.Uuid);
                    else actions.Add(new GuardAction(d, false, Loc.T("Guard.Reason.Started")));
                }
            }
        }
        else
        {
            foreach (var d in _devices)
            {
                // A device never seen before counts as not previously connected, so a guest that
                // first appears offline never arms the grace window here.
                bool wasUp = _wasConnected.TryGetValue(d.Uuid, out var was) && was;

                if (d.Connected) _leftAt.Remove(d.Uuid);
                else if (wasUp) _leftAt[d.Uuid] = now;             // arms the grace window

                _wasConnected[d.Uuid] = d.Connected;

                // A one-time device counts as used as soon as it's seen connected.
                if (d.Connected && IsOneTime(d.Uuid)) MarkOneTimeUsed(d.Uuid);
            }
        }

        // Anyone whose grace window has elapsed and is still not connected is now a permanent leave.
        foreach (var (uuid, leftAt) in _leftAt.ToList())
        {
            // With a 20 s grace, a device seen gone at 12:00:00 is acted on at the first refresh
            // at or after 12:00:20 where it is still gone; a reconnect before then clears its
            // entry.
            if (now - leftAt < LeaveGrace) continue;
            _leftAt.Remove(uuid);

            // A device no longer listed drops out of the grace map without any action, since there
            // is nothing left to reset or unpair.
            var device = _devices.FirstOrDefault(d => d.Uuid == uuid);
            if (device is not null && !device.Connected)
            {
                if (IsOneTime(uuid)) actions.Add(new GuardAction(device, true, Loc.T("Guard.Reason.OneTimeEnded")));
                else if (ShouldResetAfterLeaving(device, kicked: false)) actions.Add(new GuardAction(device, false, Loc.T("Guard.Reason.Left")));
                // The reset-on-leave mark is spent on the first permanent leave even when no
                // action was queued, so a later reconnect and leave needs a new mark.
                _resetWhenTheyLeave.Remove(uuid);
            }
        }

        // Devices about to be dispatched are excluded now because they only enter the in-flight
        // set once RunAsync starts; without this they'd be briefly counted as forgotten.
        Recompute(actions.Select(a => a.Device.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase), startup);

        if (actions.Count > 0) RunAsync(actions);   // fire-and-forget: the next refresh shows the result
    }

    /// <summary>
    /// A kick counts only under the global reset-on-leave setting; the per-device "reset when they
    /// leave" mark applies only to a natural leave.
    /// </summary>
    bool ShouldResetAfterLeaving(DeviceViewModel device, bool kicked) =>
        !IsMine(device.Uuid) && device.Perm != 0 && HasMarkedDevice &&
        (Settings.GuestResetOnLeave || (!kicked && _resetWhenTheyLeave.Contains(device.Uuid)));

    // ---------------------------------------------------------------- "forgotten guests"

    // A guest with permissions and nobody on its side: not connected, not marked mine,
    // permissions non-zero, not already mid-action. `excluded` is who's about to be dispatched
    // this instant, so they don't show up as forgotten in the meantime.
    void Recompute(ISet<string> excluded, bool startup)
    {
        var now = DateTime.UtcNow;
        var offline = _devices
            .Where(d => !IsMine(d.Uuid) && !d.Connected && d.Perm != 0 && !excluded.Contains(d.Uuid) && !_inFlight.Contains(d.Uuid))
            .ToList();
        var ids = offline.Select(d => d.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var d in offline)
            if (!_openSince.ContainsKey(d.Uuid)) _openSince[d.Uuid] = startup ? now - WarnAfter : now;

        // Anyone who stopped qualifying loses both the timer and the warned mark, so if they
        // qualify again they get a fresh ten minutes and a fresh warning.
        foreach (var k in _openSince.Keys.Where(k => !ids.Contains(k)).ToList()) { _openSince.Remove(k); _warned.Remove(k); }

        ForgottenGuests = offline;

        // Forgotten guests are still listed with no device marked as yours, but no warning is
        // raised, since then every device counts as a guest.
        if (HasMarkedDevice)
        {
            var newly = offline.Where(d => !_warned.Contains(d.Uuid) && now - _openSince[d.Uuid] >= WarnAfter).ToList();
            if (newly.Count > 0)
            {
                foreach (var d in newly) _warned.Add(d.Uuid);
                var msg = newly.Count == 1
                    ? Loc.F("Guard.Warn.One", newly[0].DisplayName)
                    : Loc.F("Guard.Warn.Many", newly.Count, string.Join(", ", newly.Select(d => d.DisplayName)));
                _shell.Notify(msg, NoticeKind.Warning);
                Attention?.Invoke(Loc.T("Guard.Warn.Title"), msg);
            }
        }

        foreach (var d in _devices) d.RefreshGuestFlags();
        _shell.Devices.OnGuestStateChanged();
    }

    // ---------------------------------------------------------------- acting

    // Runs each action one device at a time. Failures are logged and surfaced; successes are
    // summarised and followed by a forced refresh.
    async Task RunAsync(IReadOnlyList<GuardAction> actions)
    {
        var done = new List<string>();

        foreach (var action in actions)
        {
            var device = action.Device;
            // The in-flight set is the only guard against a second refresh or a kick starting the
            // same action twice; a duplicate is skipped, not queued.
            if (!_inFlight.Add(device.Uuid)) continue;

            try
            {
                if (action.Unpair)
                {
                    // Settings are changed only after the unpair call returns; if it throws, the
                    // device stays one-time and is tried again on its next leave.
                    await _shell.Api.UnpairAsync(device.Uuid);
                    // Cleaned up completely, not left to linger as a "marked" row.
                    Settings.OneTimeDevices.Remove(device.Uuid);
                    Settings.OneTimeUsed.Remove(device.Uuid);
                    SettingsStore.Save(Settings);
                    GuestLog.Write($"removed one-time device {device.DisplayName} ({action.Why})");
                    done.Add(Loc.F("Guard.Done.Removed", device.DisplayName));
                    // An unpair skips the permission reset, because the device no longer exists to
                    // update.
                    continue;
                }

                // Same client settings, no permissions.
                var response = await _shell.Api.UpdateClientAsync(ZeroRequest(device.LastDto));
                // A refusal is turned into an exception so it goes through the same log-and-notify
                // path as a transport failure.
                if (!response.Status)
                    throw new InvalidOperationException(response.Message ?? "Apollo refused the change");

                GuestLog.Write($"reset {device.DisplayName} to no permissions ({action.Why})");
                done.Add(Loc.F("Guard.Done.Reset", device.DisplayName));
            }
            catch (Exception ex)
            {
                GuestLog.Write($"couldn't {(action.Unpair ? "remove" : "reset")} {device.DisplayName} ({action.Why}): {ex.Message}");
                _shell.Notify(Loc.F(action.Unpair ? "Guard.Fail.Remove" : "Guard.Fail.Reset", device.DisplayName, ex.Message),
                              NoticeKind.Error);
            }
            finally
            {
                // The device is released even on failure, so a later refresh or kick can try
                // again.
                _inFlight.Remove(device.Uuid);
            }
        }

        if (done.Count > 0)
        {
            _shell.Notify(string.Join(" · ", done) + ".", NoticeKind.Info);
            // A refresh runs only when something succeeded; a batch of failures triggers no
            // refresh.
            await _shell.Devices.RefreshAsync(silent: true);
        }
    }

    // The device's current client settings with permissions set to zero and blank commands dropped.
    static ClientUpdateRequest ZeroRequest(NamedCertDto device) => new()
    {
        Uuid = device.Uuid,
        Name = device.Name ?? "",
        DisplayMode = (device.DisplayMode ?? "").Trim(),
        AllowClientCommands = device.AllowClientCommands,
        EnableLegacyOrdering = device.EnableLegacyOrdering,
        AlwaysUseVirtualDisplay = device.AlwaysUseVirtualDisplay,
        Perm = 0,
        Do = device.Do?.Where(c => !string.IsNullOrWhiteSpace(c.Cmd)).ToList() ?? [],
        Undo = device.Undo?.Where(c => !string.IsNullOrWhiteSpace(c.Cmd)).ToList() ?? [],
    };

    // See ExpectOneTimePairing.
    sealed record PendingOneTime(string Name, HashSet<string> Known, DateTime Expires);

    // One device to reset or unpair, with the reason written to the log.
    sealed record GuardAction(DeviceViewModel Device, bool Unpair, string Why);
}
