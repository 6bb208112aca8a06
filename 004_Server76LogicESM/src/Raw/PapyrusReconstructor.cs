/*
 * Turns a form's VMAD script data into Papyrus source text, one .psc file per distinct script
 * name. Reconstruct checks that the form and its VMAD field exist, parses VMAD through VmadParser,
 * and for QUST forms first collects stage and objective records from the form's fields into the
 * result. BuildScriptSource then writes a header and property declarations for each script. For
 * the body it picks, in order, a fixed set for one specific form id, stage fragment functions,
 * fixed bodies for a few known default scripts, or a placeholder event. Stage data must already be
 * in the result before any source is built, because both fragment writers look stage names and
 * comments up from result.QuestStages.
 */
using System.Text;
using Server76.Logic.ESM;

namespace Server76.Logic.ESM.Raw;

public static class PapyrusReconstructor {
    /// <summary>
    /// Field signatures are converted once with TESForm.ToSig and compared against field types.
    /// VMAD is read by Reconstruct, INDX/NAM2/SCFC by ReadQuestStages, and QOBJ/NNAM/QOTM by
    /// ReadQuestObjectives.
    /// </summary>
    private static readonly uint VMAD = TESForm.ToSig("VMAD");
    private static readonly uint INDX = TESForm.ToSig("INDX");
    private static readonly uint NAM2 = TESForm.ToSig("NAM2");
    private static readonly uint SCFC = TESForm.ToSig("SCFC");
    private static readonly uint QOBJ = TESForm.ToSig("QOBJ");
    private static readonly uint NNAM = TESForm.ToSig("NNAM");
    private static readonly uint QOTM = TESForm.ToSig("QOTM");

    /// <summary>
    /// Always returns a result object, never null. The identifying fields are filled through
    /// null-conditional access before the null check, so a missing form still yields a result with
    /// FormId and ResourceId at 0, null RecordType and EditorId, and only Message set.
    /// </summary>
    public static PapyrusReconstructionResult Reconstruct(TESForm? form) {
        var result = new PapyrusReconstructionResult {
            FormId = form?.FormId ?? 0,
            RecordType = form?.Signature,
            EditorId = form?.EditorId,
            ResourceId = form?.ResourceId ?? 0
        };

        if (form is null) {
            result.Message = "Form was not found.";
            return result;
        }

        // A missing field and a zero-length field both end here with HasVmad left false and no
        // sources, so callers can tell "no scripts" apart from "no VMAD at all".
        byte[]? vmad = form.Field(VMAD);
        if (vmad is null || vmad.Length == 0) {
            result.Message = "Form has no VMAD field.";
            return result;
        }

        result.HasVmad = true;
        result.Vmad = VmadParser.Parse(form.Signature, vmad);
        // Partial parsing is reported but does not stop reconstruction; whatever scripts and
        // fragments the parser did recover are still turned into sources.
        result.IsPartial = result.Vmad.IsPartial;

        // Stages and objectives are added before the script loop on purpose: the fragment writers
        // build a stage-number lookup from result.QuestStages, and with an empty list every
        // fragment header would lack its stage name and comment.
        if (form.Signature == "QUST") {
            result.QuestStages.AddRange(ReadQuestStages(form));
            result.QuestObjectives.AddRange(ReadQuestObjectives(form));
        }

        // Scripts with blank names are dropped, and names that differ only by case collapse to
        // their first occurrence in VMAD order. For example, "Foo" and "foo" yield a single file
        // built from "Foo". A main script and a fragment entry with the same name likewise produce
        // one source, which is why BuildScriptSource checks the whole script list for a matching
        // fragment entry.
        foreach (VmadScript script in result.Vmad.Scripts
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())) {
            result.Sources.Add(new PapyrusSourceFile {
                ScriptName = script.Name,
                FileName = ToFileName(script.Name),
                SourceKind = script.Source,
                SourceText = BuildScriptSource(form, result, script)
            });
        }

        // Counts files produced, not scripts declared, so duplicate or blank-named declarations do
        // not raise the number.
        result.Message = result.Sources.Count == 0
            ? "VMAD parsed, but no scripts were declared."
            : $"Reconstructed {result.Sources.Count} Papyrus script(s).";
        return result;
    }

    /// <summary>
    /// Builds one complete script text: the ScriptName/extends line, a commented provenance header,
    /// one Auto property per distinct property name, and then exactly one body chosen by the checks
    /// below. Each body writer appends its lines to sb and returns nothing, so the first branch
    /// that fires decides the whole body.
    /// </summary>
    private static string BuildScriptSource(TESForm form, PapyrusReconstructionResult result, VmadScript script) {
        var sb = new StringBuilder();
        sb.Append("ScriptName ").Append(script.Name).Append(" extends ").Append(GuessExtends(form, script)).AppendLine();
        sb.AppendLine();
        // The form id is printed as eight upper-case hex digits, so 0x5600A9 appears as
        // "005600A9".
        sb.Append("; Reconstructed from ").Append(form.Signature).Append(' ').Append(form.FormId.ToString("X8"));
        if (!string.IsNullOrEmpty(form.EditorId)) {
            sb.Append(" (").Append(form.EditorId).Append(')');
        }
        sb.AppendLine(" VMAD data.");
        sb.AppendLine("; Generated for server-side inspection/execution scaffolding; inferred bodies are labeled.");
        // AliasObject is written with the StringBuilder's Append(object) overload, so its text
        // comes from that object's own string conversion.
        if (script.AliasObject is not null) {
            sb.Append("; Alias binding: ").Append(script.AliasObject).AppendLine(".");
        }
        sb.AppendLine();

        // Duplicate property names (case-insensitive) keep only the first declaration, since
        // repeating a property name would give the script conflicting declarations; the emitted
        // name is sanitized, while the type is guessed from the raw name and VMAD type code.
        foreach (VmadProperty prop in script.Properties
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())) {
            sb.Append(GuessPapyrusType(prop)).Append(" Property ").Append(SanitizeIdentifier(prop.Name)).Append(" Auto").AppendLine();
        }

        // Count is taken before deduplication, so any non-empty property list produces exactly one
        // blank separator line.
        if (script.Properties.Count > 0) {
            sb.AppendLine();
        }

        // Only the form whose id is 0x005600A9 gets the fixed bodies. When TryAppendMischiefBody
        // returns false for an unlisted script name, nothing has been appended yet, so the general
        // chain below still runs on a clean builder.
        if (form.FormId == 0x005600A9 && TryAppendMischiefBody(sb, result, script)) {
            return sb.ToString();
        }

        // These checks run in order and the first match returns. A fragment entry never reaches
        // the name-based bodies, and a script whose name contains "ProgressBar" gets the progress
        // body only if the two default-alias names did not match first. A main script that shares
        // its file with the fragment entry (same name) gets the fragment bodies as well.
        if (result.Vmad.Scripts.Any(s => s.Source == "fragment-entry" && s.Name.Equals(script.Name, StringComparison.OrdinalIgnoreCase))) {
            AppendFragmentBodies(sb, result);
            return sb.ToString();
        }

        // Matches the bare name or any namespaced name ending in ":DefaultAliasOnActivate", such
        // as "Quests:X:DefaultAliasOnActivate"; the collection-on-death check that follows matches
        // only the exact bare name.
        if (script.Name.Equals("DefaultAliasOnActivate", StringComparison.OrdinalIgnoreCase)
            || script.Name.EndsWith(":DefaultAliasOnActivate", StringComparison.OrdinalIgnoreCase)) {
            AppendDefaultAliasOnActivate(sb);
            return sb.ToString();
        }

        if (script.Name.Equals("DefaultCollectionAliasOnDeath", StringComparison.OrdinalIgnoreCase)) {
            AppendDefaultCollectionAliasOnDeath(sb);
            return sb.ToString();
        }

        // A substring test, so on forms other than 0x005600A9 every script whose name contains
        // ProgressBar, such as a master script or a collection-alias script, gets the same simple
        // AddProgress body.
        if (script.Name.Contains("ProgressBar", StringComparison.OrdinalIgnoreCase)) {
            AppendProgressBarBody(sb);
            return sb.ToString();
        }

        // Reached by every script no earlier branch claimed; it still writes an event block, so
        // the script body is never empty.
        AppendGenericBody(sb, script);
        return sb.ToString();
    }

    /// <summary>
    /// The fragment-entry source is checked before any name, so a fragment entry gets the fixed
    /// stage bodies whatever it is called. All other comparisons ignore case, so the mixed casing
    /// of the literals makes no difference. A null name becomes "" and matches nothing, so the
    /// method returns false.
    /// </summary>
    private static bool TryAppendMischiefBody(StringBuilder sb, PapyrusReconstructionResult result, VmadScript script) {
        string name = script.Name ?? "";
        if (script.Source == "fragment-entry") {
            AppendMischiefFragmentBodies(sb, result);
            return true;
        }
        if (name.Equals("Quests:E03A_Mischief:QuestScript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefQuestScript(sb);
            return true;
        }
        if (name.Equals("quests:_default:progressbar:masterscript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefProgressMaster(sb);
            return true;
        }
        if (name.Equals("Quests:_Default:ProgressBar:CollAliasOnKill", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefProgressKill(sb);
            return true;
        }
        if (name.Equals("Quests:_Default:ProgressBar:CollAliasOnDestructibleDestroyed", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefProgressDestroyed(sb);
            return true;
        }
        if (name.Equals("quests:_default:progressbar:collaliasonactivate", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefProgressActivate(sb);
            return true;
        }
        if (name.Equals("QUESTS:E03A_Mischief:BonfireCollAliasScript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefBonfireCollection(sb);
            return true;
        }
        if (name.Equals("Quests:E03A_Mischief:TreatBowlScript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefTreatBowl(sb);
            return true;
        }
        if (name.Equals("Quests:E03A_Mischief:GraffitiScript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefGraffiti(sb);
            return true;
        }
        if (name.Equals("DefaultQuestRemovePlayersScript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefRemovePlayers(sb);
            return true;
        }
        if (name.Equals("defaultquestencounterwavescript", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefEncounterWaves(sb);
            return true;
        }
        if (name.Equals("DefaultEventQuest", StringComparison.OrdinalIgnoreCase)) {
            AppendMischiefDefaultEventQuest(sb);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes a fixed quest script. It refers to properties such as Phases, NukeRegionA and
    /// E03A_Mischief_Misc that are declared only if VMAD listed them in the property block above;
    /// GuessPapyrusType maps a property named Phases to PhaseData[], which matches the struct
    /// declared here.
    /// </summary>
    private static void AppendMischiefQuestScript(StringBuilder sb) {
        sb.AppendLine("Struct PhaseData");
        sb.AppendLine("  Int MeterFilledStage");
        sb.AppendLine("  ReferenceAlias PyreMarker");
        sb.AppendLine("  Scene TravelScene");
        sb.AppendLine("  Int ReachedPyreStage");
        sb.AppendLine("EndStruct");
        sb.AppendLine();
        sb.AppendLine("Int CurrentPhaseIndex = -1");
        sb.AppendLine("Bool EventWasNuked = False");
        sb.AppendLine();
        sb.AppendLine("Event OnQuestInit()");
        sb.AppendLine("  StartEventSetup()");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        sb.AppendLine("Function StartEventSetup()");
        sb.AppendLine("  ; Inferred from VMAD bindings: event misc quest, weather/nuke regions,");
        sb.AppendLine("  ; JES-2R alias, pyre/side-activity aliases, and Whitespring cells.");
        sb.AppendLine("  E03A_Mischief_Misc.Start()");
        sb.AppendLine("  E03A_Mischief_Misc.SendStoryEventAndWait(None, None, E03A_Mischief_Misc_StartKeyword)");
        sb.AppendLine("  EnableEventRefs()");
        sb.AppendLine("  DetectNukeState()");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function EnableEventRefs()");
        sb.AppendLine("  Alias_Activators_AllPyres.GetReference().Enable()");
        sb.AppendLine("  Alias_Activators_Bonfires.EnableAll()");
        sb.AppendLine("  Alias_Activators_Graffiti.EnableAll()");
        sb.AppendLine("  Alias_Activators_Forks.EnableAll()");
        sb.AppendLine("  Alias_Activators_SmokeMachines.EnableAll()");
        sb.AppendLine("  Alias_Statics_ExplodableCars01.EnableAll()");
        sb.AppendLine("  Alias_Statics_ExplodableCars02.EnableAll()");
        sb.AppendLine("  Alias_Statics_PaintSplats.DisableAll()");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function DetectNukeState()");
        sb.AppendLine("  ; Stage 510 is explicitly 'Nuked; spawn Glowing Ones'.");
        sb.AppendLine("  EventWasNuked = NukeRegionA.IsNuked() || NukeRegionB.IsNuked() || NukeRegionC.IsNuked()");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        // Each phase start stage (200, 300, 400) maps to its meter-filled stage (280, 380, 480),
        // and only the first branch whose start is done and whose fill is not done fires. For
        // example, with 200, 280 and 300 done, the first test fails because 280 is done, and the
        // second sets 380.
        sb.AppendLine("Event ProgressBarFull(Int objectiveIndex)");
        sb.AppendLine("  If GetStageDone(200) && !GetStageDone(280)");
        sb.AppendLine("    SetStage(280)");
        sb.AppendLine("  ElseIf GetStageDone(300) && !GetStageDone(380)");
        sb.AppendLine("    SetStage(380)");
        sb.AppendLine("  ElseIf GetStageDone(400) && !GetStageDone(480)");
        sb.AppendLine("    SetStage(480)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        // The phase index doubles as the timer id, which is how OnTimer finds the same phase later
        // and forces its ReachedPyreStage if the travel scene has not set it by then.
        sb.AppendLine("Function StartPhase(Int phaseIndex)");
        sb.AppendLine("  CurrentPhaseIndex = phaseIndex");
        sb.AppendLine("  If phaseIndex >= 0 && phaseIndex < Phases.Length");
        sb.AppendLine("    Phases[phaseIndex].TravelScene.Start()");
        sb.AppendLine("    Alias_Actor_Eyebot.GetActorReference().EvaluatePackage()");
        sb.AppendLine("    StartTimer(EyebotPathingFailsafeTimer, phaseIndex)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Event OnTimer(Int timerID)");
        sb.AppendLine("  If timerID >= 0 && timerID < Phases.Length");
        sb.AppendLine("    If !GetStageDone(Phases[timerID].ReachedPyreStage)");
        sb.AppendLine("      SetStage(Phases[timerID].ReachedPyreStage)");
        sb.AppendLine("    EndIf");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        sb.AppendLine("Function ReadyForNextPyre(Int phaseIndex)");
        sb.AppendLine("  If phaseIndex >= 0 && phaseIndex < Phases.Length");
        sb.AppendLine("    Phases[phaseIndex].PyreMarker.GetReference().Enable()");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        // Reads EventWasNuked as set by DetectNukeState during StartEventSetup; if that has not
        // run, the flag keeps its False default and stage 510 is never set here.
        sb.AppendLine("Function StartFinalWave()");
        sb.AppendLine("  If EventWasNuked");
        sb.AppendLine("    SetStage(510)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function CleanupEvent()");
        sb.AppendLine("  Alias_Activators_AllPyres.DisableAll()");
        sb.AppendLine("  Alias_Activators_Bonfires.DisableAll()");
        sb.AppendLine("  Alias_Activators_Graffiti.DisableAll()");
        sb.AppendLine("  Alias_Activators_Forks.DisableAll()");
        sb.AppendLine("  Alias_Activators_SmokeMachines.DisableAll()");
        sb.AppendLine("  Alias_Statics_PaintSplats.DisableAll()");
        sb.AppendLine("  Dialogue_E03A_Mischief_Eyebot.Stop()");
        sb.AppendLine("  E03A_Mischief_Misc.Stop()");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Uses the same layout as AppendFragmentBodies but takes each body from the fixed
    /// MischiefStageBody table instead of inferring it from stage text. Stage numbers in
    /// QuestStages must be unique, because ToDictionary throws on a repeated key. Fragments are
    /// sorted by stage and then by function name, so the output order does not depend on VMAD
    /// order.
    /// </summary>
    private static void AppendMischiefFragmentBodies(StringBuilder sb, PapyrusReconstructionResult result) {
        var stagesByIndex = result.QuestStages.ToDictionary(s => s.Stage, s => s);
        foreach (VmadFragment frag in result.Vmad.Fragments.OrderBy(f => f.Stage).ThenBy(f => f.FunctionName)) {
            // A fragment with no matching stage record still gets a bare "; Stage N" header,
            // because stage stays null and both null-conditional tests fail.
            stagesByIndex.TryGetValue(frag.Stage, out QuestStageInfo? stage);
            sb.Append("; Stage ").Append(frag.Stage);
            if (!string.IsNullOrEmpty(stage?.Name)) {
                sb.Append(": ").Append(stage.Name);
            }
            sb.AppendLine();
            if (!string.IsNullOrEmpty(stage?.Comment)) {
                sb.Append("; ESM comment: ").Append(stage.Comment).AppendLine();
            }
            sb.Append("Function ").Append(frag.FunctionName).AppendLine("()");
            foreach (string line in MischiefStageBody(frag.Stage)) {
                sb.Append("  ").AppendLine(line);
            }
            sb.AppendLine("EndFunction");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// The fixed table follows the pattern the comments spell out: x00 is a bonfire lit, x70 is a
    /// bonfire reached, x80 is the meter filled and x90 is ready to proceed for each area, followed
    /// by the final wave, 9000 success, 9990 to 9992 fail, and 10000 cleanup. Any other stage
    /// number gets a single no-op comment line, so every fragment function still has a body.
    /// </summary>
    private static IReadOnlyList<string> MischiefStageBody(uint stage) {
        return stage switch {
            100 => new[] { "; Quest started by LCP global/event manager.", "SetObjectiveDisplayed(5, True)", "Alias_Activator_Bonfire00.GetReference().Enable()" },
            200 => new[] { "; PARK - player lit bonfire 0.", "SetObjectiveCompleted(5, True)", "SetObjectiveDisplayed(20, True)", "SetObjectiveDisplayed(30, True)", "SetObjectiveDisplayed(50, True)", "SetObjectiveDisplayed(60, True)", "SetObjectiveDisplayed(70, True)", "TravelToFirstBonfireScene.Start()" },
            270 => new[] { "; PARK - JES-2R reached bonfire 1.", "Alias_Activator_Bonfire01.GetReference().Enable()" },
            280 => new[] { "; PARK - mischief meter filled.", "SetObjectiveCompleted(30, True)", "SetObjectiveCompleted(50, True)", "SetObjectiveCompleted(60, True)", "SetObjectiveCompleted(70, True)" },
            290 => new[] { "; PARK - ready to proceed.", "SetObjectiveCompleted(20, True)", "SetObjectiveDisplayed(10, True)", "E03A_Mischief_ParkMessage.Show()" },
            300 => new[] { "; COTTAGES - player lit bonfire 1.", "SetObjectiveCompleted(10, True)", "SetObjectiveDisplayed(20, True)", "SetObjectiveDisplayed(32, True)", "SetObjectiveDisplayed(50, True)", "SetObjectiveDisplayed(60, True)", "SetObjectiveDisplayed(80, True)", "SetObjectiveDisplayed(90, True)", "TravelToSecondBonfireScene.Start()" },
            370 => new[] { "; COTTAGES - JES-2R reached bonfire 2.", "Alias_Activator_Bonfire02.GetReference().Enable()" },
            380 => new[] { "; COTTAGES - mischief meter filled.", "SetObjectiveCompleted(32, True)", "SetObjectiveCompleted(50, True)", "SetObjectiveCompleted(60, True)", "SetObjectiveCompleted(80, True)", "SetObjectiveCompleted(90, True)" },
            390 => new[] { "; COTTAGES - ready to proceed.", "SetObjectiveCompleted(20, True)", "SetObjectiveDisplayed(10, True)", "E03A_Mischief_CottagesMessage.Show()" },
            400 => new[] { "; COURTYARD - player lit bonfire 2.", "SetObjectiveCompleted(10, True)", "SetObjectiveDisplayed(20, True)", "SetObjectiveDisplayed(34, True)", "SetObjectiveDisplayed(50, True)", "SetObjectiveDisplayed(60, True)", "SetObjectiveDisplayed(80, True)", "SetObjectiveDisplayed(100, True)", "TravelToFinalBonfireScene.Start()" },
            470 => new[] { "; COURTYARD - JES-2R reached bonfire 3.", "Alias_Activator_Bonfire03.GetReference().Enable()" },
            480 => new[] { "; COURTYARD - mischief meter filled.", "SetObjectiveCompleted(34, True)", "SetObjectiveCompleted(50, True)", "SetObjectiveCompleted(60, True)", "SetObjectiveCompleted(80, True)", "SetObjectiveCompleted(100, True)" },
            490 => new[] { "; COURTYARD - ready to proceed.", "SetObjectiveCompleted(20, True)", "SetObjectiveDisplayed(40, True)", "E03A_Mischief_CourtyardMessage.Show()" },
            500 => new[] { "; FINAL WAVE - player lit bonfire 3.", "SetObjectiveCompleted(40, True)", "FinalWaveScene.Start()" },
            510 => new[] { "; FINAL WAVE - nuked; spawn glowing ones.", "; Encounter wave script handles the Glowing Ones wave through alias Actors_GlowingOnes." },
            9000 => new[] { "; SUCCESS - defeated final wave.", "SetObjectiveCompleted(40, True)", "CompleteQuest()" },
            9990 => new[] { "; FAIL - prep timer expired.", "FailAllObjectives()", "FailQuest()" },
            9991 => new[] { "; FAIL - quest timer expired.", "FailAllObjectives()", "FailQuest()" },
            9992 => new[] { "; FAIL - pyre timer expired.", "FailAllObjectives()", "FailQuest()" },
            10000 => new[] { "; Cleanup.", "Stop()" },
            _ => new[] { "; Inferred no-op fragment." }
        };
    }

    /// <summary>
    /// Clamps the running total at 100 before reporting it as Int objective progress. For example,
    /// 95 plus 10 gives 105, which is clamped to 100, reported as 100, and then ProgressBarFull is
    /// sent if SendCustomEventAtFull is set. Unlike AppendProgressBarBody, it also writes
    /// ResetProgress.
    /// </summary>
    private static void AppendMischiefProgressMaster(StringBuilder sb) {
        sb.AppendLine("Float CurrentProgress = 0.0");
        sb.AppendLine();
        sb.AppendLine("Function AddProgress(Float amount)");
        sb.AppendLine("  CurrentProgress += amount");
        sb.AppendLine("  If CurrentProgress > 100.0");
        sb.AppendLine("    CurrentProgress = 100.0");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  SetObjectiveProgress(ObjectiveIndex, CurrentProgress as Int)");
        sb.AppendLine("  If CurrentProgress >= 100.0 && SendCustomEventAtFull");
        sb.AppendLine("    SendCustomEvent(\"ProgressBarFull\")");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function ResetProgress()");
        sb.AppendLine("  CurrentProgress = 0.0");
        sb.AppendLine("  SetObjectiveProgress(ObjectiveIndex, 0)");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Only kills made by the player during a valid stage range add progress; the helper appended
    /// afterwards supplies IsValidStage and AddMeterProgress.
    /// </summary>
    private static void AppendMischiefProgressKill(StringBuilder sb) {
        sb.AppendLine("Event OnDeath(ObjectReference akKiller)");
        sb.AppendLine("  If IsValidStage() && akKiller == Game.GetPlayer()");
        sb.AppendLine("    AddMeterProgress(akKiller)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        AppendMischiefValidStageAndProgress(sb);
    }

    /// <summary>
    /// Counts only forward destruction steps on references carrying TargetKeyword. The event
    /// supplies no actor, so the player is credited and the player's perks and keywords decide the
    /// bonus.
    /// </summary>
    private static void AppendMischiefProgressDestroyed(StringBuilder sb) {
        sb.AppendLine("Event OnDestructionStageChanged(Int aiOldStage, Int aiCurrentStage)");
        sb.AppendLine("  If aiCurrentStage > aiOldStage && GetReference().HasKeyword(TargetKeyword) && IsValidStage()");
        sb.AppendLine("    AddMeterProgress(Game.GetPlayer())");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        AppendMischiefValidStageAndProgress(sb);
    }

    /// <summary>
    /// Has no stage-range check, so it appends only AddMeterProgress, with includeSuccessPerk true
    /// so that SuccessPerk also qualifies for the bonus multiplier.
    /// </summary>
    private static void AppendMischiefProgressActivate(StringBuilder sb) {
        sb.AppendLine("Event OnActivate(ObjectReference akActionRef)");
        sb.AppendLine("  If akActionRef == Game.GetPlayer()");
        sb.AppendLine("    If EnableLinkedRefOnActivate");
        sb.AppendLine("      GetReference().GetLinkedRef().Enable()");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    If KeywordToAddOnActivate");
        sb.AppendLine("      GetReference().AddKeyword(KeywordToAddOnActivate)");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    If DisableRefOnActivate");
        sb.AppendLine("      GetReference().Disable()");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    AddMeterProgress(akActionRef)");
        sb.AppendLine("    GetOwningQuest().SetObjectiveCompleted(ObjectiveToComplete, True)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        AppendMischiefProgressOnly(sb, includeSuccessPerk: true);
    }

    /// <summary>
    /// Same pattern as the activate body, but gated by IsValidStage, and it always disables the
    /// bonfire after crediting it, so each bonfire reference counts once.
    /// </summary>
    private static void AppendMischiefBonfireCollection(StringBuilder sb) {
        sb.AppendLine("Event OnActivate(ObjectReference akActionRef)");
        sb.AppendLine("  If akActionRef == Game.GetPlayer() && IsValidStage()");
        sb.AppendLine("    AddMeterProgress(akActionRef)");
        sb.AppendLine("    GetOwningQuest().SetObjectiveCompleted(ObjectiveToComplete, True)");
        sb.AppendLine("    GetReference().Disable()");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        AppendMischiefValidStageAndProgress(sb);
    }

    /// <summary>
    /// Non-actor activators and actors whose CooldownAV is above zero return early. A roll at or
    /// below TrickChance plays the trick, and any higher roll gives the treat; with TrickChance
    /// 0.25, a roll of 0.2 tricks and 0.6 treats. The cooldown is set and meter progress added
    /// after either outcome.
    /// </summary>
    private static void AppendMischiefTreatBowl(StringBuilder sb) {
        sb.AppendLine("Event OnActivate(ObjectReference akActionRef)");
        sb.AppendLine("  Actor playerRef = akActionRef as Actor");
        sb.AppendLine("  If playerRef == None");
        sb.AppendLine("    Return");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  If playerRef.GetValue(CooldownAV) > 0");
        sb.AppendLine("    Return");
        sb.AppendLine("  EndIf");
        sb.AppendLine();
        sb.AppendLine("  If Utility.RandomFloat(0.0, 1.0) <= TrickChance");
        sb.AppendLine("    TrickWeapon.Fire(GetReference(), playerRef)");
        sb.AppendLine("    TreatExplosion.PlaceAtMe(GetReference())");
        sb.AppendLine("  Else");
        sb.AppendLine("    playerRef.AddItem(TreatList, 1, False)");
        sb.AppendLine("  EndIf");
        sb.AppendLine();
        sb.AppendLine("  playerRef.SetValue(CooldownAV, 1.0)");
        sb.AppendLine("  AddMeterProgress(playerRef)");
        sb.AppendLine("EndEvent");
        AppendMischiefProgressOnly(sb, includeSuccessPerk: false);
    }

    /// <summary>
    /// The message-box button index selects which linked-ref keyword to enable. An index outside
    /// EnableLinkedRefKeywords yields None, so no paint appears, but the linked ref is still
    /// disabled and progress and the objective are still credited.
    /// </summary>
    private static void AppendMischiefGraffiti(StringBuilder sb) {
        sb.AppendLine("Event OnActivate(ObjectReference akActionRef)");
        sb.AppendLine("  If akActionRef != Game.GetPlayer()");
        sb.AppendLine("    Return");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  Int choice = MessageToShow.Show()");
        sb.AppendLine("  ObjectReference paintRef = GetSelectedPaintRef(choice)");
        sb.AppendLine("  If paintRef");
        sb.AppendLine("    paintRef.Enable()");
        sb.AppendLine("    paintRef.AddKeyword(KeywordToAdd)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  GetReference().GetLinkedRef(DisableLinkedRefKeyword).Disable()");
        sb.AppendLine("  AddMeterProgress(akActionRef)");
        sb.AppendLine("  GetOwningQuest().SetObjectiveCompleted(ObjectiveToComplete, True)");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        sb.AppendLine("ObjectReference Function GetSelectedPaintRef(Int choice)");
        sb.AppendLine("  If choice >= 0 && choice < EnableLinkedRefKeywords.Length");
        sb.AppendLine("    Return GetReference().GetLinkedRef(EnableLinkedRefKeywords[choice])");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  Return None");
        sb.AppendLine("EndFunction");
        AppendMischiefProgressOnly(sb, includeSuccessPerk: false);
    }

    /// <summary>
    /// Removes the player from every collection first and only then tests whether all collections
    /// are empty, so the quest stops only when StopQuestIfNoActivePlayers is set and no collection
    /// holds anyone.
    /// </summary>
    private static void AppendMischiefRemovePlayers(StringBuilder sb) {
        sb.AppendLine("Function RemovePlayer(Actor playerRef)");
        sb.AppendLine("  Int i = 0");
        sb.AppendLine("  While i < playerCollections.Length");
        sb.AppendLine("    playerCollections[i].RemoveRef(playerRef)");
        sb.AppendLine("    i += 1");
        sb.AppendLine("  EndWhile");
        sb.AppendLine("  If StopQuestIfNoActivePlayers && NoActivePlayersRemain()");
        sb.AppendLine("    Stop()");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Bool Function NoActivePlayersRemain()");
        sb.AppendLine("  Int i = 0");
        sb.AppendLine("  While i < playerCollections.Length");
        sb.AppendLine("    If playerCollections[i].GetCount() > 0");
        sb.AppendLine("      Return False");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    i += 1");
        sb.AppendLine("  EndWhile");
        sb.AppendLine("  Return True");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Starts only the first wave whose IDString matches and returns; an unmatched id does nothing.
    /// </summary>
    private static void AppendMischiefEncounterWaves(StringBuilder sb) {
        sb.AppendLine("Function StartWaveByID(String idString)");
        sb.AppendLine("  ; VMAD EncounterWaves includes Park Patrollers, Room Patrollers, Courtyard Patrollers,");
        sb.AppendLine("  ; Elite, Elite Boss, and Glowing Ones.");
        sb.AppendLine("  Int i = 0");
        sb.AppendLine("  While i < EncounterWaves.Length");
        sb.AppendLine("    If EncounterWaves[i].IDString == idString");
        sb.AppendLine("      EMS.StartWave(EncounterWaves[i])");
        sb.AppendLine("      Return");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    i += 1");
        sb.AppendLine("  EndWhile");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function StopAllWaves()");
        sb.AppendLine("  EMS.StopAll()");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Players leave AliasEventPlayers only when CheckExitRadius finds them farther from
    /// CenterMarker than ActivityExitRadius; a player exactly at the radius stays.
    /// </summary>
    private static void AppendMischiefDefaultEventQuest(StringBuilder sb) {
        sb.AppendLine("Event OnQuestInit()");
        sb.AppendLine("  RegisterForRemoteEvent(AliasEventPlayers, \"OnPlayerLoadGame\")");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        sb.AppendLine("Function AddEventPlayer(Actor playerRef)");
        sb.AppendLine("  AliasEventPlayers.AddRef(playerRef)");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function CheckExitRadius(Actor playerRef)");
        sb.AppendLine("  If playerRef.GetDistance(CenterMarker.GetReference()) > ActivityExitRadius");
        sb.AppendLine("    AliasEventPlayers.RemoveRef(playerRef)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Stage ranges are half-open: the start is included and EndStage is excluded, so for a range
    /// 200 to 280, stage 279 is valid and 280 is not. AddMeterProgress is appended as well, so each
    /// caller of this helper gets both functions.
    /// </summary>
    private static void AppendMischiefValidStageAndProgress(StringBuilder sb) {
        sb.AppendLine();
        sb.AppendLine("Bool Function IsValidStage()");
        sb.AppendLine("  Int stage = GetOwningQuest().GetCurrentStageID()");
        sb.AppendLine("  Int i = 0");
        sb.AppendLine("  While i < ValidStages.Length");
        sb.AppendLine("    If stage >= ValidStages[i].startStage && stage < ValidStages[i].EndStage");
        sb.AppendLine("      Return True");
        sb.AppendLine("    EndIf");
        sb.AppendLine("    i += 1");
        sb.AppendLine("  EndWhile");
        sb.AppendLine("  Return False");
        sb.AppendLine("EndFunction");
        AppendMischiefProgressOnly(sb, includeSuccessPerk: false);
    }

    /// <summary>
    /// The bonus multiplier applies at most once even if several conditions hold; for example,
    /// ModPercentage 5 and BonusMultiplier 2 give 10. The amount is passed to the owning quest cast
    /// to the progress-bar master script, whose AddProgress does the clamping.
    /// </summary>
    private static void AppendMischiefProgressOnly(StringBuilder sb, bool includeSuccessPerk) {
        sb.AppendLine();
        sb.AppendLine("Function AddMeterProgress(ObjectReference actorRef)");
        sb.AppendLine("  Float amount = ModPercentage");
        string successCheck = includeSuccessPerk ? " || actorRef.HasPerk(SuccessPerk)" : "";
        sb.AppendLine($"  If actorRef.HasKeyword(WearingKeyword) || actorRef.HasPerk(BonusSuccessPerk){successCheck}");
        sb.AppendLine("    amount *= BonusMultiplier");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  GetOwningQuest().CastAs(quests:_default:progressbar:masterscript).AddProgress(amount)");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// The general counterpart of AppendMischiefFragmentBodies: it has the same header and ordering
    /// rules, but each body comes from InferQuestFragmentBody using the stage's name and comment
    /// text.
    /// </summary>
    private static void AppendFragmentBodies(StringBuilder sb, PapyrusReconstructionResult result) {
        var stagesByIndex = result.QuestStages.ToDictionary(s => s.Stage, s => s);
        foreach (VmadFragment frag in result.Vmad.Fragments.OrderBy(f => f.Stage).ThenBy(f => f.FunctionName)) {
            stagesByIndex.TryGetValue(frag.Stage, out QuestStageInfo? stage);
            sb.Append("; Stage ").Append(frag.Stage);
            if (!string.IsNullOrEmpty(stage?.Name)) {
                sb.Append(": ").Append(stage.Name);
            }
            sb.AppendLine();
            if (!string.IsNullOrEmpty(stage?.Comment)) {
                sb.Append("; ESM comment: ").Append(stage.Comment).AppendLine();
            }
            sb.Append("Function ").Append(frag.FunctionName).AppendLine("()");
            foreach (string line in InferQuestFragmentBody(frag.Stage, stage)) {
                sb.Append("  ").AppendLine(line);
            }
            sb.AppendLine("EndFunction");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Joins the stage name and comment, lowercases them, and applies the rules in order, where the
    /// first match wins. For example, stage 9991 whose name contains "success" still gets the
    /// success body, and a stage named "PARK - player lit bonfire 0" falls through to the
    /// activation rule. With no stage record the text is a single space, so only the stage number
    /// can select a body.
    /// </summary>
    private static IEnumerable<string> InferQuestFragmentBody(uint stage, QuestStageInfo? info) {
        string text = ((info?.Name ?? "") + " " + (info?.Comment ?? "")).ToLowerInvariant();
        if (text.Contains("success") || stage == 9000) {
            yield return "; Inferred success stage.";
            yield return "CompleteQuest()";
            yield break;
        }
        // The numeric range stops below 10000, so stage 10000 with no matching text falls through
        // to the cleanup rule rather than being treated as a failure.
        if (text.Contains("fail") || (stage >= 9990 && stage < 10000)) {
            yield return "; Inferred fail stage.";
            yield return "FailAllObjectives()";
            yield return "FailQuest()";
            yield break;
        }
        if (text.Contains("cleanup") || stage >= 10000) {
            yield return "; Inferred cleanup stage.";
            yield return "Stop()";
            yield break;
        }
        // The text rules below only emit commentary lines with no executable calls; only the
        // success, fail and cleanup rules produce Papyrus statements.
        if (text.Contains("ready to proceed")) {
            yield return "; Inferred phase transition: previous area work is done and the next objective opens.";
            yield return "; Server should display the next travel/light-pyre objective here.";
            yield break;
        }
        if (text.Contains("meter filled") || text.Contains("progress meter")) {
            yield return "; Inferred progress-meter completion stage.";
            yield return "; Complete the active meter objective and unlock the next transition once movement also finishes.";
            yield break;
        }
        if (text.Contains("onactivate") || text.Contains("activated") || text.Contains("lit bonfire")) {
            yield return "; Inferred activation stage from alias VMAD.";
            yield return "; Disable the activated reference and advance the current objective.";
            yield break;
        }
        if (text.Contains("reached")) {
            yield return "; Inferred travel-scene completion stage.";
            yield return "; Enable the next phase activator and clear the movement objective.";
            yield break;
        }
        yield return "; Inferred no-op: VMAD proves this fragment exists, but no executable PEX body was available.";
    }

    /// <summary>
    /// Only player activation sets StageToSet, and the reference is disabled right after, so a
    /// later activation cannot set the stage again.
    /// </summary>
    private static void AppendDefaultAliasOnActivate(StringBuilder sb) {
        sb.AppendLine("Event OnActivate(ObjectReference akActionRef)");
        sb.AppendLine("  If akActionRef == Game.GetPlayer()");
        sb.AppendLine("    GetOwningQuest().SetStage(StageToSet)");
        sb.AppendLine("    GetReference().Disable()");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
    }

    /// <summary>
    /// UseOnDyingInstead selects which of the two events sets StageToSet, so only one of them sets
    /// the stage for a given death.
    /// </summary>
    private static void AppendDefaultCollectionAliasOnDeath(StringBuilder sb) {
        sb.AppendLine("Event OnDeath(ObjectReference akKiller)");
        sb.AppendLine("  If !UseOnDyingInstead");
        sb.AppendLine("    GetOwningQuest().SetStage(StageToSet)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
        sb.AppendLine();
        sb.AppendLine("Event OnDying(ObjectReference akKiller)");
        sb.AppendLine("  If UseOnDyingInstead");
        sb.AppendLine("    GetOwningQuest().SetStage(StageToSet)");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndEvent");
    }

    /// <summary>
    /// Same clamping as the Mischief master body, but it does not report objective progress and has
    /// no reset function.
    /// </summary>
    private static void AppendProgressBarBody(StringBuilder sb) {
        sb.AppendLine("Float CurrentProgress = 0.0");
        sb.AppendLine();
        sb.AppendLine("Function AddProgress(Float amount)");
        sb.AppendLine("  CurrentProgress += amount");
        sb.AppendLine("  If CurrentProgress > 100.0");
        sb.AppendLine("    CurrentProgress = 100.0");
        sb.AppendLine("  EndIf");
        sb.AppendLine("  If SendCustomEventAtFull && CurrentProgress >= 100.0");
        sb.AppendLine("    SendCustomEvent(\"ProgressBarFull\")");
        sb.AppendLine("  EndIf");
        sb.AppendLine("EndFunction");
    }

    /// <summary>
    /// Alias-sourced scripts (Source starting with "alias[") get OnInit, and everything else gets
    /// OnQuestInit, matching the ReferenceAlias or Quest parent that GuessExtends usually picks for
    /// those cases.
    /// </summary>
    private static void AppendGenericBody(StringBuilder sb, VmadScript script) {
        if (script.Source.StartsWith("alias[", StringComparison.OrdinalIgnoreCase)) {
            sb.AppendLine("Event OnInit()");
            sb.AppendLine("  ; VMAD recovered this alias script and its properties.");
            sb.AppendLine("  ; No compiled instructions were present in the archived PEX, so runtime behavior must be inferred from properties/events.");
            sb.AppendLine("EndEvent");
            return;
        }

        sb.AppendLine("Event OnQuestInit()");
        sb.AppendLine("  ; VMAD recovered this script and its properties.");
        sb.AppendLine("  ; No compiled instructions were present in the archived PEX, so this non-empty scaffold preserves the binding point.");
        sb.AppendLine("EndEvent");
    }

    /// <summary>
    /// Alias checks come before the quest check, so an alias script on a QUST form extends
    /// ReferenceAlias. Only non-alias scripts on QUST forms, or fragment entries, get Quest;
    /// everything else falls back to ObjectReference.
    /// </summary>
    private static string GuessExtends(TESForm form, VmadScript script) {
        if (script.Source.StartsWith("alias[", StringComparison.OrdinalIgnoreCase) ||
            script.Name.Contains("Alias", StringComparison.OrdinalIgnoreCase) ||
            script.Name.Contains("CollAlias", StringComparison.OrdinalIgnoreCase) ||
            script.Name.Contains("CollectionAlias", StringComparison.OrdinalIgnoreCase)) {
            return "ReferenceAlias";
        }
        if (form.Signature == "QUST" || script.Source == "fragment-entry") {
            return "Quest";
        }
        return "ObjectReference";
    }

    /// <summary>
    /// Exact names are tested first, then substring rules in the order written, and only then the
    /// VMAD type code. Order decides overlaps: "QuestMessage" becomes Quest because quest is tested
    /// before message, and "CooldownAV" becomes ActorValue because it ends in "av". A keyword-named
    /// property of type 11 becomes Keyword[], and an unmatched name of type 4 becomes Float.
    /// </summary>
    private static string GuessPapyrusType(VmadProperty prop) {
        string name = prop.Name?.ToLowerInvariant() ?? "";
        if (name == "phases") return "PhaseData[]";
        if (name == "encounterwaves") return "Var[]";
        if (name == "playercollections") return "ReferenceAlias[]";
        if (name == "enablelinkedrefkeywords") return "Keyword[]";
        if (name == "ems") return "Form";
        if (name.Contains("quest") || name.StartsWith("dialogue_")) return "Quest";
        // A property whose value is an object with an alias counts as ReferenceAlias even when its
        // name does not start with alias_.
        if (name.StartsWith("alias_") || (prop.Value?.Value is VmadObject o && o.HasAlias)) return "ReferenceAlias";
        if (name.Contains("scene")) return "Scene";
        if (name.Contains("message")) return "Message";
        if (name.Contains("keyword")) return prop.Type == 11 ? "Keyword[]" : "Keyword";
        if (name.Contains("perk")) return "Perk";
        if (name.Contains("faction")) return "Faction";
        if (name.Contains("global")) return "GlobalVariable";
        if (name.Contains("weather")) return "Weather";
        if (name.Contains("region") || name.Contains("location")) return "Location";
        if (name.Contains("actorvalue") || name.EndsWith("av") || name.Contains("cooldownav")) return "ActorValue";
        if (name.Contains("explosion")) return "Explosion";
        if (name.Contains("weapon")) return "Weapon";
        return prop.Type switch {
            1 => "Form",
            2 => "String",
            3 => "Int",
            4 => "Float",
            5 => "Bool",
            11 => "Form[]",
            12 => "String[]",
            13 => "Int[]",
            14 => "Float[]",
            15 => "Bool[]",
            17 => "Var[]",
            _ => "Var"
        };
    }

    /// <summary>
    /// Keeps letters, digits, underscores and colons, since colons separate namespace parts in
    /// Papyrus script names; each other character becomes one underscore, so "My Prop-1" becomes
    /// "My_Prop_1". A null, empty or whitespace-only name becomes "Unnamed".
    /// </summary>
    private static string SanitizeIdentifier(string? name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return "Unnamed";
        }
        var sb = new StringBuilder(name.Length);
        foreach (char ch in name) {
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == ':' ? ch : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Colons are replaced as well for the file name, so "Quests:E03A_Mischief:QuestScript" becomes
    /// "Quests_E03A_Mischief_QuestScript.psc".
    /// </summary>
    private static string ToFileName(string scriptName) {
        return SanitizeIdentifier(scriptName).Replace(':', '_') + ".psc";
    }

    /// <summary>
    /// Walks the fields in record order. Each INDX of at least four bytes starts a new stage, and
    /// each following NAM2 or SCFC is attached to the most recent one. NAM2 and SCFC before the
    /// first INDX are ignored, and a later one overwrites an earlier one. Only the low 16 bits of
    /// INDX are kept, so raw 0x00010190 gives stage 400.
    /// </summary>
    private static List<QuestStageInfo> ReadQuestStages(TESForm form) {
        var stages = new List<QuestStageInfo>();
        QuestStageInfo? current = null;
        foreach (EsmField field in form.Fields()) {
            if (field.Type == INDX && field.Data.Length >= 4) {
                uint raw = BitConverter.ToUInt32(field.Data, 0);
                current = new QuestStageInfo { Stage = raw & 0xFFFF };
                stages.Add(current);
            } else if (field.Type == NAM2 && current is not null) {
                current.Name = ReadString(field.Data) ?? "";
            } else if (field.Type == SCFC && current is not null) {
                current.Comment = ReadString(field.Data) ?? "";
            }
        }
        return stages;
    }

    /// <summary>
    /// Each QOBJ starts a new objective numbered by its first two bytes; a following NNAM gives a
    /// localized string id resolved through EsmLocalization, and a QOTM gives a timer global id.
    /// NNAM or QOTM fields shorter than four bytes, or ones seen before the first QOBJ, are
    /// skipped.
    /// </summary>
    private static List<QuestObjectiveInfo> ReadQuestObjectives(TESForm form) {
        var objectives = new List<QuestObjectiveInfo>();
        QuestObjectiveInfo? current = null;
        foreach (EsmField field in form.Fields()) {
            if (field.Type == QOBJ && field.Data.Length >= 2) {
                current = new QuestObjectiveInfo { Objective = BitConverter.ToUInt16(field.Data, 0) };
                objectives.Add(current);
            } else if (field.Type == NNAM && current is not null && field.Data.Length >= 4) {
                current.TextStringId = BitConverter.ToUInt32(field.Data, 0);
                current.Text = EsmLocalization.Resolve(current.TextStringId);
            } else if (field.Type == QOTM && current is not null && field.Data.Length >= 4) {
                current.TimerGlobal = BitConverter.ToUInt32(field.Data, 0);
            }
        }
        return objectives;
    }

    /// <summary>
    /// Decodes UTF-8 up to the first zero byte, or the whole array if none is present, so an empty
    /// array or a leading zero gives "".
    /// </summary>
    private static string? ReadString(byte[] data) {
        int nul = Array.IndexOf(data, (byte)0);
        return System.Text.Encoding.UTF8.GetString(data, 0, nul < 0 ? data.Length : nul);
    }
}
