using System.Collections.Generic;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Run;

namespace Ixvolor.Core.Meta;

/// <summary>
/// A small save for a long run, so a crash or a closed window isn't a lost afternoon: the reel's seed,
/// where we stand, the door taken and the satchel.
/// </summary>
public sealed class RunCheckpoint
{
	/// <summary>The seed of the reel.</summary>
	public ulong ReelSeed { get; set; }

	/// <summary>The room the doors are leading to.</summary>
	public int Room { get; set; }

	/// <summary>The door that leads there.</summary>
	public DoorOption Via { get; set; } = new();

	/// <summary>What the run is carrying.</summary>
	public Satchel Satchel { get; set; } = new();
}

/// <summary>
/// What a run is carrying at its door.
/// </summary>
public sealed class Satchel
{
	/// <summary>Health; -1 when not recorded.</summary>
	public float Health { get; set; } = -1;

	/// <summary>The dew purse.</summary>
	public int Dew { get; set; }

	/// <summary>Berries.</summary>
	public int Berries { get; set; }

	/// <summary>Sap.</summary>
	public int Sap { get; set; }
	/// <summary>
	/// Run counters; a new Satchel starts each at zero, Clovers aside.
	/// </summary>
	public int Rerolls { get; set; }
	public int QuickStudy { get; set; }
	public int BloomsTaken { get; set; }
	public int GlimmerHauled { get; set; }
	public int ScrapHauled { get; set; }
	public int SproutsHauled { get; set; }
	public int SeedsHauled { get; set; }
	/// <summary>
	/// A fresh satchel carries one clover, so one built without setting this still holds one.
	/// </summary>
	public int Clovers { get; set; } = 1;

	/// <summary>The notches cut so far.</summary>
	public List<string> Notches { get; set; } = new();

	/// <summary>The hand — whole, so the boons the resume holds again are the ones you had.</summary>
	public Build Build { get; set; } = new();

	/// <summary>Unchosen Blooms — the pocket rides along with its offers intact, so you resume your own
	/// choice, never a fresh spin.</summary>
	public List<Offer> Pocket { get; set; } = new();
}
