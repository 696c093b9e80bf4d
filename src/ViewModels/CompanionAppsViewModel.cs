/*
 * Offers to install two companion apps from installers that InstallManager has saved, and shows
 * whether each app is already present. Every status and label property is worked out again on each
 * read from ApolloLocator, MoonlightLocator and InstallManager, so Refresh must be called before
 * bindings can see a change. Each install command runs InstallAsync, which holds IsBusy for the
 * whole run, refreshes, and then judges success by asking the locator again.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

public sealed class CompanionAppsViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private bool _busy;

    public CompanionAppsViewModel(ShellViewModel shell)
    {
        _shell = shell;

        // Both commands share _busy, so neither can start while an install runs. Each also needs
        // its app to be missing and a saved installer to exist.
        InstallApolloCommand = new AsyncRelayCommand(
            () => InstallAsync("Apollo", "", "Apollo"),
            () => !_busy && CanInstallApollo);

        InstallMoonlightCommand = new AsyncRelayCommand(
            () => InstallAsync("MoonlightSetup", "/passive /norestart", "Moonlight"),
            () => !_busy && CanInstallMoonlight);
    }

    public AsyncRelayCommand InstallApolloCommand { get; }
    public AsyncRelayCommand InstallMoonlightCommand { get; }

    public bool ApolloFound => ApolloLocator.IsInstalled;
    public bool MoonlightFound => MoonlightLocator.IsInstalled;

    public string? SavedApollo => InstallManager.SavedInstaller("Apollo");
    public string? SavedMoonlight => InstallManager.SavedInstaller("MoonlightSetup");

    /// <summary>
    /// Example: an app that is not found and has no saved installer gives false, and that false
    /// also picks the MissingNoCopy text below.
    /// </summary>
    public bool CanInstallApollo => !ApolloFound && SavedApollo is not null;
    public bool CanInstallMoonlight => !MoonlightFound && SavedMoonlight is not null;

    public string ApolloText => ApolloFound
        ? Loc.F("Apps.Apollo.Found", ApolloLocator.WebPort())
        : Loc.T(CanInstallApollo ? "Apps.Apollo.Missing" : "Apps.Apollo.MissingNoCopy");

    /// <summary>
    /// The property pattern passes the version only when it is a non-empty string; a null or empty
    /// version becomes an empty argument.
    /// </summary>
    public string MoonlightText => MoonlightFound
        ? Loc.F("Apps.Moonlight.Found", MoonlightLocator.Version is { Length: > 0 } v ? v : "")
        : Loc.T(CanInstallMoonlight ? "Apps.Moonlight.Missing" : "Apps.Moonlight.MissingNoCopy");

    public string InstallApolloText => Loc.F("Apps.Install", "Apollo " + InstallManager.VersionOf(SavedApollo));
    public string InstallMoonlightText => Loc.F("Apps.Install", "Moonlight " + InstallManager.VersionOf(SavedMoonlight));

    public bool IsBusy
    {
        get => _busy;
        // The requery is forced only when the value really changes, because both commands'
        // can-execute checks read _busy.
        private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public void Refresh()
    {
        foreach (var p in new[]
        {
            nameof(ApolloFound), nameof(MoonlightFound), nameof(CanInstallApollo), nameof(CanInstallMoonlight),
            nameof(ApolloText), nameof(MoonlightText), nameof(InstallApolloText), nameof(InstallMoonlightText),
        })
            Raise(p);
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task InstallAsync(string prefix, string arguments, string display)
    {
        IsBusy = true;
        try
        {
            _shell.Notify(Loc.F("Apps.Installing", display), NoticeKind.Info);
            // The returned flag only chooses the warning text on failure: true shows NotInstalled
            // and false shows Failed.
            var uac = await InstallManager.RunSavedInstallerAsync(prefix, arguments);
            // Refresh runs before success is checked, so the found flags and every text re-read
            // the new install state.
            Refresh();

            // Success depends on whether the locator now finds the app, not on the installer's
            // result; the prefix string chooses which locator to ask.
            bool success = prefix == "Apollo" ? ApolloFound : MoonlightFound;
            _shell.Notify(
                success ? Loc.F("Apps.Installed", display) : Loc.F(uac ? "Apps.NotInstalled" : "Apps.Failed", display),
                success ? NoticeKind.Success : NoticeKind.Warning);
        }
        finally
        {
            // This is cleared in finally, so an installer run that throws still enables the
            // commands again.
            IsBusy = false;
        }
    }
}
