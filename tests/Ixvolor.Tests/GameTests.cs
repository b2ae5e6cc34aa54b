/*
 * Plays the title, pause-menu and settings flows through GameRun, then checks the printed screens
 * and the saved profile. Runs that share one GameRun share one save folder, so a later run sees
 * what an earlier one saved.
 */
using Ixvolor.Core.Meta;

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

    /// <summary>Picking a colour pair rebuilds the settings panel; Esc still closes and saves the one on show.</summary>
    [Fact]
    public void PauseMenuOpensSettingsWhoseChangesComeBackAfterARestart()
    {
        var run = new GameRun();
        var shown = run.Play("--solo", "wait 1", "key Escape", "screen", "click Settings", "click Colour", "click Ember", "set 2 0.8",
            "key Escape", "screen", "key Escape", "screen");
        // Splitting on the echoed screen commands puts the output before the first one at index 0.
        // So screens[1] is the pause menu, screens[2] comes after the first Escape out of
        // settings, and screens[3] after the second.
        var screens = shown.Split("> screen");
        Assert.Contains("[Resume]", screens[1]);
        Assert.DoesNotContain("tab <", screens[2]);
        Assert.Contains("[Resume]", screens[2]);
        Assert.DoesNotContain("[Resume]", screens[3]);
        // This run reuses the same save folder, so the slider value and colour pair chosen above
        // must come back here after the restart.
        var again = run.Play("--solo", "wait 1", "key Escape", "click Settings", "screen", "click Colour", "screen");
        Assert.Contains("slider 2: 0.8", again);
        Assert.Contains("[> Ember & Dew]", again);
    }

    [Fact]
    public void PauseMenuForfeitsTheReelThenGoesBackToTheTitle()
    {
        var run = new GameRun();
        var shown = run.Play("--play --room 3", "wait 3", "key Escape", "click Go home (forfeit", "wait 2", "key Escape", "click Back to the title",
            "wait 1", "screen");
        Assert.Contains("[Play Alone]", shown.Split("> screen").Last());
        Assert.Null(Profile.FromJson(File.ReadAllText(run.Profile)).Checkpoint);  // the forfeit reel can't be resumed
    }
}
