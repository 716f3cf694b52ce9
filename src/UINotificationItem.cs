/*
 * Shows a notification's text and optional icon, then destroys its own GameObject once more than
 * five seconds of scaled frame time have passed.
 */
using UnityEngine;
using UnityEngine.UI;

public class UINotificationItem : MonoBehaviour
{
    public Image icon;

    public Text text;

    private float timer;
    
    private void Start()
    {
        
    }

    public void SetText(string txt)
    {
        this.text.text=txt;
    }
    public void SetIcon(Sprite icon)
    {
        // A null sprite leaves the Image enabled but transparent.
        if(icon==null)
        {
            this.icon.color=Color.clear;
            return;
        }
        this.icon.sprite=icon;
        this.icon.color=Color.white;
        this.icon.preserveAspect = true;

    }
    void Update()
    {
        // Time.deltaTime stops advancing when Time.timeScale is zero, so a paused game keeps the
        // notification alive.
        timer+=Time.deltaTime;
        if(timer>5.0f)
        {
            GameObject.Destroy(this.gameObject);
        }
    }
}
