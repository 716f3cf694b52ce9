/*
 * Network message payloads for loading, adding, removing and equipping player items and item
 * variables, built on UNet's MessageBase. Only LoadPlayerItemsMessage and EquipItemMessage
 * override Serialize and Deserialize, and each reads its fields back in the same order it writes
 * them.
 */
using UnityEngine.Networking;

public class LoadPlayerItemsMessage : MessageBase
{
  public uint cid;

  public LoadPlayerItemsMessage() {}

  public override void Serialize (NetworkWriter writer)
  {
    // Packed encoding writes small ids in fewer bytes, and Deserialize must read it back with
    // ReadPackedUInt32.
    writer.WritePackedUInt32(cid);
  }
  public override void Deserialize (NetworkReader reader)
  {
    cid = reader.ReadPackedUInt32();
  }
}

public class AddItemsToPlayerMessage : MessageBase
{
  public uint cid;
  public string[] items;
  public int[] qties;
  public bool[] equiped;
  public string[] obtainedAt;

  public AddItemsToPlayerMessage() {}
}

public class LoadItemVarsMessage : MessageBase
{
  public string item;
  public int offset;
  public string[] variableKeys;
  public string[] variableValues;
  /// <summary>
  /// Defaults to true, so a message built without setting it asks for erasing.
  /// </summary>
  public bool erase = true;

  public LoadItemVarsMessage() {}
}

public class SetItemVarsMessage : MessageBase
{
  public string item;
  public string[] variableKeys;
  public string[] variableValues;

  public SetItemVarsMessage() {}
}

public class RemoveItemsFromPlayerMessage : MessageBase
{
  public uint cid;
  public string[] items;
  public int[] qties;
  /// <summary>
  /// Defaults to true, so equipped items may be removed unless a sender sets it to false.
  /// </summary>
  public bool allowEquiped = true;

  public RemoveItemsFromPlayerMessage() {}
}

public class EquipItemMessage : MessageBase
{
  public NetworkInstanceId player;
  public string item;
  public int offset;
  public bool equiped;

  public EquipItemMessage() {}

  /// <summary>
  /// Field order here must match Deserialize exactly.
  /// </summary>
  public override void Serialize (NetworkWriter writer)
  {
    writer.Write(player);
    writer.Write(item);
    // A negative offset still round-trips, since -1 becomes 4294967295 here and the int cast in
    // Deserialize turns it back into -1.
    writer.WritePackedUInt32((uint)offset);
    writer.Write(equiped);
  }
  public override void Deserialize (NetworkReader reader)
  {
    player = reader.ReadNetworkId();
    item = reader.ReadString();
    offset = (int)reader.ReadPackedUInt32();
    equiped = reader.ReadBoolean();
  }
}
