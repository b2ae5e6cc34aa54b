/*
 * Builds boon upgrade offers. Pool lists candidate cards from one patron, each with a weight and
 * tags. Bloom draws up to three distinct cards from that pool by weighted choice, rolls their
 * rarities, and then calls Score to rank them and mark a suggested pick. Sap instead offers up to
 * three boons the player already holds, using its own scoring. Apply carries out the chosen card
 * by levelling a held boon or taking a new one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixvolor.Core.Boons {
    public static partial class Offers {
        /// <summary>
        /// The thresholds are cumulative, so one roll lands in the first band it falls below, and
        /// rareBonus widens each band by a different share. For example, with rareBonus 0.1 the
        /// bounds become 0.035 for heroic, 0.15 for epic and 0.46 for rare.
        /// </summary>
        public static Rarity RollRarity(Rng rng, float rareBonus) {
            // 2% heroic, 8% epic, 26% rare, 64% common with no bonus
            float r = rng.Float();
            if (r < 0.02f + rareBonus * 0.15f) return Rarity.Heroic;
            if (r < 0.10f + rareBonus * 0.5f) return Rarity.Epic;
            if (r < 0.36f + rareBonus) return Rarity.Rare;
            return Rarity.Common;
        }

        /// <summary>
        /// Raises a rarity by n steps, capped at 3 (Heroic), so Epic bumped by 2 stays Heroic.
        /// </summary>
        private static Rarity Bump(Rarity r, int n) => (Rarity)System.Math.Min(3, (int)r + n);

        /// <summary>Can this Legendary be rolled? It wants at least two of its ingredient boons.</summary>
        public static bool LegendaryReady(BoonDef d, Build b)
            => d.RequiresTwoOf.Count(b.Has) >= 2;

        /// <summary>A full weighted pool, before flavour pressure. One for each candidate card.</summary>
        public static List<(OfferCard c, float w)> Pool(OfferContext ctx, Patron p) {
            var b = ctx.Build;
            // With no allies, coop-only boons are dropped.
            bool solo = ctx.Allies.Count == 0;
            var opts = new List<(OfferCard, float)>();

            foreach (var d in BoonDefs.All) {
                if (b.Has(d.Id)) continue;                 // already own it
                if (d.CoopOnly && solo) continue;

                var card = new OfferCard { BoonId = d.Id };

                // The weight depends on the slot. A boon that fills an empty Shot, Alt, Knack or
                // Skedaddle slot weighs 3 and is tagged NewSlot. One that would replace an
                // occupied slot weighs only 1.1 and is tagged PlusRarity.
                switch (d.Slot) {
                    case Slot.Shot or Slot.Alt or Slot.Knack or Slot.Skedaddle:
                        if (d.Patron != p) continue;
                        if (b.InSlot(d.Slot) == null) { card.Tags |= CardTags.NewSlot; opts.Add((card, 3f)); }
                        else { card.Tags |= CardTags.PlusRarity; opts.Add((card, 1.1f)); }
                        break;
                    case Slot.Passive or Slot.Kinship:
                        if (d.Patron != p) continue;
                        opts.Add((card, d.Slot == Slot.Kinship ? 0.9f : 1.6f));
                        break;
                    case Slot.Legendary:
                        // A Legendary needs its patron to be gilded and at least two of its
                        // ingredient boons already in the build.
                        if (d.Patron != p || !ctx.Gilded.Contains(p)) continue;
                        if (!LegendaryReady(d, b)) continue;
                        opts.Add((card, 4f));
                        break;
                    case Slot.Duo: {
                        // A duo is offered when p is either of its two patrons, and only if the
                        // build already has boons from both.
                        if (d.Patron != p && d.Partner != p) continue;
                        if (!b.HasPatron(d.Patron) || !b.HasPatron(d.Partner)) continue;
                        opts.Add((card, 4f));
                        break;
                    }
                    case Slot.Duet: {
                        if (d.Patron != p || !ctx.Gilded.Contains(p) || !b.HasPatron(p)) continue;
                        // A Duet is offered only if some ally holds the partner patron, and the
                        // first such ally is named on the card.
                        var ally = ctx.Allies.FirstOrDefault(a => a.Patrons.Contains(d.Partner));
                        if (ally == null) continue;
                        card.Tags |= CardTags.Duet;
                        card.DuetAlly = ally.Name;
                        opts.Add((card, 4f));
                        break;
                    }
                    // Any other slot produces no card.
                    default: continue;
                }

                // A hint that the *other* member of a duo is somewhere in this build.
                if (!d.Special && !b.HasPatron(p) && AllPatrons.Any(q => q != p && b.HasPatron(q) && BoonDefs.DuoFor(p, q) != null))
                    card.Tags |= CardTags.DuoReady;
            }

            // Levelling up your own boons is always on the table.
            foreach (var h in b.Boons.Where(h => h.Def.Patron == p && !h.Def.Special))
                opts.Add((new OfferCard { BoonId = h.Id, Rarity = h.Rarity, Tags = CardTags.LevelsUp }, 0.5f));

            return opts;
        }

        /// <summary>
        /// Patron.None is left out, so the duo hint in Pool never checks it.
        /// </summary>
        public static readonly Patron[] AllPatrons = { Patron.Thunder, Patron.Frost, Patron.Bramble, Patron.Hive };

        /// <summary>Three upgrades from one patron.</summary>
        public static Offer Bloom(OfferContext ctx, Rng rng) {
            var p = ChoosePatron(ctx, rng);
            var opts = Pool(ctx, p);
            var offer = new Offer { Patron = p };

            // Only one level-up card is allowed per offer. A second one drawn is thrown away,
            // since it has already been removed from the pool.
            bool levelUpTaken = false;
            // The loop stops at three cards or when the pool runs out, so an offer can hold fewer
            // than three.
            while (offer.Cards.Count < 3 && opts.Count > 0) {
                // Weights are rebuilt on each pass because the pool shrinks.
                int i = rng.Weighted(opts.Select(x => x.w).ToList());
                var (card, _) = opts[i];
                opts.RemoveAt(i);
                if (card.Tags.HasFlag(CardTags.LevelsUp)) {
                    if (levelUpTaken) continue;
                    levelUpTaken = true;
                }
                if (offer.Cards.Any(c => c.BoonId == card.BoonId)) continue;

                // Special cards are fixed at Epic, and level-up cards keep the rarity already on
                // them from Pool.
                if (card.Def.Special) {
                    card.Rarity = Rarity.Epic;
                } else if (!card.Tags.HasFlag(CardTags.LevelsUp)) {
                    // The order matters: roll, raise to MinRarity, add RarityBump, then add one
                    // more for PlusRarity, with each Bump capped at Heroic. For example, a Common
                    // roll with MinRarity Rare and RarityBump 1 becomes Epic, and then Heroic if
                    // the card is tagged PlusRarity.
                    Rarity r = RollRarity(rng, ctx.RareBonus);
                    if (r < ctx.MinRarity) r = ctx.MinRarity;
                    r = Bump(r, ctx.RarityBump);
                    if (card.Tags.HasFlag(CardTags.PlusRarity)) r = Bump(r, 1);
                    card.Rarity = r;
                }
                offer.Cards.Add(card);
            }
            // Scoring runs only after every card is chosen, so the suggested index refers to the
            // final list.
            Score(ctx, offer);
            return offer;
        }

        /// <summary>Sap: which of three held boons to level up.</summary>
        public static Offer Sap(Build b, Rng rng) {
            var held = b.Boons.ToList();
            // The shuffle works on a copy, so the build's own order is left alone, and the first
            // three are offered.
            rng.Shuffle(held);
            var offer = new Offer { IsSap = true };
            foreach (var x in held.Take(3)) offer.Cards.Add(new OfferCard { BoonId = x.Id, Rarity = x.Rarity, Tags = CardTags.LevelsUp });
            // Suggest the one most worth a level: slotted boons above all else.
            float best = float.MinValue;
            for (int i = 0; i < offer.Cards.Count; i++) {
                var h = b.Get(offer.Cards[i].BoonId);
                // For example, a slotted Rare boon at level 1 scores 2 - 1 + 0.5 = 1.5.
                float s = (h.Def.IsSlotted ? 2 : 0) - h.Level + (int)h.Rarity * 0.5f;
                offer.Cards[i].Score = s;
                // Because the test is strict, ties keep the earlier card. An empty build leaves
                // Suggested unset.
                if (s > best) { best = s; offer.Suggested = i; }
            }
            return offer;
        }

        /// <summary>Scores each card and marks the highest as the suggested pick.</summary>
        public static void Score(OfferContext ctx, Offer offer) {
            float best = float.MinValue;
            for (int i = 0; i < offer.Cards.Count; i++) {
                var card = offer.Cards[i];
                var d = card.Def;
                float s = 0;
                // For example, a new Rare Shot card in a build that holds two boons of its patron
                // scores 3.5 + 1.6 + 0.9 = 6.0.
                if (d.Special) s += 6;
                if (card.Tags.HasFlag(CardTags.NewSlot)) s += 3 + (d.Slot is Slot.Shot or Slot.Alt ? 0.5f : 0);
                if (card.Tags.HasFlag(CardTags.DuoReady)) s += 2;
                if (card.Tags.HasFlag(CardTags.PlusRarity)) s += 0.5f;
                if (card.Tags.HasFlag(CardTags.LevelsUp)) s += 1f + (d.IsSlotted ? 0.5f : 0);
                // The patron count is capped at 3, so this adds at most 2.4.
                s += System.Math.Min(3, ctx.Build.CountOf(d.Patron)) * 0.8f; // you get more of what you have
                s += (int)card.Rarity * 0.9f;
                card.Score = s;
                if (s > best) { best = s; offer.Suggested = i; }
            }
        }

        /// <summary>Apply a pick: level up a held boon, or take a new one.</summary>
        public static void Apply(Build b, OfferCard c, int sapLevels = 1) {
            // sapLevels only matters for level-up cards. New boons are taken at the card's rolled
            // rarity.
            if (c.Tags.HasFlag(CardTags.LevelsUp)) b.LevelUp(c.BoonId, sapLevels);
            else b.Take(c.BoonId, c.Rarity);
        }
    }
}
