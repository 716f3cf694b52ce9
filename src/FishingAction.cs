/*
 * Fishing action built on PickupAction. Selecting it opens the fishing UI. StartFishing turns the
 * local player toward the fishing spot, locks movement, starts the animation and sends message
 * 5001 with finished false. When OnFishAppeared receives the server's message, a reaction window
 * opens. During it the client-only Update waits for a fresh directional press against the player's
 * facing. A correct press sends the message back with finished true. If the window times out, it
 * closes with no message and movement is restored. Cancelling stops both animations and closes the
 * UI.
 */
using UnityEngine;
using UnityEngine.Networking;

public class FishingAction : PickupAction
{
    /// <summary>
    /// Fields are written and read in the same order: player, actionId, rod, lure, finished.
    /// </summary>
    public class FishingActionMessage : MessageBase
    {
        public NetworkInstanceId player;
        public string actionId;
        public string rod;
        public string lure;
        public bool finished;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(player);
            writer.Write(actionId);
            writer.Write(rod);
            writer.Write(lure);
            writer.Write(finished);
        }

        public override void Deserialize(NetworkReader reader)
        {
            player = reader.ReadNetworkId();
            actionId = reader.ReadString();
            rod = reader.ReadString();
            lure = reader.ReadString();
            finished = reader.ReadBoolean();
        }
    }

    public override void OnSelected()
    {
        UIFishing.instance.Load(this);
    }

    public override void OnCancelled()
    {
        SetFishingBubbleAnimation(false);
        SetFishingAnimation(false);
        UIFishing.instance.Close();
    }

    // Client only
    

    public int[] spritesDirections;
    /// <summary>
    /// spritesDirections above is parallel to actionSprites, so entry i is the orientation for
    /// sprite i. shoeLineTime is the length of the reaction window in seconds.
    /// </summary>
    public float shoeLineTime = 1f;
    bool shoeLineEnabled = false;
    float shoeLineTimer = 0f;

    /// <summary>
    /// Finds the object's current sprite in actionSprites and returns the orientation at the same
    /// index. A match at index 2 returns spritesDirections[2]. When nothing matches, it logs a
    /// warning and returns Bottom.
    /// </summary>
    public int GetObjectDirection(GameObject obj)
    {
        SpriteRenderer sr = obj.GetComponent<SpriteRenderer>();
        int i = 0;
        foreach (Sprite sp in actionSprites)
        {
            if (sr.sprite == sp) return spritesDirections[i];
            i++;
        }
        
        Debug.LogWarning("A direction of the sprite " + sr.sprite.name + " not assigned for the fishing action " + actionId);
        return Orientation.Bottom; // Default to bottom
    }

    public void StartFishing(string rod, string lure)
    {
        // Nothing happens unless ActionManager returns an object for this action near the local
        // player.
        GameObject activeActionObj = ActionManager.instance.GetActionObject(this, Player.current.gameObject);
        if (activeActionObj)
        {
            Debug.Log(activeActionObj.name);

            int objOrientation = GetObjectDirection(activeActionObj);

            Motion motion = Player.current.GetComponent<Motion>();
            motion.ApplyMotionAnimation(objOrientation);
            // Movement stays locked until the catch succeeds or the window times out.
            motion.NetworkcanMove = false;

            SetFishingAnimation(true);

            // The message is kept so the later finished message carries the same actionId, rod and
            // lure.
            fishingActionMessage = new FishingActionMessage()
            {
                actionId = actionId,
                player = Player.current.netId,
                rod = rod,
                lure = lure,
                finished = false
            };

            NetworkHandler.instance.client.Send(5001, fishingActionMessage);
        }
    }

    /// <summary>
    /// The bool is set only on animators that define the parameter. Animators without a controller
    /// are skipped because they have no parameters to check.
    /// </summary>
    public void SetFishingAnimation(bool enable)
    {
        Animator[] animators = Player.current.GetComponentsInChildren<Animator>();
        foreach (Animator a in animators)
        {
            if (a.runtimeAnimatorController == null) continue;
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                if (p.name == "fishing")
                {
                    a.SetBool("fishing", enable);
                }
            }
        }
    }

    public void SetFishingBubbleAnimation(bool enable)
    {
        Animator[] animators = Player.current.GetComponentsInChildren<Animator>();
        foreach (Animator a in animators)
        {
            if (a.runtimeAnimatorController == null) continue;
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                if (p.name == "fishingBubble")
                {
                    a.SetBool("fishingBubble", enable);
                }
            }
        }
    }

    FishingActionMessage fishingActionMessage;

    /// <summary>
    /// The server's copy replaces the stored message, and the finished message is sent from it.
    /// </summary>
    public void OnFishAppeared(FishingActionMessage msg)
    {
        this.fishingActionMessage = msg;

        shoeLineEnabled = true;

        Debug.Log("fish appared");

        SetFishingBubbleAnimation(true);
    }

    /// <summary>
    /// These flags remember that an axis was already held, so only the first frame of a press is
    /// tested.
    /// </summary>
    bool verticalEnabled = false;
    bool horizontalEnabled = false;

    void Update()
    {
        if(NetworkHandler.instance.isServer)
        {
            return;
        }

        if (shoeLineEnabled)
        {
            Debug.Log("shoe line enabled");
            float v = 0f, h = 0f;

            // Input is ignored while a UI text field has focus, but the timer below still runs.
            if(!UIGame.instance.InputHasFocus())
            {
                v = Input.GetAxis("Vertical");
                h = Input.GetAxis("Horizontal");
                if (Input.touchCount > 0)
                {
                    Touch t = Input.GetTouch(0);
                    if (t.phase == TouchPhase.Began)
                    {
                        // A tap sets both axes at once. Right half gives h = 1 and upper half
                        // gives v = 1, so one tap can satisfy either direction.
                        h = (t.position.x > Screen.width / 2) ? 1 : -1;
                        v = (t.position.y > Screen.height / 2) ? 1 : -1;
                    }
                }

                // Test if match with player orientation
                bool final = false;
                Motion mot = Player.current.GetComponent<Motion>();
                
                if (!Mathf.Approximately(v, 0f))
                {
                    if (verticalEnabled == false)
                    {
                        Debug.Log("test for orientation (vertical = " + v + ")");

                        // Facing Bottom needs an upward press, and facing Top needs a downward
                        // press.
                        if (mot.serverOrientation == Orientation.Bottom && v > 0f)
                        {
                            final = true;
                        }
                        else if (mot.serverOrientation == Orientation.Top && v < 0)
                        {
                            final = true;
                        }
                    }
                    verticalEnabled = true;
                }
                else
                {
                    verticalEnabled = false;
                    Debug.Log("vertical enabled = false");
                }

                if (!Mathf.Approximately(h, 0f))
                {
                    if (horizontalEnabled == false)
                    {
                        // Horizontal uses the same edge rule: orientation 4 needs a positive h and
                        // orientation 6 a negative h.
                        if (mot.serverOrientation == 4 && h > 0f) // left
                        {
                            final = true;
                        }
                        else if (mot.serverOrientation == 6 && h < 0) // right
                        {
                            final = true;
                        }
                    }
                    horizontalEnabled = true;
                }
                else
                {
                    horizontalEnabled = false;
                }

                // On success the window closes, movement returns and the finished message goes
                // out. The return skips the timeout below.
                if (final)
                {
                    mot.NetworkcanMove = true;
                    shoeLineEnabled = false;
                    shoeLineTimer = 0f;
                    Debug.Log("FINISHED");
                    SetFishingBubbleAnimation(false);
                    fishingActionMessage.finished = true;
                    NetworkHandler.instance.client.Send(5001, fishingActionMessage);
                    return;
                }
            }

            

            // Timer
            shoeLineTimer += Time.deltaTime;
            // With shoeLineTime 1, a window still open just past one second closes without sending
            // anything.
            if (shoeLineTimer > shoeLineTime)
            {
                shoeLineTimer = 0f;
                shoeLineEnabled = false;
                SetFishingBubbleAnimation(false);
                Player.current.GetComponent<Motion>().NetworkcanMove = true;
            }
        }
    }
}
