/*
 * Drives the install or update window. ApplyLanguage picks the heading and button text for one of
 * three states (finished, already installed, new install) and redraws the bundled-component rows;
 * it re-runs on every Loc.LanguageChanged until the window closes. OnInstall turns the checkboxes
 * into InstallOptions and runs InstallManager.Install on a worker thread while SetBusy locks the
 * controls. Afterwards it either shows the returned failure text or switches the window to its
 * finished state, where the main button only closes it. The language pills save the choice to
 * SettingsStore, and _settingPills stops SyncPills' own check changes from feeding back.
 */
using System.Windows;
using System.Windows.Media;
using DorraVan.Services;

namespace DorraVan.Views;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Set only through SetBusy; while true, Cancel is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Never reset once set after a successful install; from then on ApplyLanguage keeps the
    /// finished heading and OnInstall just closes the window.
    /// </summary>
    private bool _done;
    private bool _settingPills;

    public SetupWindow()
    {
        // Runs before any text is applied, so the first ApplyLanguage pass uses the saved
        // language.
        Loc.Initialise(SettingsStore.Load().Language);
        InitializeComponent();
        LocationText.Text = InstallManager.InstallDirectory;
        ApplyLanguage();
        Loc.LanguageChanged += ApplyLanguage;
        // Detaching on Closed stops later language changes from updating a closed window and
        // releases the window from the Loc event.
        Closed += (_, _) => Loc.LanguageChanged -= ApplyLanguage;
    }

    // Everything on the page that has words in it — re-applied when the language changes.
    private bool _statusIsDefault = true;

    private void ApplyLanguage()
    {
        FlowDirection = Loc.Flow;
        SyncPills();

        var version = InstallManager.CurrentVersion;
        // Checked first so a language switch after success keeps the finished heading and button;
        // SubHeading is then left as it was.
        if (_done)
        {
            Heading.Text = Loc.T("Setup.Title.Done");
            InstallButton.Content = Loc.T("Setup.Btn.Close");
        }
        else if (InstallManager.IsInstalled)
        {
            Heading.Text = Loc.T("Setup.Title.Update");
            var installed = InstallManager.InstalledVersion;
            // Without a known installed version, the plain variant is used with only the new
            // version.
            SubHeading.Text = installed is null
                ? Loc.F("Setup.Sub.Update.Plain", version)
                : Loc.F("Setup.Sub.Update", installed, version);
            InstallButton.Content = Loc.T("Setup.Btn.Update");
        }
        else
        {
            Heading.Text = Loc.T("Setup.Title.Install");
            SubHeading.Text = Loc.F("Setup.Sub.New", version);
            InstallButton.Content = Loc.T("Setup.Btn.Install");
        }

        // Once OnInstall has cleared _statusIsDefault, a failure or result message stays as
        // written and is not replaced by the ready text.
        if (_statusIsDefault)
            StatusText.Text = Loc.T("Setup.Status.Ready");

        ShowApolloState();
        ShowMoonlightState();
    }

    private void SyncPills()
    {
        // Setting IsChecked fires the pills' handlers; the flag makes SetLanguage return early, so
        // syncing never saves settings.
        _settingPills = true;
        EnglishPill.IsChecked = Loc.Language == "en";
        ArabicPill.IsChecked = Loc.Language == "ar";
        _settingPills = false;
    }

    private void SetLanguage(string code)
    {
        // Also skips a click on the language already in use, so settings are not rewritten.
        if (_settingPills || Loc.Language == code) return;
        Loc.Language = code;
        // Reloads the stored settings just before saving, so only Language is changed on top of
        // whatever is already stored.
        var settings = SettingsStore.Load();
        settings.Language = code;
        SettingsStore.Save(settings);
    }

    private void OnEnglish(object sender, RoutedEventArgs e) => SetLanguage("en");
    private void OnArabic(object sender, RoutedEventArgs e) => SetLanguage("ar");

    /// <summary>
    /// Three outcomes: installed (accent dot, offer hidden), missing with a bundled payload
    /// (warning dot, offer shown, checkbox labelled with the version when known), or missing with
    /// no payload (warning dot, no offer). OnInstall later uses the offer's visibility to decide
    /// whether its checkbox counts.
    /// </summary>
    private void ShowApolloState()
    {
        if (ApolloLocator.IsInstalled)
        {
            ApolloDot.Fill = Brush("B.AccentBright");
            ApolloText.Text = Loc.F("Setup.Apollo.Found", ApolloLocator.WebPort());
            ApolloOffer.Visibility = Visibility.Collapsed;
            return;
        }

        ApolloDot.Fill = Brush("B.Warn");
        if (InstallManager.HasApolloPayload)
        {
            var version = InstallManager.ApolloPayloadVersion;
            ApolloText.Text = Loc.T("Setup.Apollo.Missing");
            ApolloCheck.Content = version is null ? Loc.T("Setup.Apollo.Check") : Loc.F("Setup.Apollo.CheckVersion", version);
            ApolloHint.Text = Loc.T("Setup.Apollo.Hint");
            ApolloOffer.Visibility = Visibility.Visible;
        }
        else
        {
            ApolloText.Text = Loc.T("Setup.Apollo.MissingNoBundle");
            ApolloOffer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Same three-way logic as ShowApolloState, driven by MoonlightLocator and the Moonlight
    /// payload.
    /// </summary>
    private void ShowMoonlightState()
    {
        if (MoonlightLocator.IsInstalled)
        {
            MoonlightDot.Fill = Brush("B.AccentBright");
            MoonlightText.Text = Loc.T("Setup.Moonlight.Found");
            MoonlightOffer.Visibility = Visibility.Collapsed;
            return;
        }

        MoonlightDot.Fill = Brush("B.Warn");
        if (InstallManager.HasMoonlightPayload)
        {
            var version = InstallManager.MoonlightPayloadVersion;
            MoonlightText.Text = Loc.T("Setup.Moonlight.Missing");
            MoonlightCheck.Content = version is null ? Loc.T("Setup.Moonlight.Check") : Loc.F("Setup.Moonlight.CheckVersion", version);
            MoonlightHint.Text = Loc.T("Setup.Moonlight.Hint");
            MoonlightOffer.Visibility = Visibility.Visible;
        }
        else
        {
            MoonlightText.Text = Loc.T("Setup.Moonlight.MissingNoBundle");
            MoonlightOffer.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // After a successful install the main button acts as Close.
        if (_done)
        {
            Close();
            return;
        }

        // A ticked box counts only while its offer is visible, so it is ignored once the component
        // is detected or when no payload is bundled.
        var installApollo = ApolloOffer.Visibility == Visibility.Visible && ApolloCheck.IsChecked == true;
        var installMoonlight = MoonlightOffer.Visibility == Visibility.Visible && MoonlightCheck.IsChecked == true;

        // Arguments are positional and must follow InstallOptions' constructor order; the two
        // false values are passed regardless of the checkboxes.
        var options = new InstallOptions(
            DesktopCheck.IsChecked == true,
            StartupCheck.IsChecked == true,
            AdminCheck.IsChecked == true,
            LaunchCheck.IsChecked == true,
            installApollo,
            false,
            installMoonlight,
            false);

        SetBusy(true);
        _statusIsDefault = false;
        StatusText.Foreground = Brush("B.TextMuted");
        StatusText.Text = Loc.T(installApollo ? "Setup.Status.InstallingApollo" : "Setup.Status.Installing");

        // Running off the UI thread keeps the window responsive; a non-null result is a failure
        // message shown as is.
        var failure = await Task.Run(() => InstallManager.Install(options));

        SetBusy(false);
        // Both rows are redrawn whatever the outcome, since a component may now be detected.
        ShowApolloState();
        ShowMoonlightState();

        // _done stays false on failure, so the same button can retry.
        if (failure is not null)
        {
            StatusText.Foreground = Brush("B.Danger");
            StatusText.Text = failure;
            return;
        }

        _done = true;
        OptionsPanel.IsEnabled = false;
        ApolloOffer.IsEnabled = false;
        MoonlightOffer.IsEnabled = false;
        CancelButton.Visibility = Visibility.Collapsed;
        Heading.Text = Loc.T("Setup.Title.Done");
        InstallButton.Content = Loc.T("Setup.Btn.Close");

        var signIn = ApolloLocator.IsInstalled ? Loc.T("Setup.Status.SignIn") : "";
        string line;
        // The component was requested but is still not detected, so the status turns to warning
        // and the sign-in text is left out.
        if (installApollo && !ApolloLocator.IsInstalled)
        {
            StatusText.Foreground = Brush("B.Warn");
            line = Loc.T("Setup.Status.ApolloFailed");
        }
        else if (installApollo)
        {
            StatusText.Foreground = Brush("B.AccentBright");
            line = Loc.F("Setup.Status.BothDone", ApolloLocator.WebPort()) + signIn;
        }
        else
        {
            StatusText.Foreground = Brush("B.AccentBright");
            // Example: with Launch off and DesktopShortcut on, the line is the StartMenu text plus
            // the StartMenuDesktop text; with both off it ends in ".".
            var where = options.Launch
                ? Loc.T("Setup.Status.Opening")
                : Loc.T("Setup.Status.StartMenu") + (options.DesktopShortcut ? Loc.T("Setup.Status.StartMenuDesktop") : ".");
            line = where + signIn;
        }

        // Appended to whichever line was chosen, and it turns the colour to warning even after a
        // successful first line.
        if (installMoonlight && !MoonlightLocator.IsInstalled)
        {
            StatusText.Foreground = Brush("B.Warn");
            line += " " + Loc.T("Setup.Status.MoonlightFailed");
        }

        StatusText.Text = line;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The button is already disabled while busy; this also covers any other caller.
        if (_busy) return;
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        InstallButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        OptionsPanel.IsEnabled = !busy;
        ApolloOffer.IsEnabled = !busy;
        MoonlightOffer.IsEnabled = !busy;
    }

    /// <summary>
    /// FindResource throws if the key is missing from the application resources.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
}
