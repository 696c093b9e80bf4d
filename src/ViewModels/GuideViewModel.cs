/*
 * Builds the help page as a fixed list of sections whose titles and tips are stored as
 * localisation keys and translated on each read. All replay buttons route back to one Replay
 * method, which moves the shell to the matching page and then starts that tour. On a language
 * change, the base page hook runs first, then the language flags are re-raised and every section
 * is told to refresh. The tip toggle and "show all again" write straight into the shell settings
 * and save them at once.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// <summary>One help section: an ordered list of tips plus a key to its UI tour.</summary>
public sealed class GuideSection(string titleKey, string iconKey, string[] tipKeys, string? tourId, System.Action<string>? replay) : ObservableObject
{
    /// <summary>
    /// Keys are kept rather than translated text, so a language switch only needs property
    /// notifications to show the new wording.
    /// </summary>
    private readonly string _titleKey = titleKey;
    private readonly string[] _tipKeys = tipKeys;

    public string IconKey { get; } = iconKey;
    /// <summary>
    /// Looked up on every read; a missing resource or a missing Application falls back to an empty
    /// geometry instead of null.
    /// </summary>
    public Geometry Icon => System.Windows.Application.Current?.TryFindResource(IconKey) as Geometry ?? Geometry.Empty;
    public string? TourId { get; } = tourId;
    public bool HasTour => TourId is not null;
    /// <summary>
    /// The lambdas capture the constructor arguments, not the properties. With a null tourId,
    /// CanExecute is false and the button stays disabled. A null replay callback makes execution a
    /// no-op.
    /// </summary>
    public RelayCommand ReplayCommand { get; } = new(() => { if (tourId is not null) replay?.Invoke(tourId); }, () => tourId is not null);

    public string Title => Loc.T(_titleKey);
    /// <summary>
    /// Builds a fresh list on every read, so a raised Tips notification is enough for a binding to
    /// pick up the new language.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Tips => _tipKeys.Select(Loc.T).ToList();

    internal void Refresh() { Raise(nameof(Title)); Raise(nameof(Tips)); }
}

/// <summary>The How-to-Use page: per-feature tips, replayable tours and tour settings.</summary>
public sealed class GuideViewModel : PageViewModel
{
    public GuideViewModel(ShellViewModel shell) : base(shell)
    {
        // List order is display order. The troubleshooting entry passes no tour and no callback,
        // so its HasTour is false and its replay command cannot run.
        Sections = new ObservableCollection<GuideSection>
        {
            new("Nav.Pairing", "I.Key",
                ["Guide.pairing.1", "Guide.pairing.2", "Guide.pairing.3", "Guide.pairing.4", "Guide.pairing.5"], "pairing", Replay),
            new("Nav.Devices", "I.Devices",
                ["Guide.devices.1", "Guide.devices.2", "Guide.devices.3", "Guide.devices.4", "Guide.devices.5", "Guide.devices.6"], "devices", Replay),
            new("Nav.LivePing", "I.Wifi",
                ["Guide.liveping.1", "Guide.liveping.2", "Guide.liveping.3", "Guide.liveping.4", "Guide.liveping.5"], "liveping", Replay),
            new("Nav.Remote", "I.Globe",
                ["Guide.remote.1", "Guide.remote.2", "Guide.remote.3", "Guide.remote.4", "Guide.remote.5", "Guide.remote.6"], "remote", Replay),
            new("Nav.Connection", "I.Gear",
                ["Guide.connection.1", "Guide.connection.2", "Guide.connection.3", "Guide.connection.4"], "connection", Replay),
            new("Guide.Trouble.Title", "I.Shield",
                ["Guide.trouble.1", "Guide.trouble.2", "Guide.trouble.3", "Guide.trouble.4", "Guide.trouble.5"], null, null),
        };

        // The welcome tour goes through the same Replay path; if the shell maps "welcome" to no
        // page, the current page is kept.
        ReplayWelcomeCommand = new RelayCommand(() => Replay("welcome"));
        ShowAllAgainCommand = new RelayCommand(ShowAllAgain);
        OpenWelcomeCommand = new RelayCommand(() => Shell.ShowWelcomeWindow());
    }

    public override string TitleKey => "Nav.Guide";
    public override string IconKey => "I.Help";
    public override bool RequiresConnection => false;

    public ObservableCollection<GuideSection> Sections { get; }
    public RelayCommand ReplayWelcomeCommand { get; }
    public RelayCommand ShowAllAgainCommand { get; }
    public RelayCommand OpenWelcomeCommand { get; }

    /// <summary>Backs the Guide's "Show tips" toggle.</summary>
    public bool ShowTips
    {
        get => Shell.Settings.ShowTips;
        set
        {
            // Skips the save and the notification when a binding writes back the value already
            // stored.
            if (Shell.Settings.ShowTips == value) return;
            Shell.Settings.ShowTips = value;
            SettingsStore.Save(Shell.Settings);
            Raise();
        }
    }

    public bool IsEnglish
    {
        get => Loc.Language == "en";
        // Only a true write acts, so the radio pair ignores the "unchecked" write from the other
        // button. Both flags are re-raised in OnLanguageChanged once the switch lands.
        set { if (value) Shell.SetLanguage("en"); }
    }

    public bool IsArabic
    {
        get => Loc.Language == "ar";
        set { if (value) Shell.SetLanguage("ar"); }
    }

    /// <summary>Replays one feature's tour, jumping to its page first.</summary>
    private void Replay(string tourId)
    {
        // Page switch happens before the tour starts; a tour with no page leaves the selection
        // unchanged.
        Shell.SelectedPage = Shell.PageFor(tourId) ?? Shell.SelectedPage;
        Shell.Tour.Start(tourId);
    }

    private void ShowAllAgain()
    {
        Shell.Settings.SeenTours.Clear();
        Shell.Settings.ShowTips = true;
        SettingsStore.Save(Shell.Settings);
        // The ShowTips setter is bypassed here, so the notification has to be raised by hand.
        Raise(nameof(ShowTips));
        Shell.Notify(Loc.T("Guide.AllTipsBack"), NoticeKind.Success);
    }

    protected override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Raise(nameof(IsEnglish));
        Raise(nameof(IsArabic));
        // Each section re-raises its own Title and Tips, which the page-level notifications do not
        // cover.
        foreach (var s in Sections) s.Refresh();
    }
}
