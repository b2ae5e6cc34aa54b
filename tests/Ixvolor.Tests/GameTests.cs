namespace Ixvolor.Tests;

/// <summary>The game's jobs, played through the host.</summary>
public class GameTests
{
    [Fact]
    public void TitleScreenPlaysAloneUnderTheTypedName()
    {
        var run = new GameRun();
        var shown = run.Play("--scene=title", "wait 1", "screen", "fill 1 Bob", "click Play Alone", "wait 2", "screen");
        Assert.Contains("[Play Alone]", shown);
        Assert.Contains("[Host a Party]", shown);
        Assert.Contains("This is your Hollow", shown);
        Assert.Contains("\"Name\": \"Bob\"", File.ReadAllText(Path.Combine(run.User, "profile.json")));
    }
}
