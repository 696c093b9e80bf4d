/*
 * Exercises LinkStats through its setters and sample feeds: each test builds an active link,
 * pushes round-trip times (null for an unanswered probe) or a stream reading, then reads back the
 * derived state and figures, covering thresholds, miss handling, window resets and summary
 * arithmetic.
 */
using DorraVan.Models;
using Xunit;

namespace DorraVan.Tests;

public class LinkStatsTests
{
    /// <summary>
    /// Shared starting point: an active link with a manually set address; every call returns a
    /// fresh instance, so tests never share a window.
    /// </summary>
    private static LinkStats Active(string address = "10.0.0.7")
    {
        var s = new LinkStats();
        s.SetActive(true);
        s.SetAddress(address, autoDetected: false);
        return s;
    }

    /// <summary>
    /// Each boundary value belongs to the lower band: 40 is still Good and 40.5 Fair, 80 Fair and
    /// 80.5 Poor, 150 Poor and 151 Bad.
    /// </summary>
    [Theory]
    [InlineData(40, LinkState.Good)]
    [InlineData(40.5, LinkState.Fair)]
    [InlineData(80, LinkState.Fair)]
    [InlineData(80.5, LinkState.Poor)]
    [InlineData(150, LinkState.Poor)]
    [InlineData(151, LinkState.Bad)]
    public void Quality_thresholds_are_inclusive_upper_bounds(double ms, LinkState expected)
    {
        var s = Active();
        s.AddSample(ms);
        Assert.Equal(expected, s.State);
    }

    [Fact]
    public void Misses_read_as_blocked_only_when_nothing_ever_answered()
    {
        var never = Active();
        for (int i = 0; i < LinkStats.BlockedAfter - 1; i++) never.AddSample(null);
        Assert.Equal(LinkState.Waiting, never.State);
        never.AddSample(null);
        Assert.Equal(LinkState.Blocked, never.State);
        Assert.Empty(never.ChartSamples);

        var answered = Active();
        // A single answered probe is enough to turn the same run of misses into Timeout rather
        // than Blocked.
        answered.AddSample(20);
        for (int i = 0; i < LinkStats.BlockedAfter; i++) answered.AddSample(null);
        Assert.Equal(LinkState.Timeout, answered.State);
    }

    [Fact]
    public void A_new_source_or_address_clears_the_window()
    {
        var s = Active();
        s.AddSample(20);
        s.AddSample(22);
        s.AddStreamReading([30], spikeMs: null, trafficSeen: true);
        Assert.Equal(LinkSource.Stream, s.Source);
        Assert.Equal([30.0], s.Samples.Select(x => x!.Value));
        Assert.Equal(30, s.AvgMs);

        s.SetAddress("10.0.0.8", autoDetected: false);
        Assert.Empty(s.Samples);
        Assert.Null(s.AvgMs);
        Assert.Equal(LinkSource.None, s.Source);
        Assert.Equal(LinkState.Waiting, s.State);

        // Three misses after the clear are not yet "blocked": the count starts again.
        for (int i = 0; i < LinkStats.BlockedAfter - 1; i++) s.AddSample(null);
        Assert.Equal(LinkState.Waiting, s.State);
    }

    [Fact]
    public void Figures_use_answered_probes_as_in_the_documented_example()
    {
        var s = Active();
        // Answered values are 20, 30 and 25: mean 25, range 20 to 30, steps between them of 10 and
        // 5 averaging 7.5, and one miss in four probes gives 25 percent loss.
        foreach (var ms in new double?[] { 20, null, 30, 25 }) s.AddSample(ms);
        Assert.Equal(25, s.AvgMs);
        Assert.Equal(20, s.MinMs);
        Assert.Equal(30, s.MaxMs);
        Assert.Equal(7.5, s.JitterMs);
        Assert.Equal(25, s.LossPercent);
        Assert.Equal(LinkState.Good, s.State);
    }
}
