namespace DorraVan.ViewModels;

/// <summary>How a <see cref="Notice"/> is coloured.</summary>
public enum NoticeKind { Info, Success, Warning, Error }
