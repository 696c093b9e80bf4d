/*
 * Flag bits are combined with bitwise OR. Input bits lie in 0x100–0x1000, clipboard, file and
 * command bits in 0x10000–0x100000, and app bits from 0x1000000.
 */
namespace DorraVan.Models;

/// <summary>Apollo's permission bits for a paired device.</summary>
[Flags]
public enum Perm : uint
{
    None            = 0,
    InputController = 0x00000100,
    InputTouch      = 0x00000200,
    InputPen        = 0x00000400,
    InputMouse      = 0x00000800,
    InputKeyboard   = 0x00001000,
    ClipboardSet    = 0x00010000,
    ClipboardRead   = 0x00020000,
    FileUpload      = 0x00040000,
    FileDownload    = 0x00080000,
    ServerCommand   = 0x00100000,
    ListApps        = 0x01000000,
    ViewStreams     = 0x02000000,
    LaunchApps      = 0x04000000,
}
