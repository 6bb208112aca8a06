/*
 * Carries an experience update for the HUD: one presence bit, then a 14-bit level and two 32-bit
 * floats only when that bit is set. The reading constructor and GetBytes handle the fields in the
 * same order. On both sides the flag decides whether anything follows it.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;


namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HUDExperienceUpdateEventMsg)]
public class HUDExperienceUpdateEventMsg : BaseGameNetworkMessage
{
    public bool HasValue { get; set; }
    public uint PlayerLevel { get; set; } // 14 bits
    public float InitialExperiencePoints { get; set; }
    public float ExperiencePointsAdded { get; set; }

    public HUDExperienceUpdateEventMsg(BitStream reader) : base(reader)
    {
        HasValue = reader.ReadBit();

        // When the flag is clear, nothing more is read, and the three value properties keep their
        // defaults of 0.
        if (HasValue)
        {
            PlayerLevel = reader.ReadUInt(14);
            InitialExperiencePoints = reader.ReadFloat();
            ExperiencePointsAdded = reader.ReadFloat();
        }
    }

    public HUDExperienceUpdateEventMsg()
    {
    }

    public HUDExperienceUpdateEventMsg(bool hasValue, uint playerLevel, float initialExperiencePoints, float experiencePointsAdded)
    {
        HasValue = hasValue;
        PlayerLevel = playerLevel;
        InitialExperiencePoints = initialExperiencePoints;
        ExperiencePointsAdded = experiencePointsAdded;
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteBit(HasValue);

        // PlayerLevel has to fit in the 14-bit field, which holds 0 to 16383.
        if (HasValue)
        {
            writer.WriteUInt(PlayerLevel, 14);
            writer.WriteFloat(InitialExperiencePoints);
            writer.WriteFloat(ExperiencePointsAdded);
        }

        return writer.GetBytes();
    }
}
