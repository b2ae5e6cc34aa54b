// Stands in for the Godot engine's network: ENetMultiplayerPeer, here over TCP between processes. Each message is
// length-prefixed (int32, little-endian) and begins with its kind; RPC arguments are type-tagged. The sockets are
// non-blocking and polled once a frame on the game loop, so every event fires there. A client's RPCs go through the
// server, which runs those meant for it and relays the rest with the sender's id. Unreliable sends go reliably.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Godot;

/// <summary>The network peer: a server on a port, or a client of one.</summary>
public class ENetMultiplayerPeer : MultiplayerPeer
{
    /// <summary>Message kinds: the client's hello (its id), the server's welcome (the others' ids), a peer come or gone, an RPC.</summary>
    private const byte Hello = 0, Welcome = 1, Joined = 2, Gone = 3, Rpc = 4;

    private readonly Dictionary<int, Link> _links = new();
    private readonly List<Link> _greeting = new();
    private Socket? _listener;
    private Link? _server;
    private Task? _connecting;
    private bool _connected;
    private int _id = 1, _maxClients;

    internal override int UniqueId => _id;

    /// <summary>Listens on the port (all addresses) for up to <paramref name="maxClients"/> clients.</summary>
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        // An already active peer gets CantCreate here, where Godot answers AlreadyInUse;
        // maxChannels and the bandwidth limits are ignored, while Godot passes them to ENet.
        if (_listener != null || _server != null) return Error.CantCreate;
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try { s.Bind(new IPEndPoint(IPAddress.Any, port)); s.Listen(); }
        catch (SocketException) { s.Dispose(); return Error.CantCreate; }
        s.Blocking = false;
        _listener = s;
        _maxClients = maxClients;
        _id = 1;
        return Error.Ok;
    }

    /// <summary>Starts connecting; ConnectedToServer or ConnectionFailed follows on a later frame.</summary>
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        // As in CreateServer, an active peer gets CantCreate rather than Godot's AlreadyInUse, and
        // the channel count, bandwidth limits and local port are ignored.
        if (_listener != null || _server != null) return Error.CantCreate;
        if (!IPAddress.TryParse(address, out var ip))
            try { ip = Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork); }
            catch (Exception) { return Error.CantCreate; }
        var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        _id = Random.Shared.Next(2, int.MaxValue);
        _server = new Link(s) { Id = 1 };
        _connecting = s.ConnectAsync(ip, port);
        return Error.Ok;
    }

    /// <summary>Drops every connection at once, without events, as Godot does.</summary>
    public override void Close()
    {
        foreach (var l in _links.Values.Concat(_greeting)) l.Socket.Dispose();
        _links.Clear();
        _greeting.Clear();
        _server?.Socket.Dispose();
        _server = null;
        _listener?.Dispose();
        _listener = null;
        _connecting = null;
        _connected = false;
    }

    internal override Error Send(Node node, long peer, StringName method, Variant[] args)
    {
        byte[] msg;
        try { msg = Frame(Rpc, w => { w.Write(_id); w.Write((int)peer); w.Write(MultiplayerApi.PathOf(node)); w.Write((string)method); Args(w, args); }); }
        catch (NotSupportedException e) { GD.PushError($"RPC {method}: {e.Message}"); return Error.Failed; }
        if (_server != null)
        {
            if (!_connected) return Error.Failed;
            _server.Write(msg);
        }
        else if (peer == 0) foreach (var l in _links.Values) l.Write(msg);
        else if (_links.TryGetValue((int)peer, out var to)) to.Write(msg);
        else return Error.Failed;
        return Error.Ok;
    }

    internal override void Poll(MultiplayerApi api)
    {
        if (_listener != null) PollServer(api);
        else if (_server != null) PollClient(api);
    }

    private void PollClient(MultiplayerApi api)
    {
        var server = _server!;
        if (_connecting != null)
        {
            if (!_connecting.IsCompleted) return;
            bool ok = _connecting.IsCompletedSuccessfully;
            _connecting = null;
            if (!ok) { Close(); api.OnConnectionFailed(); return; }
            server.Socket.Blocking = false;
            server.Write(Frame(Hello, w => w.Write(_id)));
        }
        server.Flush();
        foreach (var m in server.Read())
        {
            if (_server != server || api.MultiplayerPeer != this) return;
            var r = new BinaryReader(new MemoryStream(m));
            switch (r.ReadByte())
            {
                case Welcome:
                    _connected = true;
                    var others = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToList();
                    api.OnPeerConnected(1);
                    api.OnConnectedToServer();
                    foreach (int id in others) if (_server == server) api.OnPeerConnected(id);
                    break;
                case Joined: api.OnPeerConnected(r.ReadInt32()); break;
                case Gone: api.OnPeerDisconnected(r.ReadInt32()); break;
                case Rpc:
                    int from = r.ReadInt32();
                    r.ReadInt32();
                    api.Deliver(from, r.ReadString(), r.ReadString(), Args(r));
                    break;
            }
        }
        if (_server != server || !server.Closed) return;
        bool was = _connected;
        Close();
        if (was) api.OnServerDisconnected(); else api.OnConnectionFailed();
    }

    private void PollServer(MultiplayerApi api)
    {
        var listener = _listener!;
        while (listener.Poll(0, SelectMode.SelectRead))
        {
            var s = listener.Accept();
            if (_links.Count + _greeting.Count >= _maxClients) { s.Dispose(); continue; }
            s.Blocking = false;
            s.NoDelay = true;
            _greeting.Add(new Link(s));
        }
        foreach (var l in _greeting.ToArray())
        {
            var hello = l.Read().FirstOrDefault();
            if (hello != null && hello[0] == Hello)
            {
                l.Id = BinaryPrimitives.ReadInt32LittleEndian(hello.AsSpan(1));
                _greeting.Remove(l);
                l.Write(Frame(Welcome, w => { w.Write(_links.Count); foreach (int id in _links.Keys) w.Write(id); }));
                var joined = Frame(Joined, w => w.Write(l.Id));
                foreach (var o in _links.Values) o.Write(joined);
                _links[l.Id] = l;
                api.OnPeerConnected(l.Id);
                if (_listener != listener || api.MultiplayerPeer != this) return;
            }
            else if (l.Closed) { _greeting.Remove(l); l.Socket.Dispose(); }
        }
        foreach (var l in _links.Values.ToArray())
        {
            if (_listener != listener || api.MultiplayerPeer != this) return;
            l.Flush();
            foreach (var m in l.Read())
            {
                if (_listener != listener || api.MultiplayerPeer != this) return;
                if (m[0] != Rpc) continue;
                int to = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(5));
                var relay = Frame(m);
                if (to == 0) foreach (var o in _links.Values) { if (o != l) o.Write(relay); }
                else if (to != 1 && _links.TryGetValue(to, out var target)) target.Write(relay);
                if (to != 0 && to != 1) continue;
                var r = new BinaryReader(new MemoryStream(m, 9, m.Length - 9));
                api.Deliver(l.Id, r.ReadString(), r.ReadString(), Args(r));
            }
            if (!l.Closed || _listener != listener) continue;
            _links.Remove(l.Id);
            l.Socket.Dispose();
            var gone = Frame(Gone, w => w.Write(l.Id));
            foreach (var o in _links.Values) o.Write(gone);
            api.OnPeerDisconnected(l.Id);
            if (_listener != listener || api.MultiplayerPeer != this) return;
        }
    }

    /// <summary>One message with its length in front.</summary>
    private static byte[] Frame(byte kind, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(kind);
        body(w);
        var bytes = ms.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
        return bytes;
    }

    /// <summary>A received message framed again to pass on unchanged.</summary>
    private static byte[] Frame(byte[] message)
    {
        var bytes = new byte[message.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, message.Length);
        message.CopyTo(bytes, 4);
        return bytes;
    }

    /// <summary>Writes the arguments, each tagged with its Variant type.</summary>
    private static void Args(BinaryWriter w, Variant[] args)
    {
        w.Write((byte)args.Length);
        foreach (var a in args)
        {
            w.Write((byte)a.VariantType);
            // Only these value types can be sent; Godot's encoder takes nearly any Variant,
            // including other vectors, arrays and dictionaries, but here the rest throw and Send
            // reports Failed with a pushed error.
            switch (a.Obj)
            {
                case null: break;
                case bool b: w.Write(b); break;
                case long l: w.Write(l); break;
                case double d: w.Write(d); break;
                case string s: w.Write(s); break;
                case Vector3 v: w.Write(v.X); w.Write(v.Y); w.Write(v.Z); break;
                case byte[] bytes: w.Write(bytes.Length); w.Write(bytes); break;
                default: throw new NotSupportedException($"a {a.VariantType} can't be sent here");
            }
        }
    }

    private static Variant[] Args(BinaryReader r)
    {
        var args = new Variant[r.ReadByte()];
        for (int i = 0; i < args.Length; i++)
            args[i] = (Variant.Type)r.ReadByte() switch
            {
                Variant.Type.Bool => r.ReadBoolean(),
                Variant.Type.Int => r.ReadInt64(),
                Variant.Type.Float => Variant.From(r.ReadDouble()),
                Variant.Type.String => r.ReadString(),
                Variant.Type.Vector3 => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Variant.Type.PackedByteArray => r.ReadBytes(r.ReadInt32()),
                _ => default,
            };
        return args;
    }

    /// <summary>One connection: what is still to send, and what has come in but is not yet a whole message.</summary>
    private sealed class Link(Socket socket)
    {
        public readonly Socket Socket = socket;
        public int Id;
        public bool Closed;
        private readonly Queue<byte[]> _out = new();
        private int _sent;
        private byte[] _in = new byte[1 << 16];
        private int _inLen;

        public void Write(byte[] frame)
        {
            _out.Enqueue(frame);
            Flush();
        }

        /// <summary>Sends what the socket takes now.</summary>
        public void Flush()
        {
            while (!Closed && _out.Count > 0)
            {
                var head = _out.Peek();
                int n = Socket.Send(head, _sent, head.Length - _sent, SocketFlags.None, out var err);
                if (err == SocketError.WouldBlock) return;
                if (err != SocketError.Success) { Closed = true; return; }
                if ((_sent += n) < head.Length) continue;
                _out.Dequeue();
                _sent = 0;
            }
        }

        /// <summary>The whole messages that have come in (without their lengths); Closed once the other end has gone.</summary>
        public List<byte[]> Read()
        {
            while (!Closed)
            {
                if (_inLen == _in.Length) Array.Resize(ref _in, _in.Length * 2);
                int n = Socket.Receive(_in, _inLen, _in.Length - _inLen, SocketFlags.None, out var err);
                if (err == SocketError.WouldBlock) break;
                if (err != SocketError.Success || n == 0) { Closed = true; break; }
                _inLen += n;
            }
            var messages = new List<byte[]>();
            int at = 0;
            while (_inLen - at >= 4)
            {
                int len = BinaryPrimitives.ReadInt32LittleEndian(_in.AsSpan(at));
                if (_inLen - at - 4 < len) break;
                messages.Add(_in[(at + 4)..(at + 4 + len)]);
                at += 4 + len;
            }
            Buffer.BlockCopy(_in, at, _in, 0, _inLen - at);
            _inLen -= at;
            return messages;
        }
    }
}
