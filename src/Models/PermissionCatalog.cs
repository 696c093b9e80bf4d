using DorraVan.Services;

namespace DorraVan.Models;

/// <summary>
/// One permission bit a paired device can be granted. <see cref="SuppressedBy"/> names the bits that
/// make this one redundant.
/// </summary>
public sealed record PermissionDef(string Key, string LabelKey, Perm Bit, Perm SuppressedBy)
{
    /// <summary>
    /// Label is looked up on each read, so it follows a language change without rebuilding the
    /// catalog.
    /// </summary>
    public string Label => Loc.T(LabelKey);
}

public sealed record PermissionGroup(string NameKey, IReadOnlyList<PermissionDef> Permissions)
{
    public string Name => Loc.T(NameKey);
}

public static class PermissionCatalog
{
    /// <summary>The catalog proper: the three permission groups, in display order.</summary>
    public static readonly IReadOnlyList<PermissionGroup> Groups =
    [
        new PermissionGroup("Perm.Group.Action",
        [
            new PermissionDef("list",   "Perm.ListApps",      Perm.ListApps,     SuppressedBy: Perm.ViewStreams | Perm.LaunchApps),
            new PermissionDef("view",   "Perm.ViewStreams",   Perm.ViewStreams,  SuppressedBy: Perm.LaunchApps),
            new PermissionDef("launch", "Perm.LaunchApps",    Perm.LaunchApps,   SuppressedBy: Perm.None),
        ]),
        new PermissionGroup("Perm.Group.Operation",
        [
            new PermissionDef("clipboard_set",  "Perm.ClipboardSet",  Perm.ClipboardSet,    SuppressedBy: Perm.None),
            new PermissionDef("clipboard_read", "Perm.ClipboardRead", Perm.ClipboardRead,   SuppressedBy: Perm.None),
            new PermissionDef("server_cmd",     "Perm.ServerCommand", Perm.ServerCommand,   SuppressedBy: Perm.None),
        ]),
        new PermissionGroup("Perm.Group.Input",
        [
            new PermissionDef("input_controller", "Perm.Controller", Perm.InputController, SuppressedBy: Perm.None),
            new PermissionDef("input_touch",      "Perm.Touch",      Perm.InputTouch,      SuppressedBy: Perm.None),
            new PermissionDef("input_pen",        "Perm.Pen",        Perm.InputPen,        SuppressedBy: Perm.None),
            new PermissionDef("input_mouse",      "Perm.Mouse",      Perm.InputMouse,      SuppressedBy: Perm.None),
            new PermissionDef("input_kbd",        "Perm.Keyboard",   Perm.InputKeyboard,   SuppressedBy: Perm.None),
        ]),
    ];

    /// <summary>
    /// The top three bytes of the permission value as hex pairs, highest first.
    /// </summary>
    public static string ToBadge(uint perm) =>
        $"{(perm >> 24) & 0xFF:X2} {(perm >> 16) & 0xFF:X2} {(perm >> 8) & 0xFF:X2}";

    /// <summary>True when any bit from 0x04000000 upwards is set.</summary>
    public static bool IsHighRisk(uint perm) => perm >= 0x04000000u;

    /// <summary>Checks a single bit. Intended for code; use <see cref="IsSuppressed"/> for display state.</summary>
    public static bool Has(uint perm, Perm bit) => (perm & (uint)bit) != 0;

    /// <summary>
    /// True when <paramref name="perm"/> has one of the bits in <paramref name="suppressedBy"/>, which make
    /// the permission redundant.
    /// </summary>
    public static bool IsSuppressed(uint perm, Perm suppressedBy) => suppressedBy != Perm.None && (perm & (uint)suppressedBy) != 0;

    /// <summary>
    /// A plain-language list of what these bits let the paired device do.
    /// </summary>
    public static string Describe(uint perm)
    {
        // Zero returns early. A nonzero value with only bits outside the catalog also ends as
        // "none", through the check below.
        if (perm == 0) return Loc.T("Perm.None");

        // Labels follow catalog order, group by group, and file transfer comes last.
        var parts = Groups
            .SelectMany(g => g.Permissions)
            .Where(p => Has(perm, p.Bit))
            .Select(p => p.Label)
            .ToList();
        // File transfer bits are not part of the groups above.
        if (Has(perm, Perm.FileUpload)) parts.Add(Loc.T("Perm.FileUpload"));
        if (Has(perm, Perm.FileDownload)) parts.Add(Loc.T("Perm.FileDownload"));

        return parts.Count != 0 ? string.Join(" · ", parts) : Loc.T("Perm.None");
    }
}
