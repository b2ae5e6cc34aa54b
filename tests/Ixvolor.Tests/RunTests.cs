/*
 * Unit tests of the run rules, called directly without launching the game: Reel's fixed room plan
 * and door rolls, wave budgets, Scaling's per-player factors and KnockVote's door-vote clock.
 * Every random step uses a seeded Rng, so the results repeat from one run to the next.
 */
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Core.Run;

namespace Ixvolor.Tests;

public class RunTests
{
    [Fact]
    public void ReelHasItsFixedRoomsAndDoors()
    {
        Assert.Equal(RoomKind.Clearing, Reel.FixedKind(1));
        Assert.Equal(RoomKind.Boss, Reel.FixedKind(Reel.RoomCount));
        Assert.True(Reel.IsCombat(RoomKind.ThickSmog));
        Assert.False(Reel.IsCombat(RoomKind.Peddler));
        // One Rng is shared by all the DoorsFrom calls, so each call uses up draws and the results
        // depend on the order of the calls.
        var rng = new Rng(9);
        Assert.Equal(DoorSign.Power, Assert.Single(Reel.DoorsFrom(1, rng)).Sign);
        Assert.Equal(DoorSign.Shop, Assert.Single(Reel.DoorsFrom(4, rng)).Sign);
        Assert.Equal("Old Chopper", Assert.Single(Reel.DoorsFrom(11, rng)).Label);
        // Twenty rolls from the same generator try varied outcomes, and every roll must keep these
        // rules.
        for (int i = 0; i < 20; i++)
        {
            var doors = Reel.DoorsFrom(5, rng);
            Assert.InRange(doors.Count, 2, 3);
            Assert.Contains(doors, d => d.Sign == DoorSign.Power);
            Assert.All(doors.Where(d => d.Sign == DoorSign.Haul), d => Assert.NotEqual(HaulKind.None, d.Haul));
            // Every roll from room 6 has exactly one smog door, and it leads to ThickSmog.
            Assert.Single(Reel.DoorsFrom(6, rng), d => d.Smog && d.Next == RoomKind.ThickSmog);
        }
    }

    [Fact]
    public void WavesSpendTheBudgetAndGrowWithTheParty()
    {
        // Adds the cost of every enemy across all waves of a room.
        int Cost(List<List<Spawn>> w) => w.Sum(s => s.Sum(x => Enemies.Get(x.Kind).Cost));
        var solo = Reel.Waves(2, false, 1, new Rng(5));
        Assert.Equal(2, solo.Count);
        Assert.All(solo, w => Assert.True(w.Count(s => s.Kind == EnemyKind.Sootling) >= 3));
        Assert.All(solo.SelectMany(w => w), s => Assert.Contains(s.Kind, new[] { EnemyKind.Sootling, EnemyKind.Puffer }));
        Assert.InRange(Cost(solo), 12, 20);
        var four = Reel.Waves(2, false, 4, new Rng(5));
        // Four players must raise the total cost to more than double the solo cost.
        Assert.True(Cost(four) > 2 * Cost(solo));
        // Room 11 as a smog room for two players: four waves, at least three elites and no elite
        // Sootling.
        var smog = Reel.Waves(11, true, 2, new Rng(5));
        Assert.Equal(4, smog.Count);
        Assert.True(smog.SelectMany(w => w).Count(s => s.Elite) >= 3);
        Assert.DoesNotContain(smog.SelectMany(w => w), s => s.Elite && s.Kind == EnemyKind.Sootling);
    }

    [Fact]
    public void ScalingGrowsWithPlayers()
    {
        // Worked values: Count gives 1 for one player and 2.5 for six; Prices gives 1.5 for three
        // players.
        Assert.Equal(1f, Scaling.Count(1));
        Assert.Equal(2.5f, Scaling.Count(6));
        Assert.True(Scaling.Hp(4) > Scaling.Hp(2));
        Assert.Equal(3, Scaling.BossPatterns(4));
        Assert.Equal(1.5f, Scaling.Prices(3));
    }

    [Fact]
    public void VoteEndsWhenEveryoneHasKnocked()
    {
        // Tick returns -1 while the vote is open and the chosen door index once it ends.
        var v = new KnockVote(KnockVote.TempoSeconds(Tempo.Standard));
        var rng = new Rng(1);
        Assert.Equal(-1, v.Tick(1f, [1, 2], rng));
        v.Knock(1, 0);
        Assert.Equal(-1, v.Tick(1f, [1, 2], rng));
        v.Knock(2, 0);
        // Both listed players have knocked for door 0, so even a 0.1 s tick ends the vote without
        // the clock.
        Assert.Equal(0, v.Tick(0.1f, [1, 2], rng));
        Assert.True(v.Done);
        Assert.False(v.ByHook);
        // A knock after the vote is done leaves Chosen unchanged.
        v.Knock(1, 1);
        Assert.Equal(0, v.Chosen);
    }

    [Fact]
    public void VoteHooksWhenTheClockRunsOutAndHoldsPauseIt()
    {
        Assert.Equal(15f, KnockVote.TempoSeconds(Tempo.Relaxed));
        var v = new KnockVote(KnockVote.TempoSeconds(Tempo.HotJazz));
        var rng = new Rng(1);
        v.Knock(1, 2);
        v.Held = true;
        // While Held is set, ten seconds pass without ending the vote.
        Assert.Equal(-1, v.Tick(10f, [1, 2, 3], rng));
        v.Held = false;
        Assert.Equal(-1, v.Tick(3.5f, [1, 2, 3], rng));
        v.Knock(3, 1); v.Knock(2, 1);
        // After 4.5 s of unheld time the clock ends the vote even though player 4 never knocked,
        // so the HotJazz limit lies between 3.5 and 4.5 s; door 1 was named by two of the three
        // knocks.
        Assert.Equal(1, v.Tick(1f, [1, 2, 3, 4], rng));
        Assert.True(v.ByHook);

        var left = new KnockVote(4f);                    // the only knocker is forgotten: the clock stops
        left.Knock(1, 0);
        left.Forget(1);
        Assert.Equal(-1, left.Tick(5f, [2], rng));
        left.Knock(2, 1);                                // and starts over at the next knock
        Assert.Equal(-1, left.Tick(3f, [2, 3], rng));
        // The 4 s clock restarts at player 2's knock: 3 s is short of it and 4.5 s passes it, and
        // player 3 never knocks.
        Assert.Equal(1, left.Tick(1.5f, [2, 3], rng));
    }
}
