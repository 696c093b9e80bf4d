/*
 * Edits the connection target and the stored app preferences, and starts or ends the shell's
 * connection. Host, port and user name stay in local fields until SavePreferences copies them into
 * the shared Shell.Settings; ConnectAsync copies host and port. Each toggle property instead reads
 * and writes Shell.Settings directly and saves it at once through SettingsStore. LoadFromSettings
 * copies stored values back into the fields and raises every toggle, so bindings show the loaded
 * state.
 */
using System.Threading.Tasks;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

public sealed class ConnectionViewModel : PageViewModel
{
    private string _host = "localhost";
    /// <summary>
    /// 47990 is also the port that ParsedPort falls back to, so the default field and an invalid
    /// entry lead to the same port.
    /// </summary>
    private string _port = "47990";
    private string _username = "";
    private string _password = "";

    public ConnectionViewModel(ShellViewModel shell) : base(shell)
    {
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => CanConnect);
        SignOutCommand = new RelayCommand(() => Shell.Disconnect(), () => Shell.IsConnected);
        SaveCommand    = new RelayCommand(SavePreferences);
    }

    public override string TitleKey => "Nav.Connection";
    public override string TourId => "connection";
    public override string IconKey => "I.Gear";
    // Esta ES la página de conexión: no se le puede pedir estar conectado.
    public override bool RequiresConnection => false;

    public AsyncRelayCommand ConnectCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand SaveCommand { get; }

    public string Host
    {
        get => _host;
        // WebUiUrl is built from Host and Port, so both setters raise it, and only when the value
        // really changed.
        set { if (Set(ref _host, value)) Raise(nameof(WebUiUrl)); }
    }

    public string Port
    {
        get => _port;
        set { if (Set(ref _port, value)) Raise(nameof(WebUiUrl)); }
    }

    public string Username { get => _username; set => Set(ref _username, value); }
    public string Password { get => _password; set => Set(ref _password, value); }

    public string WebUiUrl => $"https://{(string.IsNullOrWhiteSpace(Host) ? "localhost" : Host)}:{ParsedPort}";

    /// <summary>
    /// Accepts 1 to 65535. Anything else, such as "0", "70000" or non-numeric text, falls back to
    /// 47990.
    /// </summary>
    public int ParsedPort => int.TryParse(Port, out var p) && p is > 0 and < 65536 ? p : 47990;

    /// <summary>
    /// Port is not checked here because ParsedPort always produces a usable value.
    /// </summary>
    public bool CanConnect => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Username);

    public bool RememberPassword
    {
        get => Shell.Settings.RememberPassword;
        set
        {
            // An unchanged value returns early, with no save and no notification.
            if (Shell.Settings.RememberPassword == value) return;
            Shell.Settings.RememberPassword = value;
            // Turning remembering off also clears the stored password before the settings are
            // saved.
            if (!value) Shell.Settings.Password = null;
            SettingsStore.Save(Shell.Settings);
            Raise();
        }
    }

    public bool AutoConnect
    {
        get => Shell.Settings.AutoConnect;
        set { Shell.Settings.AutoConnect = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public bool IgnoreCertErrors
    {
        get => Shell.Settings.IgnoreCertErrors;
        set { Shell.Settings.IgnoreCertErrors = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public bool AutoRefresh
    {
        get => Shell.Settings.AutoRefresh;
        set
        {
            Shell.Settings.AutoRefresh = value;
            SettingsStore.Save(Shell.Settings);
            // The devices page recomputes its timer right after the setting is stored, so the
            // change applies without reconnecting.
            Shell.Devices.ApplyAutoRefreshSetting();
            Raise();
        }
    }

    public bool ConfirmDestructive
    {
        get => Shell.Settings.ConfirmDestructive;
        set { Shell.Settings.ConfirmDestructive = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public bool RunAtStartup
    {
        get => Shell.Settings.RunAtStartup;
        set
        {
            // The setting is stored only after StartupManager.Set succeeds. On failure, Raise
            // makes the bound control re-read the unchanged setting and flip back.
            if (!StartupManager.Set(value))
            {
                Shell.Notify(Loc.T("Conn.Toast.StartupFailed"), NoticeKind.Warning);
                Raise();
                return;
            }
            Shell.Settings.RunAtStartup = value;
            SettingsStore.Save(Shell.Settings);
            Raise();
            // The tray is synced only after the new value is saved, so it reads the updated
            // setting.
            App.SyncTrayStartupState();
            Shell.Notify(Loc.T(value ? "Conn.Toast.StartupOn" : "Conn.Toast.StartupOff"), NoticeKind.Success);
        }
    }

    public bool MinimizeToTray
    {
        get => Shell.Settings.MinimizeToTray;
        set { Shell.Settings.MinimizeToTray = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public bool CloseToTray
    {
        get => Shell.Settings.CloseToTray;
        set { Shell.Settings.CloseToTray = value; SettingsStore.Save(Shell.Settings); Raise(); }
    }

    public void LoadFromSettings()
    {
        // These go through the property setters, so setting Host and Port also raises WebUiUrl.
        Host     = Shell.Settings.Host;
        Port     = Shell.Settings.Port.ToString();
        Username = Shell.Settings.Username;
        // A stored null password becomes an empty field.
        Password = Shell.Settings.Password ?? "";
        // The toggles have no fields of their own, so they only need change notifications to show
        // the loaded values.
        Raise(nameof(RememberPassword));
        Raise(nameof(AutoConnect));
        Raise(nameof(IgnoreCertErrors));
        Raise(nameof(AutoRefresh));
        Raise(nameof(ConfirmDestructive));
        Raise(nameof(RunAtStartup));
        Raise(nameof(MinimizeToTray));
        Raise(nameof(CloseToTray));
    }

    private void SavePreferences()
    {
        Shell.Settings.Host     = Host.Trim();
        // The validated port is stored, not the raw text.
        Shell.Settings.Port     = ParsedPort;
        Shell.Settings.Username = Username.Trim();
        SettingsStore.Save(Shell.Settings);
        Shell.Notify(Loc.T("Conn.Toast.Saved"), NoticeKind.Success);
    }

    private async Task ConnectAsync()
    {
        // Host and port are written into the shared settings before the shell connects; this
        // method does not save them.
        Shell.Settings.Host = Host.Trim();
        Shell.Settings.Port = ParsedPort;
        if (await Shell.ConnectAsync(showSuccess: true))
        {
            // Only a successful connection switches to the devices page.
            Shell.SelectedPage = Shell.Devices;
        }
    }
}
