/*
 * Builds a notification-area icon and its dark-themed context menu, and turns clicks into events
 * that the owner handles. The service only reports requests, such as open, exit, toggle the
 * overlay or toggle start-on-login. The owner does the work and then calls SetStartupChecked,
 * SetOverlayChecked or SetStatus to show the result. Menu labels follow Loc.LanguageChanged until
 * Dispose unsubscribes and removes the icon. Balloon and relabel calls swallow their exceptions.
 */
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace DorraVan.Services;

/// <summary>Notification-area icon with its menu. Closing the window doesn't end
/// the app: the menu reopens it, toggles the overlay and start-on-login, or exits.</summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _startupItem;
    private readonly Forms.ToolStripMenuItem _overlayItem;
    private readonly Forms.ToolStripMenuItem _exitItem;
    private bool _disposed;

    public TrayIconService()
    {
        // The back colour matches DarkGreenColors.Surface, so the margin, the dropdown and the
        // items share one tone. The check margin holds the ticks set through SetStartupChecked and
        // SetOverlayChecked.
        var menu = new Forms.ContextMenuStrip
        {
            Renderer = new Forms.ToolStripProfessionalRenderer(new DarkGreenColors()),
            BackColor = Color.FromArgb(27, 42, 33),
            ForeColor = Color.FromArgb(230, 244, 236),
            ShowImageMargin = false,
            // A small tick box instead of the image well on its left — the well
            // reads as a 17px-wide island of empty space above every item.
            ShowCheckMargin = true,
        };

        var open = new Forms.ToolStripMenuItem(Loc.T("Tray.Open"), null, (_, _) => OpenRequested?.Invoke());
        // The bold font is built from the item's current font, so only the style changes. This
        // marks "open" as the default action.
        var bold = open.Font;
        if (bold is not null) open.Font = new Font(bold, System.Drawing.FontStyle.Bold);

        // The menu item does not flip its own tick. The click asks for the opposite of the current
        // state, and the tick changes only when the owner calls SetStartupChecked.
        _startupItem = new Forms.ToolStripMenuItem(Loc.T("Tray.Startup")) { CheckOnClick = false };
        _startupItem.Click += (_, _) => StartupToggleRequested?.Invoke(!_startupItem.Checked);

        // This only shows the shortcut text; no key handling is set up here.
        _overlayItem = new Forms.ToolStripMenuItem(Loc.T("Tray.Overlay")) { ShortcutKeyDisplayString = "Ctrl+Alt+P" };
        _overlayItem.Click += (_, _) => OverlayToggleRequested?.Invoke();

        menu.Items.Add(open);
        menu.Items.Add(_overlayItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(_startupItem);
        menu.Items.Add(new Forms.ToolStripSeparator());

        _exitItem = new Forms.ToolStripMenuItem(Loc.T("Tray.Exit"), null, (_, _) => ExitRequested?.Invoke());
        menu.Items.Add(_exitItem);

        // Dispose removes this handler, so Loc does not keep the service alive afterwards.
        Loc.LanguageChanged += Relabel;

        // Visible = true puts the icon in the tray as soon as the constructor runs.
        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "ColdStream",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
        _icon.MouseClick += (_, e) =>
        {
            // Left click also opens. (Right opens the menu by itself.)
            if (e.Button == Forms.MouseButtons.Left) OpenRequested?.Invoke();
        };
    }

    public event Action? OpenRequested;
    public event Action? ExitRequested;
    public event Action? OverlayToggleRequested;
    /// <summary>
    /// The argument is the state being asked for: true means start on login.
    /// </summary>
    public event Action<bool>? StartupToggleRequested;

    private void Relabel()
    {
        try
        {
            // The open item is not kept in a field, so it is found as the first menu item, the one
            // added first.
            if (_icon.ContextMenuStrip?.Items[0] is Forms.ToolStripMenuItem head) head.Text = Loc.T("Tray.Open");
            _overlayItem.Text = Loc.T("Tray.Overlay");
            _startupItem.Text = Loc.T("Tray.Startup");
            _exitItem.Text = Loc.T("Tray.Exit");
        }
        catch { }
    }

    public void SetStartupChecked(bool value) => _startupItem.Checked = value;
    public void SetOverlayChecked(bool value) => _overlayItem.Checked = value;

    public void SetStatus(bool connected, string detail)
    {
        // A NotifyIcon tooltip is capped at 63 characters.
        var t = connected ? $"ColdStream — connected to {detail}" : "ColdStream — offline";
        // "ColdStream — connected to " is 26 characters long, so at most 37 characters of detail
        // fit before the text is cut.
        _icon.Text = t.Length > 63 ? t[..63] : t;
    }

    public void ShowBalloon(string title, string text)
    {
        try
        {
            _icon.BalloonTipTitle = title;
            // Long text is cut to 250 characters plus an ellipsis, 251 in all.
            _icon.BalloonTipText = text.Length > 250 ? text[..250] + "…" : text;
            _icon.BalloonTipIcon = Forms.ToolTipIcon.Warning;
            _icon.ShowBalloonTip(6000);
        }
        catch { }
    }

    /// <summary>First time the window is closed (X), tell the user it's still running.</summary>
    public void ShowHiddenHint()
    {
        try
        {
            _icon.BalloonTipTitle = Loc.T("Tray.HiddenTitle");
            _icon.BalloonTipText = Loc.T("Tray.HiddenBody");
            _icon.BalloonTipIcon = Forms.ToolTipIcon.None;
            _icon.ShowBalloonTip(3000);
        }
        catch { }
    }

    /// <summary>
    /// Three fallbacks in turn: the embedded pack resource, then the icon of the running exe, then
    /// the generic application icon.
    /// </summary>
    private static Icon LoadIcon()
    {
        // Packed (Resource) in Assets/ — ships inside the exe.
        try
        {
            var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/melrora.ico", UriKind.Absolute))?.Stream;
            // SmallIconSize picks the frame that suits the tray, not the largest one in the file.
            if (stream is not null) using (stream) return new Icon(stream, Forms.SystemInformation.SmallIconSize);
        }
        catch { }
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            var icon = Icon.ExtractAssociatedIcon(exe);
            if (icon is not null) return icon;
        }
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        // The flag makes a second Dispose do nothing.
        if (_disposed) return;
        _disposed = true;
        Loc.LanguageChanged -= Relabel;
        // Hiding the icon before disposing it takes it out of the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>Menu tokens from the ColdStream theme, so the dropdown stops
    /// borrowing the OS's light, flat System colors.</summary>
    private sealed class DarkGreenColors : Forms.ProfessionalColorTable
    {
        private static readonly Color Surface = Color.FromArgb(27, 42, 33);
        private static readonly Color Border = Color.FromArgb(34, 50, 39);
        private static readonly Color Hover = Color.FromArgb(40, 69, 51);

        /// <summary>
        /// While UseSystemColors is true, the table ignores these overrides and uses the OS
        /// colours.
        /// </summary>
        public DarkGreenColors() => UseSystemColors = false;

        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        /// <summary>
        /// The bright green outline marks the item under the pointer.
        /// </summary>
        public override Color MenuItemBorder => Color.FromArgb(31, 168, 87);
        public override Color MenuBorder => Border;
        public override Color ToolStripDropDownBackground => Surface;
        /// <summary>
        /// These colours fill the check margin as well, so it blends into the menu's surface.
        /// </summary>
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
        public override Color SeparatorDark => Border;
        public override Color SeparatorLight => Border;
        // The check tick needs a darker chip to sit on.
        public override Color CheckBackground => Color.FromArgb(40, 69, 51);
        public override Color CheckSelectedBackground => Color.FromArgb(40, 69, 51);
    }
}
