/*
 * Sends a chain explosion as six fields in a fixed order: two indices handled by dedicated read
 * and write helpers, three 32-bit entity ids and an origin vector. The stream carries no field
 * tags, so the reading constructor and GetBytes must visit the fields in exactly the same order.
 */
using System.Numerics;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.CreateChainExplosionMessageServer)]
internal class CreateChainExplosionMessageServer : BaseGameNetworkMessage
{
    public uint ExplosionFormID { get; set; }

    public uint ProjectileFormID { get; set; }

    public uint OwnerEntityId { get; set; }

    public uint ExplodedEntityId { get; set; }

    public uint SpawnEntityId { get; set; }

    public Vector3 Origin { get; set; }

    public CreateChainExplosionMessageServer(BitStream reader) : base(reader)
    {
        // The base constructor always runs first with this same reader, so these reads pick up
        // wherever it left the stream.
        ExplosionFormID = reader.ReadExplosionIndex();
        ProjectileFormID = reader.ReadProjectileIndex();
        OwnerEntityId = reader.ReadUInt32();
        ExplodedEntityId = reader.ReadUInt32();
        SpawnEntityId = reader.ReadUInt32();
        Origin = reader.ReadVector3();
    }

    public CreateChainExplosionMessageServer()
    {
    }

    public override byte[] GetBytes()
    {
        BitStream bitStream = CreateStream();
        bitStream.WriteExplosionIndex(ExplosionFormID);
        bitStream.WriteProjectileIndex(ProjectileFormID);
        bitStream.WriteUInt32(OwnerEntityId);
        bitStream.WriteUInt32(ExplodedEntityId);
        bitStream.WriteUInt32(SpawnEntityId);
        bitStream.WriteVector3(Origin);
        return bitStream.GetBytes();
    }
}
