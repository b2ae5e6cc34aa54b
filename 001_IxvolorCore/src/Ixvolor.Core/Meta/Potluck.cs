using System.Collections.Generic;

namespace Ixvolor.Core.Meta;

/// <summary>
/// Potluck, resolved against the door you walked: each dish a player brings that was already brought
/// earlier adds +5% to that player's bonus. Pure, so every client scores the same result.
/// </summary>
public static class Potluck
{
	/// <summary>Resolves the dishes in the order given: the first of a kind stands, and each later copy of
	/// it adds 0.05 to the bringer's entry. Empty dishes are skipped.</summary>
	public static (HashSet<string> Copied, Dictionary<int, float> So) Resolve(
		IReadOnlyList<(int Attention, string Boon)> dishes)
	{
		var copied = new HashSet<string>();
		var so = new Dictionary<int, float>();
		foreach (var (attention, boon) in dishes)
		{
			if (string.IsNullOrEmpty(boon)) continue;
			if (copied.Add(boon)) continue;
			so[attention] = (so.TryGetValue(attention, out var haveSo) ? haveSo : 0f) + 0.05f;
		}
		return (copied, so);
	}
}
