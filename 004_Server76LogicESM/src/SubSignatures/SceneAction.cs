using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.SubSignatures;

/// <summary>
/// A single action inside a SCEN record — the unit of canonical scene IL.
///
/// ANAM opens each action; the subrecords that follow, up to the next ANAM, round
/// the action out.
/// </summary>
public class SceneAction
{
	public SceneActionType Type { get; set; }
	public string Name { get; set; }

	/// <summary>
	/// Action index (INAM).
	/// </summary>
	[Key]
	public uint Index { get; set; }
	public SceneActionFlags Flags { get; set; }
	public uint StartPhase { get; set; }
	public uint EndPhase { get; set; }
	/// <summary>
	/// Stays -1 when the action has no ALID.
	/// </summary>
	public int ActorId { get; set; } = -1;

	// ---- Type-specific payload (null unless `Type` selects the matching payload class) ----
	public DialogueAction DialogueActionPayload { get; set; }
	public PackageAction PackageActionPayload { get; set; }
	public TimerAction TimerActionPayload { get; set; }
	public PlayerDialogueAction PlayerDialogueActionPayload { get; set; }
	public StartSceneAction StartSceneActionPayload { get; set; }
	public NpcResponseDialogueAction NpcResponseDialogueActionPayload { get; set; }
	public RadioAction RadioActionPayload { get; set; }
}

public class DialogueAction
{
	public uint Topic { get; set; }              // DATA
	/// <summary>
	/// One entry per HTID subrecord, in file order.
	/// </summary>
	public List<int> PlayerHeadtracking { get; set; } = new(); // HTID
	public float LoopMax { get; set; }
	public float LoopMin { get; set; }
	public float CameraFovOnPlayer { get; set; } // CRIS[0]
	public float CameraRate { get; set; }        // CRIS[1]
	public uint DialogueSubtype { get; set; }    // VENC
	public uint AnimArchType { get; set; }       // PNAM
	public uint AudioOutputOverride { get; set; } // ONAM
}

public class PackageAction
{
	public List<uint> Packages { get; set; } = new(); // PNAM
}

public class TimerAction
{
	/// <summary>
	/// Filled from a second SNAM; the first SNAM of an action is always StartPhase.
	/// </summary>
	public float MaxSeconds { get; set; }        // SNAM
	public short ParentQuestStage { get; set; }  // SCQS
	public float MinSeconds { get; set; }        // TNAM
}

public class PlayerDialogueAction
{
	/// <summary>
	/// Stays -1 without DTGT.
	/// </summary>
	public int DialogueTargetActor { get; set; } = -1;     // DTGT
	/// <summary>
	/// Choice is 0 when ESCE is not followed by ESCS.
	/// </summary>
	public List<PlayerDialogueChoice> Choices { get; set; } = new(); // ESCE/ESCS pairs
	/// <summary>
	/// Null means no ATTR was present.
	/// </summary>
	public uint? ActionToFollow { get; set; }              // ATTR
	/// <summary>
	/// Set by ACBS presence alone; its data isn't read.
	/// </summary>
	public bool ComesBeforeStart { get; set; }             // ACBS
}

public class PlayerDialogueChoice
{
	public uint Exit { get; set; }   // ESCE
	public uint Choice { get; set; } // ESCS
}

public class StartSceneAction
{
	public uint StartSceneMarker { get; set; }   // STSC
	public List<StartSceneEntry> Scenes { get; set; } = new(); // LCEP entries to queue
	/// <summary>
	/// Set by HTID presence; the HTID value is not read.
	/// </summary>
	public bool EndSceneSayGreeting { get; set; }  // HTID
}

public class StartSceneEntry
{
	public uint Scene { get; set; }              // LCEP
	public ushort PhaseIndex { get; set; }       // INTT
	/// <summary>
	/// Null when the entry has no SSPN.
	/// </summary>
	public string StartPhaseForScene { get; set; } // SSPN
	public List<CTDA.ConditionsStruct> Conditions { get; set; } = new(); // trailing CTDA per scene
}

public class NpcResponseDialogueAction
{
	/// <summary>
	/// Receives DTGT, ESCE/ESCS, ATTR and ACBS for this action type; never null.
	/// </summary>
	public PlayerDialogueAction PlayerDialogue { get; set; } = new();
	public uint PlayerPositiveResponse { get; set; }   // PTOP
	public uint PlayerNegativeResponse { get; set; }   // NTOP
	public uint PlayerNeutralResponse { get; set; }    // NETO
	public uint PlayerQuestionResponse { get; set; }   // QTOP
	/// <summary>
	/// Player subtypes come from VENC, PLVD, JOUT and DALC in that order.
	/// </summary>
	public uint PlayerPositiveDialogueSubtype { get; set; }
	public uint PlayerNegativeDialogueSubtype { get; set; }
	public uint PlayerNeutralDialogueSubtype { get; set; }
	public uint PlayerQuestionDialogueSubtype { get; set; }
	public uint NpcPositiveResponse { get; set; }      // NPOT
	public uint NpcNegativeResponse { get; set; }      // NNGT
	public uint NpcNeutralResponse { get; set; }       // NNUT
	public uint NpcQuestionResponse { get; set; }      // NQUT
	/// <summary>
	/// NPC subtypes come from NPOS, NNGS, NNUS and NQUS.
	/// </summary>
	public uint NpcPositiveDialogueSubtype { get; set; }
	public uint NpcNegativeDialogueSubtype { get; set; }
	public uint NpcNeutralDialogueSubtype { get; set; }
	public uint NpcQuestionDialogueSubtype { get; set; }
}

public sealed class RadioAction
{
	public uint Topic { get; set; }            // DATA
	/// <summary>
	/// Read as a uint here, while Dialogue reads HTID as int head-tracking entries.
	/// </summary>
	public uint PlaySound { get; set; }              // HTID (Play Sound)
	/// <summary>
	/// Read as a uint here, while Dialogue reads DMAX as a float loop max.
	/// </summary>
	public uint SoundOutput { get; set; }            // DMAX (Sound Output – Broadcast)
	public uint DialogueSubtype { get; set; }        // VENC (Dialogue Subtype)
	/// <summary>
	/// Null without MODL; PluginWriter writes it for a radio action given a path.
	/// </summary>
	public string AudioModelPath { get; set; }       // MODL
}
