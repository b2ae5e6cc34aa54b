/*
 * Builds every modal overlay the HUD shows: resume offer, Hob's shop, Whittler, talents, weapons,
 * renovations, dishes, wardrobe, codex, catalogue, shrines, difficulty gauge and the end-of-run
 * card. Most panels start from the shared Sheet shell, then define a local Refresh that clears the
 * scrolling body and rebuilds it from current state. Button handlers change the player profile or
 * the world, call Main.SaveProfile, and then call Refresh again, so what is drawn always matches
 * what was saved. Loadout changes also go through ApplyLoadout, which pushes the profile into the
 * network roster and respawns the local player.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Play;

namespace Ixvolor.Game.Ui;

/// <summary>Every overlay sheet. Static factory methods returning a full-rect Control (child of HUD).</summary>
public static class Panels
{
    /// <summary>
    /// Reads Main.Profile on every access instead of caching it, so callbacks that run later see
    /// whatever profile is current at that moment.
    /// </summary>
    static Profile P => Main.Profile;

    /// <summary>The standard sheet shell: dim, card, title, body scroll, close.</summary>
    static (Control root, VBoxContainer body, Label sub) Sheet(Hud hud, string title, float width = 760, float height = 560, string closeText = "Done")
    {
        // Stopping mouse input on the full-rect root and on the dim layer keeps clicks from
        // reaching the HUD or the world behind the sheet.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.45f), MouseFilter = Control.MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(dim);
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Kit.PaperBox());
        panel.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Sheets grow with the text scale but never shrink below their base size, and grow by at
        // most 30%. For example, at TextScale 1.5 a 760x560 sheet clamps to a factor of 1.3 and
        // becomes 988x728.
        var size = new Vector2(width, height) * Mathf.Clamp(Kit.TextScale, 1f, 1.3f);
        // With the anchors at the centre, a position of minus half the size puts the card's middle
        // on the screen's middle.
        panel.Position = -size / 2;
        panel.CustomMinimumSize = size;
        root.AddChild(panel);
        var col = new VBoxContainer();
        panel.AddChild(col);

        col.AddChild(Kit.Label(title, 34, Kit.Display, Kit.Ink, HorizontalAlignment.Center));
        // The subtitle starts empty, and each caller fills it in later through the returned Label.
        // Its wrap width leaves a 50-pixel margin inside the card.
        var sub = Kit.Wrapped("", 16, size.X - 50, Kit.Body, Kit.InkSoft);
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(sub);
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        col.AddChild(scroll);
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(body);
        // The close button only calls hud.CloseModal. Panels that need a choice recorded, such as
        // Resume, add their own buttons for that.
        var close = Kit.Button(closeText, hud.CloseModal, 20);
        close.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        close.CustomMinimumSize = new Vector2(180, 0);
        col.AddChild(close);
        // Focus is grabbed in a deferred call because the new controls are not yet inside the
        // scene tree when Sheet returns.
        Callable.From(() => close.GrabFocus()).CallDeferred();
        return (root, body, sub);
    }

    /// <summary>
    /// Lays the given controls out left to right in the order passed; panels use it to put a
    /// description column next to its buttons.
    /// </summary>
    static HBoxContainer Row(params Control[] items)
    {
        var h = new HBoxContainer();
        foreach (var c in items) h.AddChild(c);
        return h;
    }

    /// <summary>
    /// An empty control that fills the spare width, pushing the controls after it to the right edge
    /// of a Row.
    /// </summary>
    static Control Spacer() => new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

    // ---------------- Resume offer ----------------

    public static Control Resume(Hud hud, int room, System.Action<bool> choose)
    {
        // The "Not yet" close button dismisses the offer without calling choose, so the caller
        // gets no answer in that case.
        var (root, body, sub) = Sheet(hud, "A Reel Left Running", 640, 360, "Not yet");
        sub.Text = $"Your last reel stopped in room {room} of 12. Everyone who was there picks up with their boons; anyone new starts fresh.";
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        // Both buttons close the modal before calling choose(true or false), so the callback runs
        // after the sheet has been dismissed.
        row.AddChild(Kit.Button($"Resume the reel (room {room})", () => { hud.CloseModal(); choose(true); }, 20));
        row.AddChild(Kit.Button("Start a fresh reel", () => { hud.CloseModal(); choose(false); }, 20));
        body.AddChild(row);
        return root;
    }

    // ---------------- Hob's shop ----------------

    public static Control Shop(Hud hud, Critter hob)
    {
        var (root, body, sub) = Sheet(hud, "Hob's Cart");
        // w is captured by Refresh and by the buy handlers, so they read the world's live Satchel
        // and Shop each time they run.
        var w = World.I;
        void Refresh()
        {
            // QueueFree drops the old rows at the end of the frame, so each Refresh rebuilds the
            // body from scratch.
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = $"You've got {w.Satchel.Dew} Dew. Everything's yours alone: nobody else can buy your stock.";
            for (int i = 0; i < w.Shop.Count; i++)
            {
                // The for-loop variable is one shared variable, so its value is copied into idx.
                // Without the copy, every buy handler would see the last value of i.
                int idx = i;
                string item = w.Shop[i];
                // An empty string marks a stock slot that has already been bought; it stays in
                // place as a "(sold)" line so the other slots keep their indexes.
                if (item == "")
                {
                    body.AddChild(Kit.Label("   (sold)", 18, Kit.Body, Kit.InkSoft));
                    continue;
                }
                // Any item id not listed here falls through to the reroll text, "A Second Look".
                var (name, blurb) = item switch
                {
                    "bloom" => ("A Bloom", "Three boons from one Patron. Pick one."),
                    "sap" => ("Sap", "Level up one of your boons."),
                    "berry" => ("Berries", "Heal 40% right now."),
                    "clover" => ("Four-Leaf Clover", "One more self-revive this reel."),
                    _ => ("A Second Look", "One more bloom reroll this reel."),
                };
                // The price is read once when the row is built. The Disabled check below and the
                // button label both use this value.
                int price = w.Price(item);
                var buy = Kit.Button($"Buy ({price} Dew)", () =>
                {
                    // Buy reports success as a bool. Only on success is the sheet rebuilt, which
                    // updates the Dew total, the sold slot and which buttons are enabled.
                    if (w.Buy(idx))
                    {
                        // Uses an Rng seeded from the microsecond clock for a 50/50 pick between
                        // two sale lines.
                        hob.Say(Rng.Of((long)Time.GetTicksUsec()).Chance(0.5f) ? "Pleasure doing business!" : "Sold! No refunds. No refunds ever.");
                        Refresh();
                    }
                    else hob.Say("Ah. A little short on Dew, friend. Come back richer.");
                }, 16);
                // The button is greyed out when Dew is below the price. The "short on Dew" reply
                // still covers a failed Buy when the button was enabled.
                buy.Disabled = w.Satchel.Dew < price;
                var nameCol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                nameCol.AddChild(Kit.Label(name, 20, Kit.Display));
                nameCol.AddChild(Kit.Label(blurb, 15));
                body.AddChild(Row(nameCol, buy));
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Whittler ----------------

    public static Control Whittler(Hud hud, Critter bird)
    {
        var (root, body, sub) = Sheet(hud, "The Whittler's Bench");
        var w = World.I;
        sub.Text = "One Notch per reel, carved into your weapon for the rest of the run. Payment: a compliment.";
        // The gun is looked up only to name it in the message shown when no notches are left.
        var gun = Weapons.Get(w.Local.Gun.Id);
        foreach (var id in w.WhittlerNotches)
        {
            var n = Weapons.Notch(id);
            // Choosing a notch does not carve it yet. It clears the list and swaps in one button
            // per compliment, and the notch is only taken once a compliment is picked.
            var btn = Kit.Button("Carve this one", () =>
            {
                foreach (Node c in body.GetChildren()) c.QueueFree();
                sub.Text = $"\"{n.Name}\", eh? Fine choice. Now: what do you say?";
                foreach (var (opt, reply) in Lines.Compliments)
                {
                    // Each compliment runs the same steps: the bird replies, the chosen notch is
                    // taken, the modal closes and the pecking sound plays. The id comes from the
                    // enclosing foreach, so each button keeps its own notch.
                    var b = Kit.Button(opt, () =>
                    {
                        bird.Say(reply);
                        w.TakeNotch(id);
                        hud.CloseModal();
                        Game.Audio.Sfx.Play("peck_peck");
                    }, 16);
                    body.AddChild(b);
                }
            }, 16);
            var nameCol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            nameCol.AddChild(Kit.Label(n.Name, 22, Kit.Display, align: HorizontalAlignment.Left));
            nameCol.AddChild(Kit.Wrapped(n.Line, 16, 480));
            body.AddChild(Row(nameCol, btn));
        }
        // An empty notch list means nothing is offered, so a single line stands in for the rows.
        if (w.WhittlerNotches.Count == 0)
            body.AddChild(Kit.Label($"Your {gun.Name} has every notch already. Show-off.", 18, align: HorizontalAlignment.Left));
        return root;
    }

    // ---------------- Looking Pond (talents) ----------------

    static string DescribeSide(TalentSide s, int rank)
        => s.Line.Replace("{0}", BoonMath.Num(s.PerRank[System.Math.Max(0, rank - 1)]));

    public static Control Pond(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Looking Pond", 900, 640);
        // On opening, Granny speaks a pond-tagged hub line, if the world and Granny exist. The
        // line is picked with a clock-seeded Rng.
        World.I?.Granny?.Say(Lines.PickHub(Lines.Granny, Main.Profile, "granny", new[] { "pond" }, Rng.Of((long)Time.GetTicksUsec())));
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = $"Glimmer: {P.Glimmer}.  Each pair shows two of you. Pick a side (free to swap), and spend Glimmer to deepen the pair.";
            foreach (var pair in Home.Talents)
            {
                // Rank runs from 0 to 3, and side is 0 for A or 1 for B. Both are re-read on every
                // Refresh, so the labels follow the saved profile.
                int rank = P.TalentRank(pair.Index);
                int side = P.TalentSide(pair.Index);
                // Picking a side writes TalentSides directly, with no cost check. Swapping sides
                // is free, and the rank belongs to the pair, not to one side.
                var sideA = Kit.Button((side == 0 ? "> " : "") + pair.A.Name, () => { P.TalentSides[pair.Index] = 0; Main.SaveProfile(); Refresh(); }, 17);
                var sideB = Kit.Button((side == 1 ? "> " : "") + pair.B.Name, () => { P.TalentSides[pair.Index] = 1; Main.SaveProfile(); Refresh(); }, 17);
                sideA.TooltipText = DescribeSide(pair.A, rank);
                sideB.TooltipText = DescribeSide(pair.B, rank);
                sideA.CustomMinimumSize = sideB.CustomMinimumSize = new Vector2(200, 0);
                // The cost shown is RankCosts[rank], the price of the next step. Once rank reaches
                // 3 the label reads "full" instead.
                var depth = Kit.Button(rank < 3 ? $"deepen ({TalentPair.RankCosts[rank]} Glimmer)" : "full", () =>
                {
                    string err = P.BuyTalentRank(pair.Index);
                    // BuyTalentRank returns null on success and an error message otherwise. The
                    // profile is saved and the sheet rebuilt either way.
                    if (err != null) hud.Toast(err); else Game.Audio.Sfx.Play("glimmer_spend");
                    Main.SaveProfile();
                    Refresh();
                }, 15);
                // The index is clamped to 2, which keeps the cost lookup inside RankCosts when
                // rank is already 3.
                depth.Disabled = rank >= 3 || P.Glimmer < TalentPair.RankCosts[System.Math.Min(rank, 2)];
                var ticks = Kit.Label($"depth {rank}/3", 15, align: HorizontalAlignment.Left);
                body.AddChild(Row(sideA, sideB, ticks, Spacer(), depth));
                var mine = side == 0 ? pair.A : pair.B;
                // Shows the effect of the chosen side at the current rank. At rank 0 a pair has no
                // effect, so a placeholder is shown instead of formatting PerRank.
                body.AddChild(Kit.Wrapped("     " + (rank > 0 ? DescribeSide(mine, rank) : "(not yet deepened: no effect)"), 14, 820, Kit.Body, Kit.InkSoft));
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Garden (weapons & varieties) ----------------

    public static Control Garden(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Garden", 860, 620);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            // Sprouts are shown against a fixed cap of 3 in this text.
            sub.Text = $"Seeds: {P.Seeds}  (sprouts {P.Sprouts}/3).  Plant Seeds to grow weapons and varieties. Pick the one you'll carry.";
            foreach (var w in Weapons.All)
            {
                bool have = P.HasWeapon(w.Id);
                bool carried = P.Weapon == w.Id;
                // "> " marks the weapon currently carried. Thirsty weapons get a note about the
                // Glimmer bonus after their name.
                var label = Kit.Label((carried ? "> " : "") + w.Name + (P.IsThirsty(w.Id) ? "   (Thirsty: +20% Glimmer)" : ""), 22, Kit.Display, align: HorizontalAlignment.Left);
                body.AddChild(label);
                body.AddChild(Kit.Wrapped($"{w.PrimaryName} / {w.AltName}. {w.Blurb}", 15, 780));
                // An unowned weapon gets only a Plant button, and its varieties stay hidden until
                // it is planted.
                if (!have)
                {
                    var plant = Kit.Button($"Plant it ({w.SeedCost} Seed{(w.SeedCost == 1 ? "" : "s")})", () =>
                    {
                        string err = P.PlantWeapon(w.Id);
                        // PlantWeapon returns null on success, so the toast shows either its error
                        // or the sprout message.
                        hud.Toast(err ?? $"The {w.Name} sprouts!");
                        Main.SaveProfile();
                        Refresh();
                    }, 16);
                    plant.Disabled = P.Seeds < w.SeedCost;
                    body.AddChild(plant);
                    continue;
                }
                var row = new HBoxContainer();
                foreach (var v in w.Varieties)
                {
                    bool vhave = P.HasVariety(w.Id, v.Id);
                    // A variety is marked as carried only when its weapon is the one carried and
                    // it is that weapon's selected variety.
                    bool vcarried = carried && P.VarietyOf(w.Id) == v.Id;
                    string vname = vhave ? (vcarried ? "> " : "") + v.Name : $"Plant {v.Name} ({v.SeedCost} Seeds)";
                    var vb = Kit.Button(vname, () =>
                    {
                        // Clicking an unowned variety plants it first. If planting fails, the
                        // handler returns before equipping anything.
                        if (!vhave)
                        {
                            string err = P.PlantVariety(w.Id, v.Id);
                            hud.Toast(err ?? $"{v.Name} takes root!");
                            if (err != null) return;
                        }
                        // Equip this gun + variety.
                        P.Weapon = w.Id;
                        // Clicking any owned variety also switches the carried weapon to this one.
                        // The choice is stored by the weapon id's string form.
                        P.Varieties[w.Id.ToString()] = v.Id;
                        Main.SaveProfile();
                        ApplyLoadout();
                        Refresh();
                    }, 16);
                    vb.TooltipText = v.Line;
                    // Owned varieties are never disabled; an unowned one is disabled when Seeds
                    // fall short of its cost.
                    vb.Disabled = !vhave && P.Seeds < v.SeedCost;
                    row.AddChild(vb);
                }
                body.AddChild(row);
                body.AddChild(new HSeparator());
            }
        }
        Refresh();
        return root;
    }

    /// <summary>Record the chosen look/gun on the live roster entry and respawn the local player.</summary>
    public static void ApplyLoadout()
    {
        var w = World.I;
        // Copies the saved look, weapon, variety, dishes and name onto this player's roster entry.
        // The variety comes from the weapon now carried.
        Net.Session.I.UpdateMe(p => { p.Kin = P.Kin; p.Weapon = P.Weapon; p.Variety = P.VarietyOf(P.Weapon); p.Pattern = P.Pattern; p.Outfit = P.Outfit; p.Dish = P.Dish; p.Dish2 = P.SecondDish; p.Name = P.Name; });
        // The null-conditional calls make ApplyLoadout still update the roster when no World
        // exists; only the respawn and blanket refresh are skipped.
        w?.RespawnLocal();
        w?.RefreshBlanket();
    }

    // ---------------- Gaffer's Workbench (renovations) ----------------

    public static Control Workbench(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "Gaffer's Workbench", 860, 620);
        // Gaffer's greeting depends on the Scrap total: below 40 he uses the "broke" line.
        World.I?.GafferSays(P.Scrap < 40 ? "broke" : "hello");
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = $"Scrap: {P.Scrap}.  Shrines put a Patron's boons in your blooms; gilding adds their Legendary and Duets.";
            foreach (var r in Home.Renovations)
            {
                bool built = P.Has(r.Id);
                var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                col.AddChild(Kit.Label(r.Name + (built ? "  (built)" : ""), 20, Kit.Display, built ? Kit.InkSoft : Kit.Ink, HorizontalAlignment.Left));
                col.AddChild(Kit.Wrapped(r.Line, 15, 560));
                var b = Kit.Button(built ? "Built" : $"Build ({r.ScrapCost} Scrap)", () =>
                {
                    // BuyRenovation returns null on success and an error message otherwise. The
                    // sheet is rebuilt in both cases.
                    string err = P.BuyRenovation(r.Id);
                    if (err != null) hud.Toast(err);
                    else
                    {
                        World.I?.GafferSays("built");
                        Game.Audio.Sfx.Play("hammer"); Main.SaveProfile();
                        // A host standing in the Hollow re-enters it so the new building appears
                        // at once. Anyone else only gets a toast.
                        if (World.IsHost && World.I?.InHollow == true) World.I.HostEnterHollow(false, false);
                        else hud.Toast("Built! (You'll see it at home.)");
                    }
                    Refresh();
                }, 16);
                b.Disabled = built || P.Scrap < r.ScrapCost;
                body.AddChild(Row(col, b));
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Kitchen (dishes) ----------------

    public static Control Kitchen(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Kitchen", 820, 560);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            // A session of one or fewer players counts as alone. That allows a second dish and
            // decides whether the Second dish buttons show.
            bool alone = Net.Session.I.Count <= 1;
            sub.Text = $"Scrap: {P.Scrap}.  Bring one dish to the picnic blanket ({(alone ? "two when you play alone" : "one each")}). Its effect feeds the whole party. Doubles don't stack; a second copy becomes +5% Glimmer for its cook.";
            foreach (var d in Home.Dishes)
            {
                bool have = P.Has("dish:" + d.Id);
                var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                // "> " marks the dish brought first and ">> " the second one.
                string tag = P.Dish == d.Id ? "> " : (P.SecondDish == d.Id ? ">> " : "");
                col.AddChild(Kit.Label(tag + d.Name, 20, Kit.Display, align: HorizontalAlignment.Left));
                col.AddChild(Kit.Label(d.Line, 15, align: HorizontalAlignment.Left));
                if (!have)
                {
                    var learn = Kit.Button($"Learn ({d.ScrapCost} Scrap)", () =>
                    {
                        string err = P.LearnDish(d.Id);
                        hud.Toast(err ?? $"You can cook {d.Name}!");
                        Main.SaveProfile();
                        Refresh();
                    }, 15);
                    learn.Disabled = P.Scrap < d.ScrapCost;
                    body.AddChild(Row(col, learn));
                }
                else
                {
                    var bring = Kit.Button("Bring it", () =>
                    {
                        P.Dish = d.Id;
                        // Bringing the dish that was in the second slot clears that slot, so one
                        // dish never fills both.
                        if (P.SecondDish == d.Id) P.SecondDish = "";
                        Main.SaveProfile();
                        ApplyLoadout();
                        Refresh();
                    }, 15);
                    var second = Kit.Button("Second dish", () =>
                    {
                        // Toggles: pressing Second dish on the current second dish clears the
                        // slot, and pressing it on any other dish makes that one the second.
                        P.SecondDish = P.SecondDish == d.Id ? "" : d.Id;
                        Main.SaveProfile();
                        ApplyLoadout();
                        Refresh();
                    }, 15);
                    // The button is hidden in a party and on the dish already brought first.
                    second.Visible = alone && P.Dish != d.Id;
                    body.AddChild(Row(col, bring, second));
                }
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Wardrobe ----------------

    public static Control Wardrobe(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Wardrobe", 900, 660);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = "Who are you today? Duplicates are fine. Your hat's pattern is how friends tell you apart.";
            // Name
            var nameRow = new HBoxContainer();
            nameRow.AddChild(Kit.Label("Name:", 18));
            // MaxLength caps the name at 18 characters while typing.
            var nameEdit = new LineEdit { Text = P.Name, CustomMinimumSize = new Vector2(260, 0), MaxLength = 18 };
            nameEdit.TextSubmitted += n =>
            {
                // Submitting a blank name resets it to "Warden". Submitting also writes the name
                // into Settings, which leaving the field does not do.
                P.Name = string.IsNullOrWhiteSpace(n) ? "Warden" : n.Trim();
                Main.Settings.PlayerName = P.Name; Main.Settings.Save(); Main.SaveProfile(); ApplyLoadout();
            };
            nameEdit.FocusExited += () =>
            {
                // Leaving the field saves only a non-blank name that differs from the stored one
                // once trimmed. A blank field is left as it was.
                if (!string.IsNullOrWhiteSpace(nameEdit.Text) && nameEdit.Text.Trim() != P.Name)
                { P.Name = nameEdit.Text.Trim(); Main.SaveProfile(); ApplyLoadout(); }
            };
            nameRow.AddChild(nameEdit);
            body.AddChild(nameRow);

            // Kin
            foreach (var k in KinDefs.All)
            {
                var pickBtn = Kit.Button((P.Kin == k.Id ? "> " : "") + $"{k.Hero} the {Names.Of(k.Id)}", () =>
                {
                    P.Kin = k.Id; Main.SaveProfile(); ApplyLoadout(); Refresh();
                }, 18);
                pickBtn.CustomMinimumSize = new Vector2(260, 0);
                var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                info.AddChild(Kit.Label($"{k.Role}.  {k.MaxHp} health.  {k.MoveName}: {k.MoveLine}", 14));
                info.AddChild(Kit.Label($"Knack, {k.KnackName}: {k.KnackLine}", 14));
                info.AddChild(Kit.Label($"{k.PassiveName}: {k.PassiveLine}", 14, Kit.Body, Kit.InkSoft));
                body.AddChild(Row(pickBtn, info));
            }

            // Pattern
            body.AddChild(new HSeparator());
            body.AddChild(Kit.Label("Pattern", 20, Kit.Display));
            var pats = new HFlowContainer();
            foreach (var c in Home.Cosmetics.Where(c => c.Kind == CosmeticKind.Pattern))
            {
                bool have = P.Has("cos:" + c.Id);
                // Locked patterns are listed but disabled, so only owned ones ("cos:" entries in
                // the profile) can be worn.
                var b = Kit.Button((P.Pattern == c.Id ? "> " : "") + c.Name + (have ? "" : " (locked)"), () => { P.Pattern = c.Id; Main.SaveProfile(); ApplyLoadout(); Refresh(); }, 15);
                b.Disabled = !have;
                pats.AddChild(b);
            }
            body.AddChild(pats);

            // Outfit
            body.AddChild(Kit.Label("Outfit", 20, Kit.Display));
            var outs = new HFlowContainer();
            // An empty Outfit string stands for no outfit, which the "Just me" button sets.
            var none = Kit.Button((P.Outfit == "" ? "> " : "") + "Just me", () => { P.Outfit = ""; Main.SaveProfile(); ApplyLoadout(); Refresh(); }, 15);
            outs.AddChild(none);
            foreach (var c in Home.Cosmetics.Where(c => c.Kind == CosmeticKind.Outfit))
            {
                bool have = P.Has("cos:" + c.Id);
                var b = Kit.Button((P.Outfit == c.Id ? "> " : "") + c.Name + (have ? "" : " (locked)"), () => { P.Outfit = c.Id; Main.SaveProfile(); ApplyLoadout(); Refresh(); }, 15);
                b.Disabled = !have;
                outs.AddChild(b);
            }
            body.AddChild(outs);
        }
        Refresh();
        return root;
    }

    // ---------------- Codex ----------------

    public static Control CodexPanel(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Codex", 900, 660);
        // Counts only codex entries starting with "boon:" toward the boons total.
        sub.Text = $"{P.Codex.Count(c => c.StartsWith("boon:"))} of {BoonDefs.All.Count} boons noted.  Almanac: {P.AlmanacDone.Count} of {Home.Almanac.Count}.";

        // Tabs: Boons (stars live here), Smudge kin, the Almanac, and your record.
        var tabs = new TabContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 470) };
        // A TabContainer titles each tab with its child's Name, which is why every scroll
        // container below is named.
        body.AddChild(tabs);

        // --- Boons ---
        var boons = new VBoxContainer { Name = "Boons" };
        var boonScroll = new ScrollContainer { Name = "Boons", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        boonScroll.AddChild(boons); tabs.AddChild(boonScroll);
        // Boons are grouped under each patron in the order of Offers.AllPatrons.
        foreach (var patron in Offers.AllPatrons)
        {
            boons.AddChild(Kit.Label($"{Names.Of(patron)}  ({Names.Status(patron)})", 22, Kit.Display));
            foreach (var b in BoonDefs.All.Where(x => x.Patron == patron))
            {
                bool known = P.Codex.Contains("boon:" + b.Id);
                string star = P.Starred.Contains(b.Id) ? "* " : "";
                // Unknown boons show only their slot, as "???", and get no star button.
                string text = known ? $"{star}{b.Name} ({Names.Of(b.Slot)}): {b.Line}" : $"??? ({Names.Of(b.Slot)})";
                var lbl = Kit.Wrapped(text, 15, 800, Kit.Body, known ? Kit.Ink : Kit.InkSoft);
                if (!known) { boons.AddChild(lbl); continue; }
                var row = Row(lbl);
                var starBtn = Kit.Button(P.Starred.Contains(b.Id) ? "unstar" : "star", () =>
                {
                    // Remove returns false when the id was not starred, and then it is added, so
                    // one button both stars and unstars.
                    if (!P.Starred.Remove(b.Id)) P.Starred.Add(b.Id);
                    Main.SaveProfile();
                    // This panel has no Refresh, so after a star change the whole codex is
                    // reopened to redraw it.
                    hud.OpenCodex();
                }, 12);
                row.AddChild(starBtn);
                boons.AddChild(row);
            }
        }
        // --- Smudge kin ---
        var enemies = new VBoxContainer();
        var enemyScroll = new ScrollContainer { Name = "Smudge", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        enemyScroll.AddChild(enemies); tabs.AddChild(enemyScroll);
        foreach (var e in Enemies.All)
        {
            // Enemy codex keys are "enemy:" plus the lower-cased Kind name.
            bool known = P.Codex.Contains("enemy:" + e.Kind.ToString().ToLowerInvariant());
            enemies.AddChild(Kit.Label(known ? e.Name : "???", 20, Kit.Display));
            enemies.AddChild(Kit.Wrapped(known ? e.Blurb : "Not met yet.", 15, 800));
        }

        // --- The Almanac ---
        var alm = new VBoxContainer();
        var almScroll = new ScrollContainer { Name = "Almanac", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        almScroll.AddChild(alm); tabs.AddChild(almScroll);
        foreach (var g in Home.Almanac)
        {
            bool done = P.AlmanacDone.Contains(g.Id);
            // Progress is capped at the target for display. For example, a stat of 57 with target
            // 50 shows 50/50.
            long v = System.Math.Min(P.Stat(g.Stat), g.Target);
            // If the reward id has no cosmetic, rw is null and the reward name shows blank.
            var rw = Home.Cosmetic(g.Reward);
            alm.AddChild(Kit.Wrapped(
                $"{(done ? "[x]" : "[ ]")} {g.Name}: {g.Line}  ({v}/{g.Target})  Reward: {rw?.Name}",
                15, 800, Kit.Body, done ? Kit.InkSoft : Kit.Ink));
        }

        // --- Your record ---
        var rec = new VBoxContainer();
        var recScroll = new ScrollContainer { Name = "Record", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        recScroll.AddChild(rec); tabs.AddChild(recScroll);
        // Each tuple pairs a profile stat key with the label shown in the Record tab.
        foreach (var (stat, name) in new[]
        {
            ("reels", "Reels finished"), ("wins", "Old Chopper stopped"), ("kills", "Smudge popped"),
            ("rooms", "Rooms cleared"), ("downs", "Times seeing stars"), ("revives", "Friends fanned back up"),
            ("freezes", "Freezes"), ("discharges", "Jolt discharges"), ("bees", "Bees released"),
            ("purchases", "Bought from Hob"), ("hooked", "Yanked by the hook"),
        })
            rec.AddChild(Kit.Label($"{name}: {P.Stat(stat)}", 17));
        return root;
    }

    // ---------------- Hob's catalogue ----------------

    public static Control Catalogue(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "Hob's Catalogue", 860, 620);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = $"Scrap: {P.Scrap}.  Nothing here adds power. Cozy or creepy: your call. Decor shows in your Hollow (and when you host).";
            // Sections are shown in a fixed order: decor, then outfits, then patterns.
            foreach (var group in new[] { CosmeticKind.Decor, CosmeticKind.Outfit, CosmeticKind.Pattern })
            {
                body.AddChild(Kit.Label(group.ToString(), 22, Kit.Display));
                var flow = new HFlowContainer();
                foreach (var c in Home.Cosmetics.Where(c => c.Kind == group))
                {
                    bool have = P.Has("cos:" + c.Id);
                    string tag = c.Name + " (" + c.Flavor.ToString().ToLowerInvariant() + ")";
                    Button btn;
                    // Owned decor becomes a checkbox-style toggle on P.Decor, again using
                    // Remove-or-Add.
                    if (have && group == CosmeticKind.Decor)
                        btn = Kit.Button((P.Decor.Contains(c.Id) ? "[x] " : "[ ] ") + tag, () =>
                        {
                            if (!P.Decor.Remove(c.Id)) P.Decor.Add(c.Id);
                            Main.SaveProfile();
                            // A host standing in the Hollow re-enters it so the decor change shows
                            // at once.
                            if (World.IsHost && World.I?.InHollow == true) World.I.HostEnterHollow(false, false);
                            Refresh();
                        }, 14);
                    else if (have) btn = Kit.Button(tag + " (owned)", () => { }, 14);
                    else if (c.ScrapCost <= 0)
                    {
                        // A cosmetic with no Scrap price is treated as an Almanac reward. Its
                        // button names the goal that grants it and is disabled.
                        var src = Home.Almanac.FirstOrDefault(g => g.Reward == c.Id);
                        btn = Kit.Button(tag + $" (Almanac: {src?.Name})", () => { }, 14); btn.Disabled = true;
                    }
                    else
                    {
                        btn = Kit.Button(tag + $" - {c.ScrapCost} Scrap", () =>
                        {
                            // BuyCosmetic returns null on success and an error message otherwise.
                            // The sheet is rebuilt either way.
                            string err = P.BuyCosmetic(c.Id);
                            hud.Toast(err ?? $"{c.Name} is yours!");
                            Main.SaveProfile();
                            Refresh();
                        }, 14);
                        btn.Disabled = P.Scrap < c.ScrapCost;
                    }
                    flow.AddChild(btn);
                }
                body.AddChild(flow);
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Shrines ----------------

    public static Control Shrines(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Patrons", 820, 560);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            var shrines = P.Shrines();
            var gilded = P.Gilded();
            // Naming a favourite needs the "old_friend" talent to be switched on.
            bool hasOldFriend = P.TalentOn("old_friend");
            sub.Text = "Only Patrons with a shrine in your Hollow appear in your blooms. " +
                (hasOldFriend ? "Old Friend: your opening bloom comes from your favourite." : "(Take Old Friend at the Looking Pond to name a favourite.)");
            foreach (var patron in Offers.AllPatrons)
            {
                bool has = shrines.Contains(patron);
                var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                col.AddChild(Kit.Label($"{Names.Of(patron)}{(gilded.Contains(patron) ? "  (gilded)" : "")}{(has ? "" : "  (no shrine yet)")}", 20, Kit.Display, has ? Kit.Ink : Kit.InkSoft, HorizontalAlignment.Left));
                // Any patron other than Thunder, Frost and Bramble gets the bee description.
                col.AddChild(Kit.Label($"Status: {Names.Status(patron)}.  " + patron switch
                {
                    Patron.Thunder => "After a few hits, lightning chains to nearby enemies.",
                    Patron.Frost => "Stacking slow; five Chill freezes; heavy hits shatter.",
                    Patron.Bramble => "Thorns that hurt more the more the target moves.",
                    _ => "Marked enemies release homing bees when they pop.",
                }, 14, align: HorizontalAlignment.Left));
                var fav = Kit.Button(P.FavoredPatron == patron ? "Favourite" : "Make favourite", () =>
                {
                    P.FavoredPatron = patron; Main.SaveProfile(); Refresh();
                }, 14);
                // A favourite can be set only for a patron with a shrine, and only while Old
                // Friend is on.
                fav.Disabled = !has || !hasOldFriend;
                body.AddChild(Row(col, fav));
            }
        }
        Refresh();
        return root;
    }

    // ---------------- Gauge ----------------

    public static Control Gauge(Hud hud)
    {
        var (root, body, sub) = Sheet(hud, "The Smog Gauge", 760, 520);
        void Refresh()
        {
            foreach (Node c in body.GetChildren()) c.QueueFree();
            sub.Text = World.IsHost ? "Vows make the reel tougher. The host's gauge sets the Smog Level for everyone." : "Only the host can set the gauge for a party.";
            // The array index is the Smog Level, so button i sets level i.
            string[] levels = { "Clear Skies", "Haze (+15% Smudge health)", "Smog (+30%)", "Pea-Souper (+45%)", "Murk's Own Weather (+60%)" };
            for (int i = 0; i < levels.Length; i++)
            {
                int lvl = i;
                // Sets the session's level and the profile's Vows in one assignment, saves, then
                // broadcasts the roster so the party gets the new level.
                var b = Kit.Button((Net.Session.I.SmogLevel == i ? "> " : "") + levels[i], () => { Net.Session.I.SmogLevel = P.Vows = lvl; Main.SaveProfile(); Net.Session.I.BroadcastRoster(); Refresh(); }, 17);
                // Guests see the host's current settings, but every button is disabled for them.
                b.Disabled = !World.IsHost;
                body.AddChild(b);
            }
            body.AddChild(Kit.Label("Tempo (how long the door clock runs):", 18, Kit.Display));
            foreach (var t in System.Enum.GetValues<Tempo>())
            {
                // Tempo values other than Relaxed and HotJazz are labelled "Standard". Unlike
                // Smog, the tempo is only set on the session and broadcast, not saved to the
                // profile.
                var b = Kit.Button((Net.Session.I.Tempo == t ? "> " : "") + (t == Tempo.Relaxed ? "Relaxed (15 s)" : t == Tempo.HotJazz ? "Hot Jazz (4 s)" : "Standard (8 s)"), () =>
                {
                    Net.Session.I.Tempo = t; Net.Session.I.BroadcastRoster(); Refresh();
                }, 16);
                b.Disabled = !World.IsHost;
                body.AddChild(b);
            }
        }
        Refresh();
        return root;
    }

    // ---------------- End of run ----------------

    public static Control End(Hud hud, bool won, Satchel s, List<AlmanacGoal> done, string killer, string numbers = "")
    {
        // Built without Sheet: the end card has no dim layer and no Done button, and it closes
        // only through the host's button.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A little card with personality, instead of a flat colour rect.
        var card = new EndCardArt { Won = won };
        card.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(card);
        var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        col.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        // With the column anchored at bottom centre, an x of -300 and a width of 600 centre it,
        // and a y of -250 places its top 250 pixels above the bottom.
        col.Position = new Vector2(-300, -250);
        col.CustomMinimumSize = new Vector2(600, 0);
        root.AddChild(col);
        // The Seed part appears only when at least one Seed was hauled.
        var banked = Kit.Outlined($"Hauled home: {s.GlimmerHauled} Glimmer, {s.ScrapHauled} Scrap, {s.SproutsHauled} Sprouts{(s.SeedsHauled > 0 ? $", {s.SeedsHauled} Seed" : "")}.", 20);
        banked.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(banked);
        // The killer line shows only on a loss and only when a killer name was given.
        if (!won && killer != "")
        {
            var jab = Kit.Outlined($"Popped by {killer}.", 17);
            jab.HorizontalAlignment = HorizontalAlignment.Center;
            col.AddChild(jab);
        }
        foreach (var g in done)
        {
            // A missing reward cosmetic shows a blank name instead of failing.
            var l = Kit.Outlined($"Almanac: {g.Name}!  ({Home.Cosmetic(g.Reward)?.Name} unlocked)", 18, Kit.Display, Kit.Help);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            col.AddChild(l);
        }
        if (numbers != "")
        {
            var n = Kit.Outlined(numbers, 13, Kit.Body, new Color(0.75f, 0.75f, 0.72f));
            n.HorizontalAlignment = HorizontalAlignment.Center;
            n.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            n.CustomMinimumSize = new Vector2(600, 0);
            col.AddChild(n);
        }
        // Only the host can lead everyone home: the button closes the card and calls ReturnHome.
        // Guests get a waiting message instead.
        if (World.IsHost)
        {
            var back = Kit.Button("Back to the Hollow", () => { hud.CloseModal(); World.I?.ReturnHome(); }, 22);
            back.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            col.AddChild(back);
            // Focus is grabbed in a deferred call because the button is not yet inside the scene
            // tree.
            Callable.From(() => back.GrabFocus()).CallDeferred();
        }
        else
        {
            var wait = Kit.Outlined("Waiting for the host to head home...", 18);
            wait.HorizontalAlignment = HorizontalAlignment.Center;
            col.AddChild(wait);
        }
        return root;
    }
}
