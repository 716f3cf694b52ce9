/*
 * Network message carrying quest names with an int array named questsStep.
 */
using UnityEngine;
using UnityEngine.Networking;

public class LoadPlayerQuestsMessage : MessageBase {
    public string[] quests;
    public int[] questsStep;
}
