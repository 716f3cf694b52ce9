/*
 * Carries login credentials and the server's result string as a network message; Serialize and
 * Deserialize handle the four strings in one fixed order, which both ends must keep matched.
 */
using UnityEngine;
using UnityEngine.Networking;

public class LoginMessage : MessageBase {
    public string username;
    public string password;
    public string ivs;
    public string res;

    public override void Serialize(NetworkWriter writer) {
        writer.Write(username);
        writer.Write(password);
        writer.Write(ivs);
        writer.Write(res);
    }

    public override void Deserialize(NetworkReader reader) {
        username = reader.ReadString();
        password = reader.ReadString();
        ivs = reader.ReadString();
        res = reader.ReadString();
    }
}
