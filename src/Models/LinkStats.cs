using System.Runtime.CompilerServices;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.Models;

/// <summary>
/// A ring-buffered RTT history with derived stats for one endpoint. It is the data behind the RTT
/// meter and its hover tooltip.
///
/// Two kinds of reading land here:
/// <list type="bullet">
/// <item><b>Ping</b> (<see cref="LinkSource.Icmp"/>) — an ICMP echo to the host. It measures only the
/// network path, and many networks refuse it.</item>
/// <item><b>Stream</b> (<see cref="LinkSource.Stream"/>) — Apollo's own RTT figure for the live stream.</item>
/// </list>
/// Whenever the source of the readings changes, the window is cleared, so the meter never averages
/// the two together.
/// </summary>
public sealed class LinkStats : ObservableObject
{
    /// <summary>
    /// Window size in samples; the sparkline spaces points for exactly this many, so changing it
    /// also changes the chart's step width.
    /// </summary>
    public const int Capacity = 40;
    /// <summary>
    /// Upper bounds, inclusive, for Good, Fair and Poor; anything above PoorMs is Bad. For example
    /// 40 ms is Good, 40.5 is Fair, 150 is Poor and 151 is Bad.
    /// </summary>
    public const double GoodMs = 40;
    public const double FairMs = 80;
    public const double PoorMs = 150;
    /// <summary>
    /// Counted only since the last clear, so a change of address or source starts this count from
    /// zero again.
    /// </summary>
    public const int BlockedAfter = 4;       // this many probes with no reply while none has ever answered
    public const double SpikeWorthShowingMs = 15;   // smaller spikes are not shown

    // A stream reading is current while there has been traffic recently. Past this, a frozen-looking
    // meter would be telling the viewer we measured something we have not.
    private static readonly TimeSpan StreamFreshFor = TimeSpan.FromSeconds(10);

    public LinkStats()
    {
    }

    /// <summary>
    /// A null entry is a probe with no reply. It stays in the window so loss can be counted against
    /// it.
    /// </summary>
    private readonly Queue<double?> _window = new();
    private int _attempts;
    private bool _everAnswered;
    private DateTime _lastStreamUtc = DateTime.MinValue;

    /// <summary>Raw per-probe history, oldest first; <c>null</c> is a probe with no reply.</summary>
    public double?[] Samples { get; private set; } = Array.Empty<double?>();

    public string? Address { get; private set; }
    public bool IsAutoDetected { get; private set; }
    public bool IsActive { get; private set; }
    public LinkState State { get; private set; }
    public LinkSource Source { get; private set; }

    public double? LastMs { get; private set; }
    public double? AvgMs { get; private set; }
    public double? MinMs { get; private set; }
    public double? MaxMs { get; private set; }

    /// <summary>Mean absolute difference between consecutive samples — <c>null</c> with fewer than 2.</summary>
    public double? JitterMs { get; private set; }
    /// <summary>The share of probes in the window that never came back, 0–100.</summary>
    public double LossPercent { get; private set; }
    /// <summary>Stream readings only: the latest biggest single RTT sample — what makes a link feel
    /// rough even when the average is fine.</summary>
    public double? SpikeMs { get; private set; }

    /// <summary>What the sparkline should draw. A blocked endpoint's probes are all failures, which on a
    /// chart is just a flat red underline — drawing it says "your connection is broken" about a number
    /// that says nothing of the kind. The raw <see cref="Samples"/> stay intact for the tooltip.</summary>
    public double?[] ChartSamples => State == LinkState.Blocked ? Array.Empty<double?>() : Samples;

    public bool HasFreshStream => (DateTime.UtcNow - _lastStreamUtc) < StreamFreshFor;

    public bool HasAddress => Address is not null;

    // ----- presentation ---------------------------------------------------

    /// <summary>Hidden while the endpoint is inactive.</summary>
    public bool IsVisible => State != LinkState.Idle;

    public string Display => State switch
    {
        LinkState.Idle      => "",
        LinkState.NoAddress => "no IP",
        LinkState.Waiting   => "…",
        LinkState.Timeout   => "timeout",
        LinkState.Blocked   => "blocked",
        _                   => LastMs is < 1 ? "<1 ms" : $"{LastMs:0} ms",
    };

    /// <summary>The spike note for stream readings, shown only when the spike is big enough to matter.</summary>
    private string SpikeSuffix =>
        SpikeMs is >= SpikeWorthShowingMs ? $" · spike +{SpikeMs:0}" : "";

    /// <summary>One short line — readable at a glance under an icon.</summary>
    public string Summary => AvgMs is null
        ? State switch
        {
            LinkState.Timeout   => "no reply",
            LinkState.Blocked   => "doesn't answer ping",
            LinkState.NoAddress => "address unknown",
            LinkState.Waiting   => "measuring…",
            _                   => "",
        }
        : Source != LinkSource.Stream
            ? $"ping · avg {AvgMs:0} · jitter {JitterMs ?? 0:0} · loss {LossPercent:0}%"
            : $"stream · avg {AvgMs:0} · jitter {JitterMs ?? 0:0}{SpikeSuffix}";

    /// <summary>The same figures spelled out, with min and max.</summary>
    public string StatsLine => AvgMs is null
        ? Summary
        : Source != LinkSource.Stream
            ? $"ping · avg {AvgMs:0} · min {MinMs:0} · max {MaxMs:0} · jitter {JitterMs ?? 0:0} ms · loss {LossPercent:0}%"
            : $"stream · avg {AvgMs:0} · min {MinMs:0} · max {MaxMs:0} · jitter {JitterMs ?? 0:0} ms{SpikeSuffix}";

    /// <summary>The address, marked when it was detected automatically.</summary>
    public string AddressLabel => Address is null ? "no address"
                                : IsAutoDetected   ? Address + " · auto"
                                : Address;

    /// <summary>Tooltip body — everything there is to say about this entry.</summary>
    public string Details => State switch
    {
        LinkState.Idle => "",
        LinkState.NoAddress => "No address for this device yet.\nIt is picked up automatically when the device starts streaming,\nor you can type one on the Live Ping tab.",
        LinkState.Blocked => AddressLabel + "\nThis address never answers ping. Many home routers and mobile networks\nblock it — it does not mean the player's connection is bad.\nTurn on admin mode (Live Ping tab) to measure the stream itself instead.",
        LinkState.Waiting => "Measuring " + AddressLabel + "…",
        _ => AddressLabel + "\n" + StatsLine + "\n" + (Source == LinkSource.Stream
             ? "Measured from Apollo's own stream — the real round-trip time."
             : "Measured with ICMP ping — the network path only."),
    };

    // ----- updates --------------------------------------------------------

    internal void SetAddress(string? address, bool autoDetected)
    {
        address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        // Addresses are compared without regard to case, so a change only in letter case keeps the
        // history.
        var changed = !string.Equals(address, Address, StringComparison.OrdinalIgnoreCase);
        // Returns early only when neither the address nor the auto flag moved; a flag-only change
        // still re-raises everything.
        if (!changed && autoDetected == IsAutoDetected) return;

        Address = address;
        // An absent address is never marked auto, so AddressLabel cannot show " · auto" on "no
        // address".
        IsAutoDetected = address is not null && autoDetected;
        // A new address means old readings describe a different host. Freshness is reset as well,
        // or HasFreshStream would stay true for the new one.
        if (changed) { ClearSamples(); _lastStreamUtc = DateTime.MinValue; }

        RefreshIdleState();
        // An empty name raises PropertyChanged for every property, since nearly all the text
        // properties derive from the same fields.
        Raise(string.Empty);
    }

    internal void SetActive(bool active)
    {
        if (IsActive == active) return;
        IsActive = active;
        // Going inactive drops history, so reactivating starts in Waiting and not with stale
        // stats.
        if (!active) { ClearSamples(); _lastStreamUtc = DateTime.MinValue; }
        RefreshIdleState();
        Raise(string.Empty);
    }

    /// <summary>One completed ping; <c>null</c> when it got no reply.</summary>
    internal void AddSample(double? ms)
    {
        // Readings that arrive after deactivation or without an address are dropped, so the window
        // never fills while Idle or NoAddress is shown.
        if (!IsActive || Address is null) return;
        Push(ms, LinkSource.Icmp);
        Raise(string.Empty);
    }

    /// <summary>One reading of Apollo's own RTT sampling. <paramref name="rttSamples"/> may be empty;
    /// <paramref name="trafficSeen"/> then still tells whether the stream is alive.</summary>
    internal void AddStreamReading(IReadOnlyList<double> rttSamples, double? spikeMs, bool trafficSeen)
    {
        if (!IsActive || Address is null) return;

        if (rttSamples.Count > 0)
        {
            // Recency is stamped before Push. Push may clear the window on a source switch, but it
            // does not touch this timestamp.
            _lastStreamUtc = DateTime.UtcNow;
            foreach (var ms in rttSamples) Push(ms, LinkSource.Stream);
        }
        else if (Source == LinkSource.Stream && trafficSeen)
        {
            // Quiet second, stream established: this counts toward recency but not toward the
            // sparkline — inventing a sample here would drag the average toward whatever was there.
            _lastStreamUtc = DateTime.UtcNow;
        }

        // The spike only means anything once the meter is showing stream readings.
        if (Source != LinkSource.Stream) return;
        // A null spikeMs clears any previous spike, so the suffix disappears once a reading
        // reports none.
        SpikeMs = spikeMs;
        Raise(string.Empty);
    }

    private void Push(double? ms, LinkSource source)
    {
        // Switching between ping and stream wipes the window first. This is what keeps the two
        // kinds from being averaged together.
        if (Source != source) { ClearSamples(); Source = source; }

        _window.Enqueue(ms);
        while (_window.Count > Capacity) _window.Dequeue();
        // Samples is rebuilt as a new array on each push so bindings see a new reference. The
        // sparkline converter only reruns on a changed value.
        Samples = _window.ToArray();

        LastMs = ms;
        // Stats use answered probes only. For example, with [20, null, 30, 25] the average is 25,
        // min 20, max 30, jitter is (10+5)/2 = 7.5 and loss is 25%.
        var ok = Samples.Where(s => s is not null).Select(s => s!.Value).ToList();
        AvgMs = ok.Count > 0 ? ok.Average() : null;
        MinMs = ok.Count > 0 ? ok.Min() : null;
        MaxMs = ok.Count > 0 ? ok.Max() : null;
        JitterMs = ok.Count > 1 ? ok.Zip(ok.Skip(1), (a, b) => Math.Abs(b - a)).Average() : null;
        // Samples is never empty here because one value was just enqueued, so the division is
        // always by at least 1.
        LossPercent = 100.0 * (Samples.Length - ok.Count) / Samples.Length;

        _attempts++;
        if (ms is not null) _everAnswered = true;

        // A reply always sets a quality state. A miss counts as Blocked only if nothing has ever
        // answered and BlockedAfter attempts are reached. Otherwise it is Waiting before that
        // point, or Timeout once there has been a reply.
        State = ms is { } v ? v switch
        {
            <= GoodMs => LinkState.Good,
            <= FairMs => LinkState.Fair,
            <= PoorMs => LinkState.Poor,
            _         => LinkState.Bad,
        }
        : !_everAnswered
            ? (_attempts >= BlockedAfter ? LinkState.Blocked : LinkState.Waiting)
            : LinkState.Timeout;
    }

    private void RefreshIdleState()
    {
        // Only resets states that do not depend on readings; with samples present the last Push
        // state is kept.
        if (!IsActive)       State = LinkState.Idle;
        else if (Address is null) State = LinkState.NoAddress;
        else if (_window.Count == 0) State = LinkState.Waiting;
    }

    private void ClearSamples()
    {
        _window.Clear();
        Samples = Array.Empty<double?>();
        // SpikeMs is cleared too, so a spike never outlives the readings it came from.
        AvgMs = LastMs = MinMs = MaxMs = JitterMs = SpikeMs = null;
        LossPercent = 0;
        // Source None makes the next Push of either kind treat the window as fresh, without a
        // second clear.
        Source = LinkSource.None;
        _attempts = 0;
        _everAnswered = false;
    }
}
