using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DorraVan.Core;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// <summary>A navigable page of the control panel.</summary>
public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(ShellViewModel shell)
    {
        Shell = shell;
        // Every page subscribes for its lifetime; overrides of OnLanguageChanged should call the
        // base method so Title and Badge stay translated.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    public ShellViewModel Shell { get; }

    public abstract string TitleKey { get; }
    public string Title => Loc.T(TitleKey);

    /// <summary>Resource key of the nav icon (resolved on each read).</summary>
    public abstract string IconKey { get; }
    /// <summary>
    /// Unlike GuideSection this does not null-check Application.Current, so it expects a running
    /// WPF application.
    /// </summary>
    public Geometry Icon => Application.Current.TryFindResource(IconKey) as Geometry ?? Geometry.Empty;

    /// <summary>The feature tour bound to this page, if any.</summary>
    public virtual string? TourId => null;

    /// <summary>Called when this page becomes the active one.</summary>
    public virtual Task OnActivatedAsync() => Task.CompletedTask;
    public virtual void OnDeactivated()
    {
    }

    /// <summary>Pages that work while disconnected override this to false.</summary>
    public virtual bool RequiresConnection => true;

    /// <summary>Optional sidebar badge. Null for no badge.</summary>
    public virtual string? Badge => null;

    protected virtual void OnLanguageChanged()
    {
        // Title and Badge are computed at read time, so raising them re-reads them in the new
        // language.
        Raise(nameof(Title));
        Raise(nameof(Badge));
    }
}
