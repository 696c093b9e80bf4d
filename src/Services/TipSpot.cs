namespace DorraVan.Services;

/// <summary>Where a tour card sits in the main window.</summary>
public enum TipSpot { Centre, NearSidebar, TopLeft, TopRight, BottomLeft, BottomRight, MiddleLeft }

/// <summary>Which way the tour card's pointer faces, towards the thing it explains.</summary>
public enum TipArrow { None, Up, Down, Left, Right }
