/*
 * Base for change-notifying objects. Set assigns and raises PropertyChanged only when the value
 * differs by default equality, and it reports whether it did.
 */
namespace DorraVan.Core;

/// <summary>Base for every view model — INotifyPropertyChanged plus a terse <see cref="Set"/>.</summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
