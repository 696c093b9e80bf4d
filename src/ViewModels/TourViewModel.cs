/*
 * Drives the guided tour for one tour id at a time: Start loads that id's steps from Tours and
 * resets to the first step, Next and Back move an index through them, and Finish clears the state
 * and saves settings. Title, body, counter, card placement and arrow are all computed from the
 * current step, so every state change ends with RaiseAll to refresh the bindings. With no steps
 * loaded, each computed property falls back to an empty string, centre placement or no arrow.
 * StartIfNew is the entry used when a page opens and checks the ShowTips and SeenTours settings
 * first.
 */
using System.Windows;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// <summary>
/// Runs the small guided tour. One instance, shared by every page, so only
/// one tour is ever on screen.
/// </summary>
public sealed class TourViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private int _index;
    private bool _isActive;
    private TourStep[] _steps = [];
    private string _id = "";

    public TourViewModel(ShellViewModel shell)
    {
        _shell = shell;

        NextCommand = new RelayCommand(Next);
        // The can-execute check mirrors the guard inside Back, so the button is disabled on the
        // first step.
        BackCommand = new RelayCommand(Back, () => _index > 0);
        SkipCommand = new RelayCommand(() => Finish(remember: true));
        StopTipsCommand = new RelayCommand(StopTips);

        // Step text has to be re-read when the language changes.
        Loc.LanguageChanged += RaiseText;
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SkipCommand { get; }
    public RelayCommand StopTipsCommand { get; }

    public bool IsActive
    {
        get => _isActive;
        private set => Set(ref _isActive, value);
    }

    public string Title => _steps.Length == 0
        ? ""
        : Loc.T(_steps[_index].TitleKey);

    public string Body => _steps.Length == 0
        ? ""
        : Loc.T(_steps[_index].BodyKey);

    /// <summary>
    /// Index 0 of a three-step tour shows "1 / 3".
    /// </summary>
    public string Counter => _steps.Length == 0
        ? ""
        : $"{_index + 1} / {_steps.Length}";

    /// <summary>
    /// Also true when no steps are loaded (0 &gt;= -1), so NextLabel then reads as done; with 3
    /// steps, index 2 gives 2 &gt;= 2.
    /// </summary>
    public bool IsLast => _index >= _steps.Length - 1;

    public string NextLabel => Loc.T(IsLast ? "Tour.Done" : "Tour.Next");

    public bool CanGoBack => _index > 0;

    // -------------------------------------------------- placement

    /// <summary>Which end of the window the card hangs from.</summary>
    public HorizontalAlignment CardH => Spot switch
    {
        TipSpot.NearSidebar or TipSpot.TopLeft
            or TipSpot.BottomLeft or TipSpot.MiddleLeft => HorizontalAlignment.Left,
        TipSpot.TopRight or TipSpot.BottomRight => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center,
    };

    public VerticalAlignment CardV => Spot switch
    {
        TipSpot.TopLeft or TipSpot.TopRight => VerticalAlignment.Top,
        TipSpot.BottomLeft or TipSpot.BottomRight => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center,
    };

    /// <summary>Pushes the card clear of the sidebar.</summary>
    public Thickness CardMargin => Spot switch
    {
        TipSpot.NearSidebar => new Thickness(254 + 8, 0, 0, 0),
        TipSpot.MiddleLeft => new Thickness(254 + 8, 0, 0, 0),
        TipSpot.TopLeft => new Thickness(254 + 8, 30, 0, 0),
        TipSpot.TopRight => new Thickness(0, 30, 30, 0),
        TipSpot.BottomLeft => new Thickness(254 + 8, 0, 0, 30),
        TipSpot.BottomRight => new Thickness(0, 0, 30, 30),
        _ => new Thickness(0),
    };

    public double ArrowAngle => Arrow switch
    {
        TipArrow.Up => 0, TipArrow.Right => 90,
        TipArrow.Down => 180, TipArrow.Left => 270,
        _ => 0,
    };

    public bool ArrowAbove => Arrow == TipArrow.Up;
    public bool ArrowBelow => Arrow == TipArrow.Down;
    public bool ArrowLeft => Arrow == TipArrow.Left;
    public bool ArrowRight => Arrow == TipArrow.Right;

    /// <summary>
    /// The fallbacks keep the placement properties from indexing an empty array after Finish.
    /// </summary>
    private TipSpot Spot => _steps.Length == 0 ? TipSpot.Centre : _steps[_index].Spot;
    private TipArrow Arrow => _steps.Length == 0 ? TipArrow.None : _steps[_index].Arrow;

    // -------------------------------------------------- control

    /// <summary>Starts a tour that has not yet been seen.</summary>
    public bool StartIfNew(string id)
    {
        // Turning ShowTips off blocks every automatic tour, but Start can still be called
        // directly.
        if (id is null || !_shell.Settings.ShowTips) return false;
        if (_shell.Settings.SeenTours.Contains(id)) return false;
        return Start(id);
    }

    public bool Start(string id)
    {
        var steps = Tours.Steps(id);
        // An id with no steps returns false and leaves any tour already running untouched; Start
        // itself does not check IsActive.
        if (steps.Length == 0) return false;

        _id = id;
        _steps = steps;
        _index = 0;
        IsActive = true;
        // None of the computed properties raise on their own, so without this the card would keep
        // showing the previous step.
        RaiseAll();
        return true;
    }

    private void Next()
    {
        if (IsLast)
        {
            // Pressing Next on the last step ends the tour and records it as seen.
            Finish(remember: true);
            return;
        }

        _index++;
        RaiseAll();
    }

    private void Back()
    {
        if (_index == 0) return;
        _index--;
        RaiseAll();
    }

    /// <summary>Switches the tips off for good from the current screen.</summary>
    private void StopTips()
    {
        _shell.Settings.ShowTips = false;
        // Marking every listed tour as seen keeps StartIfNew returning false even if ShowTips is
        // switched back on later.
        foreach (var id in Tours.Order) _shell.Settings.SeenTours.Add(id);
        Finish(remember: true);
        _shell.Notify(Loc.T("Tour.TipsOff"));
    }

    public void Finish(bool remember)
    {
        if (remember && !string.IsNullOrEmpty(_id)) _shell.Settings.SeenTours.Add(_id);
        // Settings are saved even when remember is false.
        SettingsStore.Save(_shell.Settings);

        IsActive = false;
        // Emptying the steps makes Title, Body and Counter fall back to empty strings.
        _steps = [];
        _id = "";
        RaiseAll();
    }

    private void RaiseText()
    {
        // Only the text depends on the language, so the placement properties are not raised here.
        Raise(nameof(Title)); Raise(nameof(Body)); Raise(nameof(NextLabel));
    }

    private void RaiseAll()
    {
        RaiseText();
        Raise(nameof(Counter)); Raise(nameof(IsLast)); Raise(nameof(CanGoBack));
        Raise(nameof(CardH)); Raise(nameof(CardV)); Raise(nameof(CardMargin));
        Raise(nameof(ArrowAngle)); Raise(nameof(ArrowAbove)); Raise(nameof(ArrowBelow));
        Raise(nameof(ArrowLeft)); Raise(nameof(ArrowRight));
    }
}
