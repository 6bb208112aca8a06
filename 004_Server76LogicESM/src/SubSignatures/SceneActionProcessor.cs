/*
 * Turns a flat list of SCEN subrecord fields into SceneAction objects, one call per action.
 * TryParseNext reads the action type from the ANAM payload and walks forward. It handles the
 * shared subrecords itself and passes the rest to RouteTypeSpecific, which fills the payload
 * object matching that type. Both methods share the scan index j by reference, so a helper that
 * consumes a paired or nested field moves the scan past it. After each call the caller's loop must
 * advance i to reach the next ANAM.
 */
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures;

/// <summary>
/// Parses the subrecords of one SCEN action, from its ANAM up to the next ANAM,
/// into a SceneAction with its type-specific payload.
/// </summary>
public sealed class SceneActionProcessor
{
	/// <summary>
	/// i must sit on an ANAM. On return, i is just before the next ANAM if one was reached (the
	/// caller's loop steps onto it), else on the last field. With ANAM at 3 and the next at 8, i
	/// becomes 7.
	/// </summary>
	public bool TryParseNext(IReadOnlyList<ESMProcessor.FieldData> fields, ref int i, out SceneAction action)
	{
		action = null;
		if (i >= fields.Count || fields[i].Signature != "ANAM")
			return false;

		// The type must be read before any other field, because RouteTypeSpecific dispatches on
		// it.
		var a = new SceneAction { Type = (SceneActionType)fields[i].Reader.ReadUInt16() };
		int j = i + 1;
		// gotStart and gotEnd let the first SNAM and the first ENAM fill the phases; repeats of
		// either are handled differently below.
		bool gotStart = false;
		bool gotEnd = false;
		bool done = false;

		while (j < fields.Count && !done)
		{
			var f = fields[j];
			switch (f.Signature)
			{
				case "ANAM":
					// Start of the next action — stop, leaving j on it.
					done = true;
					// continue skips the j++ at the loop end, so i = j - 1 later lands one before
					// this ANAM.
					continue;

				case "NAM0":
					a.Name = f.Reader.ReadNullTerminatedString();
					break;
				case "ALID":
					a.ActorId = f.Reader.ReadInt32();
					break;
				case "INAM":
					a.Index = f.Reader.ReadUInt32();
					break;
				case "FNAM":
					a.Flags = (SceneActionFlags)f.Reader.ReadUInt32();
					break;
				case "SNAM":
					// For a Timer, a second SNAM is the maximum duration as a float. For other
					// types each later SNAM overwrites StartPhase, so the last one wins.
					if (!gotStart)
					{
						a.StartPhase = f.Reader.ReadUInt32();
						gotStart = true;
					}
					else if (a.Type == SceneActionType.Timer)
					{
						// Timer action maximum seconds
						a.TimerActionPayload ??= new();
						a.TimerActionPayload.MaxSeconds = f.Reader.ReadSingle();
					}
					else
					{
						// Some actions carry a second SNAM for StartPhase retargeting.
						a.StartPhase = f.Reader.ReadUInt32();
						gotStart = true;
					}
					break;
				case "ENAM":
					if (!gotEnd)
					{
						a.EndPhase = f.Reader.ReadUInt32();
						gotEnd = true;
					}
					else
					{
						// A second ENAM goes to the type handler; the explicit j++ and continue
						// mirror the normal path, moving j one past whatever field the handler
						// ended on.
						RouteTypeSpecific(ref a, f, fields, ref j);
						j++;
						continue;
					}
					break;

				default:
					RouteTypeSpecific(ref a, f, fields, ref j);
					break;
			}
			j++;
		}

		action = a;
		// j is either the next ANAM or fields.Count, so i ends one before it; with 10 fields and
		// no later ANAM, j is 10 and i is 9.
		i = j - 1;
		return true;
	}

	private void RouteTypeSpecific(ref SceneAction a, ESMProcessor.FieldData f,
		IReadOnlyList<ESMProcessor.FieldData> fields, ref int j)
	{
		// Signatures that a type's switch does not list are skipped unread, and action types
		// without a case here get no payload.
		switch (a.Type)
		{
			case SceneActionType.Dialogue:
			{
				a.DialogueActionPayload ??= new();
				var b = a.DialogueActionPayload;
				switch (f.Signature)
				{
					case "DATA": b.Topic = f.Reader.ReadUInt32(); break;
					case "DMAX": b.LoopMax = f.Reader.ReadSingle(); break;
					case "DMIN": b.LoopMin = f.Reader.ReadSingle(); break;
					case "CRIS":
						b.CameraFovOnPlayer = f.Reader.ReadSingle();
						b.CameraRate = f.Reader.ReadSingle();
						break;
					// HTID may repeat; each occurrence appends one int to the headtracking list.
					case "HTID": b.PlayerHeadtracking.Add(f.Reader.ReadInt32()); break;
					case "VENC": b.DialogueSubtype = f.Reader.ReadUInt32(); break;
					case "PNAM": b.AnimArchType = f.Reader.ReadUInt32(); break;
					case "ONAM": b.AudioOutputOverride = f.Reader.ReadUInt32(); break;
				}
				break;
			}

			case SceneActionType.Package:
			{
				a.PackageActionPayload ??= new();
				if (f.Signature == "PNAM")
				{
					a.PackageActionPayload.Packages.Add(f.Reader.ReadUInt32());
				}
				break;
			}

			case SceneActionType.Timer:
			{
				a.TimerActionPayload ??= new();
				var t = a.TimerActionPayload;
				switch (f.Signature)
				{
					case "SCQS": t.ParentQuestStage = f.Reader.ReadInt16(); break;
					case "TNAM": t.MinSeconds = f.Reader.ReadSingle(); break;
					// SNAM after FNAM is max seconds (handled above).
				}
				break;
			}

			case SceneActionType.PlayerDialogue:
			{
				a.PlayerDialogueActionPayload ??= new();
				var pd = a.PlayerDialogueActionPayload;
				switch (f.Signature)
				{
					case "DTGT":
						pd.DialogueTargetActor = f.Reader.ReadInt32();
						break;

					case "ESCE":
						uint exit = f.Reader.ReadUInt32();
						// ESCE pairs with an ESCS right after it, if present.
						uint choice = 0;
						// Bumping j past the ESCS stops the outer loop from routing it again;
						// without a following ESCS, choice stays 0.
						if (j + 1 < fields.Count && fields[j + 1].Signature == "ESCS")
						{
							j++;
							choice = fields[j].Reader.ReadUInt32();
						}
						pd.Choices.Add(new() { Exit = exit, Choice = choice });
						break;

					case "ATTR":
						pd.ActionToFollow = f.Reader.ReadUInt32();
						break;

					case "ACBS":
						// Presence marks "comes before start"
						pd.ComesBeforeStart = true;
						break;
				}
				break;
			}

			case SceneActionType.StartScene:
			{
				a.StartSceneActionPayload ??= new();
				var ss = a.StartSceneActionPayload;
				switch (f.Signature)
				{
					case "STSC":
						ss.StartSceneMarker = f.Reader.ReadUInt32();
						break;
					case "HTID":
						// Here HTID only sets a flag; its payload is not read.
						ss.EndSceneSayGreeting = true;
						break;

					case "LCEP":
						var entry = new StartSceneEntry { Scene = f.Reader.ReadUInt32() };
						// k scans the fields after LCEP that belong to this entry (INTT, SSPN and
						// runs of condition fields) and stops at the first other signature.
						int k = j + 1;
						for (; k < fields.Count; k++)
						{
							var g = fields[k];
							if (g.Signature == "INTT") entry.PhaseIndex = g.Reader.ReadUInt16();
							else if (g.Signature == "SSPN") entry.StartPhaseForScene = g.Reader.ReadNullTerminatedString();
							else if (CTDA.Tags.Contains(g.Signature))
							{
								for (; k < fields.Count && CTDA.Tags.Contains(fields[k].Signature); k++)
								{
									CTDA.TryParseOneCondition(fields, ref k, out var cond);
									entry.Conditions.Add(cond);
								}
								k--; // back up — outer loop advances
							}
							else break;
						}
						// Stepping k back onto the entry's last field and setting j = k lets the
						// outer j++ land on the first unconsumed field. E.g. LCEP at 5, INTT at 6,
						// NAM0 at 7: k stops at 7, becomes 6, and NAM0 is read next.
						k--;
						ss.Scenes.Add(entry);
						j = k;
						break;
				}
				break;
			}

			case SceneActionType.NpcResponseDialogue:
			{
				a.NpcResponseDialogueActionPayload ??= new();
				var nr = a.NpcResponseDialogueActionPayload;
				switch (f.Signature)
				{
					case "PTOP": nr.PlayerPositiveResponse = f.Reader.ReadUInt32(); break;
					case "NTOP": nr.PlayerNegativeResponse = f.Reader.ReadUInt32(); break;
					case "NETO": nr.PlayerNeutralResponse = f.Reader.ReadUInt32(); break;
					case "QTOP": nr.PlayerQuestionResponse = f.Reader.ReadUInt32(); break;
					case "VENC": nr.PlayerPositiveDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "PLVD": nr.PlayerNegativeDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "JOUT": nr.PlayerNeutralDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "DALC": nr.PlayerQuestionDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "NPOT": nr.NpcPositiveResponse = f.Reader.ReadUInt32(); break;
					case "NNGT": nr.NpcNegativeResponse = f.Reader.ReadUInt32(); break;
					case "NNUT": nr.NpcNeutralResponse = f.Reader.ReadUInt32(); break;
					case "NQUT": nr.NpcQuestionResponse = f.Reader.ReadUInt32(); break;
					case "NPOS": nr.NpcPositiveDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "NNGS": nr.NpcNegativeDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "NNUS": nr.NpcNeutralDialogueSubtype = f.Reader.ReadUInt32(); break;
					case "NQUS": nr.NpcQuestionDialogueSubtype = f.Reader.ReadUInt32(); break;
					// DTGT, ESCE, ATTR and ACBS fill the nested PlayerDialogue object in the same
					// way as the PlayerDialogue action type.
					case "DTGT":
						nr.PlayerDialogue.DialogueTargetActor = f.Reader.ReadInt32();
						break;
					case "ESCE":
					{
						uint exit = f.Reader.ReadUInt32();
						uint choice = 0;
						if (j + 1 < fields.Count && fields[j + 1].Signature == "ESCS")
						{
							j++;
							choice = fields[j].Reader.ReadUInt32();
						}
						nr.PlayerDialogue.Choices.Add(new() { Exit = exit, Choice = choice });
						break;
					}
					case "ATTR":
						nr.PlayerDialogue.ActionToFollow = f.Reader.ReadUInt32();
						break;
					case "ACBS":
						nr.PlayerDialogue.ComesBeforeStart = true;
						break;
				}
				break;
			}

			case SceneActionType.Radio:
			{
				a.RadioActionPayload ??= new();
				var rd = a.RadioActionPayload;
				switch (f.Signature)
				{
					case "DATA": rd.Topic = f.Reader.ReadUInt32(); break;
					case "HTID": rd.PlaySound = f.Reader.ReadUInt32(); break;
					case "DMAX": rd.SoundOutput = f.Reader.ReadUInt32(); break;
					case "VENC": rd.DialogueSubtype = f.Reader.ReadUInt32(); break;
					// MODL is read as a null-terminated string, unlike the form-ID fields around
					// it.
					case "MODL": rd.AudioModelPath = f.Reader.ReadNullTerminatedString(); break;
				}
				break;
			}
		}
	}
}
