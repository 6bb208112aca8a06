/*
 * Parses a challenge record from its list of subfields, dispatching on each four-character
 * signature and storing the values in properties. Reward data is grouped into checkpoints. Rewards
 * starts with one entry created in the constructor, and each CTRG field appends a fresh entry.
 * Reward fields and CTDA conditions are written to whichever entry activeReward currently points
 * at. Condition and NEXT parsing receive the whole field list and the loop index by reference, so
 * they can consume the fields that follow them. Unknown signatures are reported to ESMImporter and
 * their bytes skipped.
 */
using System.Collections.Generic;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class CHAL : TESForm
	{
		public int Worldtype { get; set; }
		public List<string> Seasontags { get; set; } = new List<string>();
		public string Name { get; set; }
		public string Trackedstatused { get; set; }
		public string Comment { get; set; }
		public uint Challengeflags { get; set; }
		public uint Requiredcount { get; set; }
		public uint Requiredcountglobal { get; set; }
		public int Challengefrequency { get; set; }
		public int Challengecategory { get; set; }
		public uint Prerequisites { get; set; }
		public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
		/// <summary>
		/// Stays null until a NEXT field appears. Each NEXT field replaces the previous instance.
		/// </summary>
		public NEXT Extraconditions { get; set; } = null;

		// C_structures begin here 

		public string Associatedjsonfile { get; set; }
		/// <summary>
		/// One entry per checkpoint, in file order. The first entry exists before any field is
		/// read, so anything that comes before the first CTRG lands in Rewards[0].
		/// </summary>
		public List<RewardsStruct> Rewards { get; set; } = new List<RewardsStruct>();

		///<summary>Rewards in CHAL are checkpoint-based. We know all conditions that go with a checkpoint will be here
		/// as a consecutive list, so we just keep a reference to it.</summary>
		private RewardsStruct activeReward;

		public uint Subchallengecompletionlist { get; set; }
		public string Rewarddisplay { get; set; }
		public string Rewardicon { get; set; }

		public CHAL() : base()
		{
			// Seeds the first checkpoint so reward fields and conditions have a target even when
			// the record has no CTRG. For fields CTDA, CTRG, NAM7, Rewards ends with two entries:
			// the condition sits in Rewards[0] and the XP global in Rewards[1].
			activeReward = new RewardsStruct();
			Rewards.Add(activeReward);
		}

		public CHAL(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
		{
			// Seeds the same initial checkpoint as the parameterless constructor.
			activeReward = new RewardsStruct();
			Rewards.Add(activeReward);
		}

		public override void Load()
		{
			List<FieldData> fields = GetFields();
			// Uses an index loop instead of foreach because the CTDA and NEXT handlers take x by
			// reference and may advance it past fields they consume. The loop's own increment then
			// moves on from there.
			for (int x = 0; x < fields.Count; x++)
			{
				FieldData subField = fields[x];
				switch (subField.Signature)
				{
					case "EDID":
						EditorId = subField.Reader.ReadNullTerminatedString();
						break;
					case "WTFG":
						Worldtype = subField.Reader.ReadInt32();
						break;
					case "FTAG":
						Seasontags.Add(subField.Reader.ReadNullTerminatedString());
						break;
					case "FULL":
						Name = subField.ReadDisplayString();
						break;
					case "SNAM":
						Trackedstatused = subField.Reader.ReadNullTerminatedString();
						break;
					case "NNAM":
						Comment = subField.Reader.ReadNullTerminatedString();
						break;
					case "FNAM":
						Challengeflags = subField.Reader.ReadUInt32();
						break;
					case "TNAM":
						Requiredcount = subField.Reader.ReadUInt32();
						break;
					case "HNAM":
						Requiredcountglobal = subField.Reader.ReadUInt32();
						break;
					case "CNAM":
						Challengefrequency = subField.Reader.ReadInt32();
						break;
					case "ENAM":
						Challengecategory = subField.Reader.ReadInt32();
						break;
					case "ANAM":
						Prerequisites = subField.Reader.ReadUInt32();
						break;
					case "CTDA":
						// A condition that fails to parse is dropped. A successful one goes to the
						// current checkpoint while activeReward is set.
						if (CTDA.TryParseOneCondition(fields, ref x, out CTDA.ConditionsStruct condition))
						{
							if (activeReward != null) activeReward.Conditions.Add(condition);
							else Conditions.Add(condition);
						}
						break;
					case "NEXT":
						Extraconditions = new NEXT();
						// Gets the owning record, the field list and the index, so it can read the
						// fields after NEXT itself.
						Extraconditions.Load(subField.Reader, subField.Signature, this, fields, ref x);
						break;
					case "CTRG":
						// Nothing is read from the CTRG payload here. It only starts a new
						// checkpoint, and every later reward field and condition goes to it until
						// the next CTRG.
						activeReward = new RewardsStruct();
						Rewards.Add(activeReward);
						break;
					case "NAM7":
						// Re-creates a checkpoint if none is active, so this and the following
						// reward fields have an entry to write to.
						if (activeReward == null) { activeReward = new RewardsStruct(); Rewards.Add(activeReward); }
						activeReward.Xpamountglobal = subField.Reader.ReadUInt32();
						break;
					case "NAM8":
						activeReward.Currencyamountglobal = subField.Reader.ReadUInt32();
						break;
					case "QRCO":
						activeReward.Questrewardcurrencyobj = subField.Reader.ReadUInt32();
						break;
					case "NAM9":
						activeReward.Unkownglobal = subField.Reader.ReadUInt32();
						break;
					case "QRLI":
						activeReward.Legendaryrwardlist = subField.Reader.ReadUInt32();
						break;
					case "QRCX":
						activeReward.Scorerewardamount = subField.Reader.ReadUInt32();
						break;
					case "ESRE":
						// ESRE is the only reward amount read as a float; the fields around it are
						// uint32.
						activeReward.Xpamount = subField.Reader.ReadSingle();
						break;
					case "QRLR":
						activeReward.Legendaryrewardrank = subField.Reader.ReadUInt32();
						break;
					case "QRRI":
						// Only a one-byte payload is read, and any nonzero byte becomes true.
						// Other lengths leave the flag at its default.
						if (subField.Length == 1) activeReward.Legendaryitemrankrandom = subField.Reader.ReadByte() > 0;
						break;
					case "QSRD":
						// QSRD holds two uint32 values, the item followed by its count, eight
						// bytes in all.
						activeReward.Rewardeditem = new RewardeditemStruct();
						activeReward.Rewardeditem.Item = subField.Reader.ReadUInt32();
						activeReward.Rewardeditem.Count = subField.Reader.ReadUInt32();
						break;
					case "CENT":
						activeReward.Entitlement = subField.Reader.ReadUInt32();
						break;
					case "DNAM":
						activeReward.Rewardrecord = subField.Reader.ReadUInt32();
						break;
					case "JASF":
						Associatedjsonfile = subField.Reader.ReadNullTerminatedString();
						break;
					case "SCFL":
						Subchallengecompletionlist = subField.Reader.ReadUInt32();
						break;
					case "MNAM":
						Rewarddisplay = subField.ReadDisplayString();
						break;
					case "RNAM":
						Rewardicon = subField.Reader.ReadNullTerminatedString();
						break;
					// ITME is accepted without reading any of its bytes.
					case "ITME":
						break;
					default:
						// Unrecognized signatures are reported together with this record's
						// signature, then their payload is read past.
						ESMImporter.ReportMissingField(subField.Signature, Signature);
						subField.Reader.ReadBytes(subField.Length); break;
				}
				subField.Check();
			}
		}
	}

}
