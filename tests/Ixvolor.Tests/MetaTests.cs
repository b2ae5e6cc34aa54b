/*
 * Exercises the profile and reel logic in-process: JSON round trips, purchases and their refusals,
 * almanac rewards, reel metrics, potluck crediting and the seeded Rng. No host runs here, so each
 * test builds its own Profile or values and checks the returned strings, fields and sequences.
 */
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;

namespace Ixvolor.Tests;

public class MetaTests
{
    [Fact]
    public void ProfileWithACheckpointRoundTripsThroughJson()
    {
        var p = Profile.New("Bob");
        // The round trip must keep talent 2's rank and side, which the test reads back as
        // green_thumb giving 1. Bump adds 3 to kills.
        p.Kin = Kin.Fairy; p.Glimmer = 12; p.Bump("kills", 3); p.TalentRanks[2] = 1; p.TalentSides[2] = 1;
        var satchel = new Satchel { Dew = 40, Notches = ["splinter"] };
        satchel.Build.Take("nip", Rarity.Rare);
        satchel.Pocket.Add(Offers.Bloom(new OfferContext { Build = satchel.Build, Shrines = p.Shrines() }, new Rng(2)));
        // The checkpoint nests a Satchel with a boon build and a pocketed bloom, so the JSON must
        // carry rarities and card ids as well as flat fields.
        p.Checkpoint = new RunCheckpoint { ReelSeed = 99, Room = 4, Via = new DoorOption { Next = RoomKind.ThickSmog, Sign = DoorSign.Haul, Haul = HaulKind.Scrap, Smog = true }, Satchel = satchel };

        var back = Profile.FromJson(p.ToJson());
        Assert.Equal(("Bob", Kin.Fairy, 12, 3L), (back.Name, back.Kin, back.Glimmer, back.Stat("kills")));
        Assert.Equal(1f, back.Talent("green_thumb"));
        var cp = back.Checkpoint!;
        Assert.Equal((99UL, 4, DoorSign.Haul, HaulKind.Scrap, true), (cp.ReelSeed, cp.Room, cp.Via.Sign, cp.Via.Haul, cp.Via.Smog));
        Assert.Equal((40, "splinter"), (cp.Satchel.Dew, cp.Satchel.Notches[0]));
        Assert.Equal(Rarity.Rare, cp.Satchel.Build.Get("nip")!.Rarity);
        Assert.Equal(satchel.Pocket[0].Cards.Select(c => c.BoonId), cp.Satchel.Pocket[0].Cards.Select(c => c.BoonId));
        Assert.True(back.Has("cos:stripes"));
    }

    [Fact]
    public void PurchasesAreRefusedForWantOfScrapOrGlimmer()
    {
        var p = Profile.New("W");
        // Each refusal returns its message and changes nothing; a success returns null, as the
        // next test shows.
        Assert.Equal("Needs 20 Glimmer.", p.BuyTalentRank(0));
        Assert.Equal("Needs 40 Scrap.", p.BuyRenovation("bramble_shrine"));
        Assert.Equal("Needs 30 Scrap.", p.LearnDish("dandelion_tea"));
        Assert.Equal("Needs 1 Seed.", p.PlantWeapon(WeaponId.Lobber));
        Assert.Equal("Needs 25 Scrap.", p.BuyCosmetic("quilt"));
        Assert.DoesNotContain(p.Unlocks, u => u is "bramble_shrine" or "dish:dandelion_tea" or "cos:quilt");
        Assert.Equal(0, p.TalentRank(0));
    }

    [Fact]
    public void PurchasesSpendAndUnlockInOrder()
    {
        var p = Profile.New("W");
        p.Glimmer = 200; p.Scrap = 300; p.AddSprouts(7);
        // On a new profile, seven sprouts leave 2 Seeds and 1 Sprout.
        Assert.Equal((2, 1), (p.Seeds, p.Sprouts));
        Assert.Null(p.BuyTalentRank(0));
        // Rank 1 of talent 0 reads as 15 thick_bark, while light_feet stays 0.
        Assert.Equal(15f, p.Talent("thick_bark"));
        Assert.Equal(0f, p.Talent("light_feet"));
        Assert.Equal("Needs Mother Bramble's Shrine first.", p.BuyRenovation("gild_bramble"));
        Assert.Null(p.BuyRenovation("bramble_shrine"));
        Assert.Equal("Already built.", p.BuyRenovation("bramble_shrine"));
        Assert.Contains(Patron.Bramble, p.Shrines());
        Assert.StartsWith("Gaffer won't build it", p.BuyRenovation("smog_gauge"));
        Assert.Null(p.PlantWeapon(WeaponId.Lobber));
        Assert.True(p.HasWeapon(WeaponId.Lobber));
        Assert.Equal("Plant the weapon first.", p.PlantVariety(WeaponId.Blunderbuss, "thistledown"));
        Assert.Equal("oak", p.VarietyOf(WeaponId.Lobber));
        Assert.Equal("That one comes from the Almanac.", p.BuyCosmetic("teapot"));
        Assert.Equal("No such thing.", p.BuyCosmetic("nope"));
        // Only the shrine took Scrap: the refusals, the planted weapon and the cosmetic answers
        // cost nothing from the 300.
        Assert.Equal(300 - 40, p.Scrap);
    }

    [Fact]
    public void AlmanacGrantsEachRewardOnce()
    {
        var p = Profile.New("W");
        p.Bump("reels");
        p.Max("kills", 999);
        // One reel and 999 kills earn only first_sprout. A second check finds nothing new, since
        // each reward is granted once, and 1000 kills then earn the staring portrait.
        Assert.Equal(["first_sprout"], p.CheckAlmanac().Select(g => g.Id));
        Assert.True(p.Has("cos:knit_cap"));
        Assert.Empty(p.CheckAlmanac());
        p.Max("kills", 1000);
        Assert.Equal("staring_portrait", Assert.Single(p.CheckAlmanac()).Reward);
    }

    [Fact]
    public void GildedAndThirstyFollowWhatIsOwned()
    {
        var p = Profile.New("W");
        p.Unlocks.Add("gild_frost");
        Assert.Equal([Patron.Frost], p.Gilded());
        p.PickThirsty(WeaponId.Thornspitter, new Rng(1));
        // With no other weapon owned there is nothing to pick, so Thirsty stays empty. Once the
        // Lobber is owned, it becomes the thirsty one.
        Assert.Equal("", p.Thirsty);
        p.Unlocks.Add(Profile.WeaponKey(WeaponId.Lobber));
        p.PickThirsty(WeaponId.Thornspitter, new Rng(1));
        Assert.True(p.IsThirsty(WeaponId.Lobber));
    }

    [Fact]
    public void MetricsSummariseTheReel()
    {
        // Sorted to 1, 2, 3, 4, the middle pair gives (2 + 3) / 2 = 2.5; an empty list gives 0.
        Assert.Equal(2.5f, ReelMetrics.Median([4f, 1f, 2f, 3f]));
        Assert.Equal(0f, ReelMetrics.Median([]));
        var m = new ReelMetrics { Seconds = 125, Rooms = 12, PickSeconds = [2f, 6f, 4f], PushedOut = 1, WoodPicks = 1, Hooks = 2 };
        // 125 s shows as 2:05, and pick times of 2, 6 and 4 have a median of 4.0.
        Assert.Equal("2:05 · 12 rooms · cards picked in 4.0 s (median of 3) · 2 of 4 by the Wood · hooked 2", m.Summary());
    }

    [Fact]
    public void PotluckCreditsEachRepeatedDish()
    {
        var (copied, so) = Potluck.Resolve([(0, "acorn_stew"), (1, "acorn_stew"), (2, ""), (3, "honey_cakes"), (1, "honey_cakes")]);
        Assert.Equal(["acorn_stew", "honey_cakes"], copied.Order());
        // Seat 1, which appears with both repeated dishes, is credited 0.1. Seat 0, which brought
        // acorn_stew first, gets no entry.
        Assert.Equal(0.1f, so[1], 4);
        Assert.False(so.ContainsKey(0));
    }

    [Fact]
    public void RngIsDeterministicPerSeed()
    {
        var a = Rng.Of(4242, 3); var b = Rng.Of(4242, 3);
        Assert.Equal(Enumerable.Range(0, 5).Select(_ => a.NextU64()), Enumerable.Range(0, 5).Select(_ => b.NextU64()));
        // The same two arguments give identical sequences, while changing only the second from 3
        // to 4 changes the first value.
        Assert.NotEqual(Rng.Of(4242, 4).NextU64(), Rng.Of(4242, 3).NextU64());
        var r = new Rng(1);
        // Range(3, 7) stays within 3 to 6, so its upper bound is exclusive.
        Assert.All(Enumerable.Range(0, 200), _ => Assert.InRange(r.Range(3, 7), 3, 6));
        // Only index 1 has a nonzero weight, so it is always the one picked.
        Assert.Equal(1, r.Weighted([0f, 5f, 0f]));
        var list = Enumerable.Range(0, 10).ToList(); r.Shuffle(list);
        Assert.Equal(Enumerable.Range(0, 10), list.Order());
    }
}
