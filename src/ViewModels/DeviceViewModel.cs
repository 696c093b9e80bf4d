using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorraVan.Core;
using DorraVan.Models;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// Un equipo del panel. Página permanente: permisos, estado y acciones
/// inline (sin popups).
public sealed class DeviceViewModel : ObservableObject
{
    private readonly DevicesViewModel _owner;
    private string _name = "";
    private uint _perm;
    private bool _connected;
    private bool _isEditing;
    private string _editName = "";
    private uint _editPerm;
    private string _editDisplayMode = "";
    private bool _editAllowClientCommands;
    private bool _editEnableLegacyOrdering;
    private bool _editAlwaysUseVirtualDisplay;
    private bool _isSaving;
    private bool _wasPingTarget;
    /// Último DTO con el que se aplicó este equipo; de él se rellenan los
    /// borradores del editor.
    public NamedCertDto LastDto { get; private set; } = new();

    public DeviceViewModel(DevicesViewModel owner, NamedCertDto dto)
    {
        _owner = owner;
        PermissionGroups = new ObservableCollection<PermissionGroupViewModel>(
            PermissionCatalog.Groups.Select(g => new PermissionGroupViewModel(
                g.NameKey,
                g.Permissions.Select(p => new PermissionToggleViewModel(this, p)))));

        // Edit is disabled while a draft is open, so a second click cannot reload the buffer over
        // unsaved changes.
        EditCommand = new RelayCommand(BeginEdit, () => !IsEditing);
        CancelEditCommand = new RelayCommand(CancelEdit);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !_isSaving);
        KickCommand = new AsyncRelayCommand(KickAsync, () => Connected);
        UnpairCommand = new AsyncRelayCommand(UnpairAsync);
        // New rows start empty; SaveAsync drops rows whose command is blank, so unused rows are
        // never sent.
        AddDoCommand = new RelayCommand(() => DoCommands.Add(new CommandRowViewModel(DoCommands, "", false)));
        AddUndoCommand = new RelayCommand(() => UndoCommands.Add(new CommandRowViewModel(UndoCommands, "", false)));
        // The box text arrives as the command parameter; a non-string or null parameter clears the
        // manual address.
        CommitAddressCommand = new RelayCommand(p => PingAddress = p as string ?? "");

        // Enlace en vivo: se siguen sus cambios (sondeo que termina, auto
        // detección o la prueba manual en curso).
        Link = owner.Shell.Network.For(dto.Uuid);
        Link.PropertyChanged += (_, _) =>
        {
            // ShowInOverlay is raised only when IsActive actually flips; every other link change
            // only updates the placeholder.
            if (_wasPingTarget != Link.IsActive)
            {
                _wasPingTarget = Link.IsActive;
                Raise(nameof(ShowInOverlay));
            }
            Raise(nameof(AddressPlaceholder));
        };
        Apply(dto);
    }

    public string Uuid { get; private set; } = "";

    /// Confirma la dirección manual escrita en la caja.
    public RelayCommand CommitAddressCommand { get; }

    /// Enlace en vivo del equipo (sondeo de diagnóstico).
    public LinkStats Link { get; }

    /// Si el overlay debe mostrar la puntuación de este equipo — consulta
    /// directa del enlace en vivo.
    public bool ShowInOverlay => Link.IsActive;

    /// Dirección probada con la insignia en vivo del overlay. Lee y escribe
    /// directamente el servicio.
    public string PingAddress
    {
        // No value is cached here: the service is the single store, so every page for this Uuid
        // reads the same address.
        get => _owner.Shell.Network.ManualAddress(Uuid) ?? "";
        set
        {
            if (string.Equals(value?.Trim() ?? "", PingAddress, StringComparison.OrdinalIgnoreCase))
                return;
            _owner.Shell.Network.SetManualAddress(Uuid, value);
            Raise(nameof(PingAddress));
        }
    }

    /// IP que se probaría si se deja la caja vacía.
    public string AddressPlaceholder =>
        Link.IsAutoDetected && Link.Address != null
            ? Loc.F("Dev.AutoAddress", Link.Address)
            : Loc.T("Dev.AddressHint");

    public ObservableCollection<PermissionGroupViewModel> PermissionGroups { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand KickCommand { get; }
    public AsyncRelayCommand UnpairCommand { get; }
    public RelayCommand AddDoCommand { get; }
    public RelayCommand AddUndoCommand { get; }

    public bool IsWindowsHost => _owner.IsWindowsHost;

    public ObservableCollection<CommandRowViewModel> DoCommands { get; } = new();
    public ObservableCollection<CommandRowViewModel> UndoCommands { get; } = new();

    public string Name
    {
        get => _name;
        // DisplayName depends on Name, so it is re-raised only when Name really changed.
        private set { if (Set(ref _name, value)) Raise(nameof(DisplayName)); }
    }

    /// Nombre del equipo, o un rótulo genérico si no tiene.
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? Loc.T("Dev.Unknown") : Name;

    public uint Perm
    {
        get => _perm;
        private set
        {
            // Badge, risk flag and summary all derive from Perm and are skipped when the value is
            // unchanged.
            if (!Set(ref _perm, value)) return;
            Raise(nameof(Badge));
            Raise(nameof(IsHighRisk));
            Raise(nameof(PermissionSummary));
        }
    }

    public string Badge => PermissionCatalog.ToBadge(Perm);
    public bool IsHighRisk => PermissionCatalog.IsHighRisk(Perm);
    public string PermissionSummary => PermissionCatalog.Describe(Perm);

    public bool Connected
    {
        get => _connected;
        private set => Set(ref _connected, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set { if (Set(ref _isEditing, value)) Raise(nameof(IsNotEditing)); }
    }

    public bool IsNotEditing => !IsEditing;

    public string EditName
    {
        get => _editName;
        set => Set(ref _editName, value);
    }

    public uint EditPerm
    {
        get => _editPerm;
        set
        {
            if (!Set(ref _editPerm, value)) return;
            Raise(nameof(EditBadge));
            Raise(nameof(EditIsHighRisk));
            // Coherencia de los toggles: refresco explícito.
            foreach (var group in PermissionGroups)
                foreach (var t in group.Toggles) t.Refresh();
        }
    }

    public string EditBadge => PermissionCatalog.ToBadge(EditPerm);
    public bool EditIsHighRisk => PermissionCatalog.IsHighRisk(EditPerm);

    public string EditDisplayMode
    {
        get => _editDisplayMode;
        set { if (Set(ref _editDisplayMode, value)) Raise(nameof(DisplayModeError)); }
    }

    /// Valida el modo de pantalla: "NxNxN[.N]" o vacío. null = válido.
    public string? DisplayModeError
    {
        get
        {
            var v = (EditDisplayMode ?? "").Trim();
            if (v.Length == 0) return null;
            // Width x height x rate with an optional fraction: "1920x1080x60" and
            // "1920x1080x59.94" pass, "1920x1080" and "1920x1080x60." fail. Surrounding spaces are
            // trimmed first.
            return Regex.IsMatch(v, @"^\d+x\d+x\d+(\.\d+)?$")
                ? null
                : Loc.T("Dev.BadDisplayMode");
        }
    }

    /// Si el host permite que ESTE cliente envíe comandos de host.
    public bool EditAllowClientCommands
    {
        get => _editAllowClientCommands;
        set => Set(ref _editAllowClientCommands, value);
    }

    /// Si el host admite este cliente en el orden antiguo de comandos.
    public bool EditEnableLegacyOrdering
    {
        get => _editEnableLegacyOrdering;
        set => Set(ref _editEnableLegacyOrdering, value);
    }

    /// Si este cliente usa siempre la pantalla virtual.
    public bool EditAlwaysUseVirtualDisplay
    {
        get => _editAlwaysUseVirtualDisplay;
        set => Set(ref _editAlwaysUseVirtualDisplay, value);
    }

    /// Vuelca el dto en la página. Durante la edición NO pisa los
    /// borradores: un refresco de fondo no debe destruir un borrador a medias.
    public void Apply(NamedCertDto dto)
    {
        // Uuid is assigned first because PingAddress and the guard flags are keyed by it.
        Uuid = dto.Uuid;
        Name = dto.Name ?? "";
        Perm = dto.Perm;
        Connected = dto.Connected;
        LastDto = dto;
        // While editing, only the read-only side follows the host; the draft is rebuilt from
        // LastDto on cancel or the next BeginEdit.
        if (!IsEditing)
            ResetEditBuffer();
    }

    /// Rellena los borradores desde lo último aplicado — también para el
    /// estado inicial de una página recién creada.
    private void ResetEditBuffer()
    {
        // Null name, display mode or command lists from the host become empty values, never nulls,
        // in the draft.
        EditName = LastDto.Name ?? "";
        EditPerm = LastDto.Perm;
        EditDisplayMode = LastDto.DisplayMode ?? "";
        EditAllowClientCommands = LastDto.AllowClientCommands;
        EditEnableLegacyOrdering = LastDto.EnableLegacyOrdering;
        EditAlwaysUseVirtualDisplay = LastDto.AlwaysUseVirtualDisplay;
        DoCommands.Clear();
        foreach (var c in LastDto.Do ?? new List<HostCommandDto>())
            DoCommands.Add(new CommandRowViewModel(DoCommands, c.Cmd, c.Elevated));
        UndoCommands.Clear();
        foreach (var c in LastDto.Undo ?? new List<HostCommandDto>())
            UndoCommands.Add(new CommandRowViewModel(UndoCommands, c.Cmd, c.Elevated));
    }

    public void BeginEdit()
    {
        // Only one page edits at a time; other editors are closed before this draft is reloaded.
        _owner.CloseOtherEditors(this);
        ResetEditBuffer();
        IsEditing = true;
    }

    public void CancelEdit()
    {
        ResetEditBuffer();
        IsEditing = false;
    }

    private async Task SaveAsync()
    {
        // An invalid display mode stops the save before any request is built; the draft and edit
        // mode stay as they are.
        if (DisplayModeError is not null)
        {
            _owner.Shell.Notify(DisplayModeError, NoticeKind.Warning);
            return;
        }
        // Name and display mode are trimmed, and command rows that are blank or whitespace are
        // dropped, so the host never gets empty commands.
        var req = new ClientUpdateRequest
        {
            Uuid = Uuid,
            Name = (EditName ?? "").Trim(),
            DisplayMode = (EditDisplayMode ?? "").Trim(),
            AllowClientCommands = EditAllowClientCommands,
            EnableLegacyOrdering = EditEnableLegacyOrdering,
            AlwaysUseVirtualDisplay = EditAlwaysUseVirtualDisplay,
            Perm = EditPerm & 0x071F1F00u,
            Do = DoCommands.Where(c => !string.IsNullOrWhiteSpace(c.Cmd))
                .Select(c => new HostCommandDto { Cmd = c.Cmd.Trim(), Elevated = c.Elevated })
                .ToList(),
            Undo = UndoCommands.Where(c => !string.IsNullOrWhiteSpace(c.Cmd))
                .Select(c => new HostCommandDto { Cmd = c.Cmd.Trim(), Elevated = c.Elevated })
                .ToList()
        };

        _isSaving = true;
        try
        {
            var res = await _owner.Shell.Api.UpdateClientAsync(req);
            // On refusal the page stays in edit mode, so the user keeps the draft and can retry.
            if (!res.Status)
            {
                _owner.Shell.Notify(res.Message ?? Loc.T("Dev.Toast.Refused"),
                    NoticeKind.Error);
                return;
            }
            // Leaving edit mode before the refresh lets Apply reset the draft from the fresh data
            // instead of keeping the old one.
            IsEditing = false;
            _owner.Shell.Notify(Loc.F("Dev.Toast.Saved", req.Name), NoticeKind.Success);
            await _owner.RefreshAsync();
        }
        catch (Exception ex)
        {
            _owner.Shell.ReportError(ex);
        }
        finally
        {
            // Cleared on every path, including refusal and exceptions, so the save guard never
            // stays stuck.
            _isSaving = false;
        }
    }

    private async Task KickAsync()
    {
        if (!await _owner.Shell.ConfirmAsync(
                Loc.T("Dev.Kick.Title"),
                Loc.F("Dev.Kick.Confirm", DisplayName),
                "Kick", danger: false))
            return;
        try
        {
            // Steps run in order; if the disconnect throws, no toast appears, the guard is not
            // told and no refresh happens.
            await _owner.Shell.Api.DisconnectAsync(Uuid);
            _owner.Shell.Notify(Loc.F("Dev.Toast.Kicked", DisplayName), NoticeKind.Success);
            // The guard is told only after the host confirmed the disconnect.
            await _owner.Shell.Guard.OnKickedAsync(this);
            await _owner.RefreshAsync();
        }
        catch (Exception ex)
        {
            _owner.Shell.ReportError(ex);
        }
    }

    private RelayCommand? _toggleMineCommand;
    public RelayCommand ToggleMineCommand =>
        _toggleMineCommand ??= new RelayCommand(
            () => _owner.Shell.Guard.SetMine(Uuid, !IsMine));

    private AsyncRelayCommand? _lockCommand;
    public AsyncRelayCommand LockCommand =>
        _lockCommand ??= new AsyncRelayCommand(
            () => _owner.Shell.Guard.LockAsync([this], Loc.T("Guard.Reason.You")),
            () => CanLock);

    /// Este equipo es el mío del par.
    public bool IsMine => _owner.Shell.Guard.IsMine(Uuid);
    /// Lock de un solo uso.
    public bool IsOneTime => _owner.Shell.Guard.IsOneTime(Uuid);
    /// Puedo bloquear si no es el mío y tiene al menos un permiso.
    public bool CanLock => !IsMine && Perm != 0;
    public string MineTooltip => IsMine
        ? Loc.T("Dev.Star.On")
        : Loc.T("Dev.Star.Off");

    /// El guardián refrescó los flags: toda la fila se repinta.
    internal void RefreshGuestFlags()
    {
        Raise(nameof(IsMine));
        Raise(nameof(IsOneTime));
        Raise(nameof(CanLock));
        Raise(nameof(MineTooltip));
    }

    internal void RefreshLanguage()
    {
        // Text resolved through Loc is cached by bindings, so every localized property is raised
        // again after a language switch.
        Raise(nameof(DisplayName));
        Raise(nameof(MineTooltip));
        Raise(nameof(PermissionSummary));
        Raise(nameof(AddressPlaceholder));
        foreach (var g in PermissionGroups)
            g.RefreshLanguage();
    }

    private async Task UnpairAsync()
    {
        // Unpair is the destructive action, so the dialog is flagged as dangerous.
        if (!await _owner.Shell.ConfirmAsync(
                Loc.T("Dev.Unpair.Title"),
                Loc.F("Dev.Unpair.Confirm", DisplayName),
                Loc.T("Dev.Unpair.Ok"), danger: true))
            return;
        try
        {
            await _owner.Shell.Api.UnpairAsync(Uuid);
            _owner.Shell.Notify(Loc.F("Dev.Toast.Unpaired", DisplayName), NoticeKind.Success);
            await _owner.RefreshAsync();
        }
        catch (Exception ex)
        {
            _owner.Shell.ReportError(ex);
        }
    }
}
