namespace Ixvolor.Tests;

/// <summary>The developer flags.</summary>
public class DevTests
{
    [Fact]
    public void LookTestShootsEachPieceThenQuits()
    {
        var run = new GameRun();
        var shown = run.Play("--look", "wait 30");
        foreach (var piece in new[] { "rig_gnome", "rig_goblin", "enemy_sootling", "enemy_chopper", "weapon_lobber" })
        {
            Assert.Contains($"/look/{piece}.png ok", shown);
            Assert.True(new FileInfo(Path.Combine(run.User, "look", piece + ".png")).Length > 0);
        }
    }

    [Fact]
    public void BotTakesTheBloomAndKnocksItsWayOn()
    {
        var shown = new GameRun().Play("--play --bot", "wait 50");
        Assert.Contains("[bot] room 1: knocked on door", shown);
        Assert.Contains("[bot] room 2: knocked on door", shown);
    }

    [Fact]
    public void TitleSceneIsShotAndStays()
    {
        var run = new GameRun();
        var shown = run.Play("--scene=title", "wait 3", "screen");
        Assert.Contains("/scenes/title.png ok", shown);
        Assert.Contains("[Play Alone]", shown);
        Assert.True(File.Exists(Path.Combine(run.User, "scenes", "title.png")));
    }

    [Fact]
    public void NameAndProfileFlagsKeepTheirOwnSave()
    {
        var run = new GameRun();
        run.Play("--solo --profile x --name Bob", "wait 1");
        Assert.Contains("\"Name\": \"Bob\"", File.ReadAllText(Path.Combine(run.User, "profile_x.json")));
        // With --profile x the save goes to profile_x.json, so the default profile.json must never
        // be written.
        Assert.False(File.Exists(run.Profile));
    }
}
