/*
 * Network message pairing a cid with a quest name.
 */
using UnityEngine.Networking;

public class AddQuestToPlayerMessage : MessageBase {
    public uint cid;
    public string quest;
}
