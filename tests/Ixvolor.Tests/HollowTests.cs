/*
 * Walks a player to each Hollow station by turning with look and walking with key W, then presses
 * E, clicks the panel's buttons and checks the printed screens and the saved profile.json. Each
 * test seeds its profile through With, so it starts with the Glimmer, Scrap, Seeds or unlocks its
 * station needs. For example, look -1101 turns about -2.42 rad at 0.0022 rad a pixel, and key W
 * 1.91 then covers about 12.2 m at 6.4 m a second.
 */
using System.Text.Json.Nodes;

namespace Ixvolor.Tests;

/// <summary>The Hollow's jobs: entering it, its stations, and setting off. Each walk starts at the solo spawn
/// (-2.7, 6.5) facing +Z; `look` turns 0.0022 rad a pixel, `key W` walks about 6.4 m a second.</summary>
public class HollowTests
{
    /// <summary>
    /// The starter unlocks, with the JSON array left open so With can append more entries and then
    /// close it. Extra entries must therefore begin with a comma. With given "Glimmer":100 yields
    /// the three starter unlocks, then "],", then "Glimmer":100 inside braces.
    /// </summary>
    const string Unlocks = "\"Unlocks\":[\"weapon:thornspitter\",\"dish:acorn_stew\",\"cos:stripes\"";

    /// <summary>A run whose profile.json is the given fields (plus the starter unlocks and any extra ones).</summary>
    static GameRun With(string fields, string unlocks = "") => new($"{{{Unlocks}{unlocks}],{fields}}}");

    /// <summary>
    /// Reads the saved profile as raw JSON, so fields are checked by name rather than through
    /// Profile.
    /// </summary>
    static JsonNode Saved(GameRun run) => JsonNode.Parse(File.ReadAllText(run.Profile))!;

    [Fact]
    public void EnteringTheHollowBuildsItSpawnsAndGreets()
    {
        var shown = new GameRun().Play("--solo", "wait 1", "screen", "where");
        Assert.Contains("Home. The Heartwood hums.", shown);
        Assert.Contains("This is your Hollow", shown);
        Assert.Contains("[E] Open the Wardrobe (kin and looks)", shown);
        Assert.Contains("Gaffer Gearwhistle:", shown);
        // The camera's x and z are the spawn from the class summary; 1.32 is its height.
        Assert.Contains("camera at (-2.70, 1.32, 6.50)", shown);
    }

    [Fact]
    public void LookingPondSwapsAndDeepensATalentWhileGrannySpeaks()
    {
        var run = With("\"Glimmer\":100");
        var shown = run.Play("--solo", "wait 1", "look -1101 0", "key W 1.91", "wait 0.3", "screen", "key E", "wait 0.3",
            "click Light Feet", "click deepen", "screen");
        Assert.Contains("[E] Gaze into the Looking Pond", shown);
        Assert.Contains("Granny Mulch: ", shown);
        Assert.Contains("[> Light Feet]  depth 1/3", shown);
        var p = Saved(run);
        // Picking Light Feet sets talent 0's side to 1, and deepening takes 20 Glimmer, leaving 80
        // of the 100. Granny's pond line is recorded as seen.
        Assert.Equal(1, (int)p["TalentSides"]!["0"]!);
        Assert.Equal(80, (int)p["Glimmer"]!);
        Assert.NotNull(p["LinesSeen"]!["granny:pond"]);
    }

    [Fact]
    public void GardenPlantsAWeaponAndAVarietyAndArmsTheChosenOne()
    {
        var run = With("\"Seeds\":5");
        var shown = run.Play("--solo", "wait 1", "look -844 0", "key W 1.55", "wait 0.3", "key E", "wait 0.3",
            "click Plant Briar", "click Plant it", "click Puffball", "click Done", "wait 0.3", "screen");
        Assert.Contains("Dandelion Blunderbuss   Wish", shown);
        var p = Saved(run);
        // Seeds fall from 5 to 2 over the plantings. The Blunderbuss ends up armed, and the
        // Thornspitter keeps the briar variety.
        Assert.Equal("Blunderbuss", (string)p["Weapon"]!);
        Assert.Equal("briar", (string)p["Varieties"]!["Thornspitter"]!);
        Assert.Equal(2, (int)p["Seeds"]!);
    }

    [Fact]
    public void PotluckLearnsBringsAndAddsASecondDish()
    {
        var run = With("\"Scrap\":100,\"Dish\":\"dandelion_tea\"", ",\"dish:dandelion_tea\"");
        run.Play("--solo", "wait 1", "look -514 0", "key W 0.65", "wait 0.3", "key E", "wait 0.3",
            "click Learn", "click Bring it", "click Second dish");
        var p = Saved(run);
        Assert.Contains("dish:honey_cakes", p["Unlocks"]!.ToJsonString());
        // After Learn unlocks honey cakes, Bring it and Second dish leave acorn stew as the main
        // dish and dandelion tea as the second.
        Assert.Equal("acorn_stew", (string)p["Dish"]!);
        Assert.Equal("dandelion_tea", (string)p["SecondDish"]!);
    }

    [Fact]
    public void WardrobeSetsNameKinPatternAndOutfit()
    {
        var run = With("\"Name\":\"Warden\"", ",\"cos:polka\",\"cos:apron\"");
        var shown = run.Play("--solo", "wait 1", "key E", "wait 0.3", "fill 1 Bob", "click the Fairy", "click Polka Dots",
            "click Apron", "click Done", "wait 0.3", "screen");
        Assert.Contains("95 / 95", shown);
        var p = Saved(run);
        Assert.Equal(new[] { "Bob", "Fairy", "polka", "apron" }, new[] { "Name", "Kin", "Pattern", "Outfit" }.Select(k => (string)p[k]!));
    }

    [Fact]
    public void GafferBuildsThePaintPotsThatWashTheColourOut()
    {
        var run = With("\"Scrap\":100");
        var shown = run.Play("--solo", "wait 1", "look 971 0", "key W 0.86", "wait 0.3", "key E", "wait 0.3", "click Build (60",
            "wait 0.5", "look -644 0", "key W 1.34", "wait 0.3", "screen", "key E", "wait 0.3");
        Assert.Contains("[E] Wash the colour out (moody)", shown);
        var p = Saved(run);
        Assert.Contains("paint_pots", p["Unlocks"]!.ToJsonString());
        // The build button costs 60, so 100 Scrap leaves 40. Pressing E at the paint pots
        // afterwards turns ColorOn off.
        Assert.Equal(40, (int)p["Scrap"]!);
        Assert.NotNull(p["LinesSeen"]!["gaffer:built"]);
        Assert.False((bool)p["ColorOn"]!);
    }

    [Fact]
    public void CodexShowsBoonsSmudgeAlmanacAndRecord()
    {
        var run = With("\"Codex\":[\"boon:thunderclap\",\"enemy:sootling\"],\"Stats\":{\"kills\":7}");
        var shown = run.Play("--solo", "wait 1", "look 1208 0", "key W 1.72", "wait 0.3", "key E", "wait 0.3", "click star",
            "click Smudge", "screen", "click Almanac", "screen", "click Record", "screen");
        Assert.Contains("Sootling", shown);
        // The seeded kills stat of 7 drives both the Sootless goal's progress and the record
        // page's count.
        Assert.Contains("Sootless: Pop 1000 Smudge.  (7/1000)", shown);
        Assert.Contains("Smudge popped: 7", shown);
        // Starring in the Codex saves the boon's id, here thunderclap, as the first Starred entry.
        Assert.Equal("thunderclap", (string)Saved(run)["Starred"]![0]!);
    }

    [Fact]
    public void CatalogueSellsDecorAndPutsItOnShow()
    {
        var run = With("\"Scrap\":100");
        run.Play("--solo", "wait 1", "look 1120 0", "key W 1.66", "wait 0.3", "key E", "wait 0.3", "click Rag Rug", "click Rag Rug");
        var p = Saved(run);
        // The two clicks on Rag Rug together take 20 of the 100 Scrap and put rag_rug first in
        // Decor.
        Assert.Equal(80, (int)p["Scrap"]!);
        Assert.Equal("rag_rug", (string)p["Decor"]![0]!);
    }

    [Fact]
    public void ShrinesNameAFavouriteWithOldFriend()
    {
        // The profile owns talent 3 at rank 1 on side 1. With it, Make favourite at the shrines
        // saves Frost as FavoredPatron.
        var run = With("\"TalentRanks\":{\"3\":1},\"TalentSides\":{\"3\":1}");
        run.Play("--solo", "wait 1", "look -1224 0", "key W 2.35", "wait 0.3", "key E", "wait 0.3", "click Make favourite");
        Assert.Equal("Frost", (string)Saved(run)["FavoredPatron"]!);
    }

    [Fact]
    public void GaugeSetsSmogAndTempoAndTheDoorClockCyclesOn()
    {
        // smog_gauge is unlocked up front so the gauge station is present, and Vows starts at 0.
        var run = With("\"Vows\":0", ",\"smog_gauge\"");
        var shown = run.Play("--solo", "wait 1", "look 1337 0", "key W 2.42", "wait 0.3", "key E", "wait 0.3", "click Pea-Souper",
            "click Hot Jazz", "click Done", "look 380 0", "key W 0.31", "wait 0.3", "screen", "key E", "wait 0.3", "screen");
        Assert.Contains("[E] Door clock: HotJazz (4 s)", shown);
        Assert.Contains("[E] Door clock: Relaxed (15 s)", shown);
        // Pea-Souper and Hot Jazz together raise Vows from 0 to 3. One E press on the door clock
        // moves it from Hot Jazz (4 s) to Relaxed (15 s).
        Assert.Equal(3, (int)Saved(run)["Vows"]!);
    }

    [Fact]
    public void KnockingWithACheckpointOffersResumeAndSetsOff()
    {
        var run = With("\"Checkpoint\":{\"ReelSeed\":4242,\"Room\":4,\"Via\":{\"Next\":\"Combat\",\"Sign\":\"Power\"}}");
        var shown = run.Play("--solo", "wait 1", "look -1361 0", "key W 2.6", "wait 0.3", "key E", "wait 0.3", "click Not yet",
            "key E", "wait 0.3", "screen", "click Resume", "wait 3", "screen");
        // Not yet dismisses the offer, and a second knock brings it back with the fresh-reel
        // choice; Resume then starts in the checkpoint's room 4.
        Assert.Contains("[Start a fresh reel]", shown);
        Assert.Contains("Room 4 of 12", shown);
    }
}
