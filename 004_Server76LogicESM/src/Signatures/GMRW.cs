/*
 * Parses a reward-set record: season tags, a parent quest id, a reward count and an ordered list
 * of rewards. Each CTRG opens a new RewardsStruct, appends it to Rewards and makes it the active
 * reward. The fields that follow, up to the next CTRG, fill in that reward, so a reward field seen
 * before any CTRG has no reward to write to. The loop uses an index because condition parsing can
 * move it past fields it consumes.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class GMRW : TESForm
{
    public GMRW() : base()
    {
    }

    public GMRW(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public uint Parentquest { get; set; }

    /// <summary>
    /// Read from RWDS as stored. The length of Rewards comes from the number of CTRG fields, not
    /// from this value.
    /// </summary>
    public uint Rewardcount { get; set; }

    public List<string> Seasontags { get; set; } = [];

    public List<RewardsStruct> Rewards { get; set; } = [];

    /// <summary>
    /// The reward currently receiving fields. It stays null until the first CTRG.
    /// </summary>
    private RewardsStruct activeReward;

    public override void Load()
    {
        var fields = GetFields();
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            switch (field.Signature)
            {
                case "EDID":
                    EditorId = field.Reader.ReadNullTerminatedString();
                    break;
                case "FTAG":
                    // Each FTAG adds one tag, so repeated tags accumulate in order.
                    this.Seasontags.Add(field.Reader.ReadNullTerminatedString());
                    break;
                case "ANAM":
                    this.Parentquest = field.Reader.ReadUInt32();
                    break;
                case "RWDS":
                    this.Rewardcount = field.Reader.ReadUInt32();
                    break;
                case "CTRG":
                    this.activeReward = new RewardsStruct();
                    // The reward is appended before its fields are read. Because it is a
                    // reference, later writes through activeReward also show in Rewards.
                    this.Rewards.Add(this.activeReward);
                    break;
                case "NAM7":
                    this.activeReward.Xpamountglobal = field.Reader.ReadUInt32();
                    break;
                case "NAM8":
                    this.activeReward.Currencyamountglobal = field.Reader.ReadUInt32();
                    break;
                case "QRCO":
                    this.activeReward.Questrewardcurrencyobj = field.Reader.ReadUInt32();
                    break;
                case "NAM9":
                    this.activeReward.Unkownglobal = field.Reader.ReadUInt32();
                    break;
                case "QRLI":
                    this.activeReward.Legendaryrwardlist = field.Reader.ReadUInt32();
                    break;
                case "QRCX":
                    this.activeReward.Scorerewardamount = field.Reader.ReadUInt32();
                    break;
                case "ESRE":
                    this.activeReward.Xpamount = field.Reader.ReadSingle();
                    break;
                case "QRLR":
                    this.activeReward.Legendaryrewardrank = field.Reader.ReadUInt32();
                    break;
                case "QRRI":
                    // Read only when the payload is exactly one byte. Any other length leaves the
                    // flag at its previous value.
                    if (field.Length == 1)
                        this.activeReward.Legendaryitemrankrandom = field.Reader.ReadByte() > 0;
                    break;
                case "QSRD":
                    // Each QSRD replaces the reward's item with a new id and count pair.
                    this.activeReward.Rewardeditem = new RewardeditemStruct();
                    this.activeReward.Rewardeditem.Item = field.Reader.ReadUInt32();
                    this.activeReward.Rewardeditem.Count = field.Reader.ReadUInt32();
                    break;
                case "CENT":
                    this.activeReward.Entitlement = field.Reader.ReadUInt32();
                    break;
                case "CTDA":
                    // The parser may use the following fields for one condition and advances i. A
                    // successful result is appended to the active reward's conditions.
                    if (CTDA.TryParseOneCondition(fields, ref i, out CTDA.ConditionsStruct condition))
                        this.activeReward.Conditions.Add(condition);
                    break;
                case "DNAM":
                    this.activeReward.Rewardrecord = field.Reader.ReadUInt32();
                    break;
                // ITME is matched and ignored: nothing is read and it is not reported as missing.
                case "ITME":
                    break;
                default:
                    ESMImporter.ReportMissingField(field.Signature, Signature);
                    field.Reader.ReadBytes(field.Length);
                    break;
            }
            field.Check();
        }
    }
}
