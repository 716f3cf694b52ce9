/// <summary>
/// Numbers of the messages that go both ways between a client and the server.
/// </summary>
public enum CustomMsgType : short
{
    Register = 1002,
    PlayersTrade = 2110,
    DIALOG = 3000
}
