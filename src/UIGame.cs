/*
 * Client-side HUD controller, reached by other code through the static instance set in Start. On a
 * client, Start registers handlers for server messages, which find objects by network id and
 * update them, or hand the message to other UI singletons. Update fades the area title and opens
 * the context menu, and OnGUI redraws the stat bars and tints the sun from a sped-up clock. The
 * panel toggles bring an opened panel to the front by making it the last sibling, and the skill,
 * quest, chat and inventory toggles clear the EventSystem selection when they close a panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public class UIGame : MonoBehaviour {

  public static UIGame instance;

  public GameObject inventoryPanel;
  public GameObject skillPanel;
  public GameObject talkPanel;
  public GameObject craftPanel;
  public GameObject questPanel;
  public GameObject tchatPanel;
  public GameObject optionsPanel;
  public GameObject uiBugReport;
  public Text playerName;
  public RectTransform playerLifeBar;
  public RectTransform playerManaBar;
  public RectTransform playerHungerBar;
  public Text playerHungerText;
  public RectTransform playerThirstBar;
  public Text playerThirstText;
  public RectTransform playerKarmaBar;
  public Text playerKarmaText;
  public Texture2D sunEffect;
  public Light sun;
  public UIContextMenu contextMenu;
  public GameObject infoItem;
  public Text areaTitle;
  public GameObject areaDropper;
  public GameObject animatedTextPrefab;
  public GameObject animatedIconPrefab;
  public GameObject progressBarPrefab;
  public GameObject effectsPanel;

  public bool hasInputFocus = false;
  /// <summary>
  /// Seconds since the area title last changed; SetCurrentMap resets it and Update uses it to speed
  /// up the fade.
  /// </summary>
  float delay = 0f;
  /// <summary>
  /// Fraction of the game day, from 0 at midnight to just under 1, recomputed in OnGUI.
  /// </summary>
  float intraday = 0f;

  void Start() {
    // Assigned first, because Update reaches InputHasFocus through this static field.
    instance = this;
    // Deactivating the object does not stop this Start call, so the lines after it still run on a
    // server.
    if (NetworkHandler.instance.isServer) {
      this.gameObject.SetActive(false);
    }

    if (playerName)
      playerName.text = PlayerPrefs.GetString("cName");

    areaTitle.text = "";

    // Reading the handler methods of UIInventory, UITrade, UICraft, UIPlayerTrade, UIBuilding,
    // UIQuest and UISkill-related singletons needs their instance fields already set, or building
    // the delegates fails.
    if (!NetworkHandler.instance.isServer) {
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.MoveYourEntity, OnClientMove);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.MoveTo, OnClientMoveTo);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.SetAppearance, Player.OnClientSetAppearance);
      // Both appearance messages go to the same handler.
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.SetAppearanceColor, Player.OnClientSetAppearance);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.AddItemsToPlayer, UIInventory.instance.OnClientAddPlayerItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.RemoveItemsFromPlayer, UIInventory.instance.OnClientRemovePlayerItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.LoadPlayerItems, UIInventory.instance.OnClientLoadPlayerItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.LoadPlayerItemVars, UIInventory.instance.OnClientLoadPlayerItemsVars);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ClientBuyItem, UITrade.instance.OnBuy);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ClientSellItem, UITrade.instance.OnSell);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ClientEquipItem, UIInventory.instance.OnClientEquipItem);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ClientUseItem, UIInventory.instance.OnClientUseItem);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ClientCraftItem, UICraft.instance.OnClientCraftItem);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.RefreshTrades, UITrade.instance.OnRefreshed);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.OnPlayerTrade, UIPlayerTrade.instance.OnClientPlayersTrade);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.AddBuildingItems, UIBuilding.instance.OnClientAddBuildingItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.RemoveBuildingItems, UIBuilding.instance.OnClientRemoveBuildingItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.LoadBuildingItems, UIBuilding.instance.OnClientLoadBuildingItems);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.BuildFromScheme, OnClientBuildFromScheme);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.LoadQuests, UIQuest.instance.OnClientLoadQuests);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.AddQuest, UIQuest.instance.OnClientAddQuest);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.AddSkill, OnClientAddSkill);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.UseSkill, OnClientUseSkill);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.DoAction, OnClientDoAction);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.FishAppeared, UIFishing.OnClientFishAppeared);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.ReceivedDamages, OnClientReceivedDamages);
      NetworkHandler.instance.client.RegisterHandler((short)MsgType.Projectile, OnClientProjectile);
      PlayerGroup.RegisterClientHandlers();
    }
  }

  /// <summary>
  /// iTween calls this by the name given in "onupdate" on each tween step, so renaming it breaks
  /// the camera zoom.
  /// </summary>
  private void SetCameraOrthographicSize(float value) {
    Camera.main.orthographicSize = value;
  }

  public void OnClientProjectile(NetworkMessage netMsg) {
    ProjectileMessage msg = netMsg.ReadMessage<ProjectileMessage>();
    GameObject target = ClientScene.FindLocalObject(msg.projectile);
    // An id that no longer matches a local object is ignored; otherwise velocity and position are
    // snapped to the server's values.
    if (target) {
      target.GetComponent<Rigidbody2D>().velocity = msg.velocity;
      target.transform.position = msg.position;
    }
  }

  public void OnClientReceivedDamages(NetworkMessage netMsg) {
    DamagesMessage msg = netMsg.ReadMessage<DamagesMessage>();
    GameObject target = ClientScene.FindLocalObject(msg.target);
    if (!target) return;
    
    // A critical hit by the local player zooms in and back out: with size 6, the first tween goes
    // to 5 over 0.5 s, and the second starts after 0.5 s and returns to 6.
    if (msg.critical && msg.player == Player.current.netId) {
      float currentSize = Camera.main.orthographicSize;
      iTween.ValueTo(this.gameObject, iTween.Hash("from", currentSize, "to", currentSize * 5 / 6 , "easeType", "easeOutExpo", "onupdate", "SetCameraOrthographicSize", "time", 0.5f));
      iTween.ValueTo(this.gameObject, iTween.Hash("from", currentSize * 5 / 6, "to", currentSize, "easeType", "easeOutExpo", "onupdate", "SetCameraOrthographicSize", "time", 0.5f, "delay", 0.5f));
    }
    
    // Zero or negative damage floats a gray miss text; otherwise the truncated amount shows in
    // red, so 12.7 shows as -12.
    if (msg.damages <= 0) {
      this.AddAnimatedText("raté...", Color.gray, target.transform, new Vector3(0, 1.15f, 0));
    } else {
      this.AddAnimatedText("-" + (int)msg.damages, Color.red, target.transform, new Vector3(0, 1.15f, 0));
    }
    
    // Chat lines are only written when the local player is the target or the attacker, and the
    // chat uses a threshold of below 1 to report a miss.
    if (target == Player.current.gameObject) {
      GameObject attacker = ClientScene.FindLocalObject(msg.player);
      if (msg.damages < 1) {
        UITchat.instance.AddTchatMessage("<color=#454545>" + attacker.name + "</color> rate son coup...", "fights", "");
      } else {
        UITchat.instance.AddTchatMessage("<color=red>" + attacker.name + "</color> vous inflige <color=red>" + (int)msg.damages + "</color> dégâts.", "fights", "");
      }
    } else {
      if (msg.player == Player.current.netId) {
        if (msg.damages < 1) {
          UITchat.instance.AddTchatMessage("<color=#454545>Vous ratez votre coup...</color>", "fights", "");
        } else {
          UITchat.instance.AddTchatMessage("Vous infligez <color=red>" + (int)msg.damages + "</color> dégâts à <color=red>" + target.name + "</color>", "fights", "");
        }
      }
    }
  }

  public void OnClientBuildFromScheme(NetworkMessage netMsg) {
    BuildFromSchemeMessage msg = netMsg.ReadMessage<BuildFromSchemeMessage>();
    // Results meant for other players are dropped; for the local player the result is only logged.
    if (msg.player != Player.current.netId) {
      return;
    }
    Debug.Log("client received details : " + msg.res);
  }

  public void OnClientMove(NetworkMessage netMsg) {
    MotionMessage msg = netMsg.ReadMessage<MotionMessage>();
    GameObject target = ClientScene.FindLocalObject(msg.entity);
    if (target) {
      Motion motion = target.GetComponent<Motion>();
      Rigidbody2D body = target.GetComponent<Rigidbody2D>();

      // The z coordinate is kept so the object's draw depth does not change.
      target.transform.position = new Vector3(msg.x, msg.y, target.transform.position.z);

      // A moving entity gets the server velocity and the animation for its orientation; a stopped
      // one has its velocity zeroed and its animation stopped.
      if (msg.move) {
        body.velocity = new Vector2(msg.xVelocity, msg.yVelocity);
        motion.ApplyMotionAnimation(msg.orientation);
      } else {
        body.velocity = new Vector2(0, 0);
        motion.StopMotionAnimation();
      }
    }
  }

  public void OnClientMoveTo(NetworkMessage netMsg) {
    MoveToMessage msg = netMsg.ReadMessage<MoveToMessage>();

    GameObject target = ClientScene.FindLocalObject(msg.entity);
    if (target) {
      Motion motion = target.GetComponent<Motion>();
      // The animation is stopped before the Motion component moves on to its next path step.
      motion.StopMotionAnimation();
      motion.GetNextPath();
    }
  }

  /// <summary>
  /// Every Skill under every root object of the active scene is scanned, and only the first one
  /// whose title and owner both match handles the effect.
  /// </summary>
  public void OnClientUseSkill(NetworkMessage netMsg) {
    UseSkillMessage msg = netMsg.ReadMessage<UseSkillMessage>();
    Scene scn = SceneManager.GetActiveScene();
    GameObject[] gObjects = scn.GetRootGameObjects();
    foreach (GameObject g in gObjects) {
      Skill[] skills = g.GetComponentsInChildren<Skill>();
      foreach (Skill skill in skills) {
        if (skill.title == msg.title && skill.owner == msg.user) {
          skill.OnClientEffect(msg);
          return;
        }
      }
    }
  }

  public void OnClientDoAction(NetworkMessage netMsg) {
    NetworkActionMessage msg = netMsg.ReadMessage<NetworkActionMessage>();
    ActionManager.instance.DoClientAction(msg.player, msg.actionId);
  }

  public void OnClientAddSkill(NetworkMessage netMsg) {
    AddSkillToPlayerMessage msg = netMsg.ReadMessage<AddSkillToPlayerMessage>();
    // Loads the prefab from Resources at Skills/ followed by the skill name; if no asset is found,
    // nothing is added and no notification shows.
    GameObject newSkillAsset = (GameObject)Resources.Load("Skills/"+msg.skill);
    if (newSkillAsset) {
      UISkill.instance.AddSkill(newSkillAsset.GetComponent<Skill>());
      UINotification.instance.AddSkill(msg.skill);
    }
  }

  public void SetCurrentMap(string areaName) {
    // The same area name returns early, so moving inside one area does not restart the fade.
    if (areaTitle.text == areaName) {
      return;
    }
    areaTitle.text = areaName;
    // A new area shows in opaque green and starts fading from delay 0.
    areaTitle.color = new Color32(0, 120, 0, 255);
    delay = 0;
  }

  void Update() {
    if (NetworkHandler.instance && !NetworkHandler.instance.isServer) {
      delay += Time.deltaTime;
      // Each frame moves the color delay × 0.001 of the way toward clear, so at 1 s it moves 0.1%
      // per frame and at 10 s it moves 1%, and the fade speeds up over time.
      areaTitle.color = Color.Lerp(areaTitle.color, Color.clear, delay * 0.001f);
    }
    
    // The menu opens when the button is released, but not while a text field is selected, so
    // typing does not trigger it.
    if (Input.GetButtonUp("ContextualMenu") && !instance.InputHasFocus()) {
      ShowContextMenu();
    }
  }

  /// <summary>
  /// Opens the inventory without toggling it and brings it to the front.
  /// </summary>
  public void ActivateInventory() {
    inventoryPanel.SetActive(true);
    inventoryPanel.transform.SetAsLastSibling();
  }

  public void ToggleOptions() {
    optionsPanel.SetActive(!optionsPanel.activeSelf);
    if (optionsPanel.activeSelf)
      optionsPanel.transform.SetAsLastSibling();
  }

  public void ToggleBugReportWindow() {
    // Opening or closing the bug report also closes the options panel.
    optionsPanel.SetActive(false);
    uiBugReport.SetActive(!uiBugReport.activeSelf);
  }

  public void GotoTestingForm() {
    Application.OpenURL("https://testing-form.example/viewform");
  }

  public void QuitApplication() {
    Application.Quit();
  }

  public void ToggleInventory() {
    // The shown item detail is cleared before the inventory closes.
    if (inventoryPanel.activeSelf) {
      UIItem.instance.UnsetItem();
    }
    inventoryPanel.SetActive(!inventoryPanel.activeSelf);
    if (inventoryPanel.activeSelf) {
      inventoryPanel.transform.SetAsLastSibling();
    }
    else {
      // Clearing the selection makes InputHasFocus false again and keeps keys from reaching a
      // hidden widget.
      EventSystem.current.SetSelectedGameObject(null);
    }
  }

  /// <summary>
  /// Flips the active state like ToggleSkillPanel, but always moves the panel to the front and
  /// leaves the selection untouched.
  /// </summary>
  public void ActivateSkillPanel() {
    skillPanel.gameObject.SetActive(!skillPanel.activeSelf);
    skillPanel.transform.SetAsLastSibling();
  }
  public void ToggleSkillPanel() {
    skillPanel.gameObject.SetActive(!skillPanel.activeSelf);
    if (skillPanel.activeSelf) {
      skillPanel.transform.SetAsLastSibling();
    } else {
      EventSystem.current.SetSelectedGameObject(null);
    }

  }
  public void ToggleQuestPanel() {
    questPanel.gameObject.SetActive(!questPanel.activeSelf);
    if (questPanel.activeSelf) {
      questPanel.transform.SetAsLastSibling();
    } else {
      EventSystem.current.SetSelectedGameObject(null);
    }
  }

  public void ToggleTchatPanel() {
    tchatPanel.gameObject.SetActive(!tchatPanel.activeSelf);
    if (tchatPanel.activeSelf) {
      tchatPanel.transform.SetAsLastSibling();
    } else {
      EventSystem.current.SetSelectedGameObject(null);
    }
  }

  public void CloseCraft() {
    UICraft.instance.gameObject.SetActive(false);
    // Hides the craft panel and also clears the shown item detail.
    UIItem.instance.UnsetItem();
  }

  /// <summary>
  /// The button text defaults to "crafter" when the caller gives none.
  /// </summary>
  public void SetActiveCraft(string craftTitle, string btnText = "crafter") {
    UICraft.instance.Load(craftTitle, btnText);
  }

  public void SetTalkMessage(string title, string msg) {
    UITalk.instance.gameObject.SetActive(true);
    // Clear runs before AddText so earlier dialogue is not kept, and the picture is reset to none.
    UITalk.instance.Clear();
    UITalk.instance.SetPicture(null);
    UITalk.instance.SetTitle(title);
    UITalk.instance.AddText(msg);
    UITalk.instance.transform.SetAsLastSibling();
  }

  public void CloseTalk() {
    UITalk.instance.gameObject.SetActive(false);
  }

  /// <summary>
  /// Creates a world-anchored bar under the Panel/Messages child, following target at offset; the
  /// prefab must have children named background and bar holding RawImages. The caller keeps the
  /// returned component to update value later.
  /// </summary>
  public UIProgressBar AddProgressBar(float value, float width, Color barColor, Color bgColor, GameObject target, Vector3 offset) {
    GameObject prevBar = Instantiate(progressBarPrefab, Vector3.zero, Quaternion.identity) as GameObject;
    // Passing false keeps the prefab's local layout instead of its world position.
    prevBar.transform.SetParent(this.transform.Find("Panel/Messages"), false);
    UIProgressBar indicator = prevBar.GetComponent<UIProgressBar>();
    indicator.anchoredTo = target.transform;
    indicator.anchorOffset = offset;
    indicator.value = value;
    indicator.barWidth = width;

    RawImage bg = indicator.transform.Find("background").GetComponent<RectTransform>().GetComponent<RawImage>();
    RawImage bar = indicator.transform.Find("bar").GetComponent<RectTransform>().GetComponent<RawImage>();
    bg.color = bgColor;
    bar.color = barColor;

    prevBar.SetActive(true);
    return indicator;
  }

  /// <summary>
  /// Same pattern as AddProgressBar for a floating text: it follows target at offset, and infinite
  /// and animated are passed straight to the UIAnimatedText component.
  /// </summary>
  public UIAnimatedText AddAnimatedText(string txt, Color color, Transform target, Vector3 offset, bool infinite = false, bool animated = true) {
    GameObject prevText = Instantiate(animatedTextPrefab, Vector3.zero, Quaternion.identity) as GameObject;
    prevText.transform.SetParent(this.transform.Find("Panel/Messages"), false);
    UIAnimatedText indicator = prevText.GetComponent<UIAnimatedText>();
    indicator.anchoredTo = target;
    indicator.endPosOffset = offset;
    indicator.infinite = infinite;
    indicator.animated = animated;
    Text text = prevText.GetComponent<Text>();
    text.text = txt;
    text.color = color;
    prevText.SetActive(true);
    return indicator;
  }

  public UIAnimatedIcon AddAnimatedIcon(Sprite sprite, Transform target, Vector3 offset, string title = null, float timeBeforeDestruction = 3) {
    GameObject go = Instantiate(animatedIconPrefab, Vector3.zero, Quaternion.identity) as GameObject;
    // With no target, the icon goes under effectsPanel rather than the world-anchored message
    // layer.
    if (target == null) {
      go.transform.SetParent(effectsPanel.transform, false);
    }
    else {
      go.transform.SetParent(this.transform.Find("Panel/Messages"), false);
    }
    
    UIAnimatedIcon indicator = go.GetComponent<UIAnimatedIcon>();
    indicator.anchoredTo = target;
    indicator.offset = offset;
    indicator.timeBeforeDestruction = timeBeforeDestruction;
    Image icon = go.GetComponent<Image>();
    icon.sprite = sprite;
    icon.preserveAspect = true;

    // A null sprite leaves the icon fully transparent instead of a white box.
    if (sprite) {
      icon.color = Color.white;
    }
    else {
      icon.color = Color.clear;
    }
    // Sized from the sprite after it is assigned, with its aspect ratio kept.
    icon.SetNativeSize();

    indicator.title = title;

    return indicator;
  }

  public bool InputHasFocus() {
    GameObject current = EventSystem.current.currentSelectedGameObject;
    // True only when the selected object carries an InputField.
    return current && current.GetComponent<InputField>() != null;
  }

  public void ShowContextMenu(string[] actions = null) {
    // Refreshes the field from its own UIContextMenu component before showing it; null actions
    // shows the menu's default actions.
    contextMenu = instance.contextMenu.GetComponent<UIContextMenu>();
    contextMenu.gameObject.SetActive(true);
    if (actions != null) {
      contextMenu.ShowActions(actions);
    } else {
      contextMenu.ShowActions();
    }
  }
  
  public void OnGUI()
  {
    // Nothing is drawn on a server or before the NetworkHandler exists.
    if (!NetworkHandler.instance || NetworkHandler.instance.isServer) {
      return;
    }
    if (Player.current != null) {
      playerHungerBar.gameObject.SetActive(true);
      playerThirstBar.gameObject.SetActive(true);
      playerKarmaBar.gameObject.SetActive(true);

      // Life and mana bars are 131 wide at full: life 50 of lifeMax 100 gives 65.5.
      playerLifeBar.sizeDelta  = new Vector2((Player.current.life * 131f / Player.current.lifeMax), playerLifeBar.sizeDelta.y);
      playerManaBar.sizeDelta  = new Vector2((Player.current.mana * 131f / Player.current.manaMax), playerManaBar.sizeDelta.y);

      // The karma bar is 147 wide with its midpoint at 73.5 for karma 0; positive karma of 50
      // gives 110.25, and negative karma of -50 gives 36.75.
      playerKarmaBar.sizeDelta  = new Vector2((73.5f + Player.current.karma * 73.5f / 100f), playerKarmaBar.sizeDelta.y);
      // Hunger and thirst are scaled from 0–100 to a width of 147, so 40 gives 58.8.
      playerHungerBar.sizeDelta = new Vector2(Player.current.hunger * 147f / 100, playerHungerBar.sizeDelta.y);
      playerThirstBar.sizeDelta = new Vector2(Player.current.thirst * 147f / 100, playerThirstBar.sizeDelta.y);
      if (!Player.current.isDead) {
        // The timestamp is multiplied by 4.5, so the game clock runs 4.5 times faster than real
        // time; 18:00:00 gives intraday 0.75.
        DateTime dt = Util.TimestampToDateTime(Util.GetTimestamp() * 4.5);
        intraday = (dt.Hour / 24f) + (dt.Minute / 1440f) + (dt.Second / 1440f / 60);
        Color color = Color.clear;
        // The texture is sampled down its first column and mirrored around midday: with height 64,
        // intraday 0.25 reads row 16, and intraday 0.75 reads 64 − 48 = 16, the same row.
        if (intraday < 0.5f) {
          color = sunEffect.GetPixel(0, (int)(sunEffect.height * intraday));
        } else {
          color = sunEffect.GetPixel(0, sunEffect.height - (int)(sunEffect.height * intraday));
        }
        sun.color = color;
      } else {
        // A dead player sees no sunlight tint.
        sun.color = Color.clear;
      }
    } else {
      // Without a current player, only the hunger, thirst and karma bars are hidden; the life and
      // mana bars stay as they are.
      playerHungerBar.gameObject.SetActive(false);
      playerThirstBar.gameObject.SetActive(false);
      playerKarmaBar.gameObject.SetActive(false);
    }
  }

}
