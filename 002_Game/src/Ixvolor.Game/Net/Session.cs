/*
 * Keeps the party roster for solo, hosted and joined play on Godot's multiplayer API, with the
 * host as the only owner of the roster. A joining client stores its player, greets the host with
 * C_Hello once connected, and the host either refuses it or gives it the lowest free slot.
 * BroadcastRoster then resolves patterns and sends the whole roster, tempo, smog level and run
 * flag through H_Roster, which each client takes as a full replacement. Connection failures and
 * refusals go through Fail, so listeners hear Notice before Left. The static accessors all read I,
 * which is only set in _Ready.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixvolor.Core.Content;
using Ixvolor.Core.Run;
using Godot;

namespace Ixvolor.Game.Net
{
    /// <summary>
    /// The party, online or off.
    /// </summary>
    public partial class Session : Node
    {
        public const int Port = 24480;
        /// <summary>
        /// Caps both the ENet server and the roster check in C_Hello, so slots run from 0 to 3.
        /// </summary>
        public const int MaxPlayers = 4;
        /// <summary>
        /// Null until _Ready runs, so Mp, IsHost, MyId, Online and Me dereference null if used
        /// before the node is ready.
        /// </summary>
        public static Session I { get; private set; } = null!;

        public static MultiplayerApi Mp => I.Multiplayer;
        public static bool IsHost => I.Multiplayer.IsServer();
        public static int MyId => I.Multiplayer.GetUniqueId();
        /// <summary>
        /// True for an ENet host or client; false with no peer or with the offline peer set by
        /// StartSolo and Leave.
        /// </summary>
        public static bool Online => I.Multiplayer.MultiplayerPeer is not OfflineMultiplayerPeer
                                     && I.Multiplayer.MultiplayerPeer != null;

        /// <summary>
        /// Keyed by peer id; the local player in solo and on a host is always stored under 1.
        /// </summary>
        public readonly Dictionary<int, PlayerInfo> Players = new();
        /// <summary>
        /// On a client this stays null until the first H_Roster containing its own id arrives.
        /// </summary>
        public PlayerInfo? Me => Players.TryGetValue(MyId, out var p) ? p : null;
        public int Count => Players.Count;

        public PlayerInfo? BySlot(int slot) => Players.Values.FirstOrDefault(p => p.Slot == slot);

        public Tempo Tempo { get; set; } = Tempo.Standard;
        public int SmogLevel { get; set; }
        public string Status { get; private set; } = "";

        /// <summary>Nobody new may knock mid-run.</summary>
        public bool InRun { get; private set; }

        /// <summary>
        /// Enums travel as names; both C_Hello and H_Roster use these options, so both ends must
        /// agree on them.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

        public event System.Action? RosterChanged;
        public event System.Action<string>? Notice;       // something the player should hear about
        public event System.Action? Left;

        /// <summary>
        /// Set only by Join and read in OnConnected, so on the host or in solo OnConnected does
        /// nothing.
        /// </summary>
        private PlayerInfo? _pendingMe;

        // ------------------------------------------------------------------ lifecycle

        public override void _Ready()
        {
            I = this;
            Multiplayer.PeerConnected += OnPeerConnected;
            Multiplayer.PeerDisconnected += OnPeerDisconnected;
            Multiplayer.ConnectedToServer += OnConnected;
            Multiplayer.ConnectionFailed += () => Fail($"Couldn't reach the host. Check the address, and that the host's firewall allows port {Port}.");
            Multiplayer.ServerDisconnected += () => Fail("The host closed the game.");
        }

        /// <summary>Play alone: an offline peer, so every `Rpc` on this node is a quiet no-op.</summary>
        public void StartSolo(PlayerInfo me)
        {
            Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
            Players.Clear();
            // Solo and host take peer 1 and slot 0, matching the id the host side has under the
            // multiplayer API.
            me.Peer = 1;
            me.Slot = 0;
            Players[1] = me;
            ResolvePatterns();
            RosterChanged?.Invoke();
        }

        public Error Host(PlayerInfo me, int port = Port)
        {
            var peer = new ENetMultiplayerPeer();
            var err = peer.CreateServer(port, MaxPlayers);   // one knock past full, to be told so
            if (err != Error.Ok)
            {
                // On failure the current peer and roster stay as they were; only Status changes.
                Status = $"Couldn't open port {port} ({err}).";
                return err;
            }
            Multiplayer.MultiplayerPeer = peer;
            Players.Clear();
            me.Peer = 1;
            me.Slot = 0;
            Players[1] = me;
            ResolvePatterns();
            Status = $"Hosting on port {port}";
            RosterChanged?.Invoke();
            return Error.Ok;
        }

        public Error Join(PlayerInfo me, string address, int port = Port)
        {
            var peer = new ENetMultiplayerPeer();
            var err = peer.CreateClient(address.Trim(), port);
            if (err != Error.Ok)
            {
                Status = $"Couldn't start connecting ({err}).";
                return err;
            }
            Multiplayer.MultiplayerPeer = peer;
            // Emptied here and filled only by the host's H_Roster.
            Players.Clear();
            _pendingMe = me;
            Status = $"Knocking on {address}...";
            // Greeted in OnConnected: the peer isn't connected yet, and an RPC to 1 before that silently goes nowhere.
            return Error.Ok;
        }

        public void Leave(string why = "")
        {
            // Only an ENet peer needs closing; the offline peer that replaces it turns later Rpc
            // calls into no-ops and makes Online false.
            if (Multiplayer.MultiplayerPeer is ENetMultiplayerPeer p) p.Close();
            Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
            Players.Clear();
            // Cleared so that a later Host starts with the door open.
            InRun = false;
            Status = why;
            Left?.Invoke();
        }

        private void Fail(string why)
        {
            Notice?.Invoke(why);
            Leave(why);
        }

        // ------------------------------------------------------------------ handshake

        private void OnConnected()
        {
            if (_pendingMe == null) return;
            Status = "Connected.";
            RpcId(1, MethodName.C_Hello, JsonSerializer.Serialize(_pendingMe, Json));
        }

        private void OnPeerConnected(long id)
        {
            if (!IsHost) return;
            // Outside a run nothing is sent yet; a refused peer runs Fail and Leave on its own
            // side.
            if (InRun) RpcId(id, MethodName.H_Refuse, "That party is out in the Hedgerow. Try again when they're home.");
            // The roster follows once they've said hello.
        }

        private void OnPeerDisconnected(long id)
        {
            // Peers that never got into the roster, such as refused ones, leave without a notice.
            if (!Players.Remove((int)id, out var gone)) return;
            Notice?.Invoke($"{gone.Name} went home.");
            // Clients only update their local copy, which the host's next roster replaces.
            if (IsHost) BroadcastRoster();
            RosterChanged?.Invoke();
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Hello(string json)
        {
            if (!IsHost) return;
            // Peer is taken from the transport's sender id and overwrites any id in the JSON.
            int id = Multiplayer.GetRemoteSenderId();
            var who = JsonSerializer.Deserialize<PlayerInfo>(json, Json) ?? new PlayerInfo();
            who.Peer = id;

            // An unknown id is a newcomer; a known id is an update sent by UpdateMe.
            if (!Players.ContainsKey(id))
            {
                if (Players.Count >= MaxPlayers || InRun) { RpcId(id, MethodName.H_Refuse, InRun ? "That party is out in the Hedgerow." : "That Hollow is full."); return; }
                var used = Players.Values.Select(p => p.Slot).ToHashSet();
                // Picks the lowest free slot, for example 1 when slots 0 and 2 are used; a free
                // slot exists because the roster is below MaxPlayers and slots are handed out
                // distinct.
                who.Slot = Enumerable.Range(0, MaxPlayers).First(s => !used.Contains(s));
                Notice?.Invoke($"{who.Name} came in through the roots.");
            }
            else who.Slot = Players[id].Slot;

            // A returning player's record is replaced whole, keeping only the slot.
            Players[id] = who;
            BroadcastRoster();
        }

        /// <summary>
        /// Authority mode lets only the host call these on clients.
        /// </summary>
        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Refuse(string why) => Fail(why);

        [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Roster(string json, int tempo, int smog, bool inRun)
        {
            // The list replaces the roster outright, so any local edits from UpdateMe are
            // overwritten; tempo arrives as an int and is cast back.
            var list = JsonSerializer.Deserialize<List<PlayerInfo>>(json, Json) ?? new();
            Players.Clear();
            foreach (var p in list) Players[p.Peer] = p;
            Tempo = (Tempo)tempo;
            SmogLevel = smog;
            InRun = inRun;
            RosterChanged?.Invoke();
        }

        /// <summary>Host: say what everyone is, and re-decide whose pattern each one wears after a row change.</summary>
        public void BroadcastRoster()
        {
            // Clients return here, so on a client SetInRun changes only the local flag.
            if (!IsHost) return;
            ResolvePatterns();
            // Sorted by slot so every client gets the same order.
            string json = JsonSerializer.Serialize(Players.Values.OrderBy(p => p.Slot).ToList(), Json);
            // In solo only the local RosterChanged fires.
            if (Online) Rpc(MethodName.H_Roster, json, (int)Tempo, SmogLevel, InRun);
            RosterChanged?.Invoke();
        }

        /// <summary>Always lands on the host: it owns the roster and says so afterwards.</summary>
        public void UpdateMe(System.Action<PlayerInfo> change)
        {
            // On a client Me is null until a roster has arrived, and then the change is dropped.
            var me = Me;
            if (me == null) return;
            change(me);
            // A client applies the change locally at once and resends its whole record; the host
            // keeps its slot and broadcasts it back.
            if (IsHost) BroadcastRoster();
            else RpcId(1, MethodName.C_Hello, JsonSerializer.Serialize(me, Json));
        }

        /// <summary>Host closes the door behind a party that's in the Hedgerow.</summary>
        public void SetInRun(bool inRun)
        {
            InRun = inRun;
            BroadcastRoster();
        }

        /// <summary>Two bodies the same pattern is a stall or a "he" that is also "me". The host hands out alternates.</summary>
        private void ResolvePatterns()
        {
            var taken = new HashSet<string>();
            // Starter patterns first, then four extras; each call builds a fresh queue and uses
            // each entry at most once.
            var alternates = new Queue<string>(Home.StarterPatterns.Concat(new[] { "gingham", "hearts", "cracks", "spirals" }));
            // Lower slots get first claim: if slots 0 and 1 both want stripes, slot 0 keeps it and
            // slot 1 gets the first queued pattern not already taken.
            foreach (var p in Players.Values.OrderBy(p => p.Slot))
            {
                // An empty choice counts as "stripes".
                var want = string.IsNullOrEmpty(p.Pattern) ? "stripes" : p.Pattern;
                if (taken.Contains(want))
                {
                    while (alternates.Count > 0 && taken.Contains(alternates.Peek())) alternates.Dequeue();
                    want = alternates.Count > 0 ? alternates.Dequeue() : want;   // every pattern in use: keep the wanted one
                }
                taken.Add(want);
                // Only ShownPattern changes; Pattern keeps the player's own choice, so it can come
                // back on a later resolve once it is free.
                p.ShownPattern = want;
            }
        }

        /// <summary>"Give your niece this address": every local IPv4 we can be knocked on.</summary>
        public static IEnumerable<string> LocalAddresses() =>
            Godot.IP.GetLocalAddresses().Where(a => a.Contains('.') && !a.StartsWith("127.") && !a.StartsWith("169.254"));
    }
}
