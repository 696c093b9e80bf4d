using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace DorraVan.Services;

/// <summary>System-wide hotkeys (RegisterHotKey) delivered to a message-only window, so they work
/// whichever window has the keyboard. Dispose unregisters them.</summary>
public sealed class GlobalHotkeys : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private static readonly IntPtr HwndMessage = new(-3);

    private readonly HwndSource _window;
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public GlobalHotkeys()
    {
        _window = new HwndSource(new HwndSourceParameters("ColdStream hotkeys") { ParentWindow = HwndMessage, WindowStyle = 0 });
        _window.AddHook(OnMessage);
    }

    /// <summary>False when another program already holds the combination.</summary>
    public bool Register(ModifierKeys modifiers, Key key, Action action)
    {
        // WPF's ModifierKeys bits (Alt 1, Control 2, Shift 4, Windows 8) are the MOD_* values.
        var id = _nextId++;
        if (!RegisterHotKey(_window.Handle, id, (uint)modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key)))
            return false;
        _actions[id] = action;
        return true;
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
        _window.Dispose();
    }
}
