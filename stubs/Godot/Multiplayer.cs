// Stands in for the Godot engine's network: the multiplayer API (who we are, where RPCs go, the [Rpc] mode checked on
// arrival) with the offline peer as the default (unique id 1, the server; RPCs reach nobody). ENetMultiplayerPeer, the
// transport between processes, is in Enet.cs.
using System;
using System.Linq;
using System.Reflection;

namespace Godot;

/// <summary>The tree's multiplayer: who we are and where RPCs go, through the current peer.</summary>
public class MultiplayerApi : GodotObject
{
    public enum RpcMode : long { AnyPeer = 1, Authority = 2 }
    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

    public event Action? ConnectedToServer;
    public event Action? ConnectionFailed;
    public event Action? ServerDisconnected;
    public event PeerConnectedEventHandler? PeerConnected;
    public event PeerDisconnectedEventHandler? PeerDisconnected;

    /// <summary>The sender of the RPC running now; 0 outside one.</summary>
    internal int Sender;
    public MultiplayerPeer MultiplayerPeer { get; set; } = new OfflineMultiplayerPeer();

    public int GetUniqueId() => MultiplayerPeer?.UniqueId ?? 1;
    public bool IsServer() => GetUniqueId() == 1;
    public int GetRemoteSenderId() => Sender;

    internal Error Send(Node node, long peer, StringName method, Variant[] args) => MultiplayerPeer?.Send(node, peer, method, args) ?? Error.Ok;
    internal void Poll() => MultiplayerPeer?.Poll(this);

    internal void OnConnectedToServer() => ConnectedToServer?.Invoke();
    internal void OnConnectionFailed() => ConnectionFailed?.Invoke();
    internal void OnServerDisconnected() => ServerDisconnected?.Invoke();
    internal void OnPeerConnected(long id) => PeerConnected?.Invoke(id);
    internal void OnPeerDisconnected(long id) => PeerDisconnected?.Invoke(id);

    /// <summary>Runs an RPC that arrived from <paramref name="from"/>: the node by path, the method by name, if its
    /// [Rpc] mode allows that sender (Authority: only the server, id 1).</summary>
    internal void Deliver(int from, string path, string method, Variant[] args)
    {
        var node = SceneTree.Me?.Root.GetNodeOrNull(path);
        if (node == null) { GD.PushError($"RPC {method}: node not found: {path}"); return; }
        RpcAttribute? rpc = null;
        for (var t = node.GetType(); t != null && rpc == null; t = t.BaseType)
            rpc = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == method).Select(m => m.GetCustomAttribute<RpcAttribute>()).FirstOrDefault(a => a != null);
        if (rpc == null) { GD.PushError($"RPC '{method}' is not allowed on node {path} from: {from}. Mode is 0, authority is 1."); return; }
        if (rpc.Mode == RpcMode.Authority && from != 1) { GD.PushError($"RPC '{method}' is not allowed on node {path} from: {from}. Mode is {(long)rpc.Mode}, authority is 1."); return; }
        int was = Sender;
        Sender = from;
        try { SceneTree.Safe(() => node.Call(method, args)); }
        finally { Sender = was; }
    }

    /// <summary>A node's absolute path, as RPCs name it (/root/Main/World).</summary>
    internal static string PathOf(Node node)
    {
        string path = "";
        for (Node? n = node; n != null; n = n.GetParent()) path = "/" + n.Name + path;
        return path;
    }
}

/// <summary>A connection to other players.</summary>
public class MultiplayerPeer : GodotObject
{
    public enum TransferModeEnum : long { Unreliable = 0, Reliable = 2 }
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
