/*
 * Holds an actor's behavior state for snapshot traffic and converts it to and from a BitStream.
 * The BitStream constructor reads every field in a fixed order, and GetBytes writes them back in
 * that same order, so the two must always be edited together. Most properties are plain data. The
 * sequence helpers keep NetAction_SequenceId and LookingAction_SequenceId counting in a 1..255
 * cycle, where 0 means cleared. The parameterless constructor leaves default values for code that
 * builds the component locally before writing it.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes
{
    public class ActorBehaviorComponent
    {
        public uint TimeStamp { get; set;}
        public Vector3 RelativeLookAtPos { get; set;}
        public bool LookatEnabled { get; set;}
        public Vector3 RelativeDirectAtPos { get; set;}
        public bool DirectAtEnabled { get; set;}
        public uint NetAction_ActionId { get; set;}
        public uint NetAction_IdleFormID { get; set;}
        public uint NetAction_AnimEventId { get; set;}
        /// <summary>
        /// Starts at 1023 only for objects made with the parameterless constructor; the stream
        /// constructor overwrites it with the 10-bit value read from the wire.
        /// </summary>
        public int NetAction_AnimEventIndex { get; set; } = 1023;
        public byte NetAction_SequenceId { get; set;}
        /// <summary>
        /// Advances NetAction_SequenceId alone and returns the stored value, leaving
        /// LookingAction_SequenceId untouched; use NextCombatSequence when both counters must
        /// agree.
        /// </summary>
        public byte NextNetActionSequence()
        {
            NetAction_SequenceId = NextSequence(NetAction_SequenceId);
            return NetAction_SequenceId;
        }

        /// <summary>
        /// Moves both sequence ids to one past the larger of the two, so they match afterwards:
        /// NetAction 5 and LookingAction 9 both become 10, and a larger value of 255 wraps both to
        /// 1 through NextSequence.
        /// </summary>
        public byte NextCombatSequence()
        {
            var next = NextSequence(
                NetAction_SequenceId >= LookingAction_SequenceId
                    ? NetAction_SequenceId
                    : LookingAction_SequenceId);

            NetAction_SequenceId  = next;
            LookingAction_SequenceId = next;
            return next;
        }

        /// <summary>
        /// Resets only the net-action counter to 0, a value NextSequence never returns, so the next
        /// NextNetActionSequence call yields 1.
        /// </summary>
        public void ClearNetActionSequence()
        {
            NetAction_SequenceId = 0;
        }

        /// <summary>
        /// Zeroes both counters so the next NextCombatSequence sets both to 1.
        /// </summary>
        public void ClearCombatSequence()
        {
            NetAction_SequenceId = 0;
            LookingAction_SequenceId = 0;
        }

        /// <summary>
        /// Increments with byte wrap-around and skips 0: 7 gives 8, while 255 overflows to 0 and
        /// becomes 1, so the result is always in 1..255.
        /// </summary>
        private static byte NextSequence(byte current)
        {
            var next = (byte)(current + 1);
            return next == 0 ? (byte)1 : next;
        }
        public uint NetAction_TargetId { get; set;}
        public bool NetAction_bReevaluate { get; set;}
        public uint NetAction_ActionTimeStamp { get; set;}
        public bool WeaponDrawn { get; set;}
        public bool WeaponIsCulled { get; set;}
        public bool Sneaking { get; set;}
        public bool Sprinting { get; set;}
        public bool LookAtTarget { get; set;}
        public uint JumpAction_ActionTimeStamp { get; set;}
        public bool JumpAction_IsJumping { get; set;}
        public GunState GunState { get; set;}
        public bool CoverDirection { get; set;}
        public bool IsLockPicking { get; set;}
        public bool PipboyActive { get; set;}
        public bool InEmoteState { get; set;}
        public bool MapOpen { get; set;}
        public bool SocialMenuOpen { get; set;}
        public bool IsTunneling { get; set;}
        public FlyState FlyState { get; set;}
        public ActorStance ActorStance { get; set;}
        public uint LookingAction_EntityId { get; set;}
        public uint LookingAction_ActionTimeStamp { get; set;}
        public uint LookingAction_TargetSimulationTime { get; set;}
        public byte LookingAction_SequenceId { get; set;}
        public Vector3 LookingAction_AttackerPosition { get; set;}
        public Vector3 LookingAction_EyeDirection { get; set;}
        public uint LookingAction_WeaponServerId { get; set;}
        public bool LookingAction_InCombatAttack { get; set;}
        public bool LookingAction_InVATS { get; set;}
        public bool LookingAction_TargetIsFloating { get; set;}
        public bool LookingAction_TargetIsOnCeiling { get; set;}
        public float LookingAction_EyeHeight { get; set;}
        public uint PhotoModeFacialExpression { get; set;}
        public uint KeywordFormIDIndex1 { get; set;}
        public uint KeywordFormIDIndex2 { get; set;}

        /// <summary>
        /// Reads fields in exactly the order GetBytes writes them; a field added, removed or
        /// resized on one side only shifts every later field onto the wrong bits.
        /// </summary>
        public ActorBehaviorComponent(BitStream reader)
        {
            TimeStamp = reader.ReadUInt32();
            // The read scales here are reciprocals of the write scales in GetBytes (1/0.12402344 ≈
            // 8.063, 1/0.061523438 ≈ 16.254), with 8 bits for X and Y and 7 for Z; changing only
            // one side rescales the decoded vector.
            RelativeLookAtPos = new Vector3(reader.ReadPackedFloat(8.062992F, 8), reader.ReadPackedFloat(8.062992F, 8), reader.ReadPackedFloat(16.25397F, 7));
            LookatEnabled = reader.ReadBit();
            RelativeDirectAtPos = new Vector3(reader.ReadPackedFloat(8.062992F, 8), reader.ReadPackedFloat(8.062992F, 8), reader.ReadPackedFloat(16.25397F, 7));
            DirectAtEnabled = reader.ReadBit();
            NetAction_ActionId = reader.ReadUInt32();
            NetAction_IdleFormID = reader.ReadUInt32();
            NetAction_AnimEventId = reader.ReadUInt32();
            NetAction_AnimEventIndex = reader.ReadInt(10);
            NetAction_SequenceId = reader.ReadByte();
            NetAction_TargetId = reader.ReadUInt32();
            NetAction_bReevaluate = reader.ReadBit();
            NetAction_ActionTimeStamp = reader.ReadUInt32();
            WeaponDrawn = reader.ReadBit();
            WeaponIsCulled = reader.ReadBit();
            Sneaking = reader.ReadBit();
            Sprinting = reader.ReadBit();
            LookAtTarget = reader.ReadBit();
            JumpAction_ActionTimeStamp = reader.ReadUInt32();
            JumpAction_IsJumping = reader.ReadBit();
            // Enum widths come from the same GetBitSizeForMaxValue calls on read and write, so a
            // width change here must be repeated in GetBytes.
            GunState = reader.ReadEnum<GunState>(Exponents.GetBitSizeForMaxValue(11F, 23));
            CoverDirection = reader.ReadBit();
            IsLockPicking = reader.ReadBit();
            PipboyActive = reader.ReadBit();
            InEmoteState = reader.ReadBit();
            MapOpen = reader.ReadBit();
            SocialMenuOpen = reader.ReadBit();
            IsTunneling = reader.ReadBit();
            FlyState = reader.ReadEnum<FlyState>(Exponents.GetBitSizeForMaxValue(7F, 23));
            ActorStance = reader.ReadEnum<ActorStance>(Exponents.GetBitSizeForMaxValue(6F, 23));
            LookingAction_EntityId = reader.ReadUInt32();
            LookingAction_ActionTimeStamp = reader.ReadUInt32();
            LookingAction_TargetSimulationTime = reader.ReadUInt32();
            LookingAction_SequenceId = reader.ReadByte();
            LookingAction_AttackerPosition = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
            // Eye direction uses 11, 10 and 11 bits, with read scales of about 1/1023 and 1/511
            // matching the 1023 and 511 write scales.
            LookingAction_EyeDirection = new Vector3(reader.ReadPackedFloat(0.0009775171F, 11), reader.ReadPackedFloat(0.0019569471F, 10), reader.ReadPackedFloat(0.0009775171F, 11));
            LookingAction_WeaponServerId = reader.ReadUInt32();
            LookingAction_InCombatAttack = reader.ReadBit();
            LookingAction_InVATS = reader.ReadBit();
            LookingAction_TargetIsFloating = reader.ReadBit();
            LookingAction_TargetIsOnCeiling = reader.ReadBit();
            // Eye height pairs read scale 0.25 with write scale 4 over 12 bits.
            LookingAction_EyeHeight = reader.ReadPackedFloat(0.25F, 12);
            PhotoModeFacialExpression = reader.ReadUInt32();
            // Keyword indexes use their own reader and writer pair, so their width is set by
            // ReadKeywordIndex and WriteKeywordIndex, not here.
            KeywordFormIDIndex1 = reader.ReadKeywordIndex();
            KeywordFormIDIndex2 = reader.ReadKeywordIndex();
        }

        public ActorBehaviorComponent()
        {

        }

        /// <summary>
        /// Writes in the constructor's read order. Each packed float gets a scale, a bit count and
        /// min/max bounds. Signed bounds equal 2^(bits−1)−1, as in −127..127 over 8 bits, −63..63
        /// over 7 and −1023..1023 over 11. Bounds starting at 0 equal 2^bits−1, as in 0..255 over 8
        /// bits and 0..4095 over 12.
        /// </summary>
        public void GetBytes(BitStream writer)
        {
            writer.WriteUInt32(TimeStamp);
            writer.WritePackedFloat(RelativeLookAtPos.X, (0.12402344F), 8, -127, 127);
            writer.WritePackedFloat(RelativeLookAtPos.Y, (0.12402344F), 8, -127, 127);
            writer.WritePackedFloat(RelativeLookAtPos.Z, (0.061523438F), 7, -63, 63);
            writer.WriteBit(LookatEnabled);
            writer.WritePackedFloat(RelativeDirectAtPos.X, (0.12402344F), 8, 0, 255);
            writer.WritePackedFloat(RelativeDirectAtPos.Y, (0.12402344F), 8, 0, 255);
            writer.WritePackedFloat(RelativeDirectAtPos.Z, (0.061523438F), 7, 0, 127);
            writer.WriteBit(DirectAtEnabled);
            writer.WriteUInt32(NetAction_ActionId);
            writer.WriteUInt32(NetAction_IdleFormID);
            writer.WriteUInt32(NetAction_AnimEventId);
            writer.WriteInt(NetAction_AnimEventIndex, 10);
            writer.WriteByte(NetAction_SequenceId);
            writer.WriteUInt32(NetAction_TargetId);
            writer.WriteBit(NetAction_bReevaluate);
            writer.WriteUInt32(NetAction_ActionTimeStamp);
            writer.WriteBit(WeaponDrawn);
            writer.WriteBit(WeaponIsCulled);
            writer.WriteBit(Sneaking);
            writer.WriteBit(Sprinting);
            writer.WriteBit(LookAtTarget);
            writer.WriteUInt32(JumpAction_ActionTimeStamp);
            writer.WriteBit(JumpAction_IsJumping);
            writer.WriteEnum<GunState>(GunState, Exponents.GetBitSizeForMaxValue(11F, 23));
            writer.WriteBit(CoverDirection);
            writer.WriteBit(IsLockPicking);
            writer.WriteBit(PipboyActive);
            writer.WriteBit(InEmoteState);
            writer.WriteBit(MapOpen);
            writer.WriteBit(SocialMenuOpen);
            writer.WriteBit(IsTunneling);
            writer.WriteEnum<FlyState>(FlyState, Exponents.GetBitSizeForMaxValue(7F, 23));
            writer.WriteEnum<ActorStance>(ActorStance, Exponents.GetBitSizeForMaxValue(6F, 23));
            writer.WriteUInt32(LookingAction_EntityId);
            writer.WriteUInt32(LookingAction_ActionTimeStamp);
            writer.WriteUInt32(LookingAction_TargetSimulationTime);
            writer.WriteByte(LookingAction_SequenceId);
            writer.WriteFloat(LookingAction_AttackerPosition.X);
            writer.WriteFloat(LookingAction_AttackerPosition.Y);
            writer.WriteFloat(LookingAction_AttackerPosition.Z);
            writer.WritePackedFloat(LookingAction_EyeDirection.X, 1023F, 11, -1023, 1023);
            writer.WritePackedFloat(LookingAction_EyeDirection.Y, 511F, 10, -511, 511);
            writer.WritePackedFloat(LookingAction_EyeDirection.Z, 1023F, 11, -1023, 1023);
            writer.WriteUInt32(LookingAction_WeaponServerId);
            writer.WriteBit(LookingAction_InCombatAttack);
            writer.WriteBit(LookingAction_InVATS);
            writer.WriteBit(LookingAction_TargetIsFloating);
            writer.WriteBit(LookingAction_TargetIsOnCeiling);
            writer.WritePackedFloat(LookingAction_EyeHeight, 4F, 12, 0, 4095);
            writer.WriteUInt32(PhotoModeFacialExpression);
            writer.WriteKeywordIndex(KeywordFormIDIndex1);
            writer.WriteKeywordIndex(KeywordFormIDIndex2);
        }

        public override string ToString()
        {
            // Delegates formatting to the shared ObjectToString helper, passing this instance.
            return Logic.Common.ObjectToString.ToString(this);
        }
    }
}
