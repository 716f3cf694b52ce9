using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Fields are written and read in the same order. Orientation uses the numpad codes described on
/// Motion.
/// </summary>
public class MotionMessage: MessageBase {
	public NetworkInstanceId entity;
	public int orientation;
	public bool move;
	public float xVelocity;
	public float yVelocity;
	public float x;
	public float y;

	public override void Serialize(NetworkWriter writer) {
		writer.Write(entity);
		writer.WritePackedUInt32((uint) orientation);
		writer.Write(move);
		writer.Write(xVelocity);
		writer.Write(yVelocity);
		writer.Write(x);
		writer.Write(y);
	}

	public override void Deserialize(NetworkReader reader) {
		entity = reader.ReadNetworkId();
		orientation = (int) reader.ReadPackedUInt32();
		move = reader.ReadBoolean();
		xVelocity = reader.ReadSingle();
		yVelocity = reader.ReadSingle();
		x = reader.ReadSingle();
		y = reader.ReadSingle();
	}
}

/// <summary>
/// Asks the server to move an entity straight to pos. The client also sends it to the owning client
/// when arrival is reached.
/// </summary>
public class MoveToMessage: MessageBase {
	public NetworkInstanceId entity;
	public Vector2 pos;
	
	
	public override void Serialize(NetworkWriter writer) {
		writer.Write(entity);
		writer.Write(pos);
	}
	
	public override void Deserialize(NetworkReader reader) {
		entity = reader.ReadNetworkId();
		pos = reader.ReadVector2();
	}
}

/// <summary>
/// Orientation codes follow the numpad: 8 up, 2 down, 4 left, 6 right, 1/3/7/9 diagonals, 0 none.
/// The server owns velocity and broadcasts it to players.
/// </summary>
public class Motion : NetworkBehaviour {
	// speed
	[Range(0, 100), SyncVar, Tooltip("Vitesse de déplacement")]
	public float speed = 2.5f;

	// authorized moves
	[SyncVar, Tooltip("Déplacement autorisé ?")]
	public bool canMove = true;
	/// Sets the canMove SyncVar (written by the UNet weaver in Unity)
	public bool NetworkcanMove { get { return canMove; } set { canMove = value; } }
	public int serverOrientation;
	public bool serverMotion;
	[Tooltip("Rafraichissement par seconde")]
	public int updatesPerSeconds = 2;

	Animator [] animators;
	Rigidbody2D rigidbody;
	Hashtable savedSortingLayerName;
	Hashtable savedSortingOrder;

	List<Vector2> nodesToFollow;


	bool isMovingTo = false;
	Vector2 movingToPos;
	float updateOnNetwork = 0;
	int lastDir;
	
	// called when client ask server this client is moving to (click)
	public static void OnServerMoveTo(NetworkMessage netMsg) {
		MoveToMessage msg = netMsg.ReadMessage<MoveToMessage>();
		
		// find the entity
		GameObject entityObject = NetworkServer.FindLocalObject(msg.entity);
		
		// The message is applied only when the sender's connection owns the entity, so a client
		// cannot steer other entities.
		if (entityObject && entityObject.GetComponent<NetworkIdentity>().connectionToClient == netMsg.conn) {
			// set position (client position can be too far)
			entityObject.GetComponent<Motion>().ServerMoveTo(msg);
		}
	}
	
	/// <summary>
	/// Picks an orientation from the current position toward the target. Actual movement happens in
	/// Update through MoveTowards.
	/// </summary>
	public void ServerMoveTo(MoveToMessage msg) {		
		// check is perfectly aligned horizontaly (not to mess diagonal direction)
		bool equalX = Mathf.Approximately(transform.position.x, msg.pos.x);
		
		// check is perfectly aligned verticaly (not to mess diagonal direction)
		bool equalY = Mathf.Approximately(transform.position.y, msg.pos.y);
		
		// set local variables 
		int orientation;
		
		// Approximate equality on one axis counts as a straight move, so a tiny drift does not
		// yield a diagonal.
		if (transform.position.y < msg.pos.y & equalX) {
			orientation = 8;
		} else if (transform.position.y > msg.pos.y & equalX) {
			orientation = 2;
		} else if (transform.position.x < msg.pos.x & equalY) {
			orientation = 6;
		} else if (transform.position.x > msg.pos.x & equalY) {
			orientation = 4;
		} else if (transform.position.x > msg.pos.x && transform.position.y > msg.pos.y) {
			orientation = 1;
		} else if (transform.position.x < msg.pos.x && transform.position.y > msg.pos.y) {
			orientation = 3;
		} else if (transform.position.x > msg.pos.x && transform.position.y < msg.pos.y) {
			orientation = 7;
		} else if (transform.position.x < msg.pos.x && transform.position.y < msg.pos.y) {
			orientation = 9;
		} else {
			orientation = 0;
		}
		
		// save to network property
		serverOrientation = orientation;
		// The target equals the current position gives orientation 0 and no motion.
		serverMotion = orientation != 0;
		
		isMovingTo = true;
		movingToPos = msg.pos;
	}
	
	public static void OnServerMove(NetworkMessage netMsg) {
		MotionMessage msg = netMsg.ReadMessage<MotionMessage>();
		
		// find the entity
		GameObject entityObject = NetworkServer.FindLocalObject(msg.entity);
		
		if (entityObject && entityObject.GetComponent<NetworkIdentity>().connectionToClient == netMsg.conn) {
			// set position (client position can be too far)
			entityObject.GetComponent<Motion>().ServerDoMotion(msg);
		}
	}

	void Awake() {
		rigidbody = GetComponent<Rigidbody2D>();
		rigidbody.WakeUp();

		animators = GetComponentsInChildren<Animator>();

		savedSortingLayerName = new Hashtable();
		savedSortingOrder = new Hashtable();

		SpriteRenderer spriteRenderer = GetComponent<SpriteRenderer>();

		// try to fixe on local
		if (spriteRenderer) {
			savedSortingLayerName.Add(spriteRenderer, spriteRenderer.sortingLayerName);
			savedSortingOrder.Add(spriteRenderer, spriteRenderer.sortingOrder);
		}

		// and every child sprite, hidden ones too (ApplyZPosition sorts them all with the root)
		SpriteRenderer[] spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);

		foreach (SpriteRenderer sp in spriteRenderers) {
			// The indexer is used instead of Add because GetComponentsInChildren also returns the
			// root renderer, which was already added. Add would throw on that duplicate key.
			savedSortingLayerName[sp] = sp.sortingLayerName;
			savedSortingOrder[sp] = sp.sortingOrder;
		}
	}

	void Start () {
		// always stop motion first
		StopMotion();
	}

	/// <summary>
	/// A direct motion message cancels any click-to-move target.
	/// </summary>
	public void ServerDoMotion(MotionMessage msg) {
		// no need - we are client
		isMovingTo = false;

		// move on server only
		serverMotion = msg.move;
		
		// if direction is not none -> set direction (if direction is none, we want to go in previous direction)
		if (msg.orientation != 0) {
			// Orientation 0 keeps the previous direction, so a stop message does not reset facing.
			serverOrientation = msg.orientation;
		}

		// check motion
		if (!serverMotion || !canMove) {
			rigidbody.velocity = Vector2.zero;
		} else {
			// set velocity
			float s = speed;
			Vector2 newVelocity = Vector2.zero;

			if (serverOrientation == 2) {
				newVelocity = new Vector2(0, -1); // bottom
			} else if (serverOrientation == 8) {
				newVelocity = new Vector2(0, 1); // top
			} else if (serverOrientation == 4) {
				newVelocity = new Vector2(-1, 0); // left
			} else if (serverOrientation == 6) {
				newVelocity = new Vector2(1, 0); // right
			} else if (serverOrientation == 1) {
				newVelocity = new Vector2(-1, -1); // lb
				// Diagonals are scaled by 1/sqrt(2) so the speed stays the same. With speed 2.5,
				// each component is about 1.77 and the length is 2.5.
				s /= 1.41421356f;
			} else if (serverOrientation == 3) {
				newVelocity = new Vector2(1, -1); // rb
				s /= 1.41421356f;
			} else if (serverOrientation == 7) {
				newVelocity = new Vector2(-1, 1); // lt
				s /= 1.41421356f;
			} else if (serverOrientation == 9) {
				newVelocity = new Vector2(1, 1); // rt
				s /= 1.41421356f;
			}

			// set rigidbody
			rigidbody.velocity = new Vector2(newVelocity.x * s, newVelocity.y * s);
		}

		// set value to msg
		msg.xVelocity = rigidbody.velocity.x;
		// Velocity and position are overwritten with the server's values before rebroadcasting as
		// message 500.
		msg.yVelocity = rigidbody.velocity.y;
		msg.x = transform.position.x;
		msg.y = transform.position.y;
		
		// send message to all others players
		NetworkHandler.instance.SendToPlayers(gameObject, 500, msg);
	}
	
	// stop player motion (always called - client and server side)
	public void StopMotionAnimation() {
		// animate movements
		foreach (Animator animator in animators) {
			// Animators without a controller are skipped. The parameter loop avoids setting
			// "speed" where that parameter is absent.
			if (animator.runtimeAnimatorController == null)
				continue;

			// set run animation with speed
			foreach (AnimatorControllerParameter parameter in animator.parameters) {
				if (parameter.name == "speed") {
					animator.SetFloat("speed", 0f);
				}
			}
		}
	}

	// define path to follow (can be done on Player.cs when doing long range path movement)
	// this method is called on client only
	public void SetPath(List<Vector2> nodes) {
		// Keeps the caller's list and mutates it, so the caller's list loses nodes as they are
		// consumed.
		nodesToFollow = nodes;

		// remove first node
		if (nodesToFollow.Count > 0) {
			nodesToFollow.RemoveAt(0);
		}

		isMovingTo = false;

		// next
		GetNextPath();
	}

	/// <summary>
	/// Sends the next node to the server as message 501, then drops it. An empty or null path only
	/// stops the animation.
	/// </summary>
	public void GetNextPath() {
		if (nodesToFollow == null || nodesToFollow.Count == 0) {
			StopMotionAnimation();
			return;
		}

		Vector2 nextNode = nodesToFollow[0];

		// ask to server to move to this direction
		isMovingTo = true;
		movingToPos = nextNode;

		// send message to server
		MoveToMessage msg = new MoveToMessage();
		msg.entity = netId;
		msg.pos = nextNode;
		NetworkHandler.instance.client.Send(501, msg);

		// remove current node
		nodesToFollow.RemoveAt(0);
	}

	// stop player motion (always called - client and server side)
	public void StopMotion() {
		// stop move on server side
		rigidbody.velocity = Vector2.zero;

		// stop animations
		StopMotionAnimation();
	}

	public void ApplyMotionAnimation(int orientation) {
		if (orientation == 1) {
			// The animator only gets straight directions: 1 and 7 map to 4 (left), 3 and 9 map to
			// 6 (right).
			serverOrientation = 4;
		} else if (orientation == 3) {
			serverOrientation = 6;
		} else if (orientation == 7) {
			serverOrientation = 4;
		} else if (orientation == 9) {
			serverOrientation = 6;
		} else {
			serverOrientation = orientation;
		}

		foreach (Animator animator in animators) {
			// not have controller
			if (animator.runtimeAnimatorController == null)
				continue;

			// set run animation with speed
			foreach (AnimatorControllerParameter parameter in animator.parameters) {
				if (parameter.name == "speed") {
					// The animation speed is 40% of the move speed; speed 2.5 gives 1.
					animator.SetFloat("speed", speed * 0.4f);
				} else if (parameter.name == "direction") {
					animator.SetInteger("direction", serverOrientation);
				}
			}
		}

	}
	
	// Collision is used to collid with water or maintain
	void OnTriggerEnter2D(Collider2D collider) {
		// Sorting changes matter only for rendering, so the server skips them.
		if (!isServer) {
			ApplyZPosition();
		}
	}

	// Collision is used to collid with water or maintain
	void OnTriggerExit2D(Collider2D collision) {
		if (!isServer) {
			ApplyZPosition();
		}
	}

	void OnCollisionEnter2D(Collision2D collision) {
		// stop on collision with other client
		if (isServer) {
			// The server stops driving motion, and Update then decays the velocity.
			serverMotion = false;
		} else {
			StopMotionAnimation();
		}
	}

	void ApplyZPosition() {
		Collider2D meCollider = GetComponent<Collider2D>();
		Vector3 min = meCollider.bounds.min;
		Vector3 max = meCollider.bounds.max;

		// find elements
		Collider2D[] others = Physics2D.OverlapAreaAll((Vector2)min, (Vector2)max, 2048);
		// Only active renderers, including the root's own. All of them were stored as keys in
		// Awake.
		SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>();

		// if not found, i'm sprite
		if (sprites.Length == 0) {
			sprites = new SpriteRenderer[] { GetComponent<SpriteRenderer>() };
		}

		bool foundTrigger = false;

		// loop all element
		foreach (Collider2D other in others) {
			if (other.IsTouching(meCollider)) {
				// get sprite
				SpriteRenderer spriteRenderer = other.GetComponentInParent<SpriteRenderer>();

				// loop self sprites
				foreach (SpriteRenderer mySprite in sprites) {
					// set sorting layer name
					mySprite.sortingLayerName = spriteRenderer.sortingLayerName;
					// The -10000 offset pushes own sprites below others in the touched sprite's
					// layer while keeping their relative order. A saved order of 3 becomes -9997.
					mySprite.sortingOrder = -10000 + (int) savedSortingOrder[mySprite];
				}

				// found trigger element
				foundTrigger = true;
			}
		}

		// nothing touch
		if (!foundTrigger) {
			// loop self sprites
			foreach (SpriteRenderer mySprite in sprites) {
				// set sorting layer name
				mySprite.sortingLayerName = (string) savedSortingLayerName[mySprite];
				// Nothing touched, so the layer and order saved in Awake are restored.
				mySprite.sortingOrder = (int) savedSortingOrder[mySprite];
			}
		}
	}

	void Update() {
		// continue inertion when stop motion
		if (!serverMotion) {
			// Velocity decays by 10% per frame, so it is about 35% after 10 frames. The rate
			// depends on frame rate.
			rigidbody.velocity = rigidbody.velocity * 0.9f;
		}

		// do motion when move to coordinate
		if (isMovingTo) {
			// calculate if we are on the good node
			if (Mathf.Approximately(transform.position.x, movingToPos.x) && Mathf.Approximately(transform.position.y, movingToPos.y)) {
				// Arrival uses approximate equality. MoveTowards never overshoots, so this is
				// eventually reached.
				isMovingTo = false;

				// stop motion - server wait for it (will be spreed on all others clients)
				serverMotion = false;

				// send message to stop moving (on server)
				if (NetworkHandler.instance.isServer) {
					MoveToMessage msg = new MoveToMessage();
					msg.entity = netId;
					msg.pos = movingToPos;
					NetworkServer.SendToClientOfPlayer(gameObject, 501, msg);
				}
			} else {
				// do motion
				transform.position = Vector2.MoveTowards(transform.position, movingToPos, speed * Time.deltaTime);
			}
		}
	}

	void FixedUpdate() {
		if (NetworkHandler.instance.isServer) {
			if (updatesPerSeconds > 0) {
				updateOnNetwork += Time.fixedDeltaTime;

				// With 2 updates per second, a message goes out once more than 0.5 s has
				// accumulated. The counter is reset to 0, so any remainder is dropped.
				if (updateOnNetwork > (1.0f / updatesPerSeconds)) {
					updateOnNetwork = 0f;
					
					// create msg
					MotionMessage msg = new MotionMessage();
					msg.entity = netId;
					msg.move = serverMotion;
					msg.orientation = serverOrientation;
					msg.x = transform.position.x;
					msg.y = transform.position.y;
					msg.xVelocity = rigidbody.velocity.x;
					msg.yVelocity = rigidbody.velocity.y;
					
					// send to all players around this object (fix: destroy player can be detected - need a check)
					if (gameObject) {
						NetworkHandler.instance.SendToPlayers(gameObject, 500, msg);
					}
				}
			}
			
		} else if (isLocalPlayer) {
			// cannot move - stop
			if (!canMove) {
				// When movement is blocked, the only feedback is an overweight notice on a fresh
				// key press.
				if (Input.GetButtonDown("Vertical") || Input.GetButtonDown("Horizontal")) {
					if (Player.current.GetWeight() > Player.current.GetTotalWeight()) {
						UIGame.instance.AddAnimatedText("trop chargé !", Color.gray, Player.current.transform, new Vector3(0, 1.15f, 0), false, true);
					}
				}

				return;
			}

			// player have input
			if (!UIGame.instance.InputHasFocus()) {
				// retrieve vector by axis player can hit
				float vector_y = Input.GetAxis("Vertical");
				float vector_x = Input.GetAxis("Horizontal");

				// mobile support -> replace by touch
				if (Input.touchCount > 0) {
					Touch touch = Input.GetTouch(0);
					if (touch.phase == TouchPhase.Began) {
						// Only the first frame of a touch counts. The screen quadrant always gives
						// a diagonal.
						vector_x = (touch.position.x > Screen.width / 2) ? 1 : -1;	
						vector_y = (touch.position.y > Screen.height / 2) ? 1 : -1;
					}
				}

				// remove path motion to record keyboard motion
				if (!Mathf.Approximately(vector_x, 0) || !Mathf.Approximately(vector_y, 0)) {
					// Any keyboard or touch input abandons the current path.
					nodesToFollow = null;
				}

				// set the direction player want to go - (meaning same as numpad)
				int orientation;

				if (Mathf.Approximately(vector_x, 0) && vector_y > 0) { // top
					orientation = 8;
				} else if (Mathf.Approximately(vector_x, 0) && vector_y < 0) { // bottom
					orientation = 2;
				} else if (Mathf.Approximately(vector_y, 0) && vector_x > 0) { // right
					orientation = 6;
				} else if (Mathf.Approximately(vector_y, 0) && vector_x < 0) { // left
					orientation = 4;
				} else if (vector_x < 0 && vector_y < 0) { // left bottom
					orientation = 1;
				} else if (vector_x > 0 && vector_y < 0) { // right bottom
					orientation = 3;
				} else if (vector_x < 0 && vector_y > 0) { // left top
					orientation = 7;
				} else if (vector_x > 0 && vector_y > 0) { // right top
					orientation = 9;
				} else {
					orientation = 0;
				}

				// send to server only if change (floor to 100 / Mathf.Approximately is not good enought)
				if (lastDir != orientation && nodesToFollow == null) {
					// send message to the server
					MotionMessage msg = new MotionMessage();
					msg.entity = netId;
					msg.move = (orientation != 0);
					msg.orientation = orientation;

					NetworkHandler.instance.client.Send(500, msg);

					// save last direction
					lastDir = orientation;
					// The local copy stops the velocity decay in Update while moving and
					// re-enables it at 0.
					serverMotion = orientation != 0; // fix bug web direction
					nodesToFollow = null;
				}
			}
		}
	}
}
