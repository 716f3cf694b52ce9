/*
 * Applies stat changes to an entity on the server and takes them back when its GameObject is
 * destroyed. ServerApplyEffect rolls chances, sets the synced activated flag and adds each value
 * scaled by a Skill on the same object; OnDestroy calls ServerStopEffect to subtract the same
 * amounts, and Update destroys the object after the duration or once the entity is gone. Clients
 * only show the icon, when the effect is activated.
 */
using UnityEngine;
using UnityEngine.Networking;

public class EntityEffect : NetworkBehaviour {
	/// <summary>
	/// Synced so OnStartClient knows the chance roll succeeded; also makes ServerStopEffect skip
	/// effects that never applied.
	/// </summary>
	[SyncVar]
	bool activated;
	public EntityEffect spawnEffect;
	[Tooltip("Nom de l'effet dans l'interface")]
	public string title;
	[Tooltip("Icône affichée pour cet effet")]
	public Sprite icon;
	public Entity entity;
	[Range(0, 10000), Tooltip("Temps maximal avant suppression des effets")]
	public float duration = -1;
	float durationTimer;
	GameObject spawned;
	/// <summary>
	/// Kept from apply time so the stop subtracts exactly what was added.
	/// </summary>
	float scale = 1;
	[Range(0, 1), Tooltip("Chances de déclencher l'effet (100% par défaut)")]
	public float chances = 1;
	public float life = 0;
	public float mana = 0;
	public float lifeMax = 0;
	public float manaMax = 0;
	[Range(-100, 100)]
	public float strength = 0;
	[Range(-100, 100)]
	public float mind = 0;
	[Range(-100, 100)]
	public float stamina = 0;
	[Range(-100, 100)]
	public float agility = 0;
	public bool useSkillEfficiency;

	/// <summary>
	/// Empty for effects that may not trigger. Each non-zero value gives a green or red line; life
	/// and mana are floored, so 12.7 shows +12 and -3.2 shows -4, while stats keep two decimals.
	/// </summary>
	public virtual string ToDescription () {
		if (!Mathf.Approximately (this.chances, 1)) {
			return "";
		}
		System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
		if (!Mathf.Approximately(life, 0)) {
			if (life > 0) {
				lines.Add(string.Concat("<b>PV</b> : <color=green>+", Mathf.FloorToInt(life), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>PV</b> : <color=red>", Mathf.FloorToInt(life), "</color>"));
			}
		}
		if (!Mathf.Approximately(mana, 0)) {
			if (mana > 0) {
				lines.Add(string.Concat("<b>PM</b> : <color=green>+", Mathf.FloorToInt(mana), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>PM</b> : <color=red>", Mathf.FloorToInt(mana), "</color>"));
			}
		}
		if (!Mathf.Approximately(lifeMax, 0)) {
			if (lifeMax > 0) {
				lines.Add(string.Concat("<b>Vie max</b> : <color=green>+", Mathf.FloorToInt(lifeMax), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Vie max</b> : <color=red>", Mathf.FloorToInt(lifeMax), "</color>"));
			}
		}
		if (!Mathf.Approximately(manaMax, 0)) {
			if (manaMax > 0) {
				lines.Add(string.Concat("<b>Mana max</b> : <color=green>+", Mathf.FloorToInt(manaMax), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Mana max</b> : <color=red>", Mathf.FloorToInt(manaMax), "</color>"));
			}
		}
		if (!Mathf.Approximately(strength, 0)) {
			if (strength > 0) {
				lines.Add(string.Concat("<b>Force</b> : <color=green>+", strength.ToString("n2"), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Force</b> : <color=red>", strength.ToString("n2"), "</color>"));
			}
		}
		if (!Mathf.Approximately(mind, 0)) {
			if (mind > 0) {
				lines.Add(string.Concat("<b>Force mentale</b> : <color=green>+", mind.ToString("n2"), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Force mentale</b> : <color=red>", mind.ToString("n2"), "</color>"));
			}
		}
		if (!Mathf.Approximately(stamina, 0)) {
			if (stamina > 0) {
				lines.Add(string.Concat("<b>Endurance</b> : <color=green>+", stamina.ToString("n2"), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Endurance</b> : <color=red>", stamina.ToString("n2"), "</color>"));
			}
		}
		if (!Mathf.Approximately(agility, 0)) {
			if (agility > 0) {
				lines.Add(string.Concat("<b>Agilité</b> : <color=green>+", agility.ToString("n2"), "</color>"));
			}
			else {
				lines.Add(string.Concat("<b>Agilité</b> : <color=red>", agility.ToString("n2"), "</color>"));
			}
		}
		string sb = "";
		for (int i = 0; i < lines.Count; i++) {
			sb += (i != 0 ? "\n" : "") + lines [i];
		}
		return sb;
	}
	public void ClientApplyEffect () {
		if (!string.IsNullOrEmpty (this.title)) {
			UIGame.instance.AddAnimatedIcon (this.icon, null, Vector3.zero, this.title, 3f);
		}
	}
	public void OnDestroy () {
		ServerStopEffect (this.entity);
	}
	public virtual void ServerApplyEffect (Entity ent) {
		// Set before the chance roll, so Update's null check does not destroy an effect whose roll
		// failed.
		this.entity = ent;
		if (Random.Range(0f, 1f) > chances) // Si l'effet n'a pas de chances de se déclencher
			return; // Abort
		this.activated = true;
		Skill skill = this.GetComponent<Skill>();
		// ln(1 + level²): level 1 gives about 0.69, level 2 about 1.61; without a Skill the values
		// apply unscaled.
		scale = skill ? Mathf.Log(1 + skill.level * skill.level) : 1;
		ent.life = ent.life + (skill ? life * Mathf.Log(1 + skill.level * skill.level) : life);
		ent.mana = ent.mana + (skill ? mana * Mathf.Log(1 + skill.level * skill.level) : mana);
		ent.lifeMax = ent.lifeMax + (skill ? lifeMax * Mathf.Log(1 + skill.level * skill.level) : lifeMax);
		ent.manaMax = ent.manaMax + (skill ? manaMax * Mathf.Log(1 + skill.level * skill.level) : manaMax);
		// Capped after the maxima change, so a max bonus applied here is counted first.
		if(ent.life > ent.lifeMax) {
			ent.life = ent.lifeMax;
		}
		if(ent.mana > ent.manaMax) {
			ent.mana = ent.manaMax;
		}
		ent.strength = ent.strength + (skill ? strength * Mathf.Log(1 + skill.level * skill.level) : strength);
		ent.mind = ent.mind + (skill ? mind * Mathf.Log(1 + skill.level * skill.level) : mind);
		ent.stamina = ent.stamina + (skill ? stamina * Mathf.Log(1 + skill.level * skill.level) : stamina);
		ent.agility = ent.agility + (skill ? agility * Mathf.Log(1 + skill.level * skill.level) : agility);

		// Each EntityEffect on the copy rolls its own chance; the copy is network-spawned only if
		// one triggered.
		if (spawnEffect) {
			spawned = GameObject.Instantiate (spawnEffect.gameObject) as GameObject;
			EntityEffect[] components = spawned.GetComponents<EntityEffect> ();
			bool anyActivated = false;
			foreach (EntityEffect e in components) {
				e.ServerApplyEffect (ent);
				if (e.activated) anyActivated = true;
			}
			if (anyActivated) NetworkServer.Spawn (spawned);
		}
		if (duration >= 0) {
			Util.AddComponent<EntityEffect>(new GameObject("DurationEffect") {
				tag = "Effect"
			}, this);
		}
	}
	/// <summary>
	/// Removes the values with the scale they were applied with.
	/// </summary>
	public virtual void ServerStopEffect (Entity ent) {
		if (!activated || ent == null) return;
		// Life 10 at scale 1.61 added about 16.1 and removes it here; dropping to 0 or below kills
		// the entity, passed as its own OnDeath argument.
		ent.life = ent.life - life * scale;
		if (ent.life <= 0) {
			ent.isDead = true;
			ent.SendMessage("OnDeath", ent, SendMessageOptions.DontRequireReceiver);
		}
		// Mana is floored at 0; life, maxima and stats are not clamped.
		ent.mana = ent.mana - mana * scale;
		if (ent.mana <= 0) {
			ent.mana = 0;
		}
		ent.lifeMax = ent.lifeMax - lifeMax * scale;
		ent.manaMax = ent.manaMax - manaMax * scale;
		ent.strength = ent.strength - strength * scale;
		ent.mind = ent.mind - mind * scale;
		ent.stamina = ent.stamina - stamina * scale;
		ent.agility = ent.agility - agility * scale;
		if (spawned) NetworkServer.Destroy (spawned);
	}
	/// <summary>
	/// Destroying the object calls OnDestroy, which removes the effect's values.
	/// </summary>
	void Update () {
		if (duration >= 0) {
			durationTimer += Time.deltaTime;
			if (durationTimer > duration) {
				Destroy(this.gameObject);
			}
		}
		if (entity == null) Destroy (this.gameObject);
	}
	public override void OnStartClient () {
		if (activated) ClientApplyEffect ();
	}
}
