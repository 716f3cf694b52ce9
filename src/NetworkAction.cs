/*
 * Base class for actions picked from the context menu. OnSelected sends message 5000 with the
 * action id and player, closes the menu and records the current action. When timeBeforeAction is
 * not zero, it also shows a progress bar and title above the player, which Update fills on the
 * client and removes once the time has passed. Cancel aborts only after the player has moved
 * beyond maxDistance. Subclasses override OnServerAction, OnClientAction and OnCancelled. The
 * message writes the id before the player and reads them back in that order.
 */
using UnityEngine;
using UnityEngine.Networking;

public class NetworkActionMessage : MessageBase
{
    public string actionId;
    public NetworkInstanceId player;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(actionId);
        writer.Write(player);
    }

    public override void Deserialize(NetworkReader reader)
    {
        actionId = reader.ReadString();
        player = reader.ReadNetworkId();
    }
}

public class NetworkAction : MonoBehaviour {
    /* Actions networked
     * MUST BE CHANGED SERVER AND CLIENT SIDE 
     * ex: drinking, fishing, etc
     */

    public virtual void OnClientAction(NetworkInstanceId player)
    {
        // The sound is requested by appending soundToPlay to a fixed sounds address.
        if (!string.IsNullOrEmpty(soundToPlay))
        {
            // Play sound for all players
            UISound.instance.PlayFromUrl("https://sounds.example/game/dist/Sounds/" + soundToPlay, "sound");
        }
    }

    /// <summary>
    /// The default server result is true. PickupAction overrides this to return whether anything
    /// dropped.
    /// </summary>
    public virtual bool OnServerAction(NetworkInstanceId player, Skill skill = null)
    {
        return true;
    }

    [Tooltip("Identifiant de l'action sur le réseau")]
    public string actionId;
    [Tooltip("Nom de l'action dans l'interface")]
    public string actionTitle = "";
    [Tooltip("Sprite de l'action dans l'interface")]
    public Sprite[] actionSprites;
    [Tooltip("Temps avant déclenchement de l'action")]
    public float timeBeforeAction = 0;
    [Tooltip("Distance maximale au déclenchement de l'action")]
    public float maxDistance =1f;

    /// <summary>
    /// Set by OnSelected and cleared by Cancel. It is not cleared when the progress bar finishes.
    /// </summary>
    public static NetworkAction current;
    [Tooltip("Skill requis")]
    public Skill requiredSkill;
    public bool autoAddSkill;
    public Item requiredItem;
    public string soundToPlay = "";

    
    virtual public void OnSelected()
    {
        NetworkActionMessage actionMessage = new NetworkActionMessage()
        {
            actionId = actionId,
            player = Player.current.netId
        };

        // The request goes out before any progress bar is shown. The bar below runs only on the
        // client.
        NetworkHandler.instance.client.Send(5000, actionMessage);

        // Cancel context menu
        UIGame.instance.contextMenu.ClearActions();
        UIGame.instance.contextMenu.gameObject.SetActive(false);

        NetworkAction.current = this;

        // If there is a time before action -> start progress bar
        if (timeBeforeAction == 0) return;

        progressBar = UIGame.instance.AddProgressBar(
            0f, 
            100f, 
            Color.cyan, 
            Color.black, 
            Player.current.gameObject, 
            new Vector3(0, 1f, 0f));

        progressText = UIGame.instance.AddAnimatedText(actionTitle, Color.black, Player.current.transform, new Vector3(0f, 1.4f, 0f));
    }

    /// <summary>
    /// Measures distance in x and y only. With maxDistance 1, a distance of 1.5 cancels, while 0.8
    /// leaves the action running.
    /// </summary>
    public void Cancel()
    {
        float dist = Vector2.Distance(
            new Vector2(Player.current.transform.position.x, Player.current.transform.position.y),
            new Vector2(transform.position.x, transform.position.y)
        );

        if (dist > maxDistance)
        {
            UIGame.instance.contextMenu.gameObject.SetActive(false);
            UIGame.instance.contextMenu.ClearActions();

            if (progressBar)
            {
                Destroy(progressBar.gameObject);
                progressBar = null;
            }
            if (progressText)
            {
                Destroy(progressText.gameObject);
                progressText = null;
            }
            // Reset so the next selection starts its bar from zero.
            timerBeforeAction = 0;

            NetworkAction.current = null;

            // To be overrided
            OnCancelled();
        }
    }

    public virtual void OnCancelled()
    {
    }

    UIProgressBar progressBar;
    UIAnimatedText progressText;
    float timerBeforeAction = 0f;

    void Update()
    {
        if (NetworkHandler.instance.isServer) return;

        if (progressBar)
        {
            timerBeforeAction += Time.deltaTime;
            // With timeBeforeAction 3, after 1.5 seconds the value is 0.5. The bar exists only
            // when timeBeforeAction is not zero, so the division always has a nonzero divisor.
            progressBar.value = timerBeforeAction / timeBeforeAction;

            if (timerBeforeAction > timeBeforeAction)
            {
                Destroy(progressBar.gameObject);
                if (progressText) Destroy(progressText.gameObject);
                progressBar = null;
                timerBeforeAction = 0;
            }
        }
    }
}
