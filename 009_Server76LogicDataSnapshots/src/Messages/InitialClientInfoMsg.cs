/*
 * Packs the client's starting information: character id, server clock values, location, position
 * and heading, two character-creation flags, and several identifiers ending with the world type
 * and peer number. Fields are read and written in one fixed order, with the position split into
 * three floats and the world type narrowed to a byte. A new field must go in the same place on
 * both sides, or every later field shifts.
 */
using System.Numerics;

using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.InitialClientInfoMsg)]
public class InitialClientInfoMsg : BaseGameNetworkMessage
{
    public uint PlayerCharacterId { get; set; }

    public float ServerHour { get; set; }
    public uint ServerTime { get; set; }

    public uint LocationId { get; set; }
    public Vector3 Position { get; set; }
    public float Heading { get; set; }
    public bool NewCharacter { get; set; }
    public bool InCharGen { get; set; }

    public byte VisitorType { get; set; }
    public uint QuickplayKeyword { get; set; }
    public WorldTypes WorldType { get; set; }
    public uint PeerNumber { get; set; }

    public InitialClientInfoMsg(BitStream reader) : base(reader)
    {
        PlayerCharacterId = reader.ReadUInt32();
        ServerHour = reader.ReadFloat();
        ServerTime = reader.ReadUInt32();
        LocationId = reader.ReadUInt32();
        // The three floats are read as X, Y and Z in argument order, which matches the order in
        // which GetBytes writes Position.X, Y and Z.
        Position = new Vector3(
            reader.ReadFloat(),
            reader.ReadFloat(),
            reader.ReadFloat()
        );
        Heading = reader.ReadFloat();
        NewCharacter = reader.ReadBit();
        InCharGen = reader.ReadBit();
        VisitorType = reader.ReadByte();
        QuickplayKeyword = reader.ReadUInt32();
        // The enum travels as one byte, so a WorldTypes value above 255 would be narrowed when
        // written. An unknown byte still casts to an unnamed enum value.
        WorldType = (WorldTypes)reader.ReadByte();
        PeerNumber = reader.ReadUInt32();
    }

    public InitialClientInfoMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteUInt32(PlayerCharacterId);
        writer.WriteFloat(ServerHour);
        writer.WriteUInt32(ServerTime);
        writer.WriteUInt32(LocationId);
        writer.WriteFloat(Position.X);
        writer.WriteFloat(Position.Y);
        writer.WriteFloat(Position.Z);
        writer.WriteFloat(Heading);
        writer.WriteBit(NewCharacter);
        writer.WriteBit(InCharGen);
        writer.WriteByte(VisitorType);
        writer.WriteUInt32(QuickplayKeyword);
        writer.WriteByte((byte)WorldType);
        writer.WriteUInt32(PeerNumber);

        return writer.GetBytes();
    }
}
