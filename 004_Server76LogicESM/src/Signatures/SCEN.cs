using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Server76.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using static Server76.Logic.ESM.SubSignatures.CTDA;


namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// Represents an SCENe record (quest dialogue cinematic chunk)
/// </summary>
public class SCEN : ESMProcessor.TESForm
{
	public List<ScenePhase> PhaseList { get; set; } = new ();

	public List<ActorsStruct> Actors { get; set; } = new ();

	public List<SceneAction> Actions { get; set; } = new ();

	public VMAD Virtualmachineadapter { get; set; }

	public KSIZ Keywordslist { get; set; } = new ();

	public List<ConditionsStruct> Conditions { get; set; } = new ();

	public uint Flags { get; set; }

	public uint Parentquest { get; set; }

	public uint Lastactionindex { get; set; }

	public float Cameradistanceoverride { get; set; }

	public float Dialoguedistanceoverride { get; set; }

	public float Fovoverride { get; set; }

	public SetParentQuestStageStruct SetParentQuestStage { get; set; } = new SetParentQuestStageStruct();


	public string Notes { get; set; }

	public uint Templatescene { get; set; }

	public uint Index { get; set; }

	public uint Soundoutput { get; set; }
	
	public SceneFlags SceneFlags { get; set; }

	public SCEN()
	{
	}

	public SCEN(string signature, BinaryReader reader, long baseOffset)
		: base(signature, reader, baseOffset)
	{
	}

	/// <summary>
	/// This is an index loop rather than foreach because the phase, actor, action and condition
	/// helpers take i by ref and can move it past the fields they used. The loop's i++ then resumes
	/// after them.
	/// </summary>
	public override void Load()
	{
		// One processor serves every ANAM in this record.
		SceneActionProcessor sap = new SceneActionProcessor();
		List<ESMProcessor.FieldData> fields = GetFields();
		for (int i = 0; i < fields.Count; i++)
		{
			ESMProcessor.FieldData field = fields[i];
			switch (field.Signature)
			{
				//sig:'EDID' group:'' size:0 flags:'IS_REQUIRED' value:''
				case "EDID":
					{
						EditorId = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'VMAD' group:'' size:0 flags:'' value:''
				case "VMAD":
					{
						Virtualmachineadapter = new VMAD();
						Virtualmachineadapter.Load(field.Reader, field.Signature, "SCEN");
						break;
					}
				//sig:'FNAM' group:'' size:2 flags:'' value:''
				case "FNAM":
					{
						// Outside a phase, FNAM holds the scene flags. Inside one, ParsePhases
						// reads it first as the phase flags.
						SceneFlags = (SceneFlags)field.Reader.ReadUInt16();
						break;
					}
				//sig:'HNAM' group:'' size:0 flags:'' value:''
				case "HNAM":
					{
						// Each call reads one phase, from this HNAM to its closing HNAM. It leaves
						// i on that closing HNAM, or just before a field foreign to phases, so the
						// next iteration starts after it.
						List<ScenePhase> parsed = ParsePhases(fields, ref i);
						PhaseList.AddRange(parsed);
						break;
					}
				//sig:'ALID' group:'' size:4 flags:'' value:''
				case "ALID":
					{
						// Takes the ALID and the LNAM/DNAM fields after it. An ALID with nothing
						// left to read adds no actor.
						if (TryParseNextActor(fields, ref i, out ActorsStruct outActor))
						{
							Actors.Add(outActor);
						}
						break;
					}
				//sig:'ANAM' group:'' size:16 flags:'' value:''
				case "ANAM":
					{
						// An empty ANAM is skipped without calling the processor.
						if (field.Length > 0)
						{
							if (sap.TryParseNext(fields, ref i, out SceneAction sceneAction))
							{
								Actions.Add(sceneAction);
							}
						}
						break;
					}
				//sig:'PNAM' group:'' size:4 flags:'' value:''
				case "PNAM":
					{
						Parentquest = field.Reader.ReadUInt32();
						break;
					}
				//sig:'INAM' group:'' size:4 flags:'' value:''
				case "INAM":
					{
						Lastactionindex = field.Reader.ReadUInt32();
						break;
					}
				//sig:'VNAM' group:'' size:4 flags:'' value:''
				case "VNAM":
					{
						field.Reader.Skip();
						break;
					}
				//sig:'CNAM' group:'' size:4 flags:'' value:''
				case "CNAM":
					{
						Cameradistanceoverride = field.Reader.ReadSingle();
						break;
					}
				//sig:'ACTV' group:'' size:4 flags:'' value:''
				case "ACTV":
					{
						Dialoguedistanceoverride = field.Reader.ReadSingle();
						break;
					}
				//sig:'CRIS' group:'' size:4 flags:'' value:''
				case "CRIS":
					{
						Fovoverride = field.Reader.ReadSingle();
						break;
					}
				//sig:'KWDA' group:'' size:0 flags:'' value:''
				//sig:'KSIZ' group:'' size:4 flags:'' value:''
				case "KWDA":
				// Both keyword fields feed the single Keywordslist object.
				case "KSIZ":
					{
						Keywordslist.Load(field.Reader, field.Signature, this);
						break;
					}
				//sig:'CTDA' group:'' size:32 flags:'' value:''
				case "CTDA":
					{

						// Only conditions outside a phase land here. A CTDA inside a phase goes to
						// that phase's lists through ParsePhases.
						if (TryParseOneCondition(fields, ref i, out ConditionsStruct outCond))
						{
							Conditions.Add(outCond);
						}
						break;
					}
				//sig:'SCQS' group:'' size:4 flags:'' value:''
				case "SCQS":
					{
						// Read unsigned here but signed inside a phase, so 0xFFFF gives 65535 here
						// and -1 there.
						SetParentQuestStage.OnBegin = field.Reader.ReadUInt16();
						SetParentQuestStage.OnEnd = field.Reader.ReadUInt16();
						break;
					}
				//sig:'NNAM' group:'' size:0 flags:'' value:''
				case "NNAM":
					{
						Notes = field.Reader.ReadNullTerminatedString();
						break;
					}
				//sig:'TNAM' group:'' size:4 flags:'' value:''
				case "TNAM":
					{
						Templatescene = field.Reader.ReadUInt32();
						break;
					}
				//sig:'XNAM' group:'' size:4 flags:'' value:''
				case "XNAM":
					{
						Index = field.Reader.ReadUInt32();
						break;
					}
				//sig:'ONAM' group:'' size:4 flags:'' value:''
				case "ONAM":
					{
						Soundoutput = field.Reader.ReadUInt32();
						break;
					}

				default:
					ESMImporter.ReportMissingField(field.Signature, Signature);
					field.Reader.ReadBytes(field.Length);
					break;
			}
			// field was fetched before any helper moved i, so only the first field of a consumed
			// group is checked here.
			field.Check();
		}
	}


	/// <summary>
	/// SPPI, SPPT, SPCT and SDCT are kept as raw bytes. Conds fills before the phase's first NEXT,
	/// and CompletionConds fills after it.
	/// </summary>
	public class ScenePhase

	{
		[Key]
		public string Name {get;set;}
		
		public ushort Flags { get; set; }

		public short ParentStageOnStart { get; set; }

		public short ParentStageOnCompletion { get; set; }

		public byte[] SPPI { get; set; }

		public byte[] SPPT { get; set; }

		public byte[] SPCT { get; set; }

		public byte[] SDCT { get; set; }

		public List<ConditionsStruct> Conds { get; set; } = new ();

		public List<ConditionsStruct> CompletionConds { get; set; } = new ();
	}

	public class ActorsStruct 
	{
		[Key]
		public uint AliasId {get;set;}
		
		public SceneActorFlags Flags { get; set; }

		public SceneActorBehaviourFlags Behaviorflags { get; set; }
	}

	/// <summary>
	/// Parses an actor from the ALID field at i and its following LNAM/DNAM fields, leaving i on the last field consumed
	/// </summary>
	public static bool TryParseNextActor(IReadOnlyList<ESMProcessor.FieldData> fields, ref int i, out ActorsStruct actor)
	{
		actor = null;
		// Returns false with i unchanged unless i is on an ALID.
		if (i >= fields.Count || fields[i].Signature != "ALID")
		{
			return false;
		}
		// An ALID whose reader is already at its end yields no actor, and i stays unchanged.
		if (fields[i].Reader.BaseStream.Position >= fields[i].Reader.BaseStream.Length)
		{
			return false;
		}
		ActorsStruct A = new ActorsStruct
		{
			AliasId = fields[i].Reader.ReadUInt32()
		};

		// LNAM and DNAM may come in any order, and a repeat overwrites the earlier value. Scanning
		// stops at the first other field.
		int j = i + 1;
		while (j < fields.Count)
		{
			ESMProcessor.FieldData field = fields[j];
			switch (field.Signature)
			{
				//sig:'LNAM' group:'' size:4 flags:'' value:'' Begin Signature
				case "LNAM":
					{
						A.Flags = (SceneActorFlags)field.Reader.ReadUInt32();
						j++;
						break;
					}
				//sig:'DNAM' group:'' size:4 flags:'' value:''
				case "DNAM":
					{
						A.Behaviorflags = (SceneActorBehaviourFlags)field.Reader.ReadUInt32();

						j++;
						break;
					}
				// Example: ALID at 5, LNAM at 6, DNAM at 7, then CTDA at 8 leaves i at 7, and the
				// caller's i++ reaches the CTDA.
				default:
					// don't consume this; next iteration will see the new marker
					i = j - 1;
					actor = A;
					return true;
			}
		}

		actor = A;
		// Running out of fields also returns the actor, with i on the last field.
		i = j - 1;
		return true;
	}

	/// <summary>
	/// Reads one phase starting at the HNAM at iStart and returns a list holding at most that
	/// phase.
	/// </summary>
	private List<ScenePhase> ParsePhases(IReadOnlyList<ESMProcessor.FieldData> fields, ref int iStart)
	{
		List<ScenePhase> result = new List<ScenePhase>();

		ScenePhase currentPhase = null;
		List<ConditionsStruct> currentConds = null;
		bool inCompletion = false;

		for (int i = iStart; i < fields.Count; i++)
		{
			ESMProcessor.FieldData field = fields[i];

			// If we don't currently have a phase open, we can only start one on HNAM.
			if (currentPhase == null)
			{
				// A call that does not start on HNAM returns an empty list and leaves iStart
				// unchanged.
				if (field.Signature != "HNAM")
				{
					break;
				}

				currentPhase = new ScenePhase();
				currentConds = currentPhase.Conds;
				continue;
			}

			switch (field.Signature)
			{
				case "HNAM":
					{
						// End current phase.
						result.Add(currentPhase);
						currentPhase = null;
						currentConds = null;
						inCompletion = false;

						// iStart stays on the closing HNAM so the caller's increment moves past
						// it. The next HNAM then opens a new phase.
						iStart = i;
						break;
					}
				case "NEXT":
					{
						// Only the first NEXT switches to completion conditions, and later ones
						// are ignored.
						if (inCompletion)
						{
							break;
						}

						currentConds = currentPhase.CompletionConds;
						inCompletion = true;
						break;
					}
				case "NAM0":
					{
						currentPhase.Name = field.Reader.ReadNullTerminatedString();
						break;
					}
				case "WNAM":
					{
						field.Reader.ReadUInt32();
						break;
					}
				case "SPPI":
					{
						currentPhase.SPPI = field.Reader.ReadBytes(field.Length);
						break;
					}
				case "SPPT":
					{
						currentPhase.SPPT = field.Reader.ReadBytes(field.Length);
						break;
					}
				case "SPCT":
					{
						currentPhase.SPCT = field.Reader.ReadBytes(field.Length);
						break;
					}
				case "SDCT":
					{
						currentPhase.SDCT = field.Reader.ReadBytes(field.Length);
						break;
					}
				case "FNAM":
					{
						currentPhase.Flags = field.Reader.ReadUInt16();
						break;
					}
				case "SCQS":
					{
						currentPhase.ParentStageOnStart = field.Reader.ReadInt16();
						currentPhase.ParentStageOnCompletion = field.Reader.ReadInt16();
						break;
					}
				case "CTDA":
					{
						// Conditions go to Conds, or to CompletionConds after NEXT. i is passed by
						// ref, so the helper can move it.
						if (TryParseOneCondition(fields, ref i, out ConditionsStruct outCond))
						{
							currentConds.Add(outCond);
						}
						break;
					}
				default:
					{
						// Unknown/foreign field: end phase so the outer loop can handle it.
						result.Add(currentPhase);
						currentPhase = null;
						currentConds = null;
						inCompletion = false;

						// Example: a foreign field at 12 sets iStart to 11, so the caller's i++
						// handles field 12.
						iStart = i - 1;
						break;
					}
			}

			// If we ended the phase, stop scanning.
			if (currentPhase == null)
			{
				break;
			}
		}

		return result;
	}
}
