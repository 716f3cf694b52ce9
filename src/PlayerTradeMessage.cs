/*
 * Holds the state of a two-player trade as a network message: item names and quantity arrays for
 * each side, a finished flag per player, and a closed flag.
 */
using UnityEngine;
using UnityEngine.Networking;

public class PlayerTradeMessage : MessageBase {
    public NetworkInstanceId player;
    public NetworkInstanceId otherPlayer;
    public string[] playerItems;
    public int[] playerQties;
    public string[] otherPlayerItems;
    public int[] otherPlayerQties;
    public bool firstPlayerFinished;
    public bool secondPlayerFinished;
    public bool closed;
}
