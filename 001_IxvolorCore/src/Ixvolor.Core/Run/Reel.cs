using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvolor.Core.Run;

// ---------- The run's shape ----------
// One run walks the full Reel, end to end.

public sealed record Spawn(EnemyKind Kind, bool Elite = false);

public sealed class DoorOption
{
    public RoomKind Next { get; set; }
    public DoorSign Sign { get; set; }
    public HaulKind Haul { get; set; }
    public bool Smog { get; set; }
    public string Label => Sign switch
    {
        DoorSign.Power => Smog ? "Power (Thick Smog)" : "Power",
        DoorSign.Haul => (Smog ? "Haul (Thick Smog): " : "Haul: ") + Names.Of(Haul),
        DoorSign.Shop => "Hob's Cart", DoorSign.Spring => "The Spring",
        DoorSign.MiniBoss => "Something's Boiling", DoorSign.Boss => "Old Chopper",
        _ => "Onward",
    };
}

public static class Reel
{
    public const int RoomCount = 12;
    public const string Title = "REEL ONE";
    public const string Subtitle = "The Hedgerow";

    // Which rooms are which kind is fixed; what fills the doors is not.
    public static RoomKind FixedKind(int index) => index switch
    {
        1 => RoomKind.Clearing, 5 => RoomKind.Peddler,
        8 => RoomKind.MiniBoss, 9 => RoomKind.Spring, 12 => RoomKind.Boss,
        _ => RoomKind.Combat,
    };

    public static bool IsCombat(RoomKind k) => k is RoomKind.Combat or RoomKind.ThickSmog;

    public static List<DoorOption> DoorsFrom(int index, Rng rng)
    {
        // index is the room just cleared; these are the doors into the next room.
        int entering = index + 1;
        var kind = FixedKind(entering);
        // Fixed rooms get exactly one door, marked with their own sign.
        if (kind is RoomKind.Peddler or RoomKind.Spring or RoomKind.MiniBoss or RoomKind.Boss)
        {
            var sign = kind == RoomKind.Peddler ? DoorSign.Shop
                     : kind == RoomKind.Spring ? DoorSign.Spring
                     : kind == RoomKind.MiniBoss ? DoorSign.MiniBoss
                     : DoorSign.Boss;
            return new List<DoorOption> { new() { Next = kind, Sign = sign } };
        }
        // The door into room 2 is always a single Power fight. Everything else offers two doors,
        // sometimes three.
        if (entering == 2) return new List<DoorOption> { new() { Next = RoomKind.Combat, Sign = DoorSign.Power } };
        // A 25% chance of three doors.
        int count = rng.Chance(0.25f) ? 3 : 2;
        var doors = new List<DoorOption>();
        for (int k = 0; k < count; k++)
        {
            // Door one is always a Power door and door two always a Haul. A third door's a coin flip.
            var sign = k == 0 ? DoorSign.Power : k == 1 ? DoorSign.Haul : rng.Chance(.5f) ? DoorSign.Power : DoorSign.Haul;
            var d = new DoorOption { Next = RoomKind.Combat, Sign = sign };
            if (sign == DoorSign.Haul) d.Haul = RollHaul(rng);
            doors.Add(d);
        }
        // Thick Smog always catches one door into room 7, and sometimes one from room 10 on.
        if (entering == 7 || (entering >= 10 && rng.Chance(.35f)))
        {
            var d = doors[rng.Next(doors.Count)];
            d.Smog = true;
            d.Next = RoomKind.ThickSmog;
        }
        rng.Shuffle(doors);
        return doors;
    }

    public static HaulKind RollHaul(Rng rng)
    {
        float r = rng.Float();
        // 45% Glimmer, 33% Scrap, 22% Sprouts.
        return r < .45f ? HaulKind.Glimmer : r < .78f ? HaulKind.Scrap : HaulKind.Sprouts;
    }

    // Budget in "Sootling units".
    public static int Budget(int index) => index switch
    {
        <= 2 => 17, 3 => 23, 4 => 28, 6 => 33, 7 => 37, 10 => 42, _ => 47,
    };

    public static List<List<Spawn>> Waves(int index, bool smog, int players, Rng rng)
    {
        // Room 4 with 2 players in smog: 28 × 1.5 × 1.25 = 52.5 units.
        float budget = Budget(index) * Scaling.Count(players) * (smog ? 1.25f : 1f);
        int waveCount = index <= 3 ? 2 : index >= 10 ? 4 : 3;
        var pool = new List<EnemyKind> { EnemyKind.Puffer };
        if (index >= 3) pool.Add(EnemyKind.Slick);
        if (index >= 4) pool.Add(EnemyKind.Beetle);
        var waves = new List<List<Spawn>>();
        // Elite windows: several in a smog room, sometimes one in a late room.
        int windows = !smog ? (index >= 10 && rng.Chance(.4f) ? 1 : 0) : Math.Max(2, players + 1);
        for (int w = 0; w < waveCount; w++)
        {
            // The last wave gets 42% of the budget, and the rest share 58%. With 3 waves that is
            // 0.29, 0.29 and 0.42.
            float share = budget * (w == waveCount - 1 ? .42f : .58f / (waveCount - 1));
            var spawns = new List<Spawn>();
            // Swarm fills the wave until the numbers say the room has a body in it.
            int sootlings = Math.Clamp((int)MathF.Round(share * rng.Range(.30f, .50f)), 3, 12);
            for (int i = 0; i < sootlings; i++) spawns.Add(new Spawn(EnemyKind.Sootling));
            float left = share - sootlings;
            int guard = 0;
            // The guard caps each wave at 40 extra enemies.
            while (left >= 2.5f && guard++ < 40)
            {
                var kind = pool[rng.Next(pool.Count)];
                // An enemy over budget by more than half a unit becomes a Puffer. Its cost is
                // still taken, so the loop still ends.
                if (Content.Enemies.Get(kind).Cost > left + .5f) kind = EnemyKind.Puffer;
                int cost = Content.Enemies.Get(kind).Cost;
                bool elite = windows > 0 && kind != EnemyKind.Sootling && rng.Chance(.5f);
                if (elite) windows--;
                spawns.Add(new Spawn(kind, elite));
                // An elite costs 1.6 times its base.
                left -= cost * (elite ? 1.6f : 1f);
            }
            waves.Add(spawns);
        }
        // Windows left over are spent on the latest waves' non-elite enemies.
        for (int w = waves.Count - 1; w >= 0 && windows > 0; w--)
            for (int i = 0; i < waves[w].Count && windows > 0; i++)
                if (waves[w][i].Kind != EnemyKind.Sootling && !waves[w][i].Elite)
                {
                    // Spawn is a record, so `with` makes a new one in its place.
                    waves[w][i] = waves[w][i] with { Elite = true }; windows--;
                }
        return waves;
    }
}

public static class Scaling
{
    public static float Count(int players) => players switch { <= 1 => 1f, 2 => 1.5f, 3 => 2f, _ => 2.5f };
    public static float Hp(int players) => players switch { <= 1 => 1f, 2 => 1.25f, 3 => 1.4f, _ => 1.55f };
    public static float BossHp(int players) => players switch { <= 1 => 1f, 2 => 1.5f, 3 => 2f, _ => 2.5f };
    /// <summary>
    /// No extra boss patterns solo, rising to 3 at four players and above.
    /// </summary>
    public static int BossPatterns(int players) => Math.Clamp(players - 1, 0, 3);
    /// <summary>
    /// Prices rise 25% for each extra player; 4 players pay 1.75×.
    /// </summary>
    public static float Prices(int players) => 1f + .25f * Math.Max(0, players - 1);
}

// ---------- Where are we going ----------
// The vote ends at once when every living warden has knocked; otherwise when the clock,
// started by the first knock, runs out. A held vote pauses the clock for up to MaxHold
// seconds. Ties are broken at random.
public sealed class KnockVote
{
    public const float MaxHold = 45f;
    public const float BossDoorSeconds = 20f;
    public const float UnlockDelay = 3f;
    public readonly Dictionary<int, int> Knocks = new();
    public float Duration { get; set; }
    public float Clock { get; private set; }
    public bool Running { get; private set; }
    public bool Done { get; private set; }
    public bool Held { get; set; }
    public float HeldFor { get; private set; }
    public bool ByHook { get; private set; }
    public int Chosen { get; private set; } = -1;

    public KnockVote(float duration) => Duration = duration;

    public void Knock(int peer, int door)
    {
        // Knocks after the vote ends are ignored. A peer's new knock replaces their old one.
        if (Done) return;
        Knocks[peer] = door;
        // The clock starts at the first knock.
        if (!Running) { Running = true; Clock = Duration; }
    }

    // The clock stops again when the last knock is forgotten, and starts over at the next one.
    public void Forget(int peer) { Knocks.Remove(peer); if (Knocks.Count == 0) Running = false; }
    public int Count(int door) => Knocks.Values.Count(d => d == door);

    // Returns the door to open, or -1 while the vote is still open.
    public int Tick(float dt, IReadOnlyCollection<int> living, Rng rng)
    {
        if (Done || !Running) return -1;
        // Ends at once when every living warden has knocked, even while held. An empty living set
        // never ends it this way.
        if (living.Count > 0 && living.All(Knocks.ContainsKey)) return Resolve(rng, hook: false);
        // HeldFor is never reset, so holding pauses the clock for at most 45 s over the whole
        // vote.
        if (Held && HeldFor < MaxHold) { HeldFor += dt; return -1; }
        Clock -= dt;
        // A vote closed by the clock is marked ByHook.
        if (Clock <= 0) { Clock = 0; return Resolve(rng, hook: true); }
        return -1;
    }

    public static float TempoSeconds(Tempo t) => t switch
    {
        Tempo.Relaxed => 15f, Tempo.HotJazz => 4f, _ => 8f,
    };

    int Resolve(Rng rng, bool hook)
    {
        // Running is true only while Knocks has entries, so Max here always has a count to read.
        var tally = Knocks.Values.GroupBy(b => b).Select(g => (door: g.Key, count: g.Count())).ToList();
        int best = tally.Max(c => c.count);
        // Tied doors are sorted first, so the same rng state picks the same door on every client.
        var doors = tally.Where(c => c.count == best).Select(c => c.door).OrderBy(d => d).ToList();
        Chosen = doors[rng.Next(doors.Count)];
        Done = true; ByHook = hook;
        return Chosen;
    }
}
