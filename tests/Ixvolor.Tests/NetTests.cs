using System.Text.RegularExpressions;

namespace Ixvolor.Tests;

/// <summary>Host and join between processes on this machine, in real time: run alone, so no two hosts
/// hold the port at once and no other run slows the clock.</summary>
[CollectionDefinition(nameof(NetTests), DisableParallelization = true)]
[Collection(nameof(NetTests))]
public class NetTests
{
    /// <summary>
    /// 1496 px turns about 3.29 rad, and 2.5 s of W walks about 16 m.
    /// </summary>
    const string ToTheDoor = "look 1496 0";  // from the Hollow's spawn, then `key W 2.5` reaches the door

    [Fact]
    public void FriendJoinsTheHostAndBothSetOffThenTheHostLeaves()
    {
        // The host starts first. The 1.5 s sleep gives it time to open its port before Bob joins.
        var host = new GameRun().Start("--host", true, "wait 3", "screen", ToTheDoor, "key W 2.5", "key E", "wait 3", "screen", "wait 3");
        Thread.Sleep(1500);
        // Result blocks on Bob's whole run while the host's run continues alongside it.
        var bob = new GameRun().Start("--join=127.0.0.1 --name Bob", true, "wait 2", "screen", "mouse left", ToTheDoor, "key W 2.5", "key E", "wait 3", "screen", "wait 4", "screen").Result;
        var hosted = host.Result;
        Assert.Contains("Bob came in through the roots.", hosted);
        Assert.Contains("Bob (Gnome)", hosted);
        // [1] is before setting off, [2] is after the knock, and [3] is after the host's commands
        // ran out and its process exited.
        var joined = bob.Split("> screen");
        Assert.Contains("Warden (Gnome)", joined[1]);
        // Both see the free bloom, so they set off together.
        Assert.Contains("A free bloom!", hosted.Split("> screen")[2]);
        Assert.Contains("A free bloom!", joined[2]);
        Assert.Contains("The host has gone", joined[3]);
        Assert.Contains("Home. The Heartwood hums.", joined[3]);
    }

    /// <summary>Ann hosts from a checkpoint in room 2 (reel seed 4242) with 1 health and no clover, and calls for help
    /// with Z once the first Sootling has downed her (about 11 s after she sets off); Bob, a Capkin (who fans twice as
    /// fast), stands by her holding E.</summary>
    [Fact]
    public void AFriendFansTheDownedHostBackUpAndHearsHerPing()
    {
        var ann = new GameRun(
            """{"Checkpoint":{"ReelSeed":4242,"Room":2,"Via":{"Next":"Combat","Sign":"Power"},"Satchel":{"Health":1,"Clovers":0}}}""");
        // The spread adds 12 rounds of Z, 0.5 s and a screen, about 6 s of calling for help that
        // starts roughly 14 s into Ann's run.
        var host = ann.Start("--host --name Ann", true, ["wait 2", ToTheDoor, "key W 2.5", "key E", "wait 0.5", "click Resume", "wait 9",
            .. Enumerable.Repeat<string[]>(["key Z", "wait 0.5", "screen"], 12).SelectMany(c => c)]);
        Thread.Sleep(1500);
        var bob = new GameRun("""{"Kin":"Capkin"}""");
        // 20 rounds of holding E for 0.5 s each keep Bob fanning for about 10 s.
        var joined = bob.Start("--join=127.0.0.1 --name Bob", true, ["wait 1.5", "mouse left", ToTheDoor, "key W 2.5", "key E", "wait 3", "key A 0.15",
            .. Enumerable.Repeat<string[]>(["key E 0.5", "screen"], 20).SelectMany(c => c)]).Result;
        var hosted = host.Result;
        Assert.Contains("SEEING STARS!", hosted);
        Assert.Contains("Ann: Help!", joined);
        var fanned = Regex.Matches(joined, @"Fanning Ann\.\.\. (\d+)%").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // At least two readings are needed, and the second must be higher so that fanning is seen
        // to progress. The readings are printed on failure.
        Assert.True(fanned.Count >= 2 && fanned[1] > fanned[0], string.Join(" ", fanned));
        Assert.Contains("Bob fanned you back up!", hosted);
    }

    /// <summary>Three friends fill Ann's Hollow and a fourth is turned away; once they have gone and she is out on
    /// a reel, a fifth is turned away too.</summary>
    [Fact]
    public void JoinersAreToldWhenTheHollowIsFullOrThePartyIsOut()
    {
        // The host stays in the Hollow for 9 s while friends arrive, then sets off.
        var host = new GameRun().Start("--host --name Ann", true, "wait 9", ToTheDoor, "key W 2.5", "key E", "wait 9");
        Thread.Sleep(1500);
        // Three friends fill the Hollow, each staying for 6 s.
        var friends = new[] { "A", "B", "C" }.Select(n => new GameRun().Start($"--join=127.0.0.1 --name {n}", true, "wait 6")).ToArray();
        Thread.Sleep(2000);
        // D tries 2 s later, while all three are still in.
        var full = new GameRun().Start("--join=127.0.0.1 --name D", true, "wait 2.5", "screen").Result;
        Task.WaitAll(friends);
        // After the friends leave, this wait lets the host get out onto the reel before E tries.
        Thread.Sleep(5500);
        var late = new GameRun().Start("--join=127.0.0.1 --name E", true, "wait 2.5", "screen").Result;
        host.Wait();
        Assert.Contains("That Hollow is full.", full);
        Assert.Contains("That party is out in the Hedgerow. Try again when they're home.", late);
    }

    /// <summary>The title's status line: cleared after leaving a hosted party, and where a failed start is read.</summary>
    [Fact]
    public void TheTitleSaysWhyJoiningFailedAndForgetsAPartyLeft()
    {
        var shown = new GameRun().Start("--scene=title", true, "wait 1", "click Host a Party", "wait 1", "key Escape", "click Back to the title",
            "wait 1", "screen", "click Join", "wait 2", "screen").Result.Split("> screen");
        // shown[1] is the title after leaving the hosted party, and the hosting line must be gone
        // from it.
        Assert.DoesNotContain("Hosting on port", shown[1]);
        Assert.Contains("Couldn't reach the host", shown[2]);
        // A .invalid name never resolves, so the connection can't even start.
        Assert.Contains("Couldn't start connecting", new GameRun().Start("--join=nowhere.invalid", true, "wait 1", "screen").Result);
    }
}
