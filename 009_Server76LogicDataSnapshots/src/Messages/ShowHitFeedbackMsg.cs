/*
 * Reports hit feedback by wrapping one HitData record. HitData decodes its fields from a BitStream
 * in a fixed order that mixes full 32-bit words, floats and narrow bit fields, and WriteBytes
 * emits the same sequence. The message's constructor and GetBytes simply delegate to these two.
 * Any field added on one side must be added at the same spot on the other.
 */
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.ShowHitFeedbackMsg)]
public class ShowHitFeedbackMsg : BaseGameNetworkMessage
{
    public HitData Hit { get; set; }
    
    public ShowHitFeedbackMsg(BitStream reader) : base(reader)
    {
        Hit = new HitData(reader);
        
    }

	/// <summary>
	/// Hit is a struct, so here it holds its default value rather than null, and GetBytes can call
	/// WriteBytes without a null check.
	/// </summary>
	public ShowHitFeedbackMsg(): base() {
	}
    
    public override byte[] GetBytes()
    {
        var bs = CreateStream();
        Hit.WriteBytes(bs);
        
        return bs.GetBytes();
    }
    
    /// <summary>
    /// This is a value type, so assigning Hit or passing it copies every field.
    /// </summary>
    public struct HitData
    {
        public uint entityId { get; set; }
        public byte HitDataInitializationType { get; set; }
        public uint uiWeaponServerID { get; set; }
        public uint HitEffectID { get; set; }
        public uint uEquipIndex { get; set; }
        public byte BGSBodyPartDefsLIMB_ENUM { get; set; }
        public byte uAckIndex { get; set; }
        public byte uFireID { get; set; }
        public bool bPredictedKill { get; set; }
        public float fHealthDamage { get; set; }
        public float fTotalDamage { get; set; }
        public float fResistedPhysicalDamage { get; set; }
        public float fResistedTypedDamage { get; set; }
        public float fTargetedLimbDamage { get; set; }
        public float fSneakAttackBonus { get; set; }
        public int STAGGER_MAGNITUDE { get; set; }
        public uint uTimeStamp { get; set; }
        public uint uiFlags { get; set; }
        
        public HitData(BitStream reader)
        {
            entityId = reader.ReadUInt32();
            // Only 3 bits are used on the wire, so this value runs from 0 to 7.
            HitDataInitializationType = reader.ReadByte(3);
            uiWeaponServerID = reader.ReadUInt32();
            HitEffectID = reader.ReadUInt32();
            uEquipIndex = reader.ReadUInt32();
            // Five bits hold the limb value minus one: a wire value of 0 becomes 1 and 31 becomes
            // 32. WriteBytes subtracts the one again.
            BGSBodyPartDefsLIMB_ENUM = (byte)(reader.ReadByte(5) + 1);
            uAckIndex = reader.ReadByte();
            uFireID = reader.ReadByte();
            bPredictedKill = reader.ReadBit();
            fHealthDamage = reader.ReadFloat();
            fTotalDamage = reader.ReadFloat();
            fResistedPhysicalDamage = reader.ReadFloat();
            fResistedTypedDamage = reader.ReadFloat();
            fTargetedLimbDamage = reader.ReadFloat();
            fSneakAttackBonus = reader.ReadFloat();
            // Read from a 3-bit field, and WriteBytes uses the same width.
            STAGGER_MAGNITUDE = reader.ReadInt(3);
            uTimeStamp = reader.ReadUInt32();
            uiFlags = reader.ReadUInt32();
        }
        
        public void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(entityId);
            bs.WriteByte(HitDataInitializationType, 3);
            bs.WriteUInt32(uiWeaponServerID);
            bs.WriteUInt32(HitEffectID);
            bs.WriteUInt32(uEquipIndex);
            // Undoes the +1 applied when reading, so a limb value of 4 goes out as 3.
            bs.WriteByte((byte)(BGSBodyPartDefsLIMB_ENUM - 1), 5);
            bs.WriteByte(uAckIndex);
            bs.WriteByte(uFireID);
            bs.WriteBit(bPredictedKill);
            bs.WriteFloat(fHealthDamage);
            bs.WriteFloat(fTotalDamage);
            bs.WriteFloat(fResistedPhysicalDamage);
            bs.WriteFloat(fResistedTypedDamage);
            bs.WriteFloat(fTargetedLimbDamage);
            bs.WriteFloat(fSneakAttackBonus);
            bs.WriteInt(STAGGER_MAGNITUDE, 3);
            bs.WriteUInt32(uTimeStamp);
            bs.WriteUInt32(uiFlags);
        }
    }
}
