/*
 * Shows one permission bit of a device's editable permission mask as a two-way toggle, groups
 * toggles under a localized heading, and models one editable custom command row. Each toggle reads
 * and writes the owning DeviceViewModel's EditPerm directly, and treats a bit as on whenever
 * PermissionCatalog reports it as suppressed by another. Refresh and RefreshLanguage only raise
 * notifications, so bindings re-read those computed values.
 */
using System.Collections.Generic;
using DorraVan.Core;
using DorraVan.Models;
using DorraVan.Services;

namespace DorraVan.ViewModels;

public sealed class PermissionToggleViewModel : ObservableObject
{
    private readonly DeviceViewModel _owner;

    public PermissionToggleViewModel(DeviceViewModel owner, PermissionDef def)
    {
        _owner = owner;
        Def = def;
    }

    public PermissionDef Def { get; }
    public string Label => Def.Label;

    public bool IsSuppressed => PermissionCatalog.IsSuppressed(_owner.EditPerm, Def.SuppressedBy);

    public bool IsEnabled => !IsSuppressed;

    public string Hint => IsSuppressed ? Loc.F("Perm.Implied", Label) : Label;

    public bool IsOn
    {
        // A suppressed permission always reads as on, whether or not its own bit is set.
        get => IsSuppressed || PermissionCatalog.Has(_owner.EditPerm, Def.Bit);
        set
        {
            // Writes to a suppressed toggle change nothing; raising makes the bound control snap
            // back to on.
            if (IsSuppressed)
            {
                Raise();
                return;
            }
            // Example: EditPerm 0b0101 with bit 0b0010 turned on gives 0b0111; turning bit 0b0100
            // off gives 0b0001.
            _owner.EditPerm = value ? _owner.EditPerm | (uint)Def.Bit : _owner.EditPerm & ~(uint)Def.Bit;
        }
    }

    public void Refresh()
    {
        Raise(nameof(IsOn));
        Raise(nameof(IsSuppressed));
        Raise(nameof(IsEnabled));
        Raise(nameof(Hint));
    }

    public void RefreshLanguage()
    {
        Raise(nameof(Label));
        Raise(nameof(Hint));
    }
}

public sealed class PermissionGroupViewModel : ObservableObject
{
    private readonly string _nameKey;
    public PermissionGroupViewModel(string nameKey, IEnumerable<PermissionToggleViewModel> toggles)
    {
        _nameKey = nameKey;
        Toggles = new System.Collections.ObjectModel.ObservableCollection<PermissionToggleViewModel>(toggles);
    }

    /// <summary>
    /// The name is looked up on each read, so RefreshLanguage only needs to raise it.
    /// </summary>
    public string Name => Loc.T(_nameKey);
    public System.Collections.ObjectModel.ObservableCollection<PermissionToggleViewModel> Toggles { get; }

    public void RefreshLanguage()
    {
        Raise(nameof(Name));
        foreach (var t in Toggles) t.RefreshLanguage();
    }
}

// ---------------------------------------------------------------------------
//  Comandos personalizados
// ---------------------------------------------------------------------------

public sealed class CommandRowViewModel : ObservableObject
{
    private bool _elevated;
    private string _cmd = "";

    public CommandRowViewModel(System.Collections.ObjectModel.ObservableCollection<CommandRowViewModel> owner,
                               string cmd = "", bool elevated = false)
    {
        _cmd = cmd;
        _elevated = elevated;
        // The row removes itself from the collection passed in, so that collection must be the one
        // holding the row.
        RemoveCommand = new RelayCommand(() => owner.Remove(this));
    }

    public RelayCommand RemoveCommand { get; }

    public string Cmd
    {
        get => _cmd;
        set => Set(ref _cmd, value);
    }

    public bool Elevated
    {
        get => _elevated;
        set => Set(ref _elevated, value);
    }
}
