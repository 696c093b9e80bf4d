namespace AlteTix.Licensing
{
    /// <summary>
    /// All the settings for <see cref="AlteTixLicense"/>. The defaults below match everything
    /// AlteTix has set up, so most apps only need to fill in <see cref="AppId"/> and
    /// <see cref="AppName"/> — then call <see cref="AlteTixLicense.Configure"/>.
    /// </summary>
    public sealed class LicenseConfig
    {
        /// <summary>Your app's id on the licence server.</summary>
        public string AppId { get; set; } = "";

        /// <summary>App name for messages. Defaults to <see cref="AppId"/> when left empty.</summary>
        public string AppName { get; set; } = "";

        /// <summary>Handed to the server with each request. From the build, e.g. 3.2.0.</summary>
        public string AppVersion { get; set; } = "";

        /// <summary>Language tag for the library.</summary>
        public string Language { get; set; } = "en";

        /// <summary>Our license server. Normally leave the default.</summary>
        public string ServerUrl { get; set; } = "https://altetix.example/api/lic.php";

        /// <summary>The public key used to verify signed licence answers.</summary>
        public string PublicKey { get; set; } = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETyJ2f4EYYePXta1k5OgmgEaJ6Gle4yOlKyO4DVfH1f5gFe/0d3B6WyI2xzLBEzD7vOfegpXcHMCOljFGfmGFEA==";

        /// <summary>The licence is re-checked in the background. Checks run at least 5 minutes apart.</summary>
        public System.TimeSpan CheckEvery { get; set; } = System.TimeSpan.FromHours(6);

        /// <summary>
        /// Backup places for AlteTix's "free forever" signal — used when the server can't be
        /// reached. AlteTix makes all apps free one day by publishing a small signed file.
        /// </summary>
        public string[] SunsetUrls { get; set; } = new[]
        {
            "https://raw.githubusercontent.com/example-owner/altetix-releases/main/continuity/sunset.token",
            "https://altetix.example/continuity/sunset.token",
        };
    }
}
