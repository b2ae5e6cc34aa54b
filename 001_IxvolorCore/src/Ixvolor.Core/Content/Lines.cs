/*
 * Holds the spoken lines of the Hollow's characters and of the Murk's radio, and picks one to say
 * while tracking in the Warden's Profile which lines have been heard. PickHub serves keyed banks
 * such as Granny and Gaffer and records under "who:key"; PickMurk serves the flat Murk list and
 * records under "murk:key". Both go through Unseen, which keeps one int per id in
 * Profile.LinesSeen with one bit per line, picks a clear bit and sets it. When Unseen finds every
 * bit set, the caller removes that id's entry and asks again, so a bank repeats only after each of
 * its lines has been heard once. The greeting and compliment lists are plain data with no picker
 * here.
 */
using System.Collections.Generic;
using System.Linq;
using Ixvolor.Core.Meta;

namespace Ixvolor.Core.Content;

/// <summary>
/// What the Hollow's folk and the Murk say. Banks of lines by key; the pickers remember what a
/// Warden has heard (<see cref="Profile.LinesSeen"/>) so a line comes round again only once the
/// others under its key have been said.
/// </summary>
public static class Lines
{
    /// <summary>Granny Mulch, by the Looking Pond: warm, and she's seen it all before.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Granny = new Dictionary<string, string[]>
    {
        ["hello"] = ["There you are, dear. Kettle's on. The nice kettle, not that other one.", "Come in, come in, wipe your feet. The Hedgerow gets everywhere.", "Oh, a visitor! And here's me without my good hat on."],
        ["after_win"] = ["You stopped him! Look at you, all soot and smiles.", "Home again, and the smog's that bit thinner. Sit down before you fall down.", "I heard the cheering from here, dear. Well, I heard something. I'll call it cheering."],
        ["after_wipe"] = ["There now. Everybody comes home one way or another.", "Back in one piece, more or less. Let's call it more.", "Don't sulk, dear. The Hedgerow will still be there tomorrow. More's the pity."],
        ["died_kettle"] = ["That Kettle. Always did think it was the best thing in the kitchen.", "When it whistles, you jump. My mother told me that, and hers told her."],
        ["died_chopper"] = ["Old Chopper got you? He got your grandad too, and he went back and sorted him out.", "That saw's all noise, dear. Stay off his tracks and mind the logs."],
        ["died_early"] = ["Back before the tea's brewed. No matter; it'll keep.", "Short one, that. The Hedgerow bites hardest at the front door."],
        ["first_death"] = ["Your first time home the hard way. We've all had one. I've had several.", "The Heartwood brought you back, see? It always does. It's soft on Wardens."],
        ["pond"] = ["Look in the Pond, dear. It shows you who you could grow into.", "The Pond's a bit murky today. Murky, not Murk. There's a difference.", "Every ripple's a little Glimmer well spent."],
        ["lore"] = ["Before the smog, the whole Hedgerow was in colour. Red berries. Blue sky. Imagine.", "The Murk came up the chimneys one winter and never went back down.", "The Heartwood's older than all of us. It hums when it's happy."],
        ["rich"] = ["Money burns a hole in a Warden's pocket. Spend it on something that'll last.", "Put a bit by, dear. Then spend the rest; that's what it's for."],
        ["almanac"] = ["Keep up with your Almanac. There's little presents in it for them that do.", "Your grandad filled his Almanac twice. Wrote in the margins, the show-off."],
        ["many_downs"] = ["Falling down's no shame. It's the staying down the Hedgerow counts on.", "Knees scraped again? Dock leaf. Rub it in. There."],
        ["gentle"] = ["Take it slow if you like. The clock on the door is only a suggestion. Mostly.", "Nobody's keeping score, dear. Well, the Almanac is. But nobody nice."],
        ["party"] = ["Bring your friends along next time. The Hedgerow's kinder to a crowd.", "A full blanket is a happy blanket. More dishes, more Wardens."],
        ["idle"] = ["Mmm. Lovely day for sitting.", "Is that my teapot whistling? No, that's me. Pardon.", "Don't mind me, dear. I'm just resting my eyes with them open."],
        ["weapon_thornspitter"] = ["That rose of yours has a mouth on it. Reminds me of my sister.", "Thorns and a temper. Mind you water it."],
        ["weapon_blunderbuss"] = ["A dandelion blunderbuss! Make a wish for me while you're at it.", "All that fluff, and such a bang. Just like your grandad."],
        ["weapon_lobber"] = ["From little acorns, dear. And big bangs.", "Your acorn wants a nap. They always want a nap."],
        ["kin_gnome"] = ["A gnome in the Hollow. Sturdy stock. Never once fell over in a wind.", "Gnomes always know where the good stones are. Comes in handy."],
        ["kin_capkin"] = ["Capkin! Your cap's looking nice and spongy today.", "You mushroom folk are always good for a bounce and a cuddle."],
        ["kin_fairy"] = ["Wings tucked in, dear, the doorframe's low.", "Keep away from the iron, little one. You know how it makes you itch."],
        ["kin_goblin"] = ["A goblin! Hands where I can see them. Oh, I'm only teasing.", "Give my spoons back when you're done with them, dear."],
    };

    /// <summary>Gaffer Gearwhistle, the Hollow's builder: gruff, practical, fond of Scrap.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Gaffer = new Dictionary<string, string[]>
    {
        ["hello"] = ["Oh. It's you. Mind the sawdust.", "Gaffer Gearwhistle. I build things. You break things. We get on.", "Need something built? Bring Scrap. Need something fixed? Bring more."],
        ["broke"] = ["Can't build on good intentions. Bring Scrap.", "Empty pockets, empty plans. Out you go and fetch some."],
        ["built"] = ["There. Built to last, that. Longer than you, anyway.", "Done. Don't lean on it for a day or two.", "Finished. Admire it quietly; I'm working."],
        ["rich"] = ["Scrap jingling in your pockets? I can hear it from here.", "Now that's a heap of Scrap. I know just where it goes."],
        ["shrine"] = ["Shrines want looking after. Patrons notice who polishes.", "Gild a shrine and its Patron will stop being stingy with you."],
        ["after_win"] = ["Heard you stopped the big one. Good. Now bring me his bolts.", "Not bad. Not bad at all. Don't let it go to your head."],
        ["after_wipe"] = ["Back already? Busted, are we. Happens to the best.", "Smog had the better of you. Sharpen up and go again."],
        ["lore"] = ["Built half this Hollow myself. The other half I fixed.", "That smog's no weather. Something's stoking it, and it isn't friendly."],
        ["paint"] = ["Colour's in the paint pots. Don't go painting my tools.", "Paint's for the walls. Not the cat, not the windows, not me."],
        ["smog"] = ["The gauge takes your vows. Tougher reel, fatter bounty. Your funeral.", "Turn up the smog if you fancy. I'll have the mop ready."],
        ["kitchen"] = ["Eat before you go. You fight like you've had no breakfast.", "Lay a dish on the blanket. Stew won't win a fight, but it helps."],
        ["weapon"] = ["That weapon of yours is filthy. Clean it, or it'll jam on you.", "Keep your weapon oiled and it'll keep you breathing."],
        ["party"] = ["More hands, less work. Bring your pals next time.", "A party makes a lot of mess. I'll say no more."],
        ["idle"] = ["Hmph.", "Where did I put that spanner?", "Nails. Need more nails."],
        ["almanac"] = ["Check your Almanac. The goals aren't going to tick themselves.", "The Almanac pays out. Better than I do."],
        ["seed"] = ["Plant your Seeds in the Garden. They do nothing in your pocket.", "Three Sprouts make a Seed. Basic sums. Go and plant it."],
        ["thirsty"] = ["One of your weapons in the Garden is parched. Take it out, it'll earn you Glimmer.", "Thirsty weapon's a keen one. Give it a reel."],
        ["gnome"] = ["Gnome, eh? Good with your hands. Don't touch my tools.", "Short and stubborn. My kind of Warden."],
        ["capkin"] = ["Capkin. Keep those spores off my workbench.", "Bouncy lot, you. Mind the ceiling beams."],
        ["fairy"] = ["Fairy. Stay clear of the iron nails, I'm not sweeping you up.", "All wings and no toolbox. Still, you're quick."],
        ["goblin"] = ["Goblin. I've counted my screws. I'll know.", "You and your pockets. Empty them before you leave."],
    };

    /// <summary>The Murk's radio: the smog's own voice, crackling in when it has something to say.</summary>
    public static readonly IReadOnlyList<MurkLine> Murk =
    [
        new("reel_start", "Good evening, little Wardens. This is the Murk, coming to you from every chimney at once."),
        new("reel_start", "You're listening to the Murk Hour. Tonight's forecast: thick, and getting thicker."),
        new("reel_start", "Off you go into the Hedgerow. Mind your lungs. I'll be breathing with you."),
        new("boss", "And now, the main attraction. Do stay till the end. Everyone does."),
        new("boss", "Hush now. The big one's awake, and he's been saving his smoke for you."),
        new("boss_down", "Well. Enjoy your clear sky, little Wardens. Chimneys are patient."),
        new("boss_down", "A setback. Only a setback. The fires are still lit."),
        new("wipe", "And that concludes tonight's broadcast. Do tune in again."),
        new("wipe", "Sleep now, little Wardens. The smog will keep your place."),
    ];

    /// <summary>Hob the pedlar, calling from the cart.</summary>
    public static readonly string[] HobGreetings =
    [
        "Wares for the wary! Step up, step up!",
        "Dew in your pocket? Hob's got just the thing for it.",
        "No haggling, no refunds, no questions. Well, one question: buying?",
    ];

    /// <summary>The Whittler, a woodpecker at a stump, tapping out notches.</summary>
    public static readonly string[] WhittlerGreetings =
    [
        "Tap, tap. Oh. A customer.",
        "Every notch tells a story. Want one carved?",
        "Hold still, chum. I carve for compliments.",
    ];

    /// <summary>The Whittler's price: what you say, and what the Whittler says back.</summary>
    public static readonly IReadOnlyList<(string Option, string Reply)> Compliments =
    [
        ("Sharpest beak in the Hedgerow.", "Flattery. Accurate flattery, mind. I'll allow it."),
        ("Your hood's a lovely shade of red.", "It is, isn't it? Only red thing for miles."),
        ("Those are very tidy notches.", "Tidy! Forty years and someone finally noticed."),
    ];

    /// <summary>A line for a Hollow speaker: the first of <paramref name="keys"/> with a line not
    /// yet heard gives one; when every line under them has been heard, they all start over.</summary>
    public static string PickHub(IReadOnlyDictionary<string, string[]> bank, Profile p, string who, IEnumerable<string> keys, Rng rng)
    {
        // Keeps, in the caller's order, only the keys the bank has with at least one line. An
        // unknown key or an empty array is skipped, so the later steps can index bank[k] and rely
        // on Length > 0; earlier keys take priority below.
        var have = keys.Where(k => bank.TryGetValue(k, out var l) && l.Length > 0).ToList();
        // When no key is usable, the result is an empty string, not null, and LinesSeen is left
        // untouched.
        if (have.Count == 0) return "";
        foreach (var k in have)
            if (Unseen(p, who + ":" + k, bank[k].Length, rng) is var i && i >= 0) return bank[k][i];
        // This is reached only when every kept key is fully heard. Only those keys' records are
        // dropped; other speakers and other keys keep theirs.
        foreach (var k in have) p.LinesSeen.Remove(who + ":" + k);   // every line heard: start over
        // The first kept key now has an empty mask and at least one line, so Unseen cannot return
        // -1 here and the index is in range. In the example above, the seventh call starts again
        // in after_win.
        return bank[have[0]][Unseen(p, who + ":" + have[0], bank[have[0]].Length, rng)];
    }

    /// <summary>An index into <see cref="Murk"/> for the key, not yet heard while others are; -1 for no line.</summary>
    public static int PickMurk(Profile p, string key, Rng rng)
    {
        // The bits record positions in ids, not Murk indexes: bit i means ids[i]. For "boss", ids
        // is [3, 4]. Inserting a Murk line ahead of others under the same key shifts which saved
        // bit stands for which line.
        var ids = Enumerable.Range(0, Murk.Count).Where(i => Murk[i].Key == key).ToList();
        // A key with no lines returns -1 and leaves LinesSeen unchanged, so callers must check for
        // it before indexing Murk.
        if (ids.Count == 0) return -1;
        int i = Unseen(p, "murk:" + key, ids.Count, rng);
        if (i < 0) { p.LinesSeen.Remove("murk:" + key); i = Unseen(p, "murk:" + key, ids.Count, rng); }
        return ids[i];
    }

    /// <summary>One of <paramref name="n"/> lines not yet heard under <paramref name="id"/> (a bit
    /// each in LinesSeen), marked heard; -1 when all have been.</summary>
    private static int Unseen(Profile p, string id, int n, Rng rng)
    {
        // An id never recorded reads as 0, so every line is open. One int holds the marks, so an
        // id can track at most 32 lines; the banks here have at most three.
        int seen = p.LinesSeen.GetValueOrDefault(id);
        // Shift binds tighter than &, so each test is seen & (1 << i), which keeps the positions
        // whose bit is still clear.
        var open = Enumerable.Range(0, n).Where(i => (seen & 1 << i) == 0).ToList();
        // -1 signals that all n lines have been heard. Unseen never clears the mask itself, so the
        // caller decides whether to start over.
        if (open.Count == 0) return -1;
        // The choice among the open positions is left to rng.Pick, so the order in which lines
        // come round depends on the Rng passed in.
        int pick = rng.Pick(open);
        // Writes the mask back to the profile at once. Example: seen 0b010 with n of 3 leaves open
        // [0, 2]; picking 2 stores 0b110, and the next call can only return 0.
        p.LinesSeen[id] = seen | 1 << pick;
        return pick;
    }
}

/// <summary>One line of the Murk's radio, under its moment's key.</summary>
public sealed record MurkLine(string Key, string Text);
