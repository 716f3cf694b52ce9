/*
 * Defines an attack skill: the server checks range, computes damage from skill level, weapon,
 * armour and entity stats, applies it to an entity or building and broadcasts the result, while
 * each client plays the attack and hit animations and pushes the target back. ClientCanUse screens
 * a request locally, ServerCanUse repeats the range check on the server, then OnServerEffect
 * resolves the hit and OnClientEffect plays it. Weapon and armour figures come from the XML
 * inventories in Game.players, read by the two static stat helpers, which also pass each counted
 * item to UIInventory.ServerUseItem.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;

public class CombatSkill : Skill {
	[SyncVar, Tooltip("Puissance du skill")]
	public float skillStrength = 1f;
	/// <summary>
	/// Scaled by ln(level + 1) in OnServerEffect, so at level 1 a value of 100 counts as about 69.3
	/// before the agility ratio is added.
	/// </summary>
	[SyncVar, Tooltip("Taux de réussite du skill"), Range(0, 100)]
	public float skillHitRate = 1f;
	[SyncVar, Tooltip("Dégâts élémentaires")]
	public float skillElementalDamages = 0f;
	/// <summary>
	/// When true, range comes from the equipped right-hand weapon, and the server adds that
	/// weapon's strength and uses its projectile.
	/// </summary>
	[Tooltip("Le skill prend-il en compte les dégâts liés à l'arme")]
	public bool useWeapon = false;
	[Tooltip("Distance de recul")]
	public float recoilDistance = 1f;
	/// <summary>
	/// Written to the attack and attacked animator integers, which are set back to 0 when the clip
	/// ends.
	/// </summary>
	public int animIndex = 1;

	private void Start () {
		base.Start();
		// Only non-server instances run this, since InitWeaponSkill reads the local player and the
		// UI.
		if (!NetworkHandler.instance.isServer) InitWeaponSkill();
	}

	/// <summary>
	/// Self-targeting is refused for every skill; a weapon skill then needs a weapon item in the
	/// local inventory UI and the target within its maxTargetDistance.
	/// </summary>
	public override bool ClientCanUse (UseSkillMessage msg) {
		if (msg.target == msg.user) {
			return false;
		}
		if (!useWeapon) return base.ClientCanUse(msg);

		UIInventoryItem itemUI = UIInventory.instance.GetUIInventoryItem (Player.current.currentWeapon, -1, true);
		if (itemUI) {
			WearableItem weapon = itemUI.item.GetComponent<WearableItem>();
			if (weapon) {
				GameObject user = ClientScene.FindLocalObject (msg.user);
				GameObject target = ClientScene.FindLocalObject (msg.target);
				return Vector2.Distance (user.transform.position, target.transform.position) <= weapon.maxTargetDistance;
			}
		}
		return false;
	}


	/// <summary>
	/// Acts only for the skill titled "Attaque avec une arme" whose owner exists locally. The icon
	/// becomes the weapon's icon, or a question mark when none is held; for the local player's own
	/// skill, the bar slot is re-added at its index and enabled only with a weapon.
	/// </summary>
	public void InitWeaponSkill () {
		GameObject player = ClientScene.FindLocalObject (owner);
		if (this.title == "Attaque avec une arme" && player) {
			string w = player.GetComponent<Player>().GetWeapon();
			if(string.IsNullOrEmpty(w)) {
				Sprite tempIcon = Resources.Load<Sprite>("Icons/questionmark");
				this.icon = tempIcon;
			}
			else {
				Item item = Resources.Load<Item>("Items/"  + w);
				this.icon = item.icon;
			}
			if (Player.current.netId == this.owner) {
				// -1 means the skill is not on the bar, so nothing is refreshed.
				int i = UISkillBar.instance.GetIndexFromSkill(this);
				if(i != -1) {
					UISkillBar.instance.AddSkill (this, i, false);
					UISkillBar.instance.GetSkillItem("Attaque avec une arme").enabled = !string.IsNullOrEmpty(w);
				}
			}
		}
	}

	public override void OnClientEffect (UseSkillMessage msg) {
		base.OnClientEffect(msg);

		GameObject user = ClientScene.FindLocalObject(msg.user);
		GameObject target = ClientScene.FindLocalObject(msg.target);
		if (user == target) return;
		Player player = user.GetComponent<Player>();
		if (player && useWeapon) player.transform.Find("pt_weapon").GetComponent<Animator>().enabled = true;

		float angle = Util.getAngle (user.transform.position, target.transform.position);
		float distanceVector;
		string parameterDistance;
		int direction = 0;
		// Each 90° sector picks a direction code, a push axis and its sign; an angle of 100 falls
		// in (45, 135], giving direction 8 and -recoilDistance on y.
		if (angle > 315 || angle <= 45) {
			direction = 6;
			parameterDistance = "x";
			distanceVector = -this.recoilDistance;
		}
		else if (angle > 45 && angle <= 135) {
			direction = 8;
			parameterDistance = "y";
			distanceVector = -this.recoilDistance;
		}
		else if (angle > 135 && angle <= 225) {
			direction = 4;
			parameterDistance = "x";
			distanceVector = this.recoilDistance;
		}
		else {
			direction = 2;
			parameterDistance = "y";
			distanceVector = this.recoilDistance;
		}
		foreach (Animator anim in user.GetComponentsInChildren<Animator>()) {
			if (anim.runtimeAnimatorController == null) continue;
			// Only parameters the controller declares are set, so one loop serves child animators
			// with different parameter sets.
			foreach (AnimatorControllerParameter param in anim.parameters) {
				if (param.name == "attack") {
					anim.SetInteger("attack", animIndex);
				}
				else if (param.name == "attackSpeed") {
					anim.SetFloat("attackSpeed", 1f);
				}
				else if (param.name == "direction") {
					anim.SetInteger("direction", direction);
				}
				else if (param.name == "maleGender" && player) {
					anim.SetBool("maleGender", player.genre.Equals("Male"));
				}
			}
			// A zero-time update applies the new parameters before the state info is read; its
			// length then times the reset of the attack parameter.
			anim.Update(0);
			AnimatorStateInfo animInfo = anim.GetCurrentAnimatorStateInfo(0);
			StartCoroutine(WaitForAttackFinished(anim, animInfo.length, "attack"));
		}
		foreach (Animator anim in target.GetComponentsInChildren<Animator>()) {
			if (anim.runtimeAnimatorController == null) continue;
			foreach (AnimatorControllerParameter param in anim.parameters) {
				if (param.name == "attacked") {
					anim.SetInteger("attacked", animIndex);
				}
				else if (param.name == "attackedSpeed") {
					anim.SetFloat("attackedSpeed", 1f);
				}
				else if (param.name == "direction") {
					anim.SetInteger("direction", target.GetComponent<Motion>().serverOrientation);
				}
			}
			anim.Update(0);
			AnimatorStateInfo animInfo = anim.GetCurrentAnimatorStateInfo(0);
			StartCoroutine(WaitForAttackFinished(anim, animInfo.length, "attacked"));
		}

		//CIBLE//
		if(target.GetComponent<Motion>()) {
			iTween.MoveBy (target, iTween.Hash (parameterDistance, distanceVector, "easeType", "easeOutExpo", "speed", 1));
		}
	}

	/// <summary>
	/// The null checks cover an animator or controller removed during the wait.
	/// </summary>
	IEnumerator WaitForAttackFinished (Animator animator, float length, string parameter) {
		yield return new WaitForSeconds(length);
		if (animator != null && animator.runtimeAnimatorController != null) {
			foreach (AnimatorControllerParameter param in animator.parameters) {
				if (param.name == parameter) {
					animator.SetInteger (parameter, 0);
				}
			}
		}
	}
	protected override void Update () {
		base.Update();
	}
	/// <summary>
	/// Only the first equipped right-hand item counts, through the break. Without one,
	/// weapon_strength is 0 and no projectile key is set. The entity needs a connection, since its
	/// inventory is found by connection id.
	/// </summary>
	public static Hashtable GetEntityAttackStats (Entity entity) {
		Hashtable s = new Hashtable();
		float weaponStrength = 0f;
		foreach (XmlNode item in ((XmlDocument)Game.players[entity.connectionToClient.connectionId]).GetElementsByTagName("item")) {
			if(item.Attributes["equiped"].Value == "1") {
				WearableItem wi = Resources.Load<WearableItem>("Items/" + item.Attributes["name"].Value);
				if(wi.slotType == Item.EquipmentSlot.RIGHT_HAND) {
					if(wi.projectile != null) {
						s["projectile"] = wi.projectile;
					}
					UseItemMessage itemMsg = new UseItemMessage{
						item = wi.title,
						user = entity.netId,
						offset = 0
					};
					UIInventory.ServerUseItem(entity.connectionToClient, itemMsg);
					weaponStrength += wi.weaponStrength;
					break;
				}
			}
		}
		s["weapon_strength"] = weaponStrength;
		return s;
	}
	/// <summary>
	/// A null entity yields an empty table, which OnServerEffect reads as zero armour.
	/// </summary>
	public static Hashtable GetEntityDefenseStats (Entity entity) {
		Hashtable s = new Hashtable();
		if (entity == null) return s;
		XmlNodeList items = ((XmlDocument)Game.players[entity.connectionToClient.connectionId]).GetElementsByTagName ("item");
		float armor = 0f;
		float magicArmor = 0f;

		foreach (XmlNode item in items) {
			if(item.Attributes["equiped"].Value == "1") {
				WearableItem wi = Resources.Load<WearableItem>("Items/" + item.Attributes["name"].Value);
				if(wi.slotType != Item.EquipmentSlot.RIGHT_HAND) {
					armor += wi.armor;
					magicArmor += wi.magicArmor;
					UseItemMessage msg =  new UseItemMessage {
						item = wi.title,
						user = entity.netId,
						offset = 0
					};
					UIInventory.ServerUseItem(entity.connectionToClient, msg);
				}
			}
		}
		s["armor"] = armor;
		s["magic_armor"] = magicArmor;
		return s;
	}
	/// <summary>
	/// A player whose first equipped right-hand item reaches the target is in range; no such item,
	/// or a user without Player, gives false.
	/// </summary>
	public override bool ServerCanUse (UseSkillMessage msg) {
		if(!useWeapon) return base.ServerCanUse(msg);
		GameObject user = NetworkServer.FindLocalObject (msg.user);
		GameObject target = NetworkServer.FindLocalObject (msg.target);
		Player player = user.GetComponent<Player>();
		if (player) {
		foreach (XmlNode item in ((XmlDocument)Game.players[player.connectionToClient.connectionId]).GetElementsByTagName("item")) {
				if(item.Attributes["equiped"].Value == "1") {
					WearableItem wi = Resources.Load<WearableItem>("Items/" + item.Attributes["name"].Value);
					if(wi.slotType == Item.EquipmentSlot.RIGHT_HAND) {
						return Vector2.Distance(user.transform.position, target.transform.position) <= wi.maxTargetDistance;
					}
				}
			}
		}
		return false;
	}
	public override bool OnServerEffect (UseSkillMessage msg) {
		// Can't use on self
		if (msg.user == msg.target) {
			return false;
		}
		// The cooldown restarts even when a later check refuses the attack.
		cooldownTimer = 0;
		GameObject user = NetworkServer.FindLocalObject(msg.user);
		GameObject target = NetworkServer.FindLocalObject(msg.target);
		Entity attackerEntity = user.GetComponent<Entity>();
		Building attackerBuilding = null;
		Player attackerPlayer = null;
		if (!attackerEntity) {
			attackerBuilding = user.GetComponent<Building>();
		}
		else {
			if (attackerEntity.isDead == true) return false;
			attackerPlayer = attackerEntity.GetComponent<Player>();
		}

		Entity targetEntity = target.GetComponent<Entity>();
		Player targetPlayer = null;
		Building targetBuilding = null;
		if (!targetEntity) {
			targetBuilding = target.GetComponent<Building>();
		}
		else {
			if (targetEntity.isDead == true) return false;
			targetPlayer = targetEntity.GetComponent<Player>();
		}

		if (attackerPlayer && targetPlayer && attackerPlayer.groupId == targetPlayer.groupId) return false;

		Hashtable attackerStats = new Hashtable();
		Hashtable defenderStats = new Hashtable();

		// Stats are read only where a client connection exists; otherwise the tables stay empty
		// and each stat below falls back to 0.
		if (attackerPlayer && attackerEntity.connectionToClient != null && useWeapon) attackerStats = GetEntityAttackStats(attackerEntity);

		if (targetEntity && targetEntity.connectionToClient != null) defenderStats = GetEntityDefenseStats(targetEntity);


		bool isCritical = false;
		float damages = 0f;
		float weaponStrength = attackerStats.ContainsKey("weapon_strength") ? (float)attackerStats["weapon_strength"] : 0f;
		float armor = defenderStats.ContainsKey("armor") ? (float)defenderStats["armor"] : 0f;
		float magicArmor = defenderStats.ContainsKey("magic_armor") ? (float)defenderStats["magic_armor"] : 0f;
		// Natural log: level 1 adds nothing, so skillStrength 2 gives 2, while level 3 gives about
		// 4.2.
		float strenthSkill = this.skillStrength * (1f + Mathf.Log(this.level));

		if (targetBuilding) {
			float physicalDamages = strenthSkill + weaponStrength - armor;
			float elementalDamages = this.skillElementalDamages * (1f + Mathf.Log (this.level)) - magicArmor;

			// The roll starts at the skill strength alone; strength 2, weapon 3, armour 1 and no
			// elemental part give a value from 2 to 4.
			damages = UnityEngine.Random.Range (strenthSkill, physicalDamages + elementalDamages);
		}
		else {
			// For example, strength 10, stamina 5, skill 4 and weapon 6 give 2 * 10 = 20, minus
			// armour. A building attacker has no stats: its ratios count as 1.
			float physicalDamages = (attackerEntity ? attackerEntity.strength / targetEntity.stamina : 1f) * (strenthSkill + weaponStrength) - armor;
			float elementalDamages = (attackerEntity ? attackerEntity.mind / targetEntity.mind : 1f) * (this.skillElementalDamages * (1f + Mathf.Log(this.level))) - magicArmor;

			damages = UnityEngine.Random.Range (strenthSkill, physicalDamages + elementalDamages);
		}

		// A projectile carries the damage and the method returns early, skipping the hit roll,
		// critical, OnAttacked and the damage message, though experience is still gained.
		if (attackerStats.ContainsKey("projectile")) {
			GameObject projectilePrefab = attackerStats["projectile"] as GameObject;
			GameObject projectileObject = Instantiate (projectilePrefab) as GameObject;
			projectileObject.GetComponent<Projectile>().Throw(user, target, damages);
			ExpUp();
			return true;
		}
		if (targetBuilding) {
			// The int overload excludes 100, so the roll is 1 to 99 and a critical comes 1 time in
			// 99.
			int criticalRand = UnityEngine.Random.Range (1, 100);
			if (criticalRand == 1) {
				damages *= 2;
				isCritical = true;
			}
			if (damages > 0) {
				targetBuilding.structure -= damages;
			}
			if (targetBuilding.structure <= 0) {
				targetBuilding.SendMessage ("OnDestroyed", user, SendMessageOptions.DontRequireReceiver);
			}
		}
		else {
			// skillHitRate 50 at level 1 gives 50 * ln 2 ≈ 34.7, plus an agility ratio of 1 makes
			// 35.7, so rolls 1 to 35 hit: 35 chances in 99.
			float hitRate = this.skillHitRate * Mathf.Log(level + 1) + (attackerEntity ? attackerEntity.agility / targetEntity.agility : 1f);
			if (UnityEngine.Random.Range(1, 100) < hitRate) {
				if (UnityEngine.Random.Range(1, 100) == 1) {
					isCritical = true;
					damages *= 2;
				}
				if (damages > 0) {
					targetEntity.life -= damages;
				}
				if (targetEntity.life <= 0) {
					targetEntity.isDead = true;
					target.SendMessage("OnDeath", attackerEntity, SendMessageOptions.DontRequireReceiver);
				}
			}
			else {
				// -1 marks a miss in the damage message.
				damages = -1f;
			}
		}
		ExpUp();

		// Autres événements
		target.SendMessage("OnAttacked", attackerEntity, SendMessageOptions.DontRequireReceiver);

		// Service mesage
		DamagesMessage svcMsg = new DamagesMessage {
			player = msg.user,
			target = msg.target,
			damages = damages,
			critical = isCritical
		};
		NetworkHandler.instance.SendToPlayers(user, 6000, svcMsg);
		return true;
	}
}
