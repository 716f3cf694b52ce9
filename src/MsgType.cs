/// <summary>
/// Numbers of messages, named as the client registers its handlers for them (UIGame); several also go
/// from the client to the server. Declared in the global namespace, so it is the one found before
/// UnityEngine.Networking.MsgType.
/// </summary>
public enum MsgType : short
{
    MoveYourEntity = 500,
    MoveTo = 501,
    SetAppearance = 1500,
    SetAppearanceColor = 1501,
    AddItemsToPlayer = 2000,
    RemoveItemsFromPlayer = 2001,
    LoadPlayerItems = 2003,
    LoadPlayerItemVars = 2005,
    ClientBuyItem = 2010,
    ClientSellItem = 2011,
    ClientEquipItem = 2020,
    ClientUseItem = 2030,
    ClientCraftItem = 2040,
    RefreshTrades = 2100,
    OnPlayerTrade = 2110,
    AddBuildingItems = 2200,
    RemoveBuildingItems = 2201,
    LoadBuildingItems = 2203,
    BuildFromScheme = 2500,
    LoadQuests = 3001,
    AddQuest = 3002,
    AddSkill = 4000,
    UseSkill = 4100,
    DoAction = 5000,
    FishAppeared = 5001,
    ReceivedDamages = 6000,
    Projectile = 6001
}
