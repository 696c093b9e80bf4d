namespace DorraVan.Services;

/// <param name="InstallApollo">Also install Apollo.</param>
/// <param name="ApolloSilent">
/// false = the user clicks through Apollo's own installer; true = silent.
/// </param>
/// <param name="InstallMoonlight">Also install Moonlight.</param>
/// <param name="MoonlightSilent">
/// Chosen separately from Apollo's: whether Moonlight installs silently.
/// </param>
public sealed record InstallOptions(
    bool DesktopShortcut,
    bool RunAtStartup,
    bool AdminMode,
    bool Launch,
    bool InstallApollo = false,
    bool ApolloSilent = false,
    bool InstallMoonlight = false,
    bool MoonlightSilent = false)
{
    /// <summary>
    /// A property, so each read builds a fresh record. Both silent flags stay false, so chosen
    /// components use their own interactive installers.
    /// </summary>
    public static InstallOptions Default =>
        new(DesktopShortcut: true, RunAtStartup: true, AdminMode: true,
            Launch: true, InstallApollo: false, InstallMoonlight: false);
}
