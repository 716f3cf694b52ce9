/*
 * Syncs a projectile's position and velocity by its network id. Deserialize reads the fields in
 * the same order that Serialize writes them.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ProjectileMessage : MessageBase
{
    public NetworkInstanceId projectile;
    public Vector2 position;
    public Vector2 velocity;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(projectile);
        writer.Write(position);
        writer.Write(velocity);
    }

    public override void Deserialize(NetworkReader reader)
    {
        projectile = reader.ReadNetworkId();
        position = reader.ReadVector2();
        velocity = reader.ReadVector2();
    }
}
