/*
 * Runs a conversation panel with a title, an optional picture and a scrolling list of text lines
 * and clickable choices added as children of the content object. The constructor stores the latest
 * instance in a static field for global access. Close hands off to UIGame.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class UITalk : MonoBehaviour
{
    public static UITalk instance;

    public Text titleText;
    public GameObject content;
    public Scrollbar scrollBar;
    public GameObject textPrefab;
    public GameObject choicePrefab;
    public Image pictureSlot;

    UITalk()
    {
        instance = this;
    }

    public void Clear()
    {
        foreach (Transform t in content.transform)
        {
            Destroy(t.gameObject);
        }

        Canvas.ForceUpdateCanvases();
        // Canvas updates on both sides apply the scrollbar reset to the freshly rebuilt layout.
        scrollBar.value = 1;
        Canvas.ForceUpdateCanvases();
    }

    public void SetTitle(string title)
    {
        titleText.text = title;
    }

    public void SetPicture(Sprite picture)
    {
        // A null sprite hides the slot rather than showing an empty image.
        pictureSlot.enabled = (picture != null);
        pictureSlot.sprite = picture;
    }

    public void AddText(string txt)
    {
        var go = GameObject.Instantiate(textPrefab, Vector3.zero, Quaternion.identity);
        go.GetComponent<Text>().text = txt;
        go.transform.SetParent(content.transform, false);
    }

    public void AddChoice(string choice, string txt, Action<string> action)
    {
        var go = GameObject.Instantiate(choicePrefab, Vector3.zero, Quaternion.identity);
        go.GetComponent<Text>().text = txt;
        go.transform.SetParent(content.transform, false);

        if (action != null)
        {
            // The lambda captures the choice key, so the callback receives that key rather than
            // the displayed text.
            go.GetComponent<Button>().onClick.AddListener(() => { action(choice); });
        }
    }

    public void Close()
    {
        UIGame.instance.CloseTalk();
    }
}
