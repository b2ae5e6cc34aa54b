namespace Ixvolor.Tests;

/// <summary>Host and join between two processes on this machine, in real time: run alone, so no two hosts
/// hold the port at once and no other run slows the clock.</summary>
[CollectionDefinition(nameof(NetTests), DisableParallelization = true)]
[Collection(nameof(NetTests))]
public class NetTests
{
    const string ToTheDoor = "look 1496 0";  // from the Hollow's spawn, then `key W 2.5` reaches the door

    [Fact]
    public void FriendJoinsTheHostAndBothSetOffThenTheHostLeaves()
    {
        var host = new GameRun().Start("--host", true, "wait 3", "screen", ToTheDoor, "key W 2.5", "key E", "wait 3", "screen", "wait 3");
        Thread.Sleep(1500);
        var bob = new GameRun().Start("--join=127.0.0.1 --name Bob", true, "wait 2", "screen", "mouse left", ToTheDoor, "key W 2.5", "key E", "wait 3", "screen", "wait 4", "screen").Result;
        var hosted = host.Result;
        Assert.Contains("Bob came in through the roots.", hosted);
        Assert.Contains("Bob (Gnome)", hosted);
        var joined = bob.Split("> screen");
        Assert.Contains("Warden (Gnome)", joined[1]);
        Assert.Contains("A free bloom!", hosted.Split("> screen")[2]);
        Assert.Contains("A free bloom!", joined[2]);
        Assert.Contains("The host has gone", joined[3]);
        Assert.Contains("Home. The Heartwood hums.", joined[3]);
    }

    [Fact]
    public void JoiningWithNoHostSaysSo()
    {
        var shown = new GameRun().Start("--scene=title", true, "wait 1", "click Join", "wait 2", "screen").Result;
        Assert.Contains("Couldn't reach the host", shown);
    }
}
