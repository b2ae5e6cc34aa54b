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
        Assert.Contains("\"Name\": \"Bob\"", File.ReadAllText(run.Profile));
    }

    [Fact]
    public void PauseMenuOpensSettingsWhoseChangesComeBackAfterARestart()
    {
        var run = new GameRun();
        var shown = run.Play("--solo", "wait 1", "key Escape", "screen", "click Settings", "set 2 0.8", "key Escape", "screen", "key Escape", "screen");
        var screens = shown.Split("> screen");
        Assert.Contains("[Resume]", screens[1]);
        Assert.DoesNotContain("tab <", screens[2]);
        Assert.Contains("[Resume]", screens[2]);
        Assert.DoesNotContain("[Resume]", screens[3]);
        Assert.Contains("slider 2: 0.8", run.Play("--solo", "wait 1", "key Escape", "click Settings", "screen"));
    }

    [Fact]
    public void PauseMenuTakesAReelBackToTheTitle()
    {
        var shown = new GameRun().Play("--play", "wait 3", "key Escape", "screen", "click Back to the title", "wait 1", "screen");
        Assert.Contains("[Go home (forfeit the reel)]", shown);
        Assert.Contains("[Play Alone]", shown.Split("> screen").Last());
    }
}
