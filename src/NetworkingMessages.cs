/*
 * Request and reply messages for account and character actions; the client fills its input fields
 * and the same message type returns with res set, and SelectCharacterMessage also carries cid and
 * ts.
 */
using UnityEngine.Networking;

public class RegisterMessage : MessageBase {
    public string username;
    public string password;
    public string ivs;
    public string email;

    public string res;
}

public class DeleteCharacterMessage : MessageBase {
    public string uid;
    public string ivs;
    public string cName;

    public string res;
}

public class CharacterListMessage : MessageBase {
    public string uid;
    public string ivs;

    public string res;
}

public class SelectCharacterMessage : MessageBase {
    public string uid;
    public string ivs;

    public uint cid;

    public string res;
    public int ts;
}
