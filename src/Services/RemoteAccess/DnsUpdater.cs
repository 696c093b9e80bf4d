using System.Globalization;

namespace DorraVan.Services.RemoteAccess;

/// <summary>
/// A skipped run has Ok false and Skipped true; Quiet treats it like a success.
/// </summary>
public sealed record DnsRunResult(bool Ok, string Message, bool Skipped = false)
{
    /// <summary>True when the run didn't need the user's attention: updated, already current, or sitting out on purpose. These stay in the log but
    /// don't take over the window — a task firing every five minutes must not pop a window in someone's face.</summary>
    public bool Quiet => Ok || Skipped;
}

/// <summary>The one update routine the window and every login run share — so there's exactly one place that decides what
/// "update" means, and neither caller gets to cache the public IP past a run.</summary>
public static class DnsUpdater
{
    /// <summary>
    /// Reads the "o" timestamps from the state file. Missing or unreadable text gives MinValue, so
    /// any age check against it counts as long overdue.
    /// </summary>
    public static DateTime ParseDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : DateTime.MinValue;

    /// <summary>One pass: check the network gate, resolve both addresses, and push only what changed (or when the heartbeat is due).
    /// Failures are recorded in the state file and the log — a task that should have updated at 03:14 and didn't must leave a clue,
    /// not vanish.</summary>
    public static async Task<DnsRunResult> RunAsync(bool force, bool enforceHome = false)
    {
        DnsConfig? config;
        try { config = DnsConfig.Load(); }
        catch (Exception ex)
        {
            // A hand-edited config that no longer parses is a failed run, recorded like any other.
            return Failed(DnsState.Load(), "the config file can't be read: " + ex.Message);
        }
        // Nothing is pushed and the state file is left untouched.
        if (config?.Hostname is null || config.Token is null) { ColdLinkStore.Log("Not set up yet.", "WARN"); return new DnsRunResult(false, "Not set up yet — save your name first.", false); }
        var state = DnsState.Load();

        // The gate applies only when the caller asks and a home gateway is saved. Otherwise the
        // run goes ahead on any network.
        if (enforceHome && config.HomeGatewayMac is { } home)
        {
            var current = HomeNetwork.Fingerprint();
            if (!HomeNetwork.IsHome(home, current))
            {
                LogSkip(state, home, current);
                return new DnsRunResult(false, "Not on the home network — skipped.", true);
            }
        }

        // Stops before touching state, so the next run makes the same decision again.
        var ipv4 = await DnsNet.PublicIpAsync(false);
        if (ipv4 is null)
        { ColdLinkStore.Log("No internet right now (couldn't detect the public IP). Will retry.", "WARN"); return new DnsRunResult(false, "No internet right now (couldn't detect the public IP). Will retry.", false); }

        // Null when IPv6 is off, which matches the null a v4-only success stored.
        string? ipv6 = config.UseIPv6 ? await DnsNet.StableIPv6Async() : null;

        // A push is due with no success yet, after a failed run, or once 24 hours have passed.
        // E.g. last success 23:00 yesterday and now 22:59 gives 23.98 h, so no heartbeat yet.
        bool heartbeat = state.LastSuccess is null || state.LastError is not null || (DateTime.Now - ParseDate(state.LastSuccess)).TotalHours >= ColdLink.HeartbeatHours;
        // force skips this check only; the setup and home-network checks above still apply.
        if (!force && !heartbeat && state.IPv4 == ipv4 && state.IPv6 == ipv6)
            return new DnsRunResult(true, "Already up to date.");

        try
        {
            var token = DataProtector.UnprotectMachine(config.Token) ?? throw new InvalidOperationException("the saved token can't be decrypted on this PC — enter it again");
            await DnsProviders.UpdateAsync(config, token, ipv4, ipv6);
            // A fresh state replaces the old one, which clears LastError and the skip record.
            new DnsState { IPv4 = ipv4, IPv6 = ipv6, LastSuccess = DateTime.Now.ToString("o") }.Save();
            var summary = config.Hostname + " -> " + ipv4 + (ipv6 is null ? "" : " / " + ipv6);
            ColdLinkStore.Log(summary);
            return new DnsRunResult(true, "Updated: " + summary);
        }
        catch (Exception ex)
        {
            // The old addresses and LastSuccess stay, so LastError alone makes the next run push
            // again.
            return Failed(state, DnsNet.Describe(ex));
        }
    }

    /// <summary>Records a failed run: the reason goes into the state file and the log.</summary>
    static DnsRunResult Failed(DnsState state, string reason)
    {
        state.LastError = reason;
        state.Save();
        ColdLinkStore.Log("Update failed: " + reason, "ERROR");
        return new DnsRunResult(false, "Update failed: " + reason, false);
    }

    /// <summary>"Sitting out" logged once and then again only after the same gateway has lasted this long — enough to catch a home that changed routers, without
    /// five-minute log spam all weekend away.</summary>
    static readonly TimeSpan SkipLogEvery = TimeSpan.FromHours(6);

    static void LogSkip(DnsState state, string home, string? current)
    {
        var fp = current ?? "unknown";
        // Due when the gateway differs from the last logged one, nothing was logged yet, or six
        // hours have passed.
        bool due = state.SkippedOn != fp || state.SkippedAt is null || DateTime.Now - ParseDate(state.SkippedAt) >= SkipLogEvery;
        if (!due) return;
        ColdLinkStore.Log($"Not on the home network — skipped (gateway {fp}, home {home}).", "WARN");
        state.SkippedOn = fp; state.SkippedAt = DateTime.Now.ToString("o");
        try { state.Save(); } catch { /* logging the skip must never throw into the 5-minute run */ }
    }
}
