/*
 * Carries a chat line, its channel and the sender's network id. Serialize and Deserialize must
 * keep the same field order: message, channel, sender.
 */
using UnityEngine;
using UnityEngine.Networking;

 class ChatMessage : MessageBase
{
    public ChatMessage() { }
    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(message);
        writer.Write(channel);
        writer.Write(sender);
    }
    public override void Deserialize(NetworkReader reader)
    {
        message = reader.ReadString();
        channel = reader.ReadString();
        sender = reader.ReadNetworkId();
    }

    public string message;
    public string channel;
    public NetworkInstanceId sender;
}
