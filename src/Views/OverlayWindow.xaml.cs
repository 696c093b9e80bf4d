using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DorraVan.Views;

/// <summary>The borderless, always-on-top live ping overlay (DataContext: OverlayViewModel).</summary>
public partial class OverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const uint WdaNone = 0x0, WdaExcludeFromCapture = 0x11;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10;
    private static readonly IntPtr HwndTopmost = new(-1);

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Raised after the player dragged the overlay somewhere else.</summary>
    public event Action? UserMoved;

    public OverlayWindow()
    {
        InitializeComponent();
    }

    private IntPtr Handle => new WindowInteropHelper(this).EnsureHandle();

    /// <summary>Puts the overlay back above other topmost windows (a game may have claimed the top).</summary>
    public void KeepOnTop() =>
        SetWindowPos(Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);

    /// <summary>Makes the overlay transparent to the mouse, so clicks reach the game beneath.</summary>
    public void SetClickThrough(bool clickThrough)
    {
        var style = GetWindowLong(Handle, GwlExStyle);
        SetWindowLong(Handle, GwlExStyle, clickThrough ? style | WsExTransparent : style & ~WsExTransparent);
    }

    /// <summary>Keeps the overlay out of screen captures and streams; false when Windows refuses.</summary>
    public bool SetHiddenFromCapture(bool hidden) =>
        SetWindowDisplayAffinity(Handle, hidden ? WdaExcludeFromCapture : WdaNone);

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        var before = (Left, Top);
        DragMove();
        if ((Left, Top) != before) UserMoved?.Invoke();
    }
}
