/*
 * Checks the core boon rules: how levels scale values and fill the detail text, how a Build takes,
 * levels, replaces and clones boons, and how offers are made. The offer tests cover Bloom draws
 * from shrine patrons, forced patrons and minimum rarity, pool filtering, rarity rolls against a
 * bonus, and applying cards or a Sap offer. Each test makes its own Build and seeded Rng.
 */
using Ixvolor.Core;
using Ixvolor.Core.Boons;

namespace Ixvolor.Tests;

public class BoonTests
{
    [Fact]
    public void LevelsScaleValuesAndFillTheDetail()
    {
        // The multiplier grows by 0.5, then by 0.4, and is still below 3.5 at level 60.
        Assert.Equal(1f, BoonMath.LevelMult(1));
        Assert.Equal(1.5f, BoonMath.LevelMult(2));
        Assert.Equal(1.9f, BoonMath.LevelMult(3), 4);
        Assert.True(BoonMath.LevelMult(60) < 3.5f);
        var busy = BoonDefs.Get("busy_bee");
        // busy_bee's first value at Rare, level 2, is 13.5, checked to 3 decimals.
        Assert.Equal(13.5f, BoonMath.V(busy, Rarity.Rare, 2), 3);
        Assert.Equal(3f, BoonMath.V2(busy, Rarity.Rare, 2));           // V2 doesn't level when V has a value
        var ball = BoonDefs.Get("ball_lightning");
        // At Common, level 1, the detail text comes out with its numbers filled in.
        Assert.Equal("30% chance; the ball rolls for 5 s, zapping nearby enemies for 18 with 1 Jolt.", BoonMath.Detail(ball, Rarity.Common, 1));
        Assert.Equal("0.5", BoonMath.Num(0.5f));
    }

    [Fact]
    public void BuildTakesLevelsAndReplacesASlot()
    {
        var b = new Build();
        // Taking a boon that fills an empty place drops nothing, so the result is null.
        Assert.Null(b.Take("nip", Rarity.Rare));
        // Taking an owned id again raises its level to 2, even at a lower rarity.
        b.Take("nip", Rarity.Common);
        Assert.Equal(2, b.Get("nip")!.Level);
        // briar_shot takes the Shot slot that nip held, and the dropped boon comes back.
        var dropped = b.Take("briar_shot", Rarity.Epic);
        Assert.Equal("nip", dropped?.Id);
        // The newcomer keeps the level of the boon it replaced.
        Assert.Equal(2, b.InSlot(Slot.Shot)!.Level);
        b.Take("hoarthorn", Rarity.Epic);
        Assert.Equal(2, b.CountOf(Patron.Bramble));
        Assert.Equal([Patron.Frost, Patron.Bramble], b.Patrons());
        Assert.Equal(3, b.EmptySlots());
        // The clone is independent: levelling the original from 2 to 4 leaves the copy at 2.
        var copy = b.Clone();
        b.LevelUp("briar_shot", 2);
        Assert.Equal(4, b.Get("briar_shot")!.Level);
        Assert.Equal(2, copy.Get("briar_shot")!.Level);
        Assert.False(copy.Has("nip"));
    }

    /// <summary>
    /// Builds an offer context from a build and the shrine patrons.
    /// </summary>
    static OfferContext Ctx(Build b, params Patron[] shrines) => new() { Build = b, Shrines = shrines };

    [Fact]
    public void BloomOffersThreeCardsOfOneShrinePatron()
    {
        // Forty seeds check that every Bloom has one shrine patron, three distinct boons of that
        // patron, and a suggested card with the top score.
        for (ulong seed = 1; seed <= 40; seed++)
        {
            var offer = Offers.Bloom(Ctx(new Build(), Patron.Bramble, Patron.Hive), new Rng(seed));
            Assert.Contains(offer.Patron, new[] { Patron.Bramble, Patron.Hive });
            Assert.Equal(3, offer.Cards.Count);
            Assert.All(offer.Cards, c => Assert.Equal(offer.Patron, c.Def.Patron));
            Assert.Equal(3, offer.Cards.Select(c => c.BoonId).Distinct().Count());
            Assert.Equal(offer.Cards.Max(c => c.Score), offer.Cards[offer.Suggested].Score);
        }
    }

    [Fact]
    public void ForcedPatronAndMinimumRarityWin()
    {
        // The forced patron wins over the Thunder shrine, and MinRarity keeps every card at Rare
        // or higher.
        var ctx = new OfferContext { Build = new Build(), Shrines = [Patron.Thunder], Forced = Patron.Hive, MinRarity = Rarity.Rare };
        var offer = Offers.Bloom(ctx, new Rng(7));
        Assert.Equal(Patron.Hive, offer.Patron);
        Assert.All(offer.Cards, c => Assert.True(c.Rarity >= Rarity.Rare));
    }

    [Fact]
    public void PoolLeavesOutOwnedCoopAndUnreadyLegendaries()
    {
        var b = new Build();
        b.Take("thunderclap", Rarity.Common);
        var ctx = new OfferContext { Build = b, Shrines = [Patron.Thunder], Gilded = [Patron.Thunder] };
        var pool = Offers.Pool(ctx, Patron.Thunder);
        // thunderclap is already owned, so it may appear only as a LevelsUp card.
        Assert.DoesNotContain(pool, x => x.c.BoonId == "thunderclap" && !x.c.Tags.HasFlag(CardTags.LevelsUp));
        Assert.Contains(pool, x => x.c.BoonId == "thunderclap" && x.c.Tags == CardTags.LevelsUp);
        Assert.DoesNotContain(pool, x => x.c.BoonId == "lightning_rod");
        Assert.DoesNotContain(pool, x => x.c.BoonId == "ball_lightning");
        // ball_lightning stays out of the pool until static is held, then it joins.
        b.Take("static", Rarity.Common);
        Assert.True(Offers.LegendaryReady(BoonDefs.Get("ball_lightning"), b));
        Assert.Contains(Offers.Pool(ctx, Patron.Thunder), x => x.c.BoonId == "ball_lightning");
    }

    [Fact]
    public void RarityRollsClimbWithTheBonus()
    {
        var rng = new Rng(3);
        // Both calls share one rng. Without a bonus, 600–840 of 2000 rolls (30–42%) are Rare or
        // higher. A 0.3 bonus lifts that past 1200, which is over 60%.
        int Rares(float bonus) => Enumerable.Range(0, 2000).Count(_ => Offers.RollRarity(rng, bonus) >= Rarity.Rare);
        Assert.InRange(Rares(0f), 600, 840);
        Assert.True(Rares(0.3f) > 1200);
    }

    [Fact]
    public void ApplyingACardTakesOrLevelsAndSapSuggestsTheBestToLevel()
    {
        var b = new Build();
        Offers.Apply(b, new OfferCard { BoonId = "nip", Rarity = Rarity.Epic });
        // The LevelsUp card with sapLevels 2 lifts nip from level 1 to 3 and keeps its Epic
        // rarity.
        Offers.Apply(b, new OfferCard { BoonId = "nip", Tags = CardTags.LevelsUp }, sapLevels: 2);
        Assert.Equal((Rarity.Epic, 3), (b.Get("nip")!.Rarity, b.Get("nip")!.Level));
        b.Take("brittle", Rarity.Common);
        var sap = Offers.Sap(b, new Rng(1));
        Assert.True(sap.IsSap);
        // With nip and brittle held, Sap offers two cards and suggests nip.
        Assert.Equal(2, sap.Cards.Count);
        Assert.Equal("nip", sap.Cards[sap.Suggested].BoonId);
        // The tag labels are joined with a spaced dot, and the Duet label names the partner.
        Assert.Equal("NEW SLOT  ·  DUET WITH BOB", OfferCard.TagText(CardTags.NewSlot | CardTags.Duet, "Bob"));
    }
}
