using System.Collections.Concurrent;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

/// <summary>
/// Speaks dialogue lines (topic infos) to players, runs player conversations with NPCs and plays
/// quest scenes phase by phase. A line's length is the sum of its voice files' durations, 3 s a
/// response when a file isn't known; callbacks and the next phase wait for it.
/// </summary>
public class DialogueManager
{
    /// <summary>How far a line said to everyone carries.</summary>
    public const float DefaultHearingRange = 2048f;
    private const double FallbackResponseSeconds = 3.0;
    private const double MinPhaseSeconds = 0.1;
    private const double ApproachGreetingCooldownSeconds = 60.0;
    private const float ApproachGreetingRange = 512f;

    private sealed class ActiveScene
    {
        public uint Id;
        public AccountSession Session;
        public uint Speaker;
        public uint QuestFormId;
        public uint InstanceId;
        public SCEN Scene;
        public Dictionary<int, uint> Aliases;
        public Action OnComplete;
        public int Phase;
        public uint EndPhase;
        public uint TimerId;
        public bool Done;
        public bool WaitingForChoice;
    }

    private sealed class Chain
    {
        public Queue<uint> Lines;
        public Action OnComplete;
        public uint TimerId;
    }

    private sealed class Conversation
    {
        public uint Npc;
    }

    private readonly PoolManager pools;
    private readonly WorldStateService world;
    private readonly ConcurrentDictionary<uint, ActiveScene> scenes = new();
    private readonly ConcurrentDictionary<uint, Chain> chains = new();
    private readonly ConcurrentDictionary<uint, Conversation> conversations = new();
    private readonly ConcurrentDictionary<uint, List<uint>> additionalQuests = new();
    private readonly ConcurrentDictionary<uint, Func<Actor, bool>> greetFilters = new();
    private readonly ConcurrentDictionary<(uint Npc, uint Player), DateTime> lastApproach = new();
    private ILookup<uint, uint> infosByPrevious;

    public DialogueManager(PoolManager pools, WorldStateService world)
    {
        this.pools = pools;
        this.world = world;
    }

    #region Lines

    /// <summary>
    /// Says one topic info to the actor's player. question is the entity the line is addressed
    /// to (uint.MaxValue for nobody); callback runs once the line has been spoken.
    /// </summary>
    public bool PlayDialog(uint dialog, uint speaker, Actor actor, uint question = uint.MaxValue, uint response = 0, Action callback = null)
    {
        if (actor?.Session == null || dialog == 0 || dialog == uint.MaxValue)
            return false;

        world.QueueService.Queue(actor.Session, MessageTransformer.New<DialogueNetworkRMSayTopicInfoMessage>(item =>
        {
            item.TopicInfoFormID = dialog;
            item.ResponseIndex = response;
            item.SpeakerEntityID = speaker;
            item.TargetEntityID = question;
            item.VoiceOverrideEntityID = 0;
        }));

        // The line's own effects: its fragment scripts and the quest stage it sets.
        var info = world.DataService.Get<INFO>(dialog);
        if (info != null)
            TopicInfoScriptRunner.Run(world, info, world.ActorManager.GetActor(speaker), actor);
        world.StoryTellers?.NotifyInfoPlayed(actor, dialog);

        if (callback != null)
            world.TimerService.CreateTimer(LineDuration(dialog), _ => callback());
        return true;
    }

    /// <summary>
    /// Says the line to every player within range of the speaker. callback runs once, after the
    /// line; false when nobody was in range.
    /// </summary>
    public bool PlayDialogAll(uint dialog, Actor speaker, uint question = uint.MaxValue, uint response = 0, Action callback = null, float range = DefaultHearingRange)
    {
        if (speaker == null)
            return false;

        bool heard = false;
        foreach (var player in PlayersNear(speaker, range))
            heard |= PlayDialog(dialog, speaker.EntityId, player, question, response);

        if (heard && callback != null)
            world.TimerService.CreateTimer(LineDuration(dialog), _ => callback());
        return heard;
    }

    /// <summary>
    /// Says the lines one after another to the actor's player, each spoken by the actor, then runs
    /// onComplete. A new chain for the same actor replaces the old one.
    /// </summary>
    public void PlayDialogChain(Actor actor, IEnumerable<uint> lines, Action onComplete = null)
    {
        if (actor == null)
            return;

        var chain = new Chain { Lines = new Queue<uint>(lines ?? Array.Empty<uint>()), OnComplete = onComplete };
        if (chains.TryRemove(actor.EntityId, out var old))
            world.TimerService.Delete(old.TimerId);
        chains[actor.EntityId] = chain;
        NextInChain(actor, chain);
    }

    /// <summary>Drops the rest of the actor's chain and runs its completion at once.</summary>
    public void SkipChain(Actor actor)
    {
        if (actor == null || !chains.TryRemove(actor.EntityId, out var chain))
            return;
        world.TimerService.Delete(chain.TimerId);
        chain.OnComplete?.Invoke();
    }

    private void NextInChain(Actor actor, Chain chain)
    {
        if (!chains.TryGetValue(actor.EntityId, out var current) || current != chain)
            return;
        if (chain.Lines.Count == 0)
        {
            chains.TryRemove(actor.EntityId, out _);
            chain.OnComplete?.Invoke();
            return;
        }

        uint line = chain.Lines.Dequeue();
        PlayDialog(line, actor.EntityId, actor);
        chain.TimerId = world.TimerService.CreateTimer(LineDuration(line), _ => NextInChain(actor, chain));
    }

    /// <summary>
    /// Says a line of the topic whose conditions hold, spoken by speakerEntityId to the actor.
    /// </summary>
    public bool TryPlayTopicLine(Actor actor, uint topic, uint speakerEntityId)
    {
        if (actor == null)
            return false;
        uint info = PickInfo(topic, world.ActorManager.GetActor(speakerEntityId), actor);
        return info != 0 && PlayDialog(info, speakerEntityId, actor, actor.EntityId);
    }

    /// <summary>
    /// The NPC greets players around it with one of its voice type's greetings.
    /// </summary>
    public bool SayGenericGreeting(Actor npc, uint target, float range)
    {
        if (npc == null || IsActorInScene(npc.EntityId))
            return false;

        uint voice = world.DataService.Get<NPC_>(npc.baseNPCType.GetFormID())?.Voice ?? 0;
        var greetings = world.ESM?.GetRawGreetingInfosByVoiceType(voice);
        if (greetings == null || greetings.Count == 0)
            return false;
        return PlayDialogAll(greetings[MersenneRandom.Random(0, greetings.Count)], npc, target, 0, null, range);
    }

    /// <summary>Seconds the info takes to say.</summary>
    public double LineDuration(uint dialog)
    {
        var info = world.DataService.Get<INFO>(dialog);
        int responses = Math.Max(1, info?.Responses?.Count ?? 1);
        double total = 0;
        for (int i = 0; i < responses; i++)
        {
            int number = info?.Responses?.ElementAtOrDefault(i)?.Responsedata?.Responsenumber ?? i + 1;
            double seconds = world.GetAudioDuration($"{dialog:X8}_{number}.fuz")?.AudioDuration ?? 0;
            total += seconds > 0 ? seconds : FallbackResponseSeconds;
        }
        return total;
    }

    #endregion

    #region Conversations

    /// <summary>Gives a spawned NPC the dialogue quest its base record speaks in.</summary>
    public void WireActorDialogue(Actor actor)
    {
        if (actor == null || actor.DialogueQuest != null)
            return;
        var quest = world.DataService.GetNpcDialogueQuest(actor.baseNPCType.GetFormID());
        if (quest != null)
            world.QuestManager.StartNpcDialogueQuest(actor, quest.QuestID, quest.HasAlias ? (int)quest.AliasId : null, true);
    }

    /// <summary>Adds a further quest whose topics the NPC offers in conversation.</summary>
    public void WireAdditionalQuestDialogue(Actor actor, uint questFormId)
    {
        if (actor == null || questFormId == 0)
            return;
        var list = additionalQuests.GetOrAdd(actor.EntityId, _ => new List<uint>());
        lock (list)
            if (!list.Contains(questFormId))
                list.Add(questFormId);
    }

    /// <summary>
    /// Binds the actor to the quest's dialogue state, greeting only players the filter lets
    /// through. The returned action puts back what the actor had before.
    /// </summary>
    public Action TakeOverActorDialogue(Actor actor, NpcDialogueQuestState state, Func<Actor, bool> greetFilter = null)
    {
        var previousState = actor.DialogueQuest;
        greetFilters.TryGetValue(actor.EntityId, out var previousFilter);
        actor.DialogueQuest = state;
        if (greetFilter != null)
            greetFilters[actor.EntityId] = greetFilter;
        else
            greetFilters.TryRemove(actor.EntityId, out _);

        return () =>
        {
            actor.DialogueQuest = previousState;
            if (previousFilter != null)
                greetFilters[actor.EntityId] = previousFilter;
            else
                greetFilters.TryRemove(actor.EntityId, out _);
        };
    }

    /// <summary>
    /// Whether the NPC may walk up to the player and greet: both free, the NPC has something to
    /// say, the player is close and wasn't greeted by it in the last minute.
    /// </summary>
    public bool CanAttemptApproachGreeting(Actor npc, Actor player)
    {
        if (npc == null || player?.Session == null || npc.IsDead || player.IsDead)
            return false;
        if (npc.DialogueQuest == null && !additionalQuests.ContainsKey(npc.EntityId))
            return false;
        if (npc.LocationId != player.LocationId || Vector3.Distance(npc.Position, player.Position) > ApproachGreetingRange)
            return false;
        if (player.InDialogueWithActor != 0 || IsActorInScene(npc.EntityId) || IsActorInScene(player.EntityId))
            return false;
        if (greetFilters.TryGetValue(npc.EntityId, out var filter) && !filter(player))
            return false;

        var key = (npc.EntityId, player.EntityId);
        var now = DateTime.UtcNow;
        if (lastApproach.TryGetValue(key, out var last) && (now - last).TotalSeconds < ApproachGreetingCooldownSeconds)
            return false;
        lastApproach[key] = now;
        return true;
    }

    /// <summary>
    /// Opens a conversation between the session's player and the NPC: the scene given (or none),
    /// else the NPC's dialogue quest topics, with its greeting said when greet is set. False when
    /// the NPC has nothing to say.
    /// </summary>
    public bool StartDialogueSceneForActor(AccountSession session, Actor npc, SCEN scene = null, bool greet = true)
    {
        Actor player = session?.ActiveActor;
        if (player == null || npc == null || npc.IsDead || IsActorInScene(npc.EntityId))
            return false;
        if (greetFilters.TryGetValue(npc.EntityId, out var filter) && !filter(player))
            return false;

        var state = npc.DialogueQuest;
        uint instance = state?.InstanceId ?? npc.EntityId;
        if (scene != null)
        {
            return QueueQuestScene(session, npc.EntityId, scene.Parentquest, instance, scene, VoicedBy(scene, npc.EntityId));
        }

        var quests = new List<uint>();
        if (state != null)
            quests.Add(state.QuestFormID);
        if (additionalQuests.TryGetValue(npc.EntityId, out var extra))
            lock (extra)
                quests.AddRange(extra);

        uint greeting = 0;
        var choices = new List<uint>();
        foreach (var topic in quests.SelectMany(q => world.DataService.GetNPCDialogueDataByQuest(q)).Select(t => t.Value).OrderByDescending(t => t.Priority))
        {
            if (topic.SubtypeName is "Greeting" or "Hello")
            {
                if (greeting == 0)
                    greeting = PickInfo(topic.FormID, npc, player);
            }
            else if (topic.SubtypeName is "Custom" or "Scene Choice")
            {
                uint info = PickInfo(topic.FormID, npc, player);
                if (info != 0)
                    choices.Add(info);
            }
        }
        if (greeting == 0 && choices.Count == 0)
            return false;

        conversations[player.EntityId] = new Conversation { Npc = npc.EntityId };
        player.InDialogueWithActor = npc.EntityId;
        OpenDialogueView(session, npc, instance, choices);
        if (greet && greeting != 0)
            PlayDialog(greeting, npc.EntityId, player, player.EntityId);
        return true;
    }

    /// <summary>
    /// The player picked a line: a scene waiting on the player goes on, a conversation answers.
    /// </summary>
    public void ChooseDialogue(AccountSession session, DialogueNetworkRM_SendPlayerDialogueChoiceMessage msg)
    {
        Actor player = session?.ActiveActor;
        if (player == null || msg == null)
            return;

        var waiting = scenes.Values.FirstOrDefault(s => s.Session == session && s.WaitingForChoice && !s.Done);
        if (waiting != null)
        {
            waiting.WaitingForChoice = false;
            PlayDialog(msg.ChosenFormID, player.EntityId, player, waiting.Speaker);
            int phase = waiting.Phase;
            waiting.TimerId = world.TimerService.CreateTimer(Math.Max(MinPhaseSeconds, LineDuration(msg.ChosenFormID)), _ => EndPhase(waiting, phase));
            return;
        }

        if (!conversations.TryGetValue(player.EntityId, out var conversation))
            return;
        PlayDialog(msg.ChosenFormID, player.EntityId, player, conversation.Npc);

        // The NPC answers with the first line that follows the chosen one.
        var npc = world.ActorManager.GetActor(conversation.Npc);
        var answer = InfosAfter(msg.ChosenFormID).FirstOrDefault(i => ConditionsPass(i, npc, player));
        if (answer != null)
            PlayDialog(answer.FormID, conversation.Npc, player, player.EntityId);
    }

    /// <summary>The player left the conversation: close the view and free the NPC.</summary>
    public void ExitDialogue(AccountSession session, DialogueNetworkRM_RequestExitPlayerDialogueScene msg)
    {
        Actor player = session?.ActiveActor;
        if (player == null)
            return;

        foreach (var scene in scenes.Values.Where(s => s.Session == session && s.WaitingForChoice).ToList())
            Finish(scene, true);

        conversations.TryRemove(player.EntityId, out var conversation);
        uint npcId = conversation?.Npc ?? player.InDialogueWithActor;
        player.InDialogueWithActor = 0;
        CloseDialogueView(session, world.ActorManager.GetActor(npcId));
    }

    /// <summary>The player skipped the line being said by the actor.</summary>
    public void SkipDialogue(AccountSession session, DialogueNetworkRM_PlayerRequestDialogueSkip msg)
    {
        if (session == null || msg == null)
            return;
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_SkipDialogueMsg>(item => item.SpeakerID = msg.ActorIDToRequestSkipFor));

        // A chain or a scene phase waiting on that speaker's line moves on now.
        if (world.ActorManager.GetActor(msg.ActorIDToRequestSkipFor) is { } speaker && chains.TryGetValue(speaker.EntityId, out var chain))
        {
            world.TimerService.Delete(chain.TimerId);
            NextInChain(speaker, chain);
        }
        var scene = scenes.Values.FirstOrDefault(s => s.Session == session && !s.Done && !s.WaitingForChoice && s.Aliases.ContainsValue(msg.ActorIDToRequestSkipFor));
        if (scene != null)
        {
            world.TimerService.Delete(scene.TimerId);
            EndPhase(scene, scene.Phase);
        }
    }

    private void OpenDialogueView(AccountSession session, Actor npc, uint instance, List<uint> choices)
    {
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_StartPlayerDialogueActionMessage>(item =>
        {
            item.SpeakerFormID = npc.EntityId;
            item.QuestInstanceID = instance;
            item.PlayerSceneActionTopicInfoIDs = choices;
        }));
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage>(item =>
        {
            item.TargetActorID = session.ActiveActor.EntityId;
            item.InPrivateScene = true;
        }));
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_DialogueCameraMovementMsg>(item => item.TargetEntityID = npc.EntityId));
        npc.AI?.SetPaused(true);
        npc.SetRotation(npc.Position.LookAt(session.ActiveActor.Position), false);
    }

    private void CloseDialogueView(AccountSession session, Actor npc)
    {
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_EndPlayerDialogueMessage>());
        world.QueueService.Queue(session, MessageTransformer.New<DialogueNetworkRM_SetActorInPrivateSceneDialogueMessage>(item =>
        {
            item.TargetActorID = session.ActiveActor.EntityId;
            item.InPrivateScene = false;
        }));
        npc?.AI?.SetPaused(false);
    }

    #endregion

    #region Scenes

    /// <summary>
    /// Plays a quest scene for the session's player from startPhase to endPhase. aliases maps the
    /// scene's actor indexes to entities; an index missing from it is voiced by speaker.
    /// onComplete runs when the last phase has ended. False when the scene can't play.
    /// </summary>
    public bool QueueQuestScene(AccountSession session, uint speaker, uint questFormId, uint instanceId, SCEN scene,
        Dictionary<int, uint> aliases = null, Action onComplete = null, uint startPhase = 0, uint endPhase = uint.MaxValue)
    {
        if (session?.ActiveActor == null || scene == null || PhaseCount(scene) == 0)
            return false;
        // One run of a scene per player at a time.
        if (scenes.Values.Any(s => s.Session == session && s.Scene.FormID == scene.FormID && !s.Done))
            return false;

        var active = new ActiveScene
        {
            Id = pools.GetFreeID(PoolTypes.CONVERSATION),
            Session = session,
            Speaker = speaker,
            QuestFormId = questFormId != 0 ? questFormId : scene.Parentquest,
            InstanceId = instanceId,
            Scene = scene,
            Aliases = aliases ?? new Dictionary<int, uint>(),
            OnComplete = onComplete,
            EndPhase = endPhase,
        };
        scenes[active.Id] = active;
        Logging.Write(LogLevel.Debug, "Scene {0} for {1}: phases {2}..{3}", scene.FormID.ToHex(), session.ActiveActor.EntityId.ToHex(), startPhase, endPhase);
        RunPhase(active, (int)startPhase);
        return true;
    }

    /// <summary>The quest scene played for one speaker: every actor index is voiced by it.</summary>
    public bool PlaySimpleScene(AccountSession session, uint speaker, SCEN scene, Action onComplete = null)
    {
        if (scene == null)
            return false;
        return QueueQuestScene(session, speaker, scene.Parentquest, 0, scene, VoicedBy(scene, speaker), onComplete);
    }

    /// <summary>Every actor index of the scene mapped to the one speaker.</summary>
    private static Dictionary<int, uint> VoicedBy(SCEN scene, uint speaker)
        => scene.Actions?.Where(a => a.ActorId >= 0).Select(a => a.ActorId).Distinct().ToDictionary(id => id, _ => speaker);

    /// <summary>Stops the scene for the session (any session when null) without completing it.</summary>
    public void StopQuestScene(AccountSession session, SCEN scene)
    {
        if (scene == null)
            return;
        foreach (var active in scenes.Values.Where(s => s.Scene.FormID == scene.FormID && (session == null || s.Session == session)).ToList())
            Finish(active, false);
    }

    public bool IsActorInScene(uint entityId)
    {
        return scenes.Values.Any(s => !s.Done && (s.Speaker == entityId || s.Session?.ActiveActor?.EntityId == entityId || s.Aliases.ContainsValue(entityId)));
    }

    private static int PhaseCount(SCEN scene)
    {
        int fromActions = scene.Actions?.Count > 0 ? (int)scene.Actions.Max(a => a.EndPhase) + 1 : 0;
        return Math.Max(scene.PhaseList?.Count ?? 0, fromActions);
    }

    private void RunPhase(ActiveScene scene, int phase)
    {
        if (scene.Done)
            return;
        if (phase >= PhaseCount(scene.Scene) || phase > scene.EndPhase)
        {
            Finish(scene, true);
            return;
        }

        scene.Phase = phase;
        ApplyStage(scene, PhaseAt(scene, phase)?.ParentStageOnStart ?? -1);

        double wait = MinPhaseSeconds;
        Actor player = scene.Session.ActiveActor;
        foreach (var action in scene.Scene.Actions.Where(a => a.StartPhase == phase))
        {
            uint actorId = action.ActorId >= 0 && scene.Aliases.TryGetValue(action.ActorId, out uint aliased) ? aliased : scene.Speaker;
            if (action.PlayerDialogueActionPayload != null)
            {
                // The player's options are the infos of the action's topic; the scene waits for
                // the pick.
                var choices = Infos(action.DialogueActionPayload?.Topic ?? 0).Where(i => ConditionsPass(i, player, player)).Select(i => i.FormID).ToList();
                if (choices.Count > 0 && world.ActorManager.GetActor(actorId) is { } target)
                {
                    OpenDialogueView(scene.Session, target, scene.InstanceId, choices);
                    scene.WaitingForChoice = true;
                }
            }
            else if (action.DialogueActionPayload is { } dialogue)
            {
                uint info = PickInfo(dialogue.Topic, world.ActorManager.GetActor(actorId), player);
                if (info != 0 && PlayDialog(info, actorId, player, player.EntityId))
                    wait = Math.Max(wait, LineDuration(info));
            }
            else if (action.TimerActionPayload is { } timer)
            {
                wait = Math.Max(wait, timer.MaxSeconds > timer.MinSeconds ? MersenneRandom.Random(timer.MinSeconds, timer.MaxSeconds) : timer.MinSeconds);
            }
            else if (action.PackageActionPayload is { } package && world.ActorManager.GetActor(actorId) is { } mover)
            {
                foreach (uint packageId in package.Packages)
                    if (world.DataService.Get<PACK>(packageId) is { } pack &&
                        new ScenePackageRunner(world).TryStart(mover, pack, alias => scene.Aliases.TryGetValue((int)alias, out uint id) ? id : 0, () => !scene.Done, _ => { }, out _))
                        break;
            }
            else if (action.StartSceneActionPayload is { } start)
            {
                foreach (var entry in start.Scenes)
                    if (world.DataService.Get<SCEN>(entry.Scene) is { } next)
                        QueueQuestScene(scene.Session, scene.Speaker, scene.QuestFormId, scene.InstanceId, next, scene.Aliases, null, entry.PhaseIndex);
            }
        }

        if (!scene.WaitingForChoice)
            scene.TimerId = world.TimerService.CreateTimer(wait, _ => EndPhase(scene, phase));
    }

    private void EndPhase(ActiveScene scene, int phase)
    {
        if (scene.Done || scene.Phase != phase)
            return;
        ApplyStage(scene, PhaseAt(scene, phase)?.ParentStageOnCompletion ?? -1);
        RunPhase(scene, phase + 1);
    }

    private void Finish(ActiveScene scene, bool completed)
    {
        if (scene.Done)
            return;
        scene.Done = true;
        world.TimerService.Delete(scene.TimerId);
        scenes.TryRemove(scene.Id, out _);
        pools.MarkAvailable(PoolTypes.CONVERSATION, scene.Id);
        if (scene.WaitingForChoice)
            CloseDialogueView(scene.Session, world.ActorManager.GetActor(scene.Speaker));
        if (completed)
            scene.OnComplete?.Invoke();
    }

    private static SCEN.ScenePhase PhaseAt(ActiveScene scene, int phase)
        => scene.Scene.PhaseList != null && phase < scene.Scene.PhaseList.Count ? scene.Scene.PhaseList[phase] : null;

    private void ApplyStage(ActiveScene scene, int stage)
    {
        if (stage < 0 || scene.QuestFormId == 0 || scene.Session.ActiveActor == null)
            return;
        TopicInfoScriptRunner.ApplyQuestStage(world, scene.QuestFormId, stage, scene.Session.ActiveActor, $"scene 0x{scene.Scene.FormID:X8} phase {scene.Phase}");
    }

    #endregion

    private IEnumerable<INFO> Infos(uint topic)
    {
        if (topic == 0)
            return Enumerable.Empty<INFO>();
        var ids = world.DataService.GetDialogueData(topic)?.InfoId;
        return ids == null ? Enumerable.Empty<INFO>() : ids.Select(id => world.DataService.Get<INFO>(id)).Where(info => info != null);
    }

    /// <summary>
    /// The infos whose previous info is the given one, in load order. The ids by previous info are
    /// gathered once, when there are any.
    /// </summary>
    private IEnumerable<INFO> InfosAfter(uint previous)
    {
        var byPrevious = infosByPrevious;
        if (byPrevious == null)
        {
            byPrevious = world.DataService.GetAll<INFO>().ToLookup(i => i.Previousinfo, i => i.FormID);
            if (byPrevious.Count > 0)
                infosByPrevious = byPrevious;
        }
        return byPrevious[previous].Select(id => world.DataService.Get<INFO>(id)).Where(info => info != null);
    }

    /// <summary>The topic's first info the speaker may say to the player, 0 when none.</summary>
    private uint PickInfo(uint topic, Actor speaker, Actor player)
    {
        return Infos(topic).FirstOrDefault(info => ConditionsPass(info, speaker, player))?.FormID ?? 0;
    }

    private bool ConditionsPass(INFO info, Actor speaker, Actor player)
    {
        if (info.Speaker != 0 && speaker != null && info.Speaker != speaker.baseNPCType.GetFormID())
            return false;
        if (info.Conditions == null || info.Conditions.Count == 0 || world.StoryManager == null)
            return true;
        return world.StoryManager.CheckConditions(info.Conditions, new StoryManagerEventData { actor = speaker, targetActor = player }, 0u, 0u, true, 0);
    }

    private IEnumerable<Actor> PlayersNear(Actor speaker, float range)
    {
        return world.ActorManager.GetSessionBoundActors()
            .Where(p => p.Session != null && p.LocationId == speaker.LocationId && Vector3.Distance(p.Position, speaker.Position) <= range);
    }
}
