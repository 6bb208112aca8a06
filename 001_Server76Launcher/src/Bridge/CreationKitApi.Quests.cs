/*
 * Edits an in-memory quest draft held in _quest and turns it into a plugin with scripts and voice
 * files. Each edit method takes the _editSync lock, checks that a draft exists and that its
 * indices are in range, then changes the draft. It returns QuestState(), or an anonymous object
 * with an Error message. Scene actions point at dialogue topics by list index, so removing a topic
 * renumbers those references. SaveQuest assigns object ids in a fixed order (quest, scenes, then
 * each topic's DIAL followed by its INFOs) and builds QUST, SCEN, DIAL and INFO records. It then
 * writes the plugin, checks it by reading it back, writes and optionally compiles Papyrus sources,
 * and packs voiced lines into a BA2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using Server76.Logic.ESM.Raw;
using Server76.Logic.Data;
using Server76.Logic;
using Server76.Logic.World;
using Server76.Logic.ESM;
namespace Server76.Launcher.Bridge;

/// <summary>Builds full quest plugins (QUST + voiced dialogue + scenes) from the web editor.</summary>
public partial class CreationKitApi : IBridgeApi
{
    /// <summary>
    /// Appends a condition to one response; param1 is read as hex text through TryHex, and the
    /// function code is narrowed to ushort.
    /// </summary>
    public object AddDialogCondition(int topicIndex, int lineIndex, int function, float comparison, string param1, int runOn = 0)
    {
        lock (_editSync)
        {
            // ResolveLine returns null plus a user-facing message when there is no draft or either
            // index is out of range, so the caller only forwards the message.
            DialogLineEdit line = ResolveLine(topicIndex, lineIndex, out string err);
            if (line == null) return new { Error = err };
            TryHex(param1, out uint p1);
            line.Conditions.Add(new ConditionEdit { Function = (ushort)function, Comparison = comparison, Param1 = p1, RunOn = runOn });
            return QuestState();
        }
    }

    public object RemoveDialogCondition(int topicIndex, int lineIndex, int condIndex)
    {
        lock (_editSync)
        {
            DialogLineEdit line = ResolveLine(topicIndex, lineIndex, out string err);
            if (line == null) return new { Error = err };
            // An out-of-range condition index is ignored without error, and the unchanged state is
            // still returned.
            if (condIndex >= 0 && condIndex < line.Conditions.Count) line.Conditions.RemoveAt(condIndex);
            return QuestState();
        }
    }

    /// <summary>
    /// Checks run in order: draft exists, topic index, then line index; the first failure sets the
    /// message and stops.
    /// </summary>
    private DialogLineEdit ResolveLine(int topicIndex, int lineIndex, out string error)
    {
        error = null;
        if (_quest == null) { error = "Start a new quest first."; return null; }
        if (topicIndex < 0 || topicIndex >= _quest.Topics.Count) { error = "Unknown topic."; return null; }
        List<DialogLineEdit> lines = _quest.Topics[topicIndex].Lines;
        if (lineIndex < 0 || lineIndex >= lines.Count) { error = "Unknown response."; return null; }
        return lines[lineIndex];
    }

    public object AddSceneActor(int sceneIndex, int aliasId)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (sceneIndex < 0 || sceneIndex >= _quest.Scenes.Count) return new { Error = "Add a scene first." };
            // Negative alias ids are clamped to 0 (for example -3 becomes 0); an id already in the
            // list is added again without a check.
            _quest.Scenes[sceneIndex].ActorAliasIds.Add((uint)Math.Max(0, aliasId));
            return QuestState();
        }
    }

    /// <summary>Add a dialogue action, referencing a dialogue topic BY INDEX.</summary>
    public object AddSceneAction(int sceneIndex, string name, int actorAliasId,
        int startPhase, int endPhase, int topicIndex)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (sceneIndex < 0 || sceneIndex >= _quest.Scenes.Count) return new { Error = "Add a scene first." };
            // The topic must exist when the action is added; if the topic is removed later,
            // RemoveDialogTopic rewrites this index.
            if (topicIndex < 0 || topicIndex >= _quest.Topics.Count)
                return new { Error = "Add a dialogue topic first, then reference it here." };
            // Negative phases are clamped to 0 before the cast to uint, so -1 becomes 0 rather
            // than wrapping to a large value.
            _quest.Scenes[sceneIndex].Actions.Add(new SceneActionEdit
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Action" : name.Trim(),
                ActorAliasId = actorAliasId,
                StartPhase = (uint)Math.Max(0, startPhase),
                EndPhase = (uint)Math.Max(0, endPhase),
                TopicIndex = topicIndex,
            });
            return QuestState();
        }
    }

    /// <summary>Add a fully-typed scene action (Package/Timer/Radio/…).</summary>
    public object AddSceneActionTyped(int sceneIndex, SceneActionDto action)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (sceneIndex < 0 || sceneIndex >= _quest.Scenes.Count) return new { Error = "Add a scene first." };
            // A null DTO is replaced by a default one, so the fields below can be read without
            // null checks.
            action ??= new SceneActionDto();
            var edit = new SceneActionEdit
            {
                Type = action.Type,
                Name = string.IsNullOrWhiteSpace(action.Name) ? SceneActionTypeName(action.Type) : action.Name.Trim(),
                ActorAliasId = action.ActorAliasId,
                StartPhase = (uint)Math.Max(0, action.StartPhase),
                EndPhase = (uint)Math.Max(0, action.EndPhase),
                TopicIndex = action.TopicIndex,
                PackageFormId = TryHex(action.PackageFormId, out uint pkg) ? pkg : 0,
                TimerMin = action.TimerMin, TimerMax = action.TimerMax, TimerStage = action.TimerStage,
                DialogueTarget = action.DialogueTarget,
            };
            // A null choice list counts as empty; each choice's exit is clamped to 0 or above,
            // while its topic index is stored without a range check.
            foreach (SceneChoiceDto ch in action.Choices ?? new List<SceneChoiceDto>())
                edit.Choices.Add(((uint)Math.Max(0, ch.Exit), ch.TopicIndex));
            _quest.Scenes[sceneIndex].Actions.Add(edit);
            return QuestState();
        }
    }

    /// <summary>
    /// Maps action type codes to default names; any code not listed (0, 4, 5, and so on) is named
    /// "Dialogue", matching the default branch that SaveQuest builds.
    /// </summary>
    private static string SceneActionTypeName(int t) => t switch
    {
        1 => "Package", 2 => "Timer", 3 => "Player Dialogue",
        6 => "Radio", _ => "Dialogue",
    };

    /// <summary>
    /// Bad scene or action indices leave the draft unchanged, and the state is returned without an
    /// error.
    /// </summary>
    public object RemoveSceneAction(int sceneIndex, int actionIndex)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (sceneIndex >= 0 && sceneIndex < _quest.Scenes.Count)
            {
                List<SceneActionEdit> actions = _quest.Scenes[sceneIndex].Actions;
                if (actionIndex >= 0 && actionIndex < actions.Count) actions.RemoveAt(actionIndex);
            }
            return QuestState();
        }
    }

    public object SetResponseAudio(int topicIndex, int lineIndex, string audioPath, string voiceType)
    {
        lock (_editSync)
        {
            DialogLineEdit line = ResolveLine(topicIndex, lineIndex, out string err);
            if (line == null) return new { Error = err };
            // Blank values are stored as null; SaveQuest skips lines with no audio path and puts
            // lines with no voice type under the PlayerVoice folder.
            line.AudioPath = string.IsNullOrWhiteSpace(audioPath) ? null : audioPath.Trim();
            line.VoiceType = string.IsNullOrWhiteSpace(voiceType) ? null : voiceType.Trim();
            return QuestState();
        }
    }

    /// <summary>
    /// The editor id is trimmed, and a null id stays null; the subtype defaults to CUST.
    /// </summary>
    public object AddDialogTopic(string editorId, string subtypeCode = "CUST") =>
        AddQuestItem(q => q.Topics, new DialogTopicEdit { EditorId = editorId?.Trim(), SubtypeCode = subtypeCode });

    public object RemoveDialogTopic(int topicIndex)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (topicIndex >= 0 && topicIndex < _quest.Topics.Count)
            {
                // Removing a topic shifts the later topic indices down, so every scene action and
                // player-dialogue choice is renumbered to keep pointing at the same topic.
                _quest.Topics.RemoveAt(topicIndex);
                foreach (SceneEdit s in _quest.Scenes)
                    foreach (SceneActionEdit a in s.Actions)
                    {
                        a.TopicIndex = ShiftTopicIndex(a.TopicIndex, topicIndex);
                        for (int c = 0; c < a.Choices.Count; c++)
                            a.Choices[c] = (a.Choices[c].Item1, ShiftTopicIndex(a.Choices[c].Item2, topicIndex));
                    }
            }
            return QuestState();
        }
    }

    /// <summary>
    /// Example with removed = 2: index 2 becomes -1 (no topic), 4 becomes 3, and 1 stays 1; an
    /// existing -1 stays -1 because it is below any valid removed index.
    /// </summary>
    private static int ShiftTopicIndex(int idx, int removed) =>
        idx == removed ? -1 : idx > removed ? idx - 1 : idx;

    public object AddDialogLine(int topicIndex, string text, uint emotion)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (topicIndex < 0 || topicIndex >= _quest.Topics.Count) return new { Error = "Unknown topic." };
            // The text and emotion are stored as given; lines are addressed later by their
            // position in this list.
            _quest.Topics[topicIndex].Lines.Add(new DialogLineEdit { Text = text, Emotion = emotion });
            return QuestState();
        }
    }

    public object RemoveDialogLine(int topicIndex, int lineIndex)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (topicIndex >= 0 && topicIndex < _quest.Topics.Count)
            {
                List<DialogLineEdit> lines = _quest.Topics[topicIndex].Lines;
                if (lineIndex >= 0 && lineIndex < lines.Count) lines.RemoveAt(lineIndex);
            }
            return QuestState();
        }
    }

    /// <summary>Update a quest alias BY LIST INDEX.</summary>
    public object UpdateQuestAlias(int listIndex, string name, int flags, string fillType,
        string fillFormId, string voiceFormId)
    {
        // Updates an alias in place; a null name keeps the old name, while flags and voice are
        // always overwritten.
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (listIndex < 0 || listIndex >= _quest.Aliases.Count) return new { Error = "Unknown alias." };
            var alias = _quest.Aliases[listIndex];
            if (name != null) alias.Name = name.Trim();
            alias.Flags = (uint)flags;
            TryHex(fillFormId, out uint fill);
            TryHex(voiceFormId, out uint voice);
            // Both fill fields are cleared first, so the alias ends with a unique actor, a forced
            // reference, or neither when fillType is any other value.
            alias.UniqueActor = 0; alias.ForcedRef = 0;
            if (fillType == "actor") alias.UniqueActor = fill;
            else if (fillType == "ref") alias.ForcedRef = fill;
            alias.Voice = voice;
            return QuestState();
        }
    }

    /// <summary>Append a quest item; its list index is the new end of the list.</summary>
    public object AddQuestStage(int index, string logEntry) =>
        AddQuestItem(q => q.Stages, new PluginWriter.QuestStage { Index = index, LogEntry = logEntry });
    /// <summary>
    /// Like the other Add* wrappers, this appends to the end of its list, and the new item's list
    /// index is Count - 1.
    /// </summary>
    public object AddQuestObjective(int index, string text) =>
        AddQuestItem(q => q.Objectives, new PluginWriter.QuestObjective { Index = index, Text = text });
    public object AddQuestAlias(int id, string name) =>
        AddQuestItem(q => q.Aliases, new PluginWriter.QuestAlias { Id = id, Name = name?.Trim() });
    public object AddQuestScene(string editorId) =>
        AddQuestItem(q => q.Scenes, new SceneEdit { EditorId = editorId?.Trim() });

    /// <summary>
    /// The list selector runs inside the lock after the null check, so it never receives a null
    /// draft.
    /// </summary>
    private object AddQuestItem<T>(Func<QuestEdit, List<T>> list, T item)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            list(_quest).Add(item);
            return QuestState();
        }
    }

    /// <summary>Delete a quest item BY LIST INDEX.</summary>
    public object RemoveQuestStage(int listIndex) => RemoveQuestItem(_quest?.Stages, listIndex);
    /// <summary>
    /// The null-conditional passes null when there is no draft; RemoveQuestItem then reports the
    /// missing draft inside its lock.
    /// </summary>
    public object RemoveQuestObjective(int listIndex) => RemoveQuestItem(_quest?.Objectives, listIndex);
    public object RemoveQuestAlias(int listIndex) => RemoveQuestItem(_quest?.Aliases, listIndex);
    public object RemoveQuestScene(int listIndex) => RemoveQuestItem(_quest?.Scenes, listIndex);

    /// <summary>SCEN records linked to a QUST.</summary>
    public object QuestScenes(int questNodeId)
    {
        // Reads scenes from the loaded ESM rather than the draft and takes no lock; it asks for up
        // to 4000 scenes and formats each form id as 8 hex digits.
        var esm = Esm();
        if (!esm.TryGetRecordNode(questNodeId, out var rec) || !string.Equals(rec.Tag, "QUST", StringComparison.Ordinal))
            return new { Error = "Select a QUST record first." };
        return new
        {
            Scenes = esm.ScenesForQuest(rec.FormId, 4000)
                .Select(s => new { FormId = s.Item1.ToString("X8"), EditorId = s.Item2 ?? "" }).ToList()
        };
    }

    /// <summary>
    /// Removes by position; a null list or an out-of-range index changes nothing, and the state is
    /// returned without an error.
    /// </summary>
    private object RemoveQuestItem<T>(List<T> list, int listIndex)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            if (list != null && listIndex >= 0 && listIndex < list.Count) list.RemoveAt(listIndex);
            return QuestState();
        }
    }

    /// <summary>
    /// Saves the whole draft; every record id is predicted up front so that scripts, VMAD
    /// properties and voice file names can point at records before the plugin is built.
    /// </summary>
    public object SaveQuest()
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            // The editor id is required because the script, fragment and record names are all
            // derived from it.
            if (string.IsNullOrWhiteSpace(_quest.EditorId)) return new { Error = "The quest needs an editor id." };
            (DataConfig d, string dir, string err) = ResolveSaveTarget(false);
            if (err != null) return new { Error = err };

            // Editing an existing quest writes an override record instead of claiming a
            // fresh mod object id.
            uint prefix = (uint)(d.Masters.Count << 24);
            // objId is the next free object id for the active file and is also the plugin's
            // FirstObjectId; new records are numbered from it.
            uint objId = NextObjectIdForActive(dir, d.ActiveFile);
            // A draft loaded from an existing quest keeps its original form id and is written as
            // an override.
            bool editing = _quest.OriginalFormId != 0;
            // A new quest puts the master count in the top byte: with 2 masters and objId 0x800
            // the quest is 0x02000800, and the first scene takes 0x801; when editing, the first
            // scene takes objId itself.
            uint questObject = editing ? _quest.OriginalFormId : prefix | objId;
            // Scenes take the object ids after the quest's.
            uint firstSceneObject = editing ? objId : objId + 1;

            // ---- VMAD (quest script bindings) ----
            var aliasMembers = new List<PluginWriter.VmadObjectProp>();
            // Each alias becomes a quest-script property that points at the quest with its alias
            // id; unnamed aliases use "Alias" plus the id, the same names
            // GenerateQuestScriptSource declares.
            foreach (PluginWriter.QuestAlias al in _quest.Aliases)
                aliasMembers.Add(new PluginWriter.VmadObjectProp
                {
                    Name = PapyrusIdent(string.IsNullOrEmpty(al.Name) ? "Alias" + al.Id : al.Name),
                    FormId = questObject, Alias = (short)al.Id,
                });
            // Scenes become object properties with alias -1, pointing at the form ids predicted
            // for the SCEN records in list order.
            for (int i = 0; i < _quest.Scenes.Count; i++)
                aliasMembers.Add(new PluginWriter.VmadObjectProp
                {
                    Name = PapyrusIdent(_quest.Scenes[i].EditorId),
                    FormId = prefix | (firstSceneObject + (uint)i), Alias = -1,
                });

            // For the example above the name is QF_MyQuest_02000800; PapyrusIdent removes any
            // character Papyrus would reject.
            string fragScriptName = PapyrusIdent($"QF_{_quest.EditorId}_{questObject:X8}");
            var questFragments = new List<PluginWriter.VmadQuestFragment>();
            int fragIdx = 0;
            // Only stages with fragment text get an entry, numbered Fragment_0, Fragment_1, and so
            // on in stage-list order; GenerateQuestFragmentSource numbers them the same way, so
            // the VMAD names match the script functions.
            foreach (PluginWriter.QuestStage st in _quest.Stages)
                if (!string.IsNullOrWhiteSpace(st.Fragment))
                    questFragments.Add(new PluginWriter.VmadQuestFragment { Stage = (uint)Math.Max(0, st.Index), FunctionName = "Fragment_" + (fragIdx++) });

            // A quest that carries its original VMAD keeps it; otherwise synthesize one.
            byte[] vmad = _quest.OriginalVmad ?? PluginWriter.BuildQuestVmad(
                PapyrusIdent(_quest.EditorId), aliasMembers,
                questFragments.Count > 0 ? fragScriptName : null, questFragments);

            // Body of the QUST record, built from the draft's stages, objectives, aliases and the
            // chosen VMAD.
            byte[] questBody = PluginWriter.BuildQuestBody(_quest.EditorId, _quest.Name, _quest.Stages,
                _quest.Objectives, _quest.Aliases, vmad, _quest.Flags, _quest.Priority, _quest.QuestType);

            // ---- Plugin that owns the quest ----
            var pw = new PluginWriter
            {
                Author = BuilderAuthor, Localized = false,
                IsMasterFlag = d.AsEsm,
                HeaderVersion = MasterHeaderVersion(dir, d),
                CellFormVersion = 184,
                FirstObjectId = objId,
            };
            // The active file itself is left out of the master list, so the plugin does not list
            // itself as a master.
            foreach (var (name, hash) in d.Masters)
                if (!name.Equals(d.ActiveFile, StringComparison.OrdinalIgnoreCase)) pw.Masters.Add((name, hash));

            // Editing adds an override under the original form id; a new quest is the first entry
            // in NewRecords, which later lets its assigned id be read from index 0.
            if (editing)
                pw.OverrideRecords.Add(new PluginWriter.OverrideRecord
                    { Signature = "QUST", FormId = _quest.OriginalFormId, Body = questBody });
            else
                pw.NewRecords.Add(new PluginWriter.NewRecord
                    { Signature = "QUST", Body = questBody, EditorId = _quest.EditorId });

            // DIAL gets the next object id; each INFO follows it in the same record block.
            uint nextInfo = prefix | (firstSceneObject + (uint)_quest.Scenes.Count);
            // Example with base id 0x02000803 after two scenes: a topic with 3 lines takes 0x803
            // for its DIAL and 0x804 to 0x806 for its INFOs, and the next topic starts at 0x807.
            uint[] topicDialFormId = new uint[_quest.Topics.Count];
            for (int ti = 0; ti < _quest.Topics.Count; ti++)
            {
                topicDialFormId[ti] = nextInfo;
                nextInfo += (uint)(1 + _quest.Topics[ti].Lines.Count);
            }

            // ---- SCEN records ----
            for (int i = 0; i < _quest.Scenes.Count; i++)
            {
                SceneEdit s = _quest.Scenes[i];
                // Each draft action becomes a builder action by type; codes 1, 2, 3 and 6 have
                // their own builders, and anything else becomes a dialogue action.
                var actions = s.Actions.Select(act =>
                {
                    Server76.Logic.ESM.Raw.PluginWriter.SceneAction built;
                    switch (act.Type)
                    {
                        case 1: built = PluginWriter.SceneAction.Package(act.ActorAliasId, act.StartPhase, act.EndPhase, act.PackageFormId); break;
                        case 2: built = PluginWriter.SceneAction.Timer(act.ActorAliasId, act.StartPhase, act.EndPhase, act.TimerMin, act.TimerMax, act.TimerStage); break;
                        case 3: built = PluginWriter.SceneAction.PlayerDialogue(act.ActorAliasId, act.StartPhase, act.EndPhase,
                            act.Choices.ToArray(), act.DialogueTarget); break;
                        case 6: built = PluginWriter.SceneAction.Radio(act.ActorAliasId, act.StartPhase, act.EndPhase, act.AudioModelPath); break;
                        // A dialogue action points at the predicted DIAL id of its topic, or at 0
                        // when the index is -1 or out of range.
                        default: built = PluginWriter.SceneAction.Dialogue(act.ActorAliasId, act.StartPhase, act.EndPhase,
                            act.TopicIndex >= 0 && act.TopicIndex < _quest.Topics.Count ? topicDialFormId[act.TopicIndex] : 0, 0); break;
                    }
                    built.Name = act.Name;
                    return built;
                }).ToList();
                // A scene gets an SF_ fragment script name only when it has begin or end fragment
                // text; otherwise null is passed.
                bool beg = !string.IsNullOrWhiteSpace(s.BeginFragment), end = !string.IsNullOrWhiteSpace(s.EndFragment);
                uint sceneObject = prefix | (firstSceneObject + (uint)i);
                string sceneFragName = (beg || end) ? PapyrusIdent($"SF_{s.EditorId}_{sceneObject:X8}") : null;
                pw.NewRecords.Add(new PluginWriter.NewRecord
                {
                    Signature = "SCEN",
                    Body = PluginWriter.BuildSceneBody(s.EditorId, questObject, 3, s.Phases, s.ActorAliasIds, actions,
                        sceneFragName, beg, end),
                    EditorId = s.EditorId,
                });
            }

            // ---- DIAL/INFO records ----
            for (int ti = 0; ti < _quest.Topics.Count; ti++)
            {
                DialogTopicEdit t = _quest.Topics[ti];
                var topic = new PluginWriter.DialogueTopic
                {
                    EditorId = t.EditorId, QuestFormId = questObject, SubtypeCode = t.SubtypeCode,
                };
                // Lines are added in list order, which keeps each INFO at DIAL id + 1 + line
                // index, as predicted above.
                for (int li = 0; li < t.Lines.Count; li++)
                {
                    DialogLineEdit L = t.Lines[li];
                    var line = new PluginWriter.DialogueLine
                    {
                        Text = L.Text, Emotion = L.Emotion, Notes = L.Notes, ResponseFlags = L.Flags,
                        CamTargetAlias = L.CamTargetAlias, CamLocAlias = L.CamLocAlias,
                        SpeakerIdle = L.SpeakerIdle, ListenerIdle = L.ListenerIdle,
                    };
                    foreach (ConditionEdit c in L.Conditions)
                        line.Conditions.Add(new PluginWriter.Condition
                            { Type = c.Type, ComparisonValue = c.Comparison, Function = c.Function, Param1 = c.Param1, RunOn = c.RunOn });
                    // Only lines with fragment text get a TIF_ script, named after the INFO id
                    // they are expected to receive, for example TIF_MyQuest_02000804.
                    if (!string.IsNullOrWhiteSpace(L.BeginFragment) || !string.IsNullOrWhiteSpace(L.EndFragment))
                    {
                        uint infoObject = topicDialFormId[ti] + 1 + (uint)li;
                        line.BeginFragment = L.BeginFragment;
                        line.EndFragment = L.EndFragment;
                        line.FragmentScriptName = PapyrusIdent($"TIF_{_quest.EditorId}_{infoObject:X8}");
                    }
                    topic.Lines.Add(line);
                }
                pw.Topics.Add(topic);
            }

            byte[] plugin;
            // A build failure returns before anything is written to disk.
            try { plugin = pw.Build(); }
            catch (Exception e) { return new { Error = "Failed to build plugin: " + e.Message }; }

            // For a new quest the QUST record is NewRecords[0], because it was added before any
            // SCEN record.
            uint questFormId = editing ? _quest.OriginalFormId : pw.NewRecords[0].AssignedFormId;
            string target = Path.Combine(dir, d.ActiveFile);
            // A file that already exists is overwritten only when IsBuilderPlugin accepts it; this
            // check runs after the build, so a refusal leaves nothing written.
            if (File.Exists(target) && !IsBuilderPlugin(target))
                return new { Error = $"'{d.ActiveFile}' exists and was not created by the Mod Builder. Pick another active file in the Data dialog." };
            try { WritePluginBytes(target, plugin); }
            catch (Exception e) { return new { Error = "Could not write plugin: " + e.Message }; }

            // The written bytes are read back and checked against the quest id; the result text is
            // returned in both Verify and Status.
            string verify = VerifyQuestRoundTrip(plugin, questFormId);

            // Papyrus sources written alongside the plugin.
            string scriptPath = WriteQuestScript(dir, _quest);
            // Returns null when no stage has a fragment, and nothing is then compiled for it.
            string fragScriptPath = WriteQuestFragmentScript(dir, fragScriptName, _quest);
            var topicFragScripts = WriteTopicFragmentScripts(dir, _quest, topicDialFormId);
            var sceneFragScripts = WriteSceneFragmentScripts(dir, _quest, prefix, firstSceneObject);
            object compile = null;
            // Compiling needs both a written quest script and a configured compiler; only the main
            // script's result is reported, and the fragment results are not kept.
            if (scriptPath != null && Tools().HasCompiler)
            {
                CkToolResult pscResult = CkToolchain.CompilePapyrus(Tools(), scriptPath, Path.Combine(dir, "Scripts"));
                if (fragScriptPath != null)
                    CkToolchain.CompilePapyrus(Tools(), fragScriptPath, Path.Combine(dir, "Scripts"));
                foreach (string tf in topicFragScripts)
                    CkToolchain.CompilePapyrus(Tools(), tf, Path.Combine(dir, "Scripts"));
                foreach (string sf in sceneFragScripts)
                    CkToolchain.CompilePapyrus(Tools(), sf, Path.Combine(dir, "Scripts"));
                compile = new { Ok = pscResult.Ok, OutputPath = pscResult.OutputPath, Log = pscResult.Output };
            }

            // ---- Voices → Sound\Voice\<plugin>\<voiceType>\<infoFormId>_1.fuz ----
            var voiceEntries = new List<SharpBSABA2.BA2Util.BA2WriteEntry>();
            // Voice problems are collected per line and returned as warnings, so one bad file does
            // not stop the save.
            var voiceErrors = new List<string>();
            // For example "MyMod.esp" gives "MyMod", which names both the voice folder and the
            // BA2.
            string pluginStem = Path.GetFileNameWithoutExtension(d.ActiveFile);
            for (int ti = 0; ti < _quest.Topics.Count; ti++)
            {
                var linesList = _quest.Topics[ti].Lines;
                for (int li = 0; li < linesList.Count; li++)
                {
                    DialogLineEdit L = linesList[li];
                    if (string.IsNullOrWhiteSpace(L.AudioPath)) continue;
                    // Uses the same INFO id as the records above, for example 02000804_1.fuz.
                    uint infoObject = topicDialFormId[ti] + 1 + (uint)li;
                    string voiceFolder = string.IsNullOrWhiteSpace(L.VoiceType) ? "PlayerVoice" : L.VoiceType;
                    try
                    {
                        byte[] fuz;
                        string ext = Path.GetExtension(L.AudioPath).ToLowerInvariant();
                        string name = Path.GetFileName(L.AudioPath);
                        // The file extension picks the route: .fuz is used as is, .xwm is wrapped
                        // by FuzWriter, and .wav is first encoded to xWMA.
                        if (ext == ".fuz")
                            fuz = File.ReadAllBytes(L.AudioPath);
                        else if (ext == ".xwm")
                            fuz = FuzWriter.Build(null, File.ReadAllBytes(L.AudioPath));
                        else if (ext == ".wav")
                        {
                            CkToolPaths tools = Tools();
                            if (!tools.HasEncoder)
                            {
                                voiceErrors.Add(name + ": WAV needs xWMA encoding — set xwmaencode.exe in CK76 → Tools, or provide a .xwm/.fuz.");
                                continue;
                            }
                            // The temporary file name includes the INFO id, so each line gets its
                            // own file; encoding is requested at 48000.
                            string xwm = Path.Combine(Path.GetTempPath(), $"ck_{infoObject:X8}.xwm");
                            CkToolResult enc = CkToolchain.EncodeWav(tools, L.AudioPath, xwm, 48000);
                            if (!enc.Ok)
                            {
                                voiceErrors.Add(name + ": xWMA encode failed — " + enc.Output?.Trim());
                                continue;
                            }
                            // The temporary .xwm is deleted whether or not wrapping succeeds, and
                            // a failed delete is ignored.
                            try { fuz = FuzWriter.Build(null, File.ReadAllBytes(xwm)); }
                            finally { try { File.Delete(xwm); } catch { } }
                        }
                        else
                        {
                            voiceErrors.Add(name + ": unsupported audio type '" + ext + "' (use .wav, .xwm, or .fuz).");
                            continue;
                        }
                        // The archive path follows Sound\Voice\<plugin>\<voice type>\<info
                        // id>_1.fuz.
                        voiceEntries.Add(new SharpBSABA2.BA2Util.BA2WriteEntry($"Sound\\Voice\\{pluginStem}\\{voiceFolder}\\{infoObject:X8}_1.fuz", fuz));
                    }
                    catch (Exception e)
                    {
                        // Any other exception for this line, such as an unreadable file, is
                        // recorded as a warning and the loop continues.
                        voiceErrors.Add(L.AudioPath + ": " + e.Message);
                    }
                }
            }
            string voicesPath = null;
            if (voiceEntries.Count > 0)
            {
                // The archive is written only when at least one voice was converted; a write
                // failure becomes a warning with a null path, while Ok stays true.
                voicesPath = Path.Combine(dir, pluginStem + " - Voices_en.ba2");
                try { SharpBSABA2.BA2Util.BA2Writer.Write(voicesPath, voiceEntries); }
                catch (Exception e) { voiceErrors.Add("Voices BA2 write failed: " + e.Message); voicesPath = null; }
            }

            // Reports the plugin path and size, the quest id, counts, voice results, script and
            // compile results, the verification text and the master names.
            return new
            {
                Ok = true,
                Path = target,
                Bytes = plugin.Length,
                QuestFormId = questFormId.ToString("X8"),
                Scenes = _quest.Scenes.Count,
                Topics = _quest.Topics.Count,
                Lines = _quest.Topics.Sum(t => t.Lines.Count),
                VoiceBa2 = voicesPath,
                VoiceCount = voiceEntries.Count,
                VoiceWarnings = voiceErrors,
                ScriptPath = scriptPath,
                Compile = compile,
                Verify = verify,
                Masters = d.Masters.Select(m => m.Item1).ToList(),
                Status = $"Wrote quest {_quest.EditorId} to {d.ActiveFile} ({plugin.Length:N0} bytes). Round-trip: {verify}.",
            };
        }
    }

    // ---- Papyrus scripting ----

    /// <summary>Sanitize a string into a valid Papyrus identifier (alnum + underscore).</summary>
    private static string PapyrusIdent(string s)
    {
        // Blank input becomes "_"; as an example, "3 Guards!" is trimmed, its space and "!" become
        // underscores, and the leading digit gets a prefix, giving "_3_Guards_".
        if (string.IsNullOrWhiteSpace(s)) return "_";
        var sb = new StringBuilder();
        string t = s.Trim();
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        }
        // sb cannot be empty here, because a trimmed non-blank string has at least one character.
        if (char.IsDigit(sb[0])) sb.Insert(0, '_');
        return sb.ToString();
    }

    /// <summary>Plain-source .psc for a quest: Reference Alias and Scene properties, stage and
    /// objective listings, and SetStage/SetObjectiveDisplayed/SetObjectiveCompleted wrappers.</summary>
    private static string GenerateQuestScriptSource(QuestEdit q)
    {
        // Applies the same sanitizing as SaveQuest, so the script and property names here match
        // the VMAD entries and the .psc file name.
        string Ident(string s) => PapyrusIdent(s);
        var sb = new StringBuilder();
        // The script name is the sanitized editor id, the same value WriteQuestScript uses for the
        // file name.
        sb.AppendLine($"Scriptname {Ident(q.EditorId)} extends Quest");
        sb.AppendLine("{Generated by Server76 CK76 — links this quest's stages, objectives, aliases and scenes.}");
        sb.AppendLine();
        if (q.Aliases.Count > 0)
        {
            sb.AppendLine("; ---- Reference Aliases ----");
            // Unnamed aliases use "Alias" plus the id, the same rule as the VMAD alias properties,
            // so the names line up.
            foreach (PluginWriter.QuestAlias al in q.Aliases)
                sb.AppendLine($"ReferenceAlias Property {Ident(string.IsNullOrEmpty(al.Name) ? "Alias" + al.Id : al.Name)} Auto");
            sb.AppendLine();
        }
        if (q.Scenes.Count > 0)
        {
            sb.AppendLine("; ---- Scenes ----");
            foreach (SceneEdit s in q.Scenes)
                sb.AppendLine($"Scene Property {Ident(s.EditorId)} Auto");
            sb.AppendLine();
        }
        sb.AppendLine("; ---- Stages ----");
        // Stages and objectives are listed only as comments; OneLine keeps a multi-line entry from
        // spilling out of its comment line.
        foreach (PluginWriter.QuestStage st in q.Stages)
            sb.AppendLine($"; Stage {st.Index}: {OneLine(st.LogEntry)}");
        sb.AppendLine();
        sb.AppendLine("; ---- Objectives ----");
        foreach (PluginWriter.QuestObjective ob in q.Objectives)
            sb.AppendLine($"; Objective {ob.Index}: {OneLine(ob.Text)}");
        sb.AppendLine();
        sb.AppendLine("; Advance the quest and (optionally) show/complete objectives.");
        // Thin wrappers over the built-in Quest functions, with no checks of their own.
        sb.AppendLine("Function AdvanceStage(int aiStage)");
        sb.AppendLine("\tSetStage(aiStage)");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function ShowObjective(int aiObjective)");
        sb.AppendLine("\tSetObjectiveDisplayed(aiObjective)");
        sb.AppendLine("EndFunction");
        sb.AppendLine();
        sb.AppendLine("Function CompleteObjective(int aiObjective)");
        sb.AppendLine("\tSetObjectiveCompleted(aiObjective)");
        sb.AppendLine("EndFunction");
        return sb.ToString();
    }

    /// <summary>
    /// Null stays null; CRLF is replaced first so it becomes one space rather than two.
    /// </summary>
    private static string OneLine(string s) =>
        s?.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>Write the quest's .psc next to the plugin; returns its absolute path (or null).</summary>
    private static string WriteQuestScript(string dir, QuestEdit q)
    {
        // Any I/O failure returns null, which SaveQuest treats as no script and then skips
        // compiling.
        try
        {
            // Sources go under Scripts\Source\User in the data folder, and compiled output goes to
            // Scripts.
            string srcDir = Path.Combine(dir, "Scripts", "Source", "User");
            Directory.CreateDirectory(srcDir);
            string path = Path.Combine(srcDir, PapyrusIdent(q.EditorId) + ".psc");
            File.WriteAllText(path, GenerateQuestScriptSource(q));
            return path;
        }
        catch { return null; }
    }

    /// <summary>.psc for the quest's stage fragments, named after the QF_* fragment script that
    /// the quest's VMAD binds.</summary>
    private static string GenerateQuestFragmentSource(string fragScriptName, QuestEdit q)
    {
        var sb = new StringBuilder();
        // The name is the QF_ name computed in SaveQuest, so it matches the name bound in the
        // quest's VMAD.
        sb.AppendLine($"Scriptname {fragScriptName} Extends Quest Hidden");
        sb.AppendLine("{Generated by Server76 CK76 — quest stage fragments (run when the quest reaches a stage).}");
        sb.AppendLine();
        // k counts only stages with fragment text, in list order, which keeps it equal to
        // SaveQuest's fragIdx for the same stage.
        int k = 0;
        foreach (PluginWriter.QuestStage st in q.Stages)
        {
            if (string.IsNullOrWhiteSpace(st.Fragment)) continue;
            sb.AppendLine($";BEGIN FRAGMENT Fragment_{k} (stage {st.Index})");
            sb.AppendLine($"Function Fragment_{k}()");
            sb.AppendLine(";BEGIN CODE");
            // Line endings are normalized to \n before splitting, and each code line is indented
            // with a tab inside the function.
            foreach (string line in st.Fragment.Replace("\r\n", "\n").Split('\n')) sb.AppendLine("\t" + line);
            sb.AppendLine(";END CODE");
            sb.AppendLine("EndFunction");
            sb.AppendLine(";END FRAGMENT");
            sb.AppendLine();
            k++;
        }
        return sb.ToString();
    }

    /// <summary>Write the quest-fragment .psc when any stage has a fragment; returns the
    /// .psc path (or null when no stage fragments / the write failed).</summary>
    private static string WriteQuestFragmentScript(string dir, string fragScriptName, QuestEdit q)
    {
        // With no stage fragments nothing is written and null is returned; SaveQuest likewise
        // passed no fragment script name to the VMAD in that case.
        if (q.Stages.All(s => string.IsNullOrWhiteSpace(s.Fragment))) return null;
        try
        {
            string srcDir = Path.Combine(dir, "Scripts", "Source", "User");
            Directory.CreateDirectory(srcDir);
            string path = Path.Combine(srcDir, fragScriptName + ".psc");
            File.WriteAllText(path, GenerateQuestFragmentSource(fragScriptName, q));
            return path;
        }
        catch { return null; }
    }
}
