using System.Collections.Generic;
using System.Linq;

namespace Ixvolor.Core.Meta;

/// <summary>
/// What a run recorded — the numbers the completion screen prints: picks, pick times, door waits,
/// hooks, downs and time spent as a ghost.
/// </summary>
public sealed class ReelMetrics
{
	/// <summary>
	/// The summary adds PushedOut to this, so a pushed-out pick counts as the Wood's.
	/// </summary>
	public int WoodPicks { get; set; }

	/// <summary>How many rooms were run.</summary>
	public int Rooms { get; set; }

	public int Party { get; set; } = 1;

	/// <summary>
	/// Untimed picks: counted in Picks, never in PickSeconds or its median.
	/// </summary>
	public int PushedOut { get; set; }
	public int Hooks { get; set; }
	public int Downs { get; set; }
	public float DownSeconds { get; set; }
	public float GhostSeconds { get; set; }
	public float Seconds { get; set; }

	/// <summary>Seconds taken for each card pick.</summary>
	public List<float> PickSeconds { get; set; } = new();

	/// <summary>Seconds waited at the doors after a clear.</summary>
	public List<float> DoorWaits { get; set; } = new();

	/// <summary>All picks: the timed ones plus those pushed out.</summary>
	public int Picks => PickSeconds.Count + PushedOut;

	public string Outcome { get; set; } = "";

	/// <summary>The kindred, for the aggregate by kindred.</summary>
	public string Kin { get; set; } = "";

	/// <summary>The weapon, for the same.</summary>
	public string Weapon { get; set; } = "";

	/// <summary>
	/// 0 when empty; sorts a copy, leaving the list passed in as it was. An even count averages the
	/// middle two: {1, 3, 4, 8} gives 3.5.
	/// </summary>
	public static float Median(IReadOnlyList<float> xs)
	{
		if (xs.Count == 0) return 0f;
		var ordered = xs.OrderBy(x => x).ToList();
		int m = ordered.Count / 2;
		return ordered.Count % 2 == 1 ? ordered[m] : (ordered[m - 1] + ordered[m]) / 2f;
	}

	/// <summary>The line the victory screen prints.</summary>
	public string Summary()
	{
		// Invariant culture keeps the decimal point a dot whatever the machine's locale.
		var ci = System.Globalization.CultureInfo.InvariantCulture;
		// Time comes first as m:ss, truncated: 125.7 s prints 2:05.
		var bits = new List<string>
		{
			string.Format(ci, "{0}:{1:00}", (int)(Seconds / 60), (int)(Seconds % 60)),
			$"{Rooms} rooms",
		};
		if (PickSeconds.Count > 0) bits.Add(string.Format(ci, "cards picked in {0:0.0} s (median of {1})", Median(PickSeconds), PickSeconds.Count));
		if (Picks > 0) bits.Add($"{WoodPicks + PushedOut} of {Picks} by the Wood");
		if (DoorWaits.Count > 0) bits.Add(string.Format(ci, "doors {0:0} s after a clear", Median(DoorWaits)));
		bits.Add($"hooked {Hooks}");
		if (Downs > 0) bits.Add($"down {Downs}x");
		if (GhostSeconds >= 1) bits.Add(string.Format(ci, "ghost {0:0} s", GhostSeconds));
		return string.Join(" · ", bits);
	}
}
