/*
 * Returns the result of evaluating a player activation: the target's 32-bit entity ID, then an
 * ActivationResult packed into the bit width computed by Exponents.GetBitSizeForMaxValue.
 */
using Server76.Common.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.EvaluatePlayerActivationResultMsg)]
public class EvaluatePlayerActivationResultMsg : BaseGameNetworkMessage
{
    // m_targetObjectEID
    public uint TargetObjectEID { get; set; }

    // m_activationResult: UInt<4, 23, ...>
    // Enum type: ActivationResult (exps[23])
    // DBFileIndex: 10 (ACTR.esm)
    public ActivationResult ActivationResult { get; set; }

    public EvaluatePlayerActivationResultMsg(BitStream reader)
        : base(reader)
    {
        TargetObjectEID = reader.ReadUInt32();
        ActivationResult = reader.ReadEnum<ActivationResult>(Exponents.GetBitSizeForMaxValue(23.0f, 23));
    }

    public EvaluatePlayerActivationResultMsg() { }
    public override byte[] GetBytes()
    {
        BitStream writer = CreateStream();
        writer.WriteUInt32(TargetObjectEID);
        // This width call must match the reading constructor's exactly; changing one side alone
        // shifts the bits of this field.
        writer.WriteEnum(ActivationResult, Exponents.GetBitSizeForMaxValue(23.0f, 23));
        return writer.GetBytes();
    }
}
