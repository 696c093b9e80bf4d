/*
 * First-run window that reports whether ApolloLocator finds an install, lets the user switch
 * language, and can open the download page. ApolloFound is read once in the constructor, so the
 * window never notices an install that appears while it is open; ApplyLanguage only rewrites the
 * wording around it. Language changes go through ShellViewModel.SetLanguage, and the Loc event
 * re-runs ApplyLanguage until the window closes. StartTour becomes true only when the window is
 * closed through the start button.
 */
using System.Diagnostics;
using System.Windows;
using DorraVan.Services;
using DorraVan.ViewModels;

namespace DorraVan.Views;

/// <summary>
/// First-run welcome. Lets the user pick a language, says whether Apollo is present, and offers to
/// start the guided tour.
/// </summary>
public partial class WelcomeWindow : Window
{
    private readonly ShellViewModel _shell;
    private bool _settingPills;

    public WelcomeWindow(ShellViewModel shell)
    {
        _shell = shell;
        InitializeComponent();
        ApolloFound = ApolloLocator.IsInstalled;

        SyncPills();
        ApplyLanguage();
        Loc.LanguageChanged += ApplyLanguage;
        Closed += (_, _) => Loc.LanguageChanged -= ApplyLanguage;
    }

    /// <summary>Whether Apollo is already installed.</summary>
    public bool ApolloFound { get; }

    /// <summary>Whether the user chose to take the tour.</summary>
    public bool StartTour { get; private set; }

    private void ApplyLanguage()
    {
        FlowDirection = Loc.Flow;
        ApolloText.Text = ApolloFound
            ? Loc.F("Welcome.ApolloOk", ApolloLocator.WebPort())
            : Loc.T("Welcome.ApolloMissing");
        GetApolloButton.Visibility = ApolloFound ? Visibility.Collapsed : Visibility.Visible;
        SyncPills();
    }

    private void SyncPills()
    {
        _settingPills = true;
        EnglishPill.IsChecked = Loc.Language == "en";
        ArabicPill.IsChecked = Loc.Language == "ar";
        _settingPills = false;
    }

    private void OnEnglish(object sender, RoutedEventArgs e)
    {
        // The guard ignores Checked events raised by SyncPills itself, so syncing never triggers
        // SetLanguage.
        if (!_settingPills) _shell.SetLanguage("en");
    }

    private void OnArabic(object sender, RoutedEventArgs e)
    {
        if (!_settingPills) _shell.SetLanguage("ar");
    }

    private void OnGetApollo(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(AboutViewModel.ApolloUrl) { UseShellExecute = true }); }
        catch { }
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        StartTour = true;
        Close();
    }

    private void OnSkip(object sender, RoutedEventArgs e) => Close();
}
