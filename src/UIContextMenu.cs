using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Contextual menu of the HUD (UIGame.contextMenu). Scripts near the player add their actions
/// (label and callback) when the "ContextualMenu" key is released, and UIGame shows the menu: one
/// button per action. A menu left with no action closes itself.
/// </summary>
public class UIContextMenu : MonoBehaviour {
    [Tooltip("Bouton d'une action (un Button avec un Text enfant)")]
    public GameObject actionButtonPrefab;
    [Tooltip("Parent des boutons d'action")]
    public Transform actionsContainer;

    /// <summary>Actions in the order they were added.</summary>
    private readonly List<string> labels = new List<string>();
    private readonly Dictionary<string, UnityAction> callbacks = new Dictionary<string, UnityAction>();
    private readonly List<GameObject> buttons = new List<GameObject>();
    /// <summary>Labels the menu was asked to show; null shows every action.</summary>
    private string[] shownLabels = null;
    /// <summary>True from ShowActions until the menu's next Update.</summary>
    private bool justShown = false;

    /// <summary>
    /// Adds an action; an action with the same label is replaced. An open menu shows it at once.
    /// </summary>
    public void AddAction(string label, UnityAction callback) {
        if (!callbacks.ContainsKey(label)) {
            labels.Add(label);
        }
        callbacks[label] = callback;
        if (gameObject.activeSelf) Refresh();
    }

    /// <summary>
    /// Removes the action with this label, if any.
    /// </summary>
    public void RemoveAction(string label) {
        if (!callbacks.Remove(label)) return;
        labels.Remove(label);
        if (gameObject.activeSelf) Refresh();
    }

    /// <summary>
    /// Removes every action.
    /// </summary>
    public void ClearActions() {
        labels.Clear();
        callbacks.Clear();
        Refresh();
    }

    /// <summary>
    /// Shows a button for every action.
    /// </summary>
    public void ShowActions() {
        shownLabels = null;
        justShown = true;
        Refresh();
    }

    /// <summary>
    /// Shows a button only for the actions with these labels, in the menu's order.
    /// </summary>
    public void ShowActions(string[] actions) {
        shownLabels = actions;
        justShown = true;
        Refresh();
    }

    /// <summary>
    /// Closes the menu when it has nothing to offer. Not in the frame it opens, because the
    /// scripts that fill the menu may run after the one that opens it.
    /// </summary>
    void Update() {
        if (justShown) {
            justShown = false;
            return;
        }
        if (buttons.Count == 0) {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds the buttons from the actions to show.
    /// </summary>
    void Refresh() {
        foreach (GameObject button in buttons) {
            Destroy(button);
        }
        buttons.Clear();

        foreach (string label in labels) {
            if (shownLabels != null && System.Array.IndexOf(shownLabels, label) < 0) continue;
            UnityAction callback = callbacks[label];
            GameObject go = Instantiate(actionButtonPrefab, Vector3.zero, Quaternion.identity) as GameObject;
            go.name = label;
            go.transform.SetParent(actionsContainer ? actionsContainer : transform, false);
            go.GetComponentInChildren<Text>().text = label;
            go.GetComponent<Button>().onClick.AddListener(() => {
                gameObject.SetActive(false);
                callback();
            });
            go.SetActive(true);
            buttons.Add(go);
        }
    }
}
