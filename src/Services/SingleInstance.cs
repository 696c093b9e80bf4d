using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DorraVan.Services;

/// <summary>
/// Keeps a single settings window per user session, because two of them acting on
/// the same GPU would work against each other.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local prefix scopes the name to the current logon session, not the whole machine.
    /// </summary>
    private const string MutexName = @"Local\MelroraCPanel.Instance";
    /// <summary>
    /// The broadcast window handle, so the message reaches every top-level window.
    /// </summary>
    private static readonly IntPtr HwndBroadcast = new(0xffff);

    private static Mutex? _mutex;

    /// <summary>
    /// The message is broadcast to every top-level window; only a window that listens
    /// for it reacts. Registering the same string yields the same id in every process.
    /// </summary>
    private static readonly uint ShowMessage = RegisterWindowMessage("MelroraCPanel.ShowWindow");

    public static bool TryClaim()
    {
        try
        {
            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (createdNew)
            {
                // Held in a static so the handle stays open, and with it the claim, for the life
                // of the process.
                _mutex = mutex;
                return true;
            }
            // Someone else owns it; dropping the handle leaves their claim intact.
            mutex.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            // The name exists but cannot be opened, so another instance is treated as holding it.
            return false;
        }

        return false;
    }

    /// <summary>
    /// True while some other instance holds the name this one tried to claim.
    /// </summary>
    public static bool AnotherInstanceRunning()
    {
        try
        {
            // Not initially owned, so probing never takes the claim; the handle closes on leaving.
            using var probe = new Mutex(false, MutexName, out var createdNew);
            return !createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            // The holder is elevated and this one is not. It exists regardless of being
            // able to be opened.
            return true;
        }
    }

    public static void Release()
    {
        if (_mutex is null) return;

        try
        {
            // ReleaseMutex throws when called from a thread that does not own the mutex; Dispose
            // still runs after.
            _mutex.ReleaseMutex();
        }
        catch
        {
        }

        _mutex.Dispose();
        _mutex = null;
    }

    /// <summary>
    /// Asks the running instance to show its window, so a second launch is not silently
    /// ignored.
    /// </summary>
    public static void SignalExistingInstance()
    {
        // Posted rather than sent, so a hung window elsewhere cannot block this launch.
        PostMessage(HwndBroadcast, ShowMessage, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Hooks the window to react to the show message. The message filter is opened so
    /// that a non-elevated instance can still reach an elevated one.
    /// </summary>
    public static void ListenForShow(nint hwnd, Action onShow)
    {
        // MsgFltAllow lets this one message through the filter that blocks lower-integrity
        // senders.
        ChangeWindowMessageFilterEx(hwnd, ShowMessage, MsgFltAllow, IntPtr.Zero);

        var source = HwndSource.FromHwnd(hwnd);
        source?.AddHook((IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled) =>
        {
            if ((uint)msg != ShowMessage) return IntPtr.Zero;
            // Marked handled so the message goes no further through the window procedure.
            handled = true;
            onShow();
            return IntPtr.Zero;
        });
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr changeFilterStruct);

    private const uint MsgFltAllow = 1;
}
