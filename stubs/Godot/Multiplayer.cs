// Stands in for the Godot engine's network: the multiplayer API with the offline peer (unique id 1, the server;
// RPCs reach nobody). ENetMultiplayerPeer's members are here but do not connect yet: a transport plugs into
// MultiplayerPeer's Send/Poll/UniqueId later.
using System;

namespace Godot;

/// <summary>The tree's multiplayer: who we are and where RPCs go, through the current peer.</summary>
public class MultiplayerApi : GodotObject
{
    public enum RpcMode : long { AnyPeer = 1, Authority = 2 }
    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

#pragma warning disable CS0067 // raised by the network transport, a later piece
    public event Action? ConnectedToServer;
    public event Action? ConnectionFailed;
    public event Action? ServerDisconnected;
    public event PeerConnectedEventHandler? PeerConnected;
    public event PeerDisconnectedEventHandler? PeerDisconnected;
#pragma warning restore CS0067

    /// <summary>The sender of the RPC running now; 0 outside one.</summary>
    internal int Sender;
    public MultiplayerPeer MultiplayerPeer { get; set; } = new OfflineMultiplayerPeer();

    public int GetUniqueId() => MultiplayerPeer?.UniqueId ?? 1;
    public bool IsServer() => GetUniqueId() == 1;
    public int GetRemoteSenderId() => Sender;

    internal Error Send(Node node, long peer, StringName method, Variant[] args) => MultiplayerPeer?.Send(node, peer, method, args) ?? Error.Ok;
    internal void Poll() => MultiplayerPeer?.Poll(this);
}

/// <summary>A connection to other players.</summary>
public class MultiplayerPeer : GodotObject
{
    public enum TransferModeEnum : long { Unreliable = 0, Reliable = 2 }
    public bool RefuseNewConnections { get; set; }
    public virtual void Close() { }

    /// <summary>This peer's id: 1 for the server and the offline peer.</summary>
    internal virtual int UniqueId => 1;
    /// <summary>Sends an RPC to one peer, or to all others when <paramref name="peer"/> is 0.</summary>
    internal virtual Error Send(Node node, long peer, StringName method, Variant[] args) => Error.Ok;
    /// <summary>Takes in what arrived, once a frame.</summary>
    internal virtual void Poll(MultiplayerApi api) { }
}

/// <summary>Playing alone: the server, with nobody to send to.</summary>
public class OfflineMultiplayerPeer : MultiplayerPeer { }

/// <summary>The network peer; its transport is not built yet, so it cannot open a server or connect.</summary>
public class ENetMultiplayerPeer : MultiplayerPeer
{
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) => Error.CantCreate;
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0) => Error.CantCreate;
}
