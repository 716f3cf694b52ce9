using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

/// <summary>
///   Main player class, whether it's locally instanciated or synchronized by
///   the network.
/// 
/// </summary>
public class Player : Entity, IPointerClickHandler {
	public static Player current; /// The local player instance
	[Range(0f, 100f)]
	[SyncVar]
	public float hunger = 100f; /// The hunger gauge value
	[Range(0f, 100f)]
	[SyncVar]
	public float thirst = 100f; /// The thirst gauge value
	public float Networkthirst { get { return thirst; } set { thirst = value; } } /// Sets the thirst SyncVar (written by the UNet weaver in Unity)
	[Range(-1f, 1f)]
	public float karma; /// The karma factor value
	[Range(0f, 9999999f)]
	[SyncVar]
	public int money; /// The authenticated player's money quantity
	public string genre; /// The player's genre, *Male* or *Female*
	public string skinColor; /// The skin hexadecimal color, eg. #F5FFF5FF
	public string hair; /// The hair type
	public string hairColor; /// The hair hexadecimal color
	public uint cid; /// The authenticatd player's character ID
	public string playerName { get { return title; } } /// The character's name (the entity title)
	[SyncVar]
	public NetworkInstanceId groupId; /// The player group's unique NetworkInstanceID
	public NetworkInstanceId NetworkgroupId { get { return groupId; } set { groupId = value; } } /// Sets the groupId SyncVar (written by the UNet weaver in Unity)
	[SyncVar]
	public string currentWeapon; /// The currently equipped weapon name
	public string deathArea; /// The area to spawn the player if he died
	[SyncVar]
	public string area; /// The current player area
	public string Networkarea { get { return area; } set { area = value; } } /// Sets the area SyncVar (written by the UNet weaver in Unity)
	public Animator skinAnimator; /// The Animator component for the player's skin
	public Animator hairAnimator; /// The Animator component for the player's hair
	public Targetable target; /// The targeted Targetable object
	public float regenerationFactor = 0.1f;
	private float weight = 0f; /// The last calculated player's weight
	private float lifeManaTimer = 0.0f;
	private float hungerThirstTimer = 0.0f;
	private Rigidbody2D rigidbody;
	private string lastFrameWeapon;
	private bool isSwitchingTarget = false;
	private float timeBeforeDeath;

	public static float targetDistance = 6f; /// The maximum distance to target an entity

	/// <summary>
	///   Returns a list of the player's authenticated character's vars.
	/// 
	/// </summary>
	/// <param name="p">
	///   The player instance.
	/// </param>
	/// <returns>
	///   The character vars XmlNodeList.
	/// </returns>
	public static XmlNodeList GetCharacterVars(Player p) {
		// connectionToClient exists only on the server. Game.players maps the connection id to
		// that player's save document.
		int c = p.connectionToClient.connectionId;
		return ((XmlDocument)Game.players[c]).GetElementsByTagName("var");
	}

	/// <summary>
	///   Set a character var value, or create it if he doesn't exists.
	/// 
	/// </summary>
	/// <param name="p">
	///   The palyer instance.
	/// </param>
	/// <param name="var">
	///   The variable name to alter.
	/// </param>
	/// <param name="val">
	///   The variable value to set, if a var with the same name is already
	///   found, it will be overwritten with the new value.
	/// </param>
	public static void SetCharacterVar(Player p, string var, string val) {
		int c = p.connectionToClient.connectionId;
		XmlDocument d = (XmlDocument)Game.players[c];
		foreach (XmlNode node in d.GetElementsByTagName("var")) {
			// Only the first var with a matching name is updated.
			if (node.Attributes["name"].Value != var) continue;
			node.Attributes["value"].Value = val; return;
		}
		XmlNode newVar = d.CreateNode(XmlNodeType.Element, "var", "");
		XmlAttribute varName = d.CreateAttribute("name"); varName.Value = var;
		newVar.Attributes.Append(varName);
		XmlAttribute varValue = d.CreateAttribute("value"); varValue.Value = val;
		newVar.Attributes.Append(varValue);
		// New vars go under the first "vars" element, so the document must contain one.
		d.GetElementsByTagName("vars")[0].AppendChild(newVar);
	}

	/// <summary>
	///   Send the player a character var value, including for overrides.
	/// </summary>
	/// <param name="netMsg">
	///   The network request data.
	/// </param>
	public static void OnServerGetVariable(NetworkMessage netMsg) {
		GetPlayerVarMessage msg = netMsg.ReadMessage<GetPlayerVarMessage>();
		GameObject o = NetworkServer.FindLocalObject(msg.player);
		Player p = o.GetComponent<Player>();
		foreach (XmlNode node in GetCharacterVars(p)) {
			if (node.Attributes["name"].Value != msg.var) continue;
			msg.value = node.Attributes["value"].Value;
			// A reply is sent only when the var exists. An unknown name gets no answer.
			NetworkServer.SendToClient(netMsg.conn.connectionId, 1550, msg);
			return;
		}
	}

	/// <summary>
	///   Sends back the asked appearances of players.
	/// 
	/// </summary>
	/// <param name="netMsg">
	///   The network request data
	/// </param>
	public static void OnServerLoadAppearance(NetworkMessage netMsg) {
		SetPlayerAppearanceMessage msg = netMsg.ReadMessage<SetPlayerAppearanceMessage>();
		GameObject o = NetworkServer.FindLocalObject(msg.player);
		Player p = o.GetComponent<Player>();
		msg.genre = p.genre;
		msg.hair = p.hair;
		msg.hairColor = p.hairColor;
		msg.skinColor = p.skinColor;
		msg.visibility = !p.isDead;
		NetworkServer.SendToClient(netMsg.conn.connectionId, 1500, msg);
	}

	/// <summary>
	///   Assigns a player appearance to all the players, also resends the appearance
	///   to the requester.
	/// </summary>
	/// <param name="netMsg">
	///   The network request data.
	/// </param>
	public static void OnServerSetAppearance(NetworkMessage netMsg) {
		SetPlayerAppearanceMessage msg = netMsg.ReadMessage<SetPlayerAppearanceMessage>();
		GameObject o = NetworkServer.FindLocalObject(msg.player);
		Player p = o.GetComponent<Player>();
		msg.genre = p.genre;
		msg.hair = p.hair;
		msg.hairColor = p.hairColor;
		msg.skinColor = p.skinColor;
		msg.visibility = !p.isDead;
		// Unlike the load handler, which replies only to the requester, this sends the appearance
		// through SendToPlayers.
		NetworkHandler.instance.SendToPlayers(o, 1501, msg);
	}

	/// <summary>
	///   On client, apply the appearance of a player sent by the server, if the player
	///   doesn't exists locally on the client, create it.
	/// 
	/// </summary>
	/// <param name="netMsg">
	///   The network request data
	/// </param>
	public static void OnClientSetAppearance(NetworkMessage netMsg) {
		SetPlayerAppearanceMessage msg = netMsg.ReadMessage<SetPlayerAppearanceMessage>();
		GameObject o = ClientScene.FindLocalObject(msg.player);
		Player p = o.GetComponent<Player>();
		p.SetAppearance(msg.genre, msg.skinColor, msg.hair, msg.hairColor, msg.visibility);
	}

	/// <summary>
	///   Applies the player appearance.
	/// 
	/// </summary>
	/// <param name="genre">
	///   The player's genre:<br/>
	///   - *Male* (Male genre variables)<br/>
	///   - *Female* (Female gerne variables)
	/// 
	/// </param>
	/// <param name="skinColor">
	///   The string representation of the skin color, *#RRGGBBAA*.
	/// 
	/// </param>
	/// <param name="hair">
	///   The player's hair type.
	/// 
	/// </param>
	/// <param name="hairColor">
	///   The string representation of the hair color, *#RRGGBBAA*.
	/// 
	/// </param>
	/// <param name="visible">
	///   False removes the appearance of the player (render it invisible).
	/// 
	/// </param>

	public void SetAppearance(string genre, string skinColor, string hair, string hairColor, bool visible) {
		// Empty fields leave the current look unchanged, so a partial message updates only what it
		// carries. Visibility is always applied.
		if (!string.IsNullOrEmpty(genre)) SetGenre(genre);
		if (!string.IsNullOrEmpty(skinColor)) SetSkinColor(skinColor);
		if (!string.IsNullOrEmpty(hair)) SetHair(hair);
		if (!string.IsNullOrEmpty(hairColor)) SetHairColor(hairColor);
		SetVisible(visible);
	}
	
	/// <summary>
	///   Sets the player's genre
	/// 
	/// </summary>
	/// <param name="genre">
	///   The player's genre:<br/>
	///   - *Male* (Male genre variables)<br/>
	///   - *Female* (Female gerne variables)
	/// 
	/// </param>
	public void SetGenre(string genre) {
		// Any value other than exactly "Male" (case-sensitive) selects the female controller. If
		// loading fails, the stored genre is kept and the skin object is hidden.
		string genreVar = (genre.Equals("Male")) ? "m_anim" : "f_anim";
		RuntimeAnimatorController animator = (RuntimeAnimatorController)Resources.Load("ptSkin/skin/" + genreVar, typeof(RuntimeAnimatorController));
		if (animator != null) {
			this.genre = genre;
			skinAnimator.runtimeAnimatorController = animator;
			skinAnimator.gameObject.SetActive(true);
		} else skinAnimator.gameObject.SetActive(false);
	}

	/// <summary>
	///   Set the player skin color
	/// 
	/// </summary>
	/// <param name="skinColor">
	///   The string representation of the skin color, *#RRGGBBAA*.
	/// 
	/// </param>
	public void SetSkinColor(string skinColor) {
		// An empty color keeps the previous color and the stored value.
		if (string.IsNullOrEmpty(skinColor)) return;
		this.skinColor = skinColor;
		skinAnimator.GetComponent<SpriteRenderer>().color = Util.RGBAStringToColor(skinColor);
	}

	/// <summary>
	///   Set the player's hair type
	/// 
	/// </summary>
	/// <param name="hair">
	///   The player's hair type.
	/// 
	/// </param>
	public void SetHair(string hair) {
		// If the hair controller cannot be loaded, the stored hair keeps its previous value and
		// the hair object is hidden.
		RuntimeAnimatorController animator = (RuntimeAnimatorController)Resources.Load("ptSkin/coiffures/" + hair, typeof(RuntimeAnimatorController));
		if (animator != null) {
			this.hair = hair;
			hairAnimator.runtimeAnimatorController = animator;
			hairAnimator.gameObject.SetActive(true);
		} else hairAnimator.gameObject.SetActive(false);
	}

	/// <summary>
	///   Sets the player hair color
	/// 
	/// </summary>
	/// <param name="hairColor">
	///   The string representation of the hair color, *#RRGGBBAA*.
	/// 
	/// </param>
	public void SetHairColor(string hairColor) {
		if (string.IsNullOrEmpty(hairColor)) return;
		this.hairColor = hairColor;
		hairAnimator.GetComponent<SpriteRenderer>().color = Util.RGBAStringToColor(hairColor);
	}

	/// <summary>
	///   Sets the player appearance visibility.
	/// </summary>
	/// <param name="visible">
	///   Whether the player is visible or not
	/// </param>
	public void SetVisible(bool visible) {
		transform.Find("pt_skin").gameObject.SetActive(visible);
		transform.Find("pt_hair").gameObject.SetActive(visible);
		transform.Find("pt_weapon").gameObject.SetActive(visible);
		transform.Find("pt_effect").gameObject.SetActive(visible);
	}

	/// <summary>
	///   Sets the player's death appearance.
	/// </summary>
	/// <param name="dead">
	///   Whether the player is dead or not.
	/// </param>
	public void SetDeathAppearance(bool dead) {
		/// Hide the skin, hair ...
		this.SetVisible(!dead);
		/// And show the dead animator
		transform.Find("pt_dead").gameObject.SetActive(dead);
	}

	/// <summary>
	///   Load the graphical weapon appearance from its name, includes token weapons
	///   for skill active animations and weapons models
	/// 
	/// </summary>
	/// <param name="weapon">
	///   The name of the unshared resource includes in the game files, eg:
	///   *Skill_Hit_2H*
	/// 
	/// </param>
	/// <param name="initSkill">
	///   Use false to load visually the weapon but pass init of the weapon skill.
	/// </param>
	public void LoadWeapon(string weapon, bool initSkill = true) {
		// The SyncVar is set before resolution, so clients pick up the name even when it is empty.
		// An empty name clears the weapon controller.
		currentWeapon = weapon;
		if (string.IsNullOrEmpty(weapon)) {
			LoadWeapon(null as RuntimeAnimatorController, initSkill);
			return;
		}
		// Animation resources are tried first; otherwise the name is looked up as a wearable item
		// and its controller is used.
		RuntimeAnimatorController ctrl = Resources.Load<RuntimeAnimatorController>("Animations/" + weapon);
		if (!ctrl) {
			WearableItem item = Resources.Load<WearableItem>("Items/" + weapon);
			LoadWeapon(item.animatorController, initSkill);
		} else LoadWeapon(ctrl, initSkill);
	}

	/// <summary>
	///   Load the graphical weapon appearance with a runtime animator controller
	///   instance.
	/// </summary>
	/// <param name="controller">
	///   The runtime animator controller of the weapon.
	/// </param>
	/// <param name="initSkill">
	///   Use false to load visually the weapon but pass init of the weapon skill.
	/// </param>
	public void LoadWeapon(RuntimeAnimatorController controller, bool initSkill = true) {
		Transform weapon = transform.Find("pt_weapon");
		weapon.GetComponent<Animator>().runtimeAnimatorController = controller;
		// The weapon animator is left disabled after its controller is swapped.
		weapon.GetComponent<Animator> ().enabled = false;
		if (initSkill) {
			// The skill is looked up by this exact title, so renaming it breaks the lookup.
			Skill skill = UISkill.instance.GetSkill("Attaque avec une arme");
			if (skill)
				skill.GetComponent<CombatSkill>().InitWeaponSkill();
		}
	}

	/// <summary>
	///   Returns the currently equipped weapon.
	/// </summary>
	/// <returns>
	///   Returns the currently equipped weapon object resource.
	/// </returns>
	public string GetWeapon() {
		return currentWeapon;
	}

	/// <summary>
	///   Defines the name and tag of the GameObject, creates a network probe
	///   for enemies detection.
	/// </summary>
	public override void Start() {
		// A group joined at spawn (ServerJoinPlayerGroup, or the SyncVar on a client) is kept
		if (groupId.IsEmpty()) groupId = this.netId;
		this.rigidbody = GetComponent<Rigidbody2D>();
		this.tag = "Player";
		GameObject probe = new GameObject("NetworkProbe");
		CircleCollider2D probeCollider = probe.AddComponent<CircleCollider2D>();
		probeCollider.radius = 15f;
		probeCollider.isTrigger = true;
		NetworkProbe script = probe.AddComponent<NetworkProbe>();
		script.target = this.gameObject;
		if (!isLocalPlayer) base.Start();
	}

	/// <summary>
	///   Finds a new target anywhere in the world, will only wwitch target if
	///   there is a nearest target.
	/// </summary>
	public void SwitchTarget() {
		GameObject[] entities = GameObject.FindGameObjectsWithTag("Entity");
		GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
		Util.AppendSecondArrayToFirst(ref entities, players);
		// Starting at targetDistance means only entities strictly closer than 6 units can be
		// picked. Because the current target is skipped, repeated presses alternate between the
		// two nearest candidates.
		float closest = Player.targetDistance;
		Targetable closestTargetable = null;
		foreach (GameObject entity in entities) {
			Targetable t = entity.GetComponent<Targetable>();
			if (!t) continue;
			if (target == t) continue;
			if (!t.targetable) continue;
			// The distance is measured on the x/y plane only, so depth is ignored.
			float distance = Vector2.Distance(
				new Vector3(transform.position.x, transform.position.y), 
				new Vector3(t.transform.position.x, t.transform.position.y)
			);
			if (distance < closest) {
				closest = distance;
				closestTargetable = t;
			}
		}
		if (closestTargetable) SetTarget(closestTargetable);
	}
	
	/// <summary>
	///   Set the new targeted entity, this will immediately untarget
	///   the old target making it unselectable, it triggers the events
	///   OnUntargeted for the old target and OnTargeted for the new one.
	/// </summary>
	/// <param name="t">
	///   The new Targetable object component
	/// </param>
	public void SetTarget(Targetable t) {
		// Re-selecting the same target fires no events. Passing null clears the target after
		// sending OnUntargeted.
		if (t == target) return;
		if (target)
			target.SendMessage("OnUntargeted", SendMessageOptions.DontRequireReceiver);
		target = t;
		if (target)
			target.SendMessage("OnTargeted", SendMessageOptions.DontRequireReceiver);
	}

	public void FindPath() {
		ContactFilter2D filter = new ContactFilter2D();
		filter.useTriggers = false;
		// The screen is split into 30-pixel cells. For example, 1920x1080 gives a 64x36 grid.
		float resolution = 30;
		int width = (int)(Screen.width / resolution);
		int height = (int)(Screen.height / resolution);
		PathfindingGridMap map = new PathfindingGridMap(width, height);
		Collider2D collider = GetComponent<Collider2D>();
		// Only whether any overlap exists matters, so a single-slot buffer is enough.
		Collider2D[] overlaps = new Collider2D[1];
		for (int y = 0; y < map.height; y++) {
			for (int x = 0; x < map.width; x++) {
				// Each cell is tested by moving the player's own collider onto the cell's world
				// point. The position is restored after every probe.
				Vector3 point = new Vector3(Screen.width * x / map.width, Screen.height * y / map.height);
				Vector3 location = Camera.main.ScreenToWorldPoint(point);
				Vector3 oldPosition = transform.position;
				transform.position = location;
				int count = Physics2D.OverlapCollider(collider, filter, overlaps);
				if (count > 0)
					map.GetNode(x, y).MakeObstacle();
				transform.position = oldPosition;
			}
		}
		Vector2 screenPosition = Camera.main.WorldToScreenPoint(transform.position);
		// Screen coordinates are scaled down to grid indices, the same way the grid was built.
		MapNode start = map.GetNode(screenPosition.x * map.width / Screen.width, screenPosition.y * map.height / Screen.height);
		MapNode end = map.GetNode(Input.mousePosition.x * map.width / Screen.width, Input.mousePosition.y * map.height / Screen.height);
		StartCoroutine(AStar.Search(start, end, map, 1, OnPathFound, gameObject));
	}

	public static void OnPathFound(GameObject player, ArrayList path, PathfindingMap map) {
		List<Vector2> points = new List<Vector2>();
		foreach(MapNode node in path) {
			// Node positions are overwritten in place, first to screen pixels and then to world
			// space.
			node.position = new Vector2(Screen.width * node.position.x / map.width, Screen.height * node.position.y / map.height);
			node.position = Camera.main.ScreenToWorldPoint(node.position);
			points.Add(node.position);
		}
		Motion motion = player.GetComponent<Motion> ();
		motion.SetPath(points);
	}
	
	public void OnPointerClick(PointerEventData eventData) {
		base.OnPointerClick(eventData);
		if (eventData.clickCount == 2) FindPath();
	}
	
	/// <summary>
	/// 	Local player: Trigger SwitchTarget on keypress
	/// 
	/// 	Is Server:
	/// 		 Generate LifeMana before death
	/// 		 or
	/// 		Update karma after death
	/// 
	/// Is Client:
	/// 	Show the player info when he is in
	/// 	the local player's group
	/// </summary>
	public override void Update() {
		base.Update();
		if (this.isLocalPlayer) {
			bool inputFocus = UIGame.instance.InputHasFocus();
			// Works as an edge trigger: holding the key switches target only once. The latch
			// resets only when the axis returns to zero while no input field has focus.
			if (Input.GetAxisRaw("SwitchTarget") != 0 && !isSwitchingTarget && !inputFocus) {
				isSwitchingTarget = true;
				SwitchTarget();
			}
			if (Input.GetAxisRaw("SwitchTarget") == 0 && !inputFocus)
				isSwitchingTarget = false;
			// Any non-zero velocity on either axis cancels the pending network action, the item
			// dropper and the context menu.
			if ((!Mathf.Approximately(rigidbody.velocity.x, 0f) || !Mathf.Approximately(rigidbody.velocity.y, 0f))) {
				if (NetworkAction.current != null)
					NetworkAction.current.Cancel();
				UIItemDropper.instance.UnsetDropper();
				UIGame.instance.contextMenu.gameObject.SetActive(false);
			}
			if (Input.GetButtonUp("ContextualMenu") && !inputFocus) {
				if (target) {
					Player p = target.GetComponent<Player>();
					// Trade and group options appear only for another player who is strictly
					// closer than 2 units.
					if (p && p != current && Vector2.Distance(new Vector2(p.transform.position.x, p.transform.position.y), new Vector2(transform.position.x, transform.position.y)) < 2) {
						if (p.groupId != groupId)
							UIGame.instance.contextMenu.AddAction("Rejoindre le groupe", this.JoinPlayerGroup);
						UIGame.instance.contextMenu.AddAction("Échanger des objets", this.TradeWithPlayer);
					}
				}
				// A player whose groupId equals its own netId is alone, as set in Start, so the
				// group actions are offered only inside a real group.
				if (groupId != netId) {
					UIGame.instance.contextMenu.AddAction("Marqueur de groupe", this.SetFlagForGroup);
					UIGame.instance.contextMenu.AddAction("Quitter le groupe", this.LeavePlayerGroup);
				}
			}
		} else if (isServer) {
			if (!isDead) {
				hungerThirstTimer += Time.deltaTime;
				// While alive, hunger and thirst each drop by 1 every 20 seconds, so a full gauge
				// of 100 lasts about 2000 seconds.
				if (hungerThirstTimer > 20f) {
					hunger -= 1f;
					thirst -= 1f;
					hungerThirstTimer = 0f;
				}
				lifeManaTimer += Time.deltaTime;
				// Regeneration runs once every 5 seconds and scales with the gauges. For example,
				// regenerationFactor 0.1, lifeMax 200 and hunger 50 give 0.1 * 200 * 0.5 = 10 life
				// per tick. Mana follows the same formula with thirst.
				if (lifeManaTimer > 5) {
					lifeManaTimer = 0;
					life = life + regenerationFactor * (lifeMax * (hunger / 100f));
					mana = mana + regenerationFactor * (manaMax * (thirst / 100f));
				}
				// Life is capped after regeneration but before the death test, so the test sees
				// the final value for this frame.
				if (life > lifeMax)
					life = lifeMax;
				if (TestForDeath())
					Die();
				if (mana < 0)
					mana = 0;
				else if (mana > manaMax)
					mana = manaMax;
				// Keeps karma inside the same -1..1 range declared on the field.
				if (karma < -1f) karma = -1f;
				else if (karma > 1f) karma = 1f;
			} else {
				/// Death
				lifeManaTimer += Time.deltaTime;
				// After death, karma moves 0.01 toward zero every 5 seconds and stops at zero
				// rather than crossing it. Going from -1 to 0 takes 100 ticks, about 500 seconds.
				if (lifeManaTimer > 5) {
					if (karma < 0) {
						karma += 0.01f;
						if (karma > 0) karma = 0;
					} else {
						karma -= 0.01f;
						if (karma < 0) karma = 0;
					}
					lifeManaTimer = 0;
				}
			}
		} else if (groupId == current.groupId) {			
			ShowInfo();
		}

		/// Weapon load
		if (isClient && currentWeapon != lastFrameWeapon) {
			LoadWeapon(currentWeapon);
			lastFrameWeapon = currentWeapon;
		}
	}
	
	/// <summary>
	///   Make the player die.
	/// 
	/// 	On server, triggers the OnDeath method.
	/// </summary>
	public void Die() {
		Debug.Log(this.name + " died.");
		isDead = true;		
		SendMessage("OnDeath", GetComponent<Entity>(), SendMessageOptions.DontRequireReceiver);
	}
	
	/// <summary>
	///   Reincarnate the player, reset stats, etc...
	/// 
	/// </summary>
	public void OnReincarnate() {
		isDead = false;
		life = lifeMax;
		mana = manaMax;
		hunger = 100;
		thirst = 100;
		// On a client watching another player, a revived player stays hidden while the local
		// player is dead. Otherwise the normal appearance comes back.
		if (isClient && !isLocalPlayer && current.isDead) SetVisible(false);
		else SetDeathAppearance(false);
	}
	
	/// <summary>
	///   On player's death.
	/// 
	/// 	Only executed on server and client-server.
	/// </summary>
	public void OnDeath(Entity killer = null) {
		NetworkAction.current = null;
		isDead = true;
		// The player is moved to the nearest death area and then placed 1 unit up and right of
		// that area's transform.
		Transform t = World.instance.GetNearestDeathArea(this);
		Teleportable.Teleport(this, t.gameObject.name);
		transform.position = t.transform.position + new Vector3(1, 1, 0);
		// A client watching another player hides the corpse while the local player is alive. A
		// dead local player sees the death appearance instead.
		if (isClient && !isLocalPlayer && !current.isDead)
			SetVisible(false);
		else SetDeathAppearance(true);
	}

	/// <summary>
	///   Set the weight of the player, disables player movements
	/// 	if it exceeds the limit.
	/// </summary>
	/// <param name="weight">
	///   The weight representation of the entity, in grams 
	/// </param>
	public void SetWeight(float weight) {
		Motion motion = GetComponent<Motion>();
		// Movement is blocked when the weight exceeds capacity. It is re-enabled only for a living
		// player.
		if (weight > GetTotalWeight()) {
			motion.canMove = false;
		} else if (!isDead) {
			motion.canMove = true;
		}
		this.weight = weight;
		// Only non-server instances update the inventory UI.
		if (!NetworkHandler.instance.isServer)
			UIInventory.instance.UpdateWeight();
	}

	/// <summary>
	///   Returns the player's last calculated weight
	/// </summary>
	/// <returns>
	///   The player's weight
	/// </returns>
	public float GetWeight() {
		return weight;
	}

	/// <summary>
	///   Returns the maximum possible weight supported by the player.
	/// </summary>
	/// <returns>
	///   The maximum weight supported by the player.
	/// </returns>
	public float GetTotalWeight() {
		// Capacity is 150 plus 75 per stamina point, with negative stamina counted as zero. For
		// example, stamina 4 gives 450.
		return 150f + Mathf.Clamp(stamina, 0f, stamina) * 75f;
	}
	
	/// <summary>
	///   On the player group server, adds a new skill to the player
	/// 
	/// </summary>
	/// <param name="skill">
	///   The skill name, to be loaded as resource
	/// </param>
	void OnServerAddSkill(string skill) {
		GameObject original = (GameObject)Resources.Load("Skills/" + skill);
		GameObject entity = (GameObject)GameObject.Instantiate(original, Vector3.zero, Quaternion.identity);
		entity.name = original.name;
		entity.transform.parent = transform;
		
		Skill s = entity.GetComponent<Skill>();
		s.level = 1;
		s.xp = 0;
		s.name = skill;
		s.owner = netId;
		NetworkServer.Spawn(entity);
	}

	/// <summary>
	///   On server, loads the player and spawn his skills and inventory.
	/// </summary>
	public override void OnStartServer() {
		LoadPlayerOnServer();
	}
	
	/// <summary>
	///   Parses the player save in the game's player's document to
	/// 	assign accordingly stats and appearance.
	/// 
	/// 	Only executed on server and client-server.
	/// </summary>
	public void LoadPlayerOnServer() {
		int c = this.connectionToClient.connectionId;
		XmlDocument d = (XmlDocument)Game.players[c];
		XmlNode characterNode = d.GetElementsByTagName("character")[0];
		// A save without a character element leaves every field at its default.
		if (characterNode == null) return;
		Vector3 position = new Vector3(
			Util.ToFloat(characterNode.Attributes["x"].Value),
			Util.ToFloat(characterNode.Attributes["y"].Value),
			0
		);
		cid = Convert.ToUInt32(characterNode.Attributes["id"].Value);
		transform.position = position;
		title = characterNode.Attributes["name"].Value;
		money = Convert.ToInt32(characterNode.Attributes["money"].Value);
		hunger = Util.ToFloat(characterNode.Attributes["hunger"].Value);
		thirst = Util.ToFloat(characterNode.Attributes["thirst"].Value);
		life = Util.ToFloat(characterNode.Attributes["life"].Value);
		lifeMax = Util.ToFloat(characterNode.Attributes["lifeMax"].Value);
		mana = Util.ToFloat(characterNode.Attributes["mana"].Value);
		manaMax = Util.ToFloat(characterNode.Attributes["manaMax"].Value);
		karma = Util.ToFloat(characterNode.Attributes["karma"].Value);
		strength = Util.ToFloat(characterNode.Attributes["strength"].Value);
		mind = Util.ToFloat(characterNode.Attributes["mind"].Value);
		stamina = Util.ToFloat(characterNode.Attributes["stamina"].Value);
		agility = Util.ToFloat(characterNode.Attributes["agility"].Value);
		GetComponent<NetworkEntity>().instanceId = Convert.ToInt32(characterNode.Attributes["instanceId"].Value);
		SetGenre(characterNode.Attributes["gender"].Value);
		SetSkinColor(characterNode.Attributes["skin_color"].Value);
		SetHair(characterNode.Attributes["hair"].Value);
		SetHairColor(characterNode.Attributes["hair_color"].Value);
		// If several right-hand items are marked as equipped, the last one listed wins.
		foreach (XmlNode item in d.GetElementsByTagName("item")) {
			Item itemRef =
				Resources.Load<Item>("Items/" + item.Attributes["name"].Value);
			if (itemRef.slotType == Item.EquipmentSlot.RIGHT_HAND 
				&& item.Attributes["equiped"].Value == "1") {
				currentWeapon = item.Attributes["name"].Value;
			}
		}
		// Skills are spawned before the death check. A dead player goes through Die and is neither
		// assigned an area nor teleported.
		SpawnObjects();
		isDead = TestForDeath();
		SetDeathAppearance(isDead);
		if (isDead) Die();
		else {
			area = characterNode.Attributes["map"].Value;
			Teleportable.Teleport(this, area);
		}

		// Group membership is restored last, after groupId has been set here and before Start
		// keeps it.
		ServerJoinPlayerGroup();
	}

	/// <summary>
	///   Searchs in the world Xml model if the player ID is
	/// 	present in a Group, joins it if it's the case, also
	/// 	synchronize the player group to all players.
	/// 
	/// </summary>
	public void ServerJoinPlayerGroup() {
		List<object> groups = Game.worldDocument.GetElementsByTagName("group").Cast<object>().ToList();
		foreach (object g in groups) {
			// A group's players attribute is a comma-separated list of character ids compared as
			// strings.
			List<string> group_players = new List<string>(
				((XmlNode)g).Attributes["players"].Value.Split(',')
			);
			foreach (string pid in group_players) {
				if (pid == this.cid.ToString()) {
					// An existing PlayerGroup for this character is reused; otherwise a new one is
					// spawned.
					PlayerGroup group = PlayerGroup.FindPlayerGroup(this.cid);
					if (!group) {
						GameObject packedGroup = (GameObject)GameObject.Instantiate(
							Game.instance.playersGroupPrefab);
						group = packedGroup.GetComponent<PlayerGroup>();
						NetworkServer.Spawn(packedGroup);
					}
					groupId = group.netId;
					group.players.Add(new PlayerGroup.PlayerGroupStruct() {
						player = this.netId
					});
					// This exits only the id loop, so every other group element is still scanned.
					break;
				}
			}
		}
	}
	
	/// <summary>
	///   Check if the player has life points < 0
	/// </summary>
	/// <returns>
	///   True if the condition is verified, false instead
	/// </returns>
	public bool TestForDeath() {
		// A non-positive lifeMax also counts as dead.
		return (life <= 0f || lifeMax <= 0f);
	}
	
	
	/// <summary>
	///   Spawns the state skills of the player based on player
	///   skill save file. Only executed on server and client-server.
	/// 
	/// </summary>
	public void SpawnObjects() {
		int c = this.connectionToClient.connectionId;
		XmlDocument d = (XmlDocument)Game.players[c];
		XmlNodeList skills = d.GetElementsByTagName("skill");
		if (skills == null) return;
		foreach (XmlNode skill in skills) {
			GameObject original = (GameObject)Resources.Load("Skills/" + skill.Attributes["name"].Value);
			GameObject entity = (GameObject)GameObject.Instantiate(original, Vector3.zero, Quaternion.identity);
			entity.name = original.name;
			entity.transform.parent = transform;
			
			Skill s = entity.GetComponent<Skill>();
			s.level = Convert.ToInt32(skill.Attributes["level"].Value);
			s.xp = Util.ToFloat(skill.Attributes["xp"].Value);
			// Unlike OnServerAddSkill, the skill is named after its title, not its resource name.
			s.name = s.title;
			s.owner = netId;
			s.barIndex = Convert.ToInt32(skill.Attributes["barIndex"].Value);
			NetworkServer.Spawn(entity);
		}
	}

	/// <summary>
	///   On Client Start, makes a request to get all the nearby players
	/// 	appearances.
	/// </summary>
	public override void OnStartClient() {
		SetPlayerAppearanceMessage msg = new SetPlayerAppearanceMessage();
		msg.player = netId;
		NetworkHandler.instance.client.Send(1500, msg);
		// Clients derive the death state from the synced life values when the object appears.
		isDead = TestForDeath();
		if (isDead) Die();
	}

	/// <summary>
	///   On local Client Start, sets the current player as player,
	/// 	request his item and quests, to load his entities.
	/// </summary>
	public override void OnStartLocalPlayer() {
		// Must be set first, because other methods read Player.current.
		current = this;
		LoadPlayerItemsMessage msg = new LoadPlayerItemsMessage();
		msg.cid = Game.characterId;
		NetworkHandler.instance.client.Send(2003, msg);
		LoadPlayerQuestsMessage msg2 = new LoadPlayerQuestsMessage();
		NetworkHandler.instance.client.Send(3001, msg2);
		UIInventory.instance.UpdateMoney();
		UIInventory.instance.UpdateWeight();
		World.instance.UpdateForPlayer(this);
	}

	/// <summary>
	///   Tests if the player have an item and a minimum quantity
	/// </summary>
	/// <param name="itemName">
	///   The item name
	/// </param>
	/// <param name="minQty">
	///   The minimum quantity
	/// </param>
	/// <returns>
	///   True if condition is satisfied, false if not
	/// </returns>
	public bool HasItem(string itemName, int minQty) {
		// Only the server reads the save document, so this always returns false on a pure client.
		if (NetworkHandler.instance.isServer) {
			int c = this.connectionToClient.connectionId;
			XmlDocument d = (XmlDocument)Game.players[c];
			foreach(XmlNode item in d.GetElementsByTagName("item")) {
				if (!itemName.Equals(item.Attributes["name"].Value)) continue;
				int qty = Convert.ToInt32(item.Attributes["qty"].Value);
				// One entry must hold the whole quantity on its own. Quantities from entries with
				// the same name are not summed.
				if (minQty <= qty) return true;
			}
		}
		return false;
	}

	/// <summary>
	///   Sends a player group request to join a player
	/// </summary>
	public void JoinPlayerGroup() {
		JoinPlayerGroupMessage msg = new JoinPlayerGroupMessage();
		msg.accepted = -1;
		msg.groupId = target.GetComponent<Player>().groupId;
		msg.player = netId;
		NetworkHandler.instance.client.Send(1100, msg);
		UIGame.instance.contextMenu.gameObject.SetActive(false);
	}

	/// <summary>
	///   Sends a player group request to leave the current player group
	/// </summary>
	public void LeavePlayerGroup() {
		LeavePlayerGroupMessage msg = new LeavePlayerGroupMessage();
		msg.groupId = groupId;
		msg.player = netId;
		NetworkHandler.instance.client.Send(1101, msg);
		UIGame.instance.contextMenu.gameObject.SetActive(false);
	}

	public void SetFlagForGroup() {
		SetGroupFlagMessage msg = new SetGroupFlagMessage();
		msg.groupId = groupId;
		msg.player = netId;
		msg.x = transform.position.x;
		msg.y = transform.position.y;
		NetworkHandler.instance.client.Send(1102, msg);
		UIGame.instance.contextMenu.gameObject.SetActive(false);
	}

	public void TradeWithPlayer() {
		UIGame.instance.contextMenu.gameObject.SetActive(false);
		UIPlayerTrade.instance.Open(target.GetComponent<Player>());
	}
}
