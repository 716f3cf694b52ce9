/*
 * Inspector-edited quest entry holding a title, description, per-step texts and the index of the
 * current step.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UIQuestItem : MonoBehaviour {
    [Tooltip("Titre de la quête")]
    public string title;

    [Multiline(8), Tooltip("Description de la quête")]
    public string description;

    [Tooltip("Texte pour chaque étape")]
    public List<string> steps;

    [Tooltip("Etape de la quête en cours")]
    public int step;
    
}
