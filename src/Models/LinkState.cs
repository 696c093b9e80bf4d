namespace DorraVan.Models;

/// <summary>What the RTT meter shows for one endpoint (see <see cref="LinkStats"/>).</summary>
public enum LinkState { Idle, NoAddress, Waiting, Good, Fair, Poor, Bad, Timeout, Blocked }

/// <summary>Where the meter's readings come from: ICMP ping or Apollo's own stream RTT.</summary>
public enum LinkSource { None, Icmp, Stream }
