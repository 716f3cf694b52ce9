using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// A skill owned by a player or a creature. Prefabs live in Resources/Skills/&lt;name&gt;; the server
/// spawns one instance per owner and keeps its level, xp and skill bar slot in SyncVars. Clients ask
/// for a use with a UseSkillMessage (4100); the server checks it, applies the effect and sends the
/// message back to the players around, who then play the client effect.
/// </summary>
public class Skill : NetworkBehaviour {
    [Tooltip("Nom du skill")]
    public string title;
    [Tooltip("Icône du skill")]
    public Sprite icon;
    [Tooltip("Description du skill"), TextArea(5, 10)]
    public string description;
    [Tooltip("Le skill peut-il être placé dans la barre de skills")]
    public bool draggable = true;
    [Tooltip("Temps de recharge en secondes")]
    public float cooldown = 1f;
    [Tooltip("Expérience gagnée à chaque utilisation (100 pour passer un niveau)")]
    public float xpPerUse = 5f;

    [SyncVar]
    public int level = 1;
    [SyncVar]
    public float xp = 0f;
    [SyncVar]
    public NetworkInstanceId owner;
    [SyncVar]
    public int barIndex = -1;

    /// <summary>
    /// Seconds since the last use. It starts at infinity, so a skill that was never used (a
    /// prefab included) is ready; it is reset on the server when the effect is applied and on
    /// clients when the server's 4100 comes back.
    /// </summary>
    protected float cooldownTimer = Mathf.Infinity;

    /// <summary>
    /// True once this skill needs no more showing: shown in the local player's skill list, or
    /// not the local player's, or on the server.
    /// </summary>
    bool shownInUI = false;

    /// <summary>
    /// Setter written by the UNet weaver for the barIndex SyncVar.
    /// </summary>
    public int NetworkbarIndex {
        get { return barIndex; }
        set { barIndex = value; }
    }

    /// <summary>
    /// On a client, puts the local player's skill in the skill list (and on its saved bar slot).
    /// </summary>
    protected void Start() {
        ShowInUI();
    }

    /// <summary>
    /// Counts the cooldown, and keeps trying to show the skill until the local player exists
    /// (skills can be spawned before their owner).
    /// </summary>
    protected virtual void Update() {
        if (cooldownTimer < cooldown) {
            cooldownTimer += Time.deltaTime;
        }
        if (!shownInUI) {
            ShowInUI();
        }
    }

    /// <summary>
    /// Server check before the effect: the cooldown is over and the user exists and is alive.
    /// </summary>
    public virtual bool ServerCanUse(UseSkillMessage msg) {
        if (cooldownTimer < cooldown) return false;
        GameObject user = NetworkServer.FindLocalObject(msg.user);
        if (!user) return false;
        Entity entity = user.GetComponent<Entity>();
        return !(entity && entity.isDead);
    }

    /// <summary>
    /// Server effect of a plain skill (crafting, trading, building...): restarts the cooldown and
    /// gives experience. Returns true when the use is to be sent to the players around.
    /// </summary>
    public virtual bool OnServerEffect(UseSkillMessage msg) {
        cooldownTimer = 0;
        ExpUp();
        return true;
    }

    /// <summary>
    /// Client check before sending a use: the cooldown is over, and user and target are known
    /// here, the user being alive.
    /// </summary>
    public virtual bool ClientCanUse(UseSkillMessage msg) {
        if (cooldownTimer < cooldown) return false;
        GameObject user = ClientScene.FindLocalObject(msg.user);
        GameObject target = ClientScene.FindLocalObject(msg.target);
        if (!user || !target) return false;
        Entity entity = user.GetComponent<Entity>();
        return !(entity && entity.isDead);
    }

    /// <summary>
    /// Client effect when the server confirms a use: the cooldown restarts.
    /// </summary>
    public virtual void OnClientEffect(UseSkillMessage msg) {
        cooldownTimer = 0;
    }

    /// <summary>
    /// Uses the skill from user on target (no target means the user itself). On the server the
    /// use is applied at once; on a client it is checked and sent to the server (4100).
    /// </summary>
    public void Use(Targetable user, Targetable target) {
        if (!user) return;
        NetworkIdentity userIdentity = user.GetComponent<NetworkIdentity>();
        if (!userIdentity) return;
        NetworkIdentity targetIdentity = target ? target.GetComponent<NetworkIdentity>() : null;

        UseSkillMessage msg = new UseSkillMessage {
            user = userIdentity.netId,
            target = targetIdentity ? targetIdentity.netId : userIdentity.netId,
            title = title
        };

        if (NetworkHandler.instance.isServer) {
            UISkill.ServerUseSkill(msg, this);
            return;
        }

        // The skill bar may still hold the Resources prefab; the spawned copy owned by the user
        // knows the real cooldown.
        Skill skill = FindSpawnedSkill(msg.user);
        if (!skill.ClientCanUse(msg)) return;

        // Restarted here too, so a held key does not send a use every frame while the answer
        // is on its way.
        skill.cooldownTimer = 0;
        NetworkHandler.instance.client.Send((short)MsgType.UseSkill, msg);
    }

    /// <summary>
    /// Share of the cooldown still to wait, from 1 (just used) to 0 (ready).
    /// </summary>
    public float GetCooldownPercentValue() {
        if (cooldown <= 0) return 0f;
        return 1f - Mathf.Clamp(cooldownTimer / cooldown, 0f, 1f);
    }

    /// <summary>
    /// Gives the experience of one use; every 100 xp makes a level.
    /// </summary>
    protected void ExpUp() {
        xp += xpPerUse;
        while (xp >= 100f) {
            xp -= 100f;
            level++;
        }
    }

    /// <summary>
    /// The copy of this skill spawned for user, or this one when none is in the scene.
    /// </summary>
    Skill FindSpawnedSkill(NetworkInstanceId user) {
        if (owner == user) return this;
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) {
            foreach (Skill skill in root.GetComponentsInChildren<Skill>()) {
                if (skill.owner == user && skill.title == title) return skill;
            }
        }
        return this;
    }

    /// <summary>
    /// On the owner's client, adds this skill to the skill list, or puts it in place of the
    /// prefab that the 4000 notice (learning a skill) put there, in the list and on the bar.
    /// </summary>
    void ShowInUI() {
        if (NetworkHandler.instance == null || NetworkHandler.instance.isServer) {
            shownInUI = true;
            return;
        }
        if (Player.current == null || UISkill.instance == null) return;
        // Skills of other players and of creatures are never shown.
        shownInUI = true;
        if (owner != Player.current.netId || UISkill.instance.HasSkill(this)) return;

        foreach (UISkillItem item in UISkill.instance.skillSlots.GetComponentsInChildren<UISkillItem>(true)) {
            if (item.skill && item.skill.title == title) {
                Skill old = item.skill;
                item.skill = this;
                int index = UISkillBar.instance.GetIndexFromSkill(old);
                if (index != -1) {
                    UISkillBar.instance.AddSkill(this, index, false);
                }
                return;
            }
        }
        UISkill.instance.AddSkill(this);
    }
}
