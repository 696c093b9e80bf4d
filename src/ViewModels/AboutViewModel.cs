/*
 * Backs the About page with RelayCommands that open fixed addresses, the local web port from
 * ApolloLocator, or the settings folder through the Windows shell, plus read-only status text
 * drawn from ApolloLocator, ElevationManager, SettingsStore and the process environment. The
 * status properties have no backing fields and are computed on every read, so the page refreshes
 * them by raising change notifications, both when it is shown and after a language switch.
 * CopyDetails gathers the same facts, plus the shell's connection and device state, into plain
 * text for the clipboard. Failures from Process.Start and Clipboard.SetText become shell notices
 * instead of exceptions.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

public sealed class AboutViewModel : PageViewModel
{
    // Where things live. These are constants, not settings, because they are facts about the
    // build rather than anything the user chose.
    public const string SiteUrl = "https://panel-maker.example";
    public const string ApolloUrl = "https://github.com/ClassicOldSong/Apollo/releases";
    public const string MoonlightUrl = "https://moonlight-stream.org";
    public const string ArtemisUrl = "https://github.com/ClassicOldSong/moonlight-android/releases";

    // Sources of the bundled components.
    public const string ApolloSourceUrl = "https://github.com/ClassicOldSong/Apollo";
    public const string MoonlightSourceUrl = "https://github.com/moonlight-stream/moonlight-qt";
    public const string WireGuardSourceUrl = "https://git.zx2c4.com/wireguard-windows/about/";
    public const string WintunUrl = "https://www.wintun.net/";

    public AboutViewModel(ShellViewModel shell) : base(shell)
    {
        OpenSiteCommand = new RelayCommand(() => Open(SiteUrl));
        OpenApolloCommand = new RelayCommand(() => Open(ApolloUrl));
        OpenMoonlightCommand = new RelayCommand(() => Open(MoonlightUrl));
        OpenArtemisCommand = new RelayCommand(() => Open(ArtemisUrl));
        // The port is read each time the command runs, not when the view model is built, so a port
        // that changes later is still the one opened.
        OpenApolloWebCommand = new RelayCommand(() => Open($"https://localhost:{ApolloLocator.WebPort()}"));
        OpenSettingsFolderCommand = new RelayCommand(() => Open(SettingsStore.Directory));
        CopyDetailsCommand = new RelayCommand(CopyDetails);
        // The parameter comes from the binding; anything that is not a string, null included, is
        // ignored. This lets one command serve every source-link constant.
        OpenSourceCommand = new RelayCommand(url => { if (url is string s) Open(s); });
    }

    public override string TitleKey => "Nav.About";
    public override string IconKey => "I.Info";
    public override bool RequiresConnection => false;

    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand OpenApolloCommand { get; }
    public RelayCommand OpenMoonlightCommand { get; }
    public RelayCommand OpenArtemisCommand { get; }
    public RelayCommand OpenApolloWebCommand { get; }
    public RelayCommand OpenSettingsFolderCommand { get; }
    public RelayCommand CopyDetailsCommand { get; }
    public RelayCommand OpenSourceCommand { get; }

    // ---------- What's installed ----------

    /// <summary>The site address, shown as text.</summary>
    public string Site => "panel-maker.example";

    /// <summary>Version line. Comes straight from <see cref="InstallManager.CurrentVersion"/>.</summary>
    public string VersionLine => "v" + InstallManager.CurrentVersion;

    /// <summary>
    /// Asks ApolloLocator again on each read, with no cached value, which is why OnActivatedAsync
    /// must raise it.
    /// </summary>
    public bool ApolloFound => ApolloLocator.IsInstalled;

    /// <summary>
    /// Depends on ApolloFound and the current port, so it is raised together with ApolloFound
    /// whenever the page is shown.
    /// </summary>
    public string ApolloState => ApolloFound
        ? Loc.F("About.ApolloFound", ApolloLocator.WebPort())
        : Loc.T("About.ApolloMissing");

    /// <summary>Wording for the elevated-mode status line.</summary>
    public string AdminState => ElevationManager.IsElevated ? Loc.T("About.AdminOn") : Loc.T("About.AdminOff");

    /// <summary>Where ColdStream is installed.</summary>
    public string InstallPath => AppContext.BaseDirectory.TrimEnd('\\');

    /// <summary>Where settings live.</summary>
    public string SettingsPath => SettingsStore.Directory;

    public string WindowsVersion => Environment.OSVersion.VersionString;

    // ---------- Behaviour ----------

    public override Task OnActivatedAsync()
    {
        // Refresh every time the page is shown.
        Shell.Apps.Refresh();
        // Bindings re-read these computed properties only when notified, so without these raises
        // the page would keep the values from its first display.
        Raise(nameof(ApolloFound));
        Raise(nameof(ApolloState));
        Raise(nameof(AdminState));
        // Nothing here is awaited, so an already completed task satisfies the async override.
        return Task.CompletedTask;
    }

    private void CopyDetails()
    {
        // Labels are fixed English while VersionLine comes from InstallManager; a null
        // InstallDirectory prints "-", and the Moonlight version is added only when it is
        // installed. Building the text sits outside the try, so only the clipboard call is
        // guarded.
        var sb = new StringBuilder()
            .AppendLine($"ColdStream {VersionLine}")
            .AppendLine($"Windows: {WindowsVersion}")
            .AppendLine($"Language: {Loc.Language}")
            .AppendLine($"Admin mode: {(ElevationManager.IsElevated ? "on" : "off")}")
            .AppendLine($"Apollo installed: {(ApolloFound ? "yes" : "no")}")
            .AppendLine($"Apollo web port: {ApolloLocator.WebPort()}")
            .AppendLine($"Apollo folder: {ApolloLocator.InstallDirectory ?? "-"}")
            .AppendLine($"Moonlight installed: {(MoonlightLocator.IsInstalled ? $"yes {MoonlightLocator.Version}" : "no")}")
            .AppendLine($"Panel folder: {InstallPath}")
            .AppendLine($"Connected: {(Shell.IsConnected ? "yes" : "no")} ({Shell.ConnectionDetail})")
            .AppendLine($"Devices: {Shell.Devices.Devices.Count}");

        // Clipboard.SetText can throw when another process holds the clipboard; any failure
        // becomes a warning notice instead.
        try
        {
            Clipboard.SetText(sb.ToString());
            Shell.Notify(Loc.T("About.Copied"), NoticeKind.Success);
        }
        catch
        {
            Shell.Notify(Loc.T("About.CopyFailed"), NoticeKind.Warning);
        }
    }

    /// <summary>
    /// Open a URL or folder with the Windows handler. Failures are reported rather
    /// than thrown — a missing browser is not worth a crash dialog.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            // UseShellExecute must be true so that a URL or folder path goes to its registered
            // handler rather than being started as an executable; on .NET Core the default is
            // false.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Shell.Notify(ex.Message, NoticeKind.Error);
        }
    }

    /// <summary>
    /// Only the two properties built from localized strings are re-raised; the paths, version line
    /// and ApolloFound do not depend on the language.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(ApolloState));
        Raise(nameof(AdminState));
    }
}
