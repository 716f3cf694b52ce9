using UnityEngine;

/// <summary>
/// Adds hunger and thirst changes for players; entities without Player get only the base stats.
/// </summary>
public class PlayerEffect : EntityEffect {
	[Range(0, 100)]
	public float hungerBonus;
	[Range(0, 100)]
	public float hungerMalus;
	[Range(0, 100)]
	public float thirstBonus;
	[Range(0, 100)]
	public float thirstMalus;
	// Hunger and thirst really given (after the cap at 100), taken back when the effect stops
	float hungerGiven, thirstGiven;

	public override string ToDescription () {
		string d = base.ToDescription();
		if (!Mathf.Approximately(hungerBonus, 0)) {
			// A bonus lowers the hunger shown to the player, hence the minus sign in green.
			d += string.Concat("\n<b>Faim</b> : <color=green>-", hungerBonus, "</color>");
		}
		if (!Mathf.Approximately(hungerMalus, 0)) {
			d += string.Concat("\n<b>Faim</b> : <color=red>+", hungerMalus, "</color>");
		}
		if (!Mathf.Approximately(thirstBonus, 0)) {
			d += string.Concat("\n<b>Soif</b> : <color=green>-", thirstBonus, "</color>");
		}
		if (!Mathf.Approximately(thirstMalus, 0)) {
			d += string.Concat("\n<b>Soif</b> : <color=red>+", thirstMalus, "</color>");
		}
		return d;
	}
	public override void ServerApplyEffect (Entity ent) {
		Player player = ent.GetComponent<Player> ();
		// Kept before the base, which copies an effect with a duration
		if (player) {
			hungerGiven = Mathf.Min (player.hunger + hungerBonus - hungerMalus, 100) - player.hunger;
			thirstGiven = Mathf.Min (player.thirst + thirstBonus - thirstMalus, 100) - player.thirst;
		}
		base.ServerApplyEffect (ent);
		if (!player)
			return;
		player.hunger += hungerBonus;
		player.hunger -= hungerMalus;
		// Void cas ou trop-plein
		if (player.hunger > 100) {
			player.hunger = 100;
		}
		player.thirst += thirstBonus;
		player.thirst -= thirstMalus;
		if (player.thirst > 100) {
			player.thirst = 100;
		}
	}
	public override void ServerStopEffect (Entity ent) {
		base.ServerStopEffect (ent);
		Player player = ent.GetComponent<Player> ();
		if (!player)
			return;
		// Only what was given is taken back, so a bonus clipped at 100 takes away no more than it added.
		player.hunger -= hungerGiven;
		player.thirst -= thirstGiven;
	}
}
