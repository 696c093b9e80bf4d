using System.Windows.Controls;

namespace DorraVan.Services;

/// <summary>One stop on a tour. The title/body come from the locale by convention:
/// "Tour.{Key}.Title" / "Tour.{Key}.Body".</summary>
public sealed record TourStep(string Key, TipSpot Spot = TipSpot.Centre, TipArrow Arrow = TipArrow.None)
{
    public string TitleKey => $"Tour.{Key}.Title";
    public string BodyKey => $"Tour.{Key}.Body";
}

/// <summary>Every tour the app can show.</summary>
public static class Tours
{
    /// <summary>
    /// Each id is a key in All and an entry in Order. A tour with no entry in All gets no steps,
    /// and one missing from Order is never listed.
    /// </summary>
    public const string Welcome = "welcome";
    public const string Pairing = "pairing";
    public const string Devices = "devices";
    public const string LivePing = "liveping";
    public const string Remote = "remote";
    public const string Connection = "connection";

    /// <summary>
    /// Ids are matched ignoring case, so Steps("Welcome") finds the welcome tour. Renaming a step's
    /// Key means renaming its Title and Body locale strings too.
    /// </summary>
    private static readonly Dictionary<string, TourStep[]> All = new(StringComparer.OrdinalIgnoreCase)
    {
        [Welcome] =
        [
            new("welcome.1"),
            new("welcome.2", TipSpot.NearSidebar, TipArrow.Left),
            new("welcome.3", TipSpot.TopRight, TipArrow.Up),
            new("welcome.4", TipSpot.BottomLeft, TipArrow.Left),
            new("welcome.5"),
        ],
        [Pairing] =
        [
            new("pairing.1", TipSpot.TopLeft, TipArrow.Up),
            new("pairing.2", TipSpot.TopLeft, TipArrow.Up),
            new("pairing.3"),
            new("pairing.4"),
        ],
        [Devices] =
        [
            new("devices.1", TipSpot.TopLeft, TipArrow.Up),
            new("devices.2"),
            new("devices.3"),
            new("devices.4"),
            new("devices.5"),
        ],
        [LivePing] =
        [
            new("liveping.1", TipSpot.TopLeft, TipArrow.Up),
            new("liveping.2"),
            new("liveping.3"),
            new("liveping.4"),
            new("liveping.5"),
        ],
        [Remote] =
        [
            new("remote.1", TipSpot.TopLeft, TipArrow.Up),
            new("remote.2"),
            new("remote.3"),
            new("remote.4"),
        ],
        [Connection] =
        [
            new("connection.1", TipSpot.TopLeft, TipArrow.Up),
            new("connection.2"),
            new("connection.3"),
            new("connection.4"),
        ],
    };

    /// <summary>The steps of a tour, or none when the id is unknown.</summary>
    public static TourStep[] Steps(string id) => All.TryGetValue(id, out TourStep[]? steps) ? steps : [];

    /// <summary>True when the app has a tour under this id.</summary>
    public static bool Exists(string id) => id is not null && All.ContainsKey(id);

    /// <summary>
    /// Builds the key even for an unknown id, e.g. "welcome" gives "Tour.welcome.Name". Check
    /// Exists first if that matters.
    /// </summary>
    public static string NameKey(string id) => $"Tour.{id}.Name";

    /// <summary>Every tour id, in the order they should be listed.</summary>
    public static readonly string[] Order =
    [
        Welcome, Pairing,
        Devices, LivePing, Remote,
        Connection,
    ];
}
