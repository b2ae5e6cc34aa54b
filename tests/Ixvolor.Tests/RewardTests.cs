/*
 * Drives the built game through GameRun scripts and checks both the text it printed and the files
 * it saved. Most tests use At to seed a checkpoint, so that `--resume` starts in a chosen room
 * with a prepared satchel. Play takes a launch line and then wait, key, mouse, click, look, set
 * and screen commands, and returns one transcript in which each command is echoed after "> ".
 * Tests split that transcript on the echoed commands to see what was shown between two steps.
 * Afterwards they read profile.json, or playtest.jsonl under run.User, to check what was saved.
 */
using System.Text.Json.Nodes;

namespace Ixvolor.Tests;

/// <summary>A reel's rewards and what is always on: boons, Hob's cart, the Whittler, the Spring, checkpoints, the
/// reel's end, the HUD, audio and the film look. A room's spawn is (-2.4, 18) facing -Z (the boss room's z 36), its
/// feature (the bloom, Hob, the Spring) near (0, -2), its middle door at (0, -22.5); `key W` walks about 6 m a second.</summary>
public class RewardTests
{
    /// <summary>A run whose profile.json holds a checkpoint at this room (its kind) with this satchel.</summary>
    static GameRun At(int room, string kind, string satchel, string fields = "") =>
        new($"{{{fields}\"Checkpoint\":{{\"ReelSeed\":7,\"Room\":{room},\"Via\":{{\"Next\":\"{kind}\"}},\"Satchel\":{{{satchel}}}}}}}");

    /// <summary>
    /// Reads the profile from disk again after the run and returns the checkpoint's satchel; if the
    /// profile holds no checkpoint, the second indexer is applied to null and throws
    /// NullReferenceException.
    /// </summary>
    static JsonNode Satchel(GameRun run) => JsonNode.Parse(File.ReadAllText(run.Profile))!["Checkpoint"]!["Satchel"]!;

    /// <summary>
    /// Builds one pocket entry; Suggested indexes into Cards, as the first test shows: Thunder's 1
    /// is heat_lightning and Frost's 0 is nip, and those are the two the Wood picked.
    /// </summary>
    static string Offer(string patron, int suggested, params string[] boons) =>
        $"{{\"Patron\":\"{patron}\",\"Suggested\":{suggested},\"Cards\":[{string.Join(",", boons.Select(b => $"{{\"BoonId\":\"{b}\"}}"))}]}}";

    [Fact]
    public void BloomIntoAFullPocketPushesOutThenSapWoodRerollAndPick()
    {
        // Two unopened offers are already pocketed, with one Sap and one reroll to spend, so the
        // pocket is full before the bloom is reached.
        var run = At(1, "Clearing", "\"Rerolls\":1,\"Sap\":1,\"Pocket\":["
            + Offer("Thunder", 1, "thunderclap", "heat_lightning", "static") + "," + Offer("Frost", 0, "nip", "snowball", "black_ice") + "]");
        // At about 6 m a second, D for 0.4 s covers the spawn's 2.4 m x offset, and W for 3.2 s
        // covers about 19 m, from z 18 to near the feature at z -2; Alt is held to show the boon
        // numbers.
        var shown = run.Play("--play --resume", "wait 2", "key D 0.4", "key W 3.2", "key Alt 0.2", "screen",
            "key F", "wait 0.2", "screen", "key X", "wait 0.2", "screen", "key Key3", "wait 0.2", "screen", "key A 0.4", "key W 3.4", "key E", "wait 3");
        // Splitting on the echoed commands gives four windows: before F (the pushed-out picks and
        // the Alt details), from F to X (the bloom offer), from X to Key3 (after the reroll) and
        // after Key3 (after the pick).
        var (sap, bloom, rerolled, picked) = (shown.Split("> key F")[0], shown.Split("> key F")[1].Split("> key X")[0],
            shown.Split("> key X")[1].Split("> key Key3")[0], shown.Split("> key Key3")[1]);
        Assert.Contains("The Wood picked Heat Lightning for you.", sap);   // the flower's bloom pushed out the first...
        Assert.Contains("The Wood picked Jack's Nip for you.", sap);       // ...and the Sap it woke, the second
        Assert.Contains("Level 1 > 2", sap);
        Assert.Contains("+1 chain target; discharges deal +30%.", sap);   // held Alt: the numbers
        Assert.Contains("Heat Lightning!", bloom);
        Assert.Contains("[X] reroll (1)", bloom);
        Assert.Contains("\n3\nA bloom from", bloom);
        // The only reroll has been spent, so its count label is gone.
        Assert.DoesNotContain("reroll (1)", rerolled);
        Assert.DoesNotContain("[1][2][3] pick", picked);
        // The checkpoint is written when the next room is entered, so it records the satchel as it
        // was carried through the door.
        var s = Satchel(run);                                               // room 2's checkpoint: the satchel at its door
        // Level 2 matches the "Level 1 > 2" shown while Alt was held.
        Assert.Equal(2, (int)s["Build"]!["Boons"]!.AsArray().Single(b => (string)b!["Id"]! == "heat_lightning")!["Level"]!);
        Assert.Equal(3, s["Build"]!["Boons"]!.AsArray().Count);
        // Summing the three lets one assert show that the Sap, the reroll and both pocketed offers
        // were all used up.
        Assert.Equal(0, (int)s["Sap"]! + (int)s["Rerolls"]! + s["Pocket"]!.AsArray().Count);
    }

    [Fact]
    public void HobSellsCloverBerriesASecondLookABloomAndSapForDew()
    {
        // The fields argument puts Unlocks at the profile's top level, ahead of Checkpoint.
        var run = At(5, "Peddler", "\"Dew\":500,\"Health\":50,\"Build\":{\"Boons\":[{\"Id\":\"static\"}]}", "\"Unlocks\":[\"peddler_permit\"],");
        // The five prices add up to 160 + 30 + 40 + 110 + 85 = 425, and 500 - 425 leaves the 75
        // Dew checked below.
        var shown = run.Play("--play --resume", "wait 2.5", "key D 0.4", "key W 3", "key E", "wait 0.3",
            "click Buy (160", "click Buy (30", "click Buy (40", "click Buy (110", "click Buy (85", "screen");
        Assert.Contains("You've got 75 Dew.", shown);
        Assert.Contains("108 / 143   ** clovers", shown);                // a berry healed 40%, a clover more
        Assert.Contains("Sap 1", shown);
        Assert.Contains("[X] reroll (1)", shown);
        Assert.Contains("A bloom from", shown);
        // Splitting yields one more piece than there are matches, so subtracting 1 counts the
        // "(sold)" labels.
        Assert.Equal(5, shown.Split("   (sold)").Length - 1);
    }

    [Fact]
    public void WhittlerComesAfterTheKettleAndCarvesOneNotchForACompliment()
    {
        // No profile is seeded; `--room 8` starts the run directly in the room the test names.
        var run = new GameRun();
        // Mouse left is held for 32 s to clear the room before walking to the Whittler; the second
        // E, after carving, is expected to be refused; W 6 and E then take a door so that the
        // notch is saved.
        var shown = run.Play("--play --room 8", "wait 2", "mouse left 32", "wait 1", "key W 3.3", "key E", "wait 0.3", "screen",
            "click \"Carve this one\" 2", "click tidy notches", "wait 0.3", "key E", "wait 0.3", "screen", "key W 6", "key E", "wait 3");
        Assert.Contains("[E] Visit the Whittler", shown);
        Assert.Contains("The Whittler's Bench", shown);
        Assert.Contains("Notch carved: Long Stem", shown);                 // the second one listed
        Assert.Contains("Thornspitter  (1 notch)", shown);
        Assert.Contains("One notch per reel, chum.", shown);
        Assert.Equal("long_stem", (string)Satchel(run)["Notches"]!.AsArray().Single()!);   // carried to room 9's door
        // A separate run carries the squirrel_away notch: it fires for 1.2 s and then idles for 4
        // s before the ammo is read.
        var squirrel = At(1, "Clearing", "\"Notches\":[\"squirrel_away\"]").Play("--play --resume", "wait 2", "mouse left 1.2", "wait 4", "screen");
        Assert.Contains("31/36", squirrel);                              // ammo trickles back while not firing
    }

    [Fact]
    public void SpringHealsFullyAndFloatsOneBerry()
    {
        // The first E uses the Spring; the second E checks that using it again does not float
        // another berry.
        var shown = At(9, "Spring", "\"Health\":40").Play("--play --resume", "wait 2.5", "screen", "key W 3", "key E", "wait 0.3", "key E", "wait 0.3", "screen");
        Assert.Contains("40 / 143", shown);
        Assert.Contains("The Spring fills you right up.", shown);
        Assert.Contains("143 / 143   * clover   berries 1", shown);
        Assert.DoesNotContain("berries 2", shown);
    }

    [Fact]
    public void EachRoomSavesACheckpointThatTheHollowDoorResumes()
    {
        var run = new GameRun();
        // Taking a door out of room 5 saves a checkpoint at room 6.
        run.Play("--play --room 5", "wait 2", "key D 0.4", "key W 6.2", "key E", "wait 3");
        // The space after the colon matches the profile as the game writes it, not the compact
        // JSON that At writes.
        Assert.Contains("\"Room\": 6,", File.ReadAllText(run.Profile));
        // `--solo` starts in the Hollow, where the walk leads to the door that offers Resume.
        var shown = run.Play("--solo", "wait 1", "look 1428 0", "key D 0.45", "key W 2.6", "key E", "wait 0.3", "screen",
            "click Resume the reel", "wait 3", "screen");
        Assert.Contains("Your last reel stopped in room 6 of 12.", shown);
        Assert.Contains("Picking up the reel where you left it.", shown);
        Assert.Contains("Room 6 of 12:", shown);
    }

    [Fact]
    public void AWipeEndsTheReelWithStatsAlmanacAndLogThenGoesHome()
    {
        // With 5 health and no clovers, the mini-boss is expected to down the player within the 15
        // s wait.
        var run = At(8, "MiniBoss", "\"Health\":5,\"Clovers\":0,\"GlimmerHauled\":12");
        var shown = run.Play("--play --resume", "wait 15", "screen", "click Back to the Hollow", "wait 1", "screen");
        Assert.Contains("Hauled home: 12 Glimmer, 0 Scrap, 0 Sprouts.", shown);
        Assert.Contains("Popped by The Whistling Kettle.", shown);
        Assert.Contains("THE END / ...for now!", shown);                   // the end card's drawn words
        Assert.Contains("Almanac: First Sprout!", shown);
        Assert.Contains("8 rooms · hooked 0 · down 1x", shown);
        Assert.Contains("Glimmer 0   Scrap 0   Seeds 0", shown.Split("> click Back to the Hollow")[1]);
        var profile = JsonNode.Parse(File.ReadAllText(run.Profile))!;
        // A wipe clears the checkpoint, so there is nothing left to resume.
        Assert.Null(profile["Checkpoint"]);
        Assert.Equal(1, (int)profile["Stats"]!["wipes"]!);
        Assert.Contains("\"Outcome\":\"wiped\"", File.ReadAllText(Path.Combine(run.User, "playtest.jsonl")));
    }

    [Fact]
    public void TheChopperFallsAndAWinBringsItsBonusHome()
    {
        // The bot is given 150 s to finish the boss room.
        var run = At(12, "Boss", "\"Clovers\":40");                      // the bot fights; the clovers see it through
        var shown = run.Play("--play --resume --bot", "wait 150", "screen");
        Assert.Contains("TIMBER! / Old Chopper is stopped... for now.", shown); // the end card's drawn words
        Assert.Contains("Hauled home: 40 Glimmer, 30 Scrap, 0 Sprouts, 1 Seed.", shown);
        Assert.Contains("Almanac: Timber!!", shown);
        var profile = JsonNode.Parse(File.ReadAllText(run.Profile))!;
        // The tuple checks one win, home Glimmer equal to the 40 hauled, and one seed in a single
        // assert.
        Assert.Equal((1, 40, 1), ((int)profile["Stats"]!["wins"]!, (int)profile["Glimmer"]!, (int)profile["Seeds"]!));
        Assert.Contains("\"Outcome\":\"won\"", File.ReadAllText(Path.Combine(run.User, "playtest.jsonl")));
    }

    [Fact]
    public void HudShowsHealthAmmoTalliesToastRadioBossBarAndSubtitles()
    {
        // Screens are taken at 4, 12, 14 and 16 s into room 12, and then after a 0.3 s burst of
        // fire.
        var shown = new GameRun().Play("--play --room 12", "wait 4", "screen", "wait 8", "screen", "wait 2", "screen", "wait 2", "screen",
            "mouse left 0.3", "wait 0.1", "screen");
        Assert.Contains("143 / 143   * clover\nThornspitter\n36/36\nDew 0\nhauled: Glimmer 0  Scrap 0  Sprouts 0", shown);
        Assert.Contains("Room 12 of 12:  Old Chopper", shown);
        Assert.Contains("~ THE MURK HOUR ~", shown);
        Assert.Contains("\nOld Chopper\n", shown);                         // the boss bar's name
        Assert.Contains("Old Chopper: ", shown);                           // a bark, subtitled
        // The pattern accepts 0 to 139 out of 143, so it only passes once the player has taken
        // damage.
        Assert.Matches(@"\n([0-9]|[1-9][0-9]|1[0-3][0-9]) / 143", shown);
        // A 0.3 s burst spends 3 of the 36 rounds.
        Assert.Contains("\n33/36\n", shown);
    }

    [Fact]
    public void AudioRunsThroughTracksVoicesAndVolumesWithoutItsFiles()
    {
        // Changes two settings rows, then walks, switches weapons with Key1 and fires; the test
        // passes only if no ERROR line appears.
        var shown = new GameRun().Play("--play", "wait 2", "screen", "key Escape", "click Settings", "click Text & Sound", "set 4 0.2", "set 7 0",
            "click Done", "key Escape", "key D 0.4", "key W 3.2", "key Key1", "mouse left 1", "wait 2");
        Assert.Contains("~ THE MURK HOUR ~", shown);
        Assert.DoesNotContain("ERROR", shown);
    }

    [Fact]
    public void FilmIrisOpensOnTheHollowBeforeItsShotAndCleanPrintApplies()
    {
        var shown = new GameRun().Play("--scene", "wait 1.5", "wait 1.6", "key Escape", "click Settings", "click Clean Print", "click Done", "wait 0.5");
        // IndexOf returns -1 when a string is absent, so this holds only if the hollow image is
        // logged, and logged after the second wait began.
        Assert.True(shown.IndexOf("/scenes/hollow.png ok") > shown.IndexOf("> wait 1.6"));
        Assert.DoesNotContain("ERROR", shown);
    }
}
