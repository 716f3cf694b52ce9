/*
 * Keeps each player's quest progress on the server as `quest` elements (a `name` and a numeric
 * `step` attribute) inside the player's XmlDocument in `Game.players`, keyed by connection id. The
 * server handlers read, add or advance these elements, then send the client either an add message
 * or a load message of parallel quest and step arrays. On the client, those messages go through
 * `SetQuest`, which tracks quest names in `activeQuests` and shows or hides the matching
 * `UIQuestItem` children. `SetCurrent` then writes the chosen quest's title, description and steps
 * into the text fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Xml;

public class UIQuest : MonoBehaviour {
    public static UIQuest instance;
    public Text questTitle;
    public Text questDescription;
    public GameObject slotQuests;
    public List<string> activeQuests;

    /// <summary>
    /// Sets the static `instance` and the empty `activeQuests` list when the component is
    /// constructed, before any client handler can call `SetQuest`.
    /// </summary>
    UIQuest() {
        instance = this;
        activeQuests = new List<string>();
    }

    public static void OnServerLoadPlayerQuests(NetworkMessage netMsg) {
        var message = netMsg.ReadMessage<LoadPlayerQuestsMessage>();
        var id = netMsg.conn.connectionId;
        // Every `quest` element in the player's document becomes one entry, in document order.
        XmlNodeList lstQuests = ((XmlDocument)Game.players[id]).GetElementsByTagName("quest");
        List<string> quests = new List<string>();
        List<int> questsStep = new List<int>();
        foreach (XmlNode quest in lstQuests) {
            quests.Add(quest.Attributes["name"].Value);
            questsStep.Add(System.Convert.ToInt32(quest.Attributes["step"].Value));
        }
        // Both arrays share the same order, so `quests[i]` goes with `questsStep[i]`.
        message.quests = quests.ToArray();
        message.questsStep = questsStep.ToArray();
        NetworkServer.SendToClient(id, (short)Game.MessagesType.LoadQuest, message);
    }

    public static void ServerSetQuestStepToPlayer(NetworkConnection conn, string quest, int step) {
        var id = conn.connectionId;
        XmlNodeList quests = ((XmlDocument)Game.players[id]).GetElementsByTagName("quest");
        foreach (XmlNode q in quests) {
            // Each element whose name matches is updated and sent as its own one-entry load
            // message; with no match, nothing changes and nothing is sent.
            if (q.Attributes["name"].Value == quest) {
                q.Attributes["step"].Value = step.ToString();
                var message = new LoadPlayerQuestsMessage() {
                    quests = new string[] { quest },
                    questsStep = new int[] { step }
                };
                NetworkServer.SendToClient(conn.connectionId, (short)Game.MessagesType.LoadQuest, message);
            }
        }
    }

    /// <summary>
    /// A `step` of -1 matches the quest at any step.
    /// </summary>
    public static bool ServerPlayerHasQuest(NetworkConnection conn, string quest, int step = -1) {
        var id = conn.connectionId;
        XmlNodeList quests = ((XmlDocument)Game.players[id]).GetElementsByTagName("quest");
        foreach (XmlNode q in quests) {
            if (q.Attributes["name"].Value == quest) {
                // Compares as text, so step 2 matches only an attribute of exactly "2".
                if (step == -1 || step.ToString() == q.Attributes["step"].Value) {
                    return true;
                }
            }
        }
        return false;
    }

    public static void ServerAddQuestToPlayer(NetworkConnection conn, string quest) {
        var id = conn.connectionId;
        XmlDocument doc = ((XmlDocument)Game.players[id]);
        XmlNodeList nodes = doc.GetElementsByTagName("quests");
        XmlNodeList quests = doc.GetElementsByTagName("quest");
        // A quest the player already has is left as it is, with no message sent.
        foreach (XmlNode q in quests) {
            if (q.Attributes["name"].Value == quest) {
                return;
            }
        }
        XmlNode node = doc.CreateNode(XmlNodeType.Element, "quest", "");
        XmlAttribute name = doc.CreateAttribute("name");
        name.Value = quest;
        node.Attributes.Append(name);
        XmlAttribute step = doc.CreateAttribute("step");
        step.Value = "0";
        node.Attributes.Append(step);
        // The new quest starts at step "0" and goes under the first `quests` element.
        nodes[0].AppendChild(node);
        var message = new AddQuestToPlayerMessage() {
            quest = quest
        };
        NetworkServer.SendToClient(conn.connectionId, (short)Game.MessagesType.AddQuest, message);
    }

    public void Open() {
        gameObject.SetActive(true);
    }

    public void Close() {
        gameObject.SetActive(false);
    }

    public void SetQuest(string questName, int step) {
        if (!activeQuests.Contains(questName)) {
            activeQuests.Add(questName);
        }

        foreach (UIQuestItem qi in GetComponentsInChildren<UIQuestItem>(true)) {
            if (qi.name == questName) {
                qi.transform.parent.gameObject.SetActive(true);
                qi.step = step;
                // A quest counts as finished once `step` reaches `steps.Count`, and then its item
                // is hidden. With 3 steps, step 3 hides it.
                qi.gameObject.SetActive(qi.step < qi.steps.Count);
                return;
            }
        }
    }

    public void ToggleTrame(GameObject trame) {
        foreach (UIQuestItem qi in trame.GetComponentsInChildren<UIQuestItem>(true)) {
            // Only items whose quest is active and not yet finished are toggled.
            if (!(activeQuests.Contains(qi.name) && qi.step < qi.steps.Count)) {
                continue;
            }
            qi.gameObject.SetActive(!qi.gameObject.activeSelf);
        }
    }

    public void SetCurrent(UIQuestItem item) {
        questTitle.text = item.title;
        questDescription.text = item.description;
        var c = 0;
        foreach (string step in item.steps) {
            // Lists the steps only up to the current one. With `item.step` 1, step 0 is grey, step
            // 1 is plain, and the loop returns when `c` is 2.
            if (c > item.step) {
                return;
            }
            if (c == item.step) {
                questDescription.text += "\n" + step;
            }
            else {
                questDescription.text += "\n<color=grey>" + step + "</color>";
            }
            c++;
        }
    }

    public void SetCurrent(string name) {
        // Only grandchildren of `slotQuests` are searched, and the first one with that name is
        // used.
        foreach (Transform t in slotQuests.transform) {
            foreach (Transform q in t.transform) {
                if (q.name == name) {
                    var questItem = q.GetComponent<UIQuestItem>();
                    SetCurrent(questItem);
                    return;
                }
            }
        }
    }

    public void OnClientAddQuest(NetworkMessage netMsg) {
        var message = netMsg.ReadMessage<AddQuestToPlayerMessage>();
        SetQuest(message.quest, 0);
    }

    public void OnClientLoadQuests(NetworkMessage netMsg) {
        var message = netMsg.ReadMessage<LoadPlayerQuestsMessage>();
        var c = 0;
        foreach (string quest in message.quests) {
            SetQuest(quest, message.questsStep[c]);
            c++;
        }
        // The last quest in the message becomes the one shown.
        if (message.quests.Length > 0) {
            SetCurrent(message.quests[message.quests.Length - 1]);
        }
    }
}
