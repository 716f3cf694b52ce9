using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.Networking;

/// <summary>
/// Networked entity whose stats are SyncVars. Clients get an hp bar and a title label, shown only
/// on hover or targeting.
/// </summary>
public class Entity : NetworkBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler {
	// nom de l'entité
	[SyncVar, Tooltip("Nom de l'entité")]
	public string title;

	// points de vie
	[Range(0, 1000), SyncVar, Tooltip("Points de vie")]
	public float life = 25;
	/// Sets the life SyncVar (written by the UNet weaver in Unity)
	public float Networklife { get { return life; } set { life = value; } }

	// points de vie maximum
	[Range(0, 1000), SyncVar, Tooltip("Points de vie (maximum)")]
	public float lifeMax = 25;

	// points de magie
	[Range(0, 1000), SyncVar, Tooltip("Points de magie")]
	public float mana = 20;

	// points de magie maximum
	[Range(0, 1000), SyncVar, Tooltip("Points de magie (maximum)")]
	public float manaMax = 20;

	// force de l'entité
	[Range(1, 200), SyncVar, Tooltip("Force")]
	public float strength = 1;

	// force mentale de l'entité
	[Range(1, 200), SyncVar, Tooltip("Force mentale")]
	public float mind = 1;

	// endurance de l'entité
	[Range(1, 200), SyncVar, Tooltip("Endurance")]
	public float stamina = 1;

	// agilité de l'entité
	[Range(0, 200), SyncVar, Tooltip("Agilité")]
	public float agility = 1;

	// est mort
	[SyncVar]
	public bool isDead = false;

	// all availables skills
	public Skill[] availableSkills;
	/// <summary>
	/// Filled on the server in OnStartServer with one spawned instance per entry of
	/// availableSkills.
	/// </summary>
	public List<Skill> spawnedSkills = new List<Skill>();

	// progress bar
	UIProgressBar hpBar;

	// label
	UIAnimatedText label;
	UIAnimatedText talkMsg;
	float timerTalk = 0;

	// death timer
	protected float deathTimer = 0;

	/// <summary>
	/// The bar and label are created only when not the server. ShowInfo and HideInfo return early
	/// on the server, so they never touch the null fields there.
	/// </summary>
	public virtual void Start() {
		if (!isServer) {
			// hp bar
			hpBar = UIGame.instance.AddProgressBar(life / lifeMax, 25, Color.green, Color.red, gameObject, new Vector3(0, 0.85f, 0));

			// title
			label = UIGame.instance.AddAnimatedText(title, Color.black, transform, new Vector3(0, 1, 0), true);
		}

		// Runs on every side, so the server-side object is also renamed to the title.
		name = title;
	}

	public void SetTalkMsg(string msg) {
		// remove if exist
		if (talkMsg) {
			Destroy(talkMsg.gameObject);
		}

		// remove timer
		if (string.IsNullOrEmpty(msg)) {
			talkMsg = null;
			return;
		}

		timerTalk = 0;

		// too large
		if (msg.Length > 20) {
			// Long messages are cut to 20 characters plus "...". For example, a 25-character
			// message is shown as 23 characters.
			msg = msg.Substring(0, 20) + "...";
		}

		// add message
		talkMsg = UIGame.instance.AddAnimatedText("\"" + msg + "\"", Color.black, transform, new Vector3(0, 1.25f, 0), true);
		talkMsg.GetComponentInChildren<Text>().fontStyle = FontStyle.Italic;
	}

	public float GetDeathTimer() {
		return deathTimer;
	}

	public virtual void Update() {
		if (hpBar && isClient && !isLocalPlayer) {
			// The bar shows a 0..1 ratio, for example 10/25 = 0.4. The local player's own bar is
			// not refreshed here.
			hpBar.value = life / lifeMax;
		}

		// talk message
		if (talkMsg != null) {
			timerTalk += Time.deltaTime;

			if (timerTalk > 6f) {
				// SetTalkMsg(null) destroys the text and clears talkMsg, so this fires once per
				// message after 6 seconds.
				SetTalkMsg(null);
				timerTalk = 0;
			}
		}

		// update death timer
		if (isDead) {
			deathTimer += Time.deltaTime;
		}
	}

	public override void OnStartServer() {
		foreach (Skill s in availableSkills) {
			GameObject go = Instantiate(s.gameObject, Vector3.zero, Quaternion.identity);

			// get skill
			Skill ss = go.GetComponent<Skill>();
			ss.owner = netId;

			// add to list
			spawnedSkills.Add(ss);

			// spawn
			NetworkServer.Spawn(go);
		}
	}

	void OnTargeted() {
		if (!isLocalPlayer) {
			ShowInfo();
		}
	}

	void OnUntargeted() {
		if (!isLocalPlayer) {
			HideInfo();
		}
	}

	public void OnPointerEnter(PointerEventData eventData) {
		Targetable targetable = GetComponent<Targetable>();

		// Hover only toggles info for entities that are not the current target, so the target's
		// info stays visible after the pointer leaves.
		if (targetable && targetable != Player.current.target) {
			ShowInfo();
		}
	}

	public void OnPointerExit(PointerEventData eventData) {
		Targetable targetable = GetComponent<Targetable>();

		if (targetable && targetable != Player.current.target) {
			HideInfo();
		}
	}

	public void OnPointerClick(PointerEventData eventData) {
		Player.current.SetTarget(GetComponent<Targetable>());

		ShowInfo();
	}

	public void ShowInfo() {
		// if we are server - no need to show
		if (isServer || isLocalPlayer) {
			return;
		}

		// A dead entity's info is hidden even when it is clicked or hovered.
		if (isDead) {
			HideInfo();
			return;
		}
		
		hpBar.gameObject.SetActive(true);
		label.gameObject.SetActive(true);
	}

	public void HideInfo() {
		// if we are server - no need to show
		if (isServer || isLocalPlayer) {
			return;
		}
		
		hpBar.gameObject.SetActive(false);
		label.gameObject.SetActive(false);
	}
}
