using System.Globalization;
using System.Text.RegularExpressions;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;

namespace Ixvolor.Tests;

/// <summary>The reel's jobs (rooms, doors, the fight, the Smudge, going down, pickups), played through the host.
/// `--room n` and the checkpoints here use reel seed 4242: room 2's spawn is (-2.4, 27) facing -Z, its rewards lie
/// within 2 m of (0, -2), its doors near z -30 (`key W` walks about 6 m a second). Sootlings walk straight at a player
/// who stands still; a briar Thornspitter's thorns that hit the floor ricochet to the nearest enemy, so firing at the
/// floor clears room 2 in about 25 s.</summary>
public class ReelTests
{
    /// <summary>A run whose profile.json holds these fields (weapon, checkpoint...).</summary>
    static GameRun With(string fields) => new("{" + fields + "}");

    /// <summary>
    /// For example, Weapon("Thornspitter", "briar") gives
    /// "Weapon":"Thornspitter","Unlocks":["weapon:thornspitter","variety:briar"],"Varieties":{"Thornspitter":"briar"}.
    /// Callers append more fields after a comma.
    /// </summary>
    static string Weapon(string w, string variety = "") => $"\"Weapon\":\"{w}\",\"Unlocks\":[\"weapon:{w.ToLowerInvariant()}\",\"variety:{variety}\"],"
        + $"\"Varieties\":{{\"{w}\":\"{variety}\"}}";

    static Profile Saved(GameRun run) => Profile.FromJson(File.ReadAllText(run.Profile));

    /// <summary>
    /// Times(2, "a", "b") gives a, b, a, b.
    /// </summary>
    static string[] Times(int n, params string[] commands) => Enumerable.Repeat(commands, n).SelectMany(c => c).ToArray();

    /// <summary>The damage numbers (Label3D) in view.</summary>
    static int Numbers(string screen) => Regex.Matches(screen, "^\"\\d+!?\" ", RegexOptions.Multiline).Count;

    /// <summary>Look at the floor and fire the briar thorns until room 2 is clear.</summary>
    static readonly string[] ClearRoom2 = ["wait 4", "look 0 120", "mouse left 28", "wait 4", "look 0 -120"];

    /// <summary>Walk over room 2's rewards in three lines.</summary>
    static readonly string[] SweepFeature = ["key W 4.1", "key A 0.15", "key D 1.2", "key W 0.45", "key A 1.2", "key W 0.45", "key D 1.2", "wait 0.5", "screen"];

    [Fact]
    public void AReelStartsOnTheMurkRadioAndItsDoorLeadsToRoomTwo()
    {
        var run = new GameRun();
        var shown = run.Play("--play", "wait 3", "screen", "key W 6", "key E", "wait 3", "screen");
        Assert.Contains("~ THE MURK HOUR ~", shown);
        Assert.Contains("REEL ONE / The Hedgerow", shown);                 // the title card's drawn words
        Assert.Contains("Shot  Alt  Knack  Skedaddle", shown);             // the empty boon slots' frames
        Assert.Contains(Lines.Murk.Where(l => l.Key == "reel_start"), l => shown.Contains(l.Text));
        Assert.Contains("A free bloom!", shown);                           // room 1 is the Clearing
        Assert.Contains("Room 2 of 12:  Power", shown);
        Assert.Equal(2, Saved(run).Checkpoint!.Room);
    }

    [Fact]
    public void DoorsOpenOnlyAfterAClearAndAKnockGoesThroughUnderTheirSigns()
    {
        var shop = new GameRun().Play("--play --room 5", "wait 2", "screen", "wait 5", "screen", "key W 6", "screen", "key E", "wait 3", "screen");
        // These split on echoed commands: early is before "wait 5", open is up to "key W", there
        // is between "key W" and "key E", and through is after "key E".
        var (early, open, there, through) = (shop.Split("> wait 5")[0], shop.Split("> wait 5")[1].Split("> key W")[0],
            shop.Split("> key E")[0].Split("> key W")[1], shop.Split("> key E")[1]);
        Assert.Contains("\"SEED SPROUTS\"", early);                         // Hob's cart clears itself...
        Assert.DoesNotContain("doors are open", early);
        Assert.Contains("The doors are open. Knock on one to vote!", open); // ...and its doors open a moment later
        Assert.Contains("[E] Knock: Haul: Seed Sprouts", there);
        Assert.Contains("Room 6 of 12:  Haul: Seed Sprouts", through);
        // 9 s of W covers about 54 m, taking the player from z 27 to the doors near z -30.
        var fight = new GameRun().Play("--play --room 2", "wait 2", "key W 9", "screen", "key E", "wait 2", "screen");
        Assert.DoesNotContain("Knock:", fight);                             // the Smudge still stands: locked
        Assert.DoesNotContain("Room 3 of 12", fight);
        foreach (var (room, sign) in new[] { (4, "HOB'S CART"), (7, "BOILING..."), (8, "THE SPRING"), (11, "OLD CHOPPER") })
            Assert.Contains($"\"{sign}\"", new GameRun().Play($"--play --room {room}", "wait 2", "screen"));
    }

    [Fact]
    public void EachWeaponsShotsKillThroughTheHostAndTheFightMovesWork()
    {
        foreach (var w in new[] { "Thornspitter", "Blunderbuss", "Lobber" })
        {
            var run = With(Weapon(w));
            // 7 s gives the Sootlings time to walk in before the shooting starts.
            run.Play("--play --room 2", "wait 7", "mouse left 8");
            Assert.True(Saved(run).Stat("kills") > 0, w);                   // the host resolved the hits into kills
        }
        var mine = With(Weapon("Lobber")).Play("--play --room 2", "wait 11", "mouse left", "wait 0.5", "screen", "mouse right", "wait 0.1", "screen");
        // No damage numbers yet, because the acorn waits on its fuse.
        Assert.Equal(0, Numbers(mine.Split("> mouse right")[0]));           // the acorn lies on its fuse...
        Assert.True(Numbers(mine.Split("> mouse right")[1]) > 0);           // ...and the alt sets it off among the Smudge
        var moves = new GameRun().Play("--play --room 2", "wait 13.5", "key V", "wait 0.1", "screen", "key Q",
            "where", "key Shift", "wait 0.3", "where", "key Space", "wait 0.2", "where", "look 0 -600", "key C", "wait 0.2", "screen",
            "look 0 600", "wait 4.5", "screen");
        // Up to the first "where": the screen taken just after the bonk.
        var bonk = moves.Split("> where")[0];
        // After looking level again and waiting 4.5 s for the decoy to play out.
        var decoy = moves.Split("> look 0 600")[1];
        Assert.Matches(@"\[Q\] Garden Gnome Decoy \d+\n", decoy);             // the knack cools down
        Assert.Contains("143 / 143", decoy);                                // the decoy drew the Sootlings and took their blows...
        Assert.True(Regex.Matches(decoy, "^\"40\" ", RegexOptions.Multiline).Count >= 2);   // ...and its burst caught them
        Assert.Contains("\"BONK!\"", bonk);
        Assert.True(Numbers(bonk) > 0);
        // The three "where" readings come after Q, after the dash, and after the jump.
        var z = Regex.Matches(moves, @"camera at \([-\d.]+, ([-\d.]+), ([-\d.]+)\)")
            .Select(m => (Y: double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Z: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();
        // The player faces -Z, so the dash lowers z.
        Assert.True(z[0].Z - z[1].Z > 3);                                   // the dash
        Assert.True(z[2].Y > z[1].Y + 0.3);                                 // the jump
        // The chunk between "look 0 -600" and "look 0 600" holds the crouch in the air.
        Assert.Contains("\"THUD!\"", moves.Split("> look")[1]);             // crouch in the air: the gnome's pound
    }

    [Fact]
    public void TheSmudgeFightsBackAndTheBossesComeInTheirRooms()
    {
        // Health is read from each of the 30 screens in order.
        var hp = Regex.Matches(new GameRun().Play("--play --room 2", Times(30, "wait 0.5", "mouse left 0.5", "screen")),
            @"^(\d+) / 143", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // Any drop between two consecutive readings that equals a Puffer's damage exactly shows
        // its tar landed.
        Assert.Contains(hp.Zip(hp.Skip(1), (a, b) => a - b), d => d == (int)Enemies.Puffer.Damage);   // tar from a Puffer
        var kettle = new GameRun().Play("--play --room 8", "wait 8", "screen");
        Assert.Contains("\nThe Whistling Kettle\n", kettle);                // the boss bar's name
        // 34 rounds of firing for 1 s each, with a screen after each.
        var chopper = With(Weapon("Blunderbuss")).Play("--play --room 12", Times(34, "mouse left 1", "screen"));
        Assert.Contains(Lines.Murk.Where(l => l.Key == "boss"), l => chopper.Contains(l.Text));
        Assert.Contains("Old Chopper: Oh, I'm leaking. I'm LEAKING!", chopper); // its second phase
    }

    [Fact]
    public void ACloverThenSeeingStarsAndAWipeEndsTheReel()
    {
        var run = new GameRun();
        // 24 × 2 s is about 48 s standing still in room 12.
        var shown = run.Play("--play --room 12", Times(24, "wait 2", "screen"));
        Assert.Contains("A Four-Leaf Clover pops! Back on your feet.", shown);
        Assert.Contains("SEEING STARS!", shown);
        Assert.Contains("Seeing stars...", shown);
        Assert.Contains(Lines.Murk.Where(l => l.Key == "wipe"), l => shown.Contains(l.Text));
        Assert.Contains("Popped by Old Chopper.", shown);
        Assert.Equal(1, Saved(run).Stat("wipes"));
    }

    [Fact]
    public void PickupsAndThePowerAndHaulDoorsRewards()
    {
        // A short step right, then about 3.2 s forward, walks onto the Clearing's bloom.
        var bloom = new GameRun().Play("--play", "wait 3", "key D 0.4", "key W 3.2", "screen");
        Assert.Contains("A bloom from", bloom);                             // the Clearing's free bloom
        var power = With(Weapon("Thornspitter", "briar") + ",\"Checkpoint\":{\"ReelSeed\":4242,\"Room\":2,"
            + "\"Via\":{\"Next\":\"Combat\",\"Sign\":\"Power\",\"Smog\":true},\"Satchel\":{\"Health\":70}}");
        // ClearRoom2 tilts down, fires for 28 s, then tilts level again so the sweep walks flat.
        // The sweep's first 4.1 s of W at about 6 m/s moves about 25 m from z 27, near the rewards
        // around (0, -2).
        var shown = power.Play("--play --resume", [.. ClearRoom2, "screen", .. SweepFeature]);
        Assert.Matches(@"Dew [1-9]", shown);                                // the Smudge's dew flies to you
        Assert.Contains("hauled: Glimmer 5", shown);                        // and the glimmer scattered at the clear
        Assert.Contains("A bloom from", shown);                             // a Power door's bloom...
        Assert.Contains("Sap 1", shown);                                    // ...and through smog, Sap
        // The satchel started with no Dew, and the checkpoint still holds it as it was.
        Assert.Equal(0, Saved(power).Checkpoint!.Satchel.Dew);              // the checkpoint keeps the satchel as it was at the door
        Assert.Contains("A berry! It heals you by itself when you're low.", shown);
        var haul = With(Weapon("Thornspitter", "briar") + ",\"Checkpoint\":{\"ReelSeed\":4242,\"Room\":2,"
            + "\"Via\":{\"Next\":\"Combat\",\"Sign\":\"Haul\",\"Haul\":\"Scrap\"},\"Satchel\":{}}");
        Assert.Contains("+18 Scrap", haul.Play("--play --resume", [.. ClearRoom2, .. SweepFeature]));
        // The haul's +18 Scrap is saved onto a profile that began with none.
        Assert.Equal(18, Saved(haul).Scrap);
    }
}
