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
	public static (HashSet<string> Brought, Dictionary<int, float> Bonus) Resolve(
		IReadOnlyList<(int Slot, string Dish)> dishes)
	{
		var brought = new HashSet<string>();
		var bonus = new Dictionary<int, float>();
		foreach (var (slot, dish) in dishes)
		{
			if (string.IsNullOrEmpty(dish)) continue;
			// HashSet.Add returns false for a repeat. The first bringer earns nothing and each
			// later copy earns its bringer 0.05; three slots bringing the same dish give the
			// second and third 0.05 each.
			if (brought.Add(dish)) continue;
			bonus[slot] = (bonus.TryGetValue(slot, out var have) ? have : 0f) + 0.05f;
		}
		return (brought, bonus);
	}
}
