/*
 * Holds one friend's row in the friends list: name, tunnel IP, online state, the two allow
 * switches and the link kind. Changes to online state, either switch or the link kind raise the
 * derived LinkState and LinkText. Setting Allowed also sends the new value to the owner, while
 * SetAllowedQuiet changes it without that call. Removing the friend and copying the tunnel IP are
 * handed to the owner.
 */
using DorraVan.Core;
using DorraVan.Models;
using DorraVan.Services;

namespace DorraVan.ViewModels;

/// Un amigo.
public sealed class FriendItem : ObservableObject
{
    private readonly FriendsViewModel _owner;
    private string _name = "";
    private string _tunnelIp = "";
    private bool _isOnline;
    private bool _allowsMe = true;
    private bool _allowed = true;
    private string? _link;

    public FriendItem(FriendsViewModel owner, string clientId)
    {
        _owner = owner;
        ClientId = clientId;
        RemoveCommand = new AsyncRelayCommand(() => _owner.RemoveFriendAsync(this));
        CopyCommand = new RelayCommand(() => _owner.CopyText(TunnelIp), () => !string.IsNullOrEmpty(TunnelIp));
    }

    public string ClientId { get; }
    public AsyncRelayCommand RemoveCommand { get; }
    public RelayCommand CopyCommand { get; }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public string TunnelIp
    {
        get => _tunnelIp;
        // HasIp is derived from TunnelIp, so it is raised only when the IP actually changes.
        set { if (Set(ref _tunnelIp, value)) Raise(nameof(HasIp)); }
    }

    public bool HasIp => !string.IsNullOrEmpty(TunnelIp);

    public bool IsOnline
    {
        get => _isOnline;
        set { if (Set(ref _isOnline, value)) RaiseLink(); }
    }

    /// El amigo permite a este host conectarse.
    public bool AllowsMe
    {
        get => _allowsMe;
        set { if (Set(ref _allowsMe, value)) RaiseLink(); }
    }

    /// Decisión de este host: mi interruptor de "comparto con este amigo".
    public bool Allowed
    {
        get => _allowed;
        set
        {
            if (!Set(ref _allowed, value)) return;
            RaiseLink();
            // The returned task is discarded, so the setter returns at once, and the local value
            // and link state change before the owner acts.
            _ = _owner.SetAllowedAsync(this, value);
        }
    }

    /// Carga desde el host sin eco de vuelta.
    internal void SetAllowedQuiet(bool value)
    {
        // Does not call the owner, so a value loaded from the host is not sent back to it.
        if (Set(ref _allowed, value)) RaiseLink();
    }

    /// "relay" | "direct" | "none"; null mientras se prueba.
    public string? Link
    {
        get => _link;
        set { if (Set(ref _link, value)) RaiseLink(); }
    }

    /// Estado del enlace, para el código de color.
    public LinkState LinkState => !IsOnline ? LinkState.Idle
        : !Allowed || !AllowsMe ? LinkState.Blocked
        : Link switch
        {
            "direct" => LinkState.Good,
            "relay" => LinkState.Fair,
            _ => LinkState.Waiting
        };

    /// <summary>
    /// Checks run in order: offline wins over blocked, and the friend's block wins over mine. If
    /// all flags allow but the owner is offline, the text is "Fr.Link.Online" with no link kind,
    /// while LinkState still follows Link.
    /// </summary>
    public string LinkText =>
        !IsOnline ? Loc.T("Fr.Link.Offline")
        : !AllowsMe ? Loc.T("Fr.Link.BlockedYou")
        : !Allowed ? Loc.T("Fr.Link.Blocked")
        : !_owner.IsOnline ? Loc.T("Fr.Link.Online")
        : Link switch
        {
            "direct" => Loc.T("Fr.Link.Direct"),
            "relay" => Loc.T(FriendsViewModel.IsReleaseBuild ? "Fr.Link.Bridge" : "Fr.Link.Relay"),
            "none" => Loc.T("Fr.Link.None"),
            _ => Loc.T("Fr.Link.Connecting")
        };

    internal void RaiseLink() { Raise(nameof(LinkState)); Raise(nameof(LinkText)); }
}
