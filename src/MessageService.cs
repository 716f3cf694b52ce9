/// <summary>
/// Numbers of the item drop and building repair messages.
/// </summary>
public enum MessageService : short
{
    OnDropItems = 2002,
    OnClientRepairBuilding = 2501
}
