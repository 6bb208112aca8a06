using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using GameDataStub;

namespace Server76.Logic.Tests;

/// <summary>
/// One server on the stand-in data with one player linked as a game session links one (sign-in,
/// character, game link, archive answer), shared by the quest and Papyrus tests.
/// </summary>
public sealed class QuestServer : IDisposable
{
    public const string Player = "questtester";
    readonly UdpClient client = new(new IPEndPoint(IPAddress.Loopback, 0));
    public TestServer Server { get; } = new(configure: s => s.PeerTimeoutSeconds = 3600);
    public WorldStateService World { get; } = ServiceHost.GetService<WorldStateService>();
    public AccountSession Session { get; }

    public QuestServer()
    {
        var accounts = ServiceHost.GetService<AccountService>();
        accounts.CreateAccount(Player, "pw", Player);
        Session = accounts.Login(Player, "pw");
        Session.SetPlayerSession(new PlayerSession { Name = Player, IsComplete = true, Level = 5 });
        Session.SetGameLink(World, client.Client.LocalEndPoint, 70);
        World.PlayerSession.ArchiveResponse(Session, new ArchiveValidationChallengeResponseMsg());
    }

    public string Console(string line) => Server.Server.SendCommand(line);

    public uint Form(string editorId, string signature) => World.ESM.GetRawFormIdByEditorId(editorId, signature);

    /// <summary>How many of a form the player holds, over all its stacks.</summary>
    public long Count(uint item) =>
        Session.ActiveActor.Inventory.GetAllItems().Where(stack => stack.ItemFormID == item).Sum(stack => stack.Count);

    public void Dispose()
    {
        Server.Dispose();
        client.Dispose();
    }
}

[CollectionDefinition(Name)]
public class QuestServerCollection : ICollectionFixture<QuestServer>
{
    public const string Name = "quest server";
}

/// <summary>
/// Quests run by the class their record's EditorId names, started from the story manager,
/// the console and the public-event scheduler.
/// </summary>
[Collection(QuestServerCollection.Name)]
public class QuestTests(QuestServer server)
{
    const string Player = QuestServer.Player;

    [Fact]
    public void PlayerConnectNodeStartsTheQuestClass()
    {
        Assert.Contains(server.Session.ActiveActor.QuestInstances.Values, instance => instance.Quest is SF06_RespectTheDead);
    }

    [Fact]
    public void ConsoleRunsAStoryTellerQuestByClassInStageOrderAndResumesIt()
    {
        uint quest = server.Form("LC013_BigBendMisc", "QUST");
        uint reward = Forms.Armor;
        var actor = server.Session.ActiveActor;
        var tellers = server.World.StoryTellers;

        server.Console($"startquest {Player} {quest:X8}");
        var story = tellers.Get(actor.EntityId, Quests._1039);
        Assert.IsType<LC013_BigBendMisc>(typeof(StoryTeller.StoryTeller)
            .GetProperty("Script", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(story));
        Assert.Equal(10, story.CurrentStage);

        // Stage 20's fragment (Papyrus/SourceScripts) gives the quest's RewardItem once.
        long before = server.Count(reward);
        Assert.StartsWith("_1039 -> stage 20 ", server.Console($"queststage {Player} {quest:X8} 20"));
        Assert.Equal(20, story.CurrentStage);
        Assert.Equal(before + 1, server.Count(reward));

        // 15 is no stage of the quest: it snaps to 10, which lies behind the live stage.
        Assert.StartsWith("_1039 -> stage 20 ", server.Console($"queststage {Player} {quest:X8} 15"));
        Assert.Equal(20, story.CurrentStage);

        server.Console($"resetquest {Player} {quest:X8}");
        Assert.Null(tellers.Get(actor.EntityId, Quests._1039));
        var resumed = tellers.ResumeQuest(server.Session, new SaveStateQuestModel { QuestFormId = quest, CurrentStage = 20, StagesDone = [10, 20] });
        Assert.Same(resumed, tellers.Get(actor.EntityId, Quests._1039));
        Assert.Equal(20, resumed.CurrentStage);
        Assert.Equal(before + 1, server.Count(reward));
        server.Console($"resetquest {Player} {quest:X8}");
    }

    [Fact]
    public void OrFlaggedConditionsCompareByTheirOperator()
    {
        // 0x41 is "greater than" with the OR flag.
        var result = server.World.StoryManager.TypeEvaluator(2f, 1f, (Server76.Common.Common.ConditionType)0x41, "test");
        Assert.True(result.passed);
        Assert.Equal(TypeReturned.OR, result.evalType);
    }

    [Fact]
    public void UnknownQuestOrQuestWithoutClassStartsNothing()
    {
        var actor = server.Session.ActiveActor;
        int held = actor.QuestInstances.Count;
        var start = new StoryManagerEventData { actor = actor };

        Assert.False(server.World.StoryManager.StartQuestPlayer(0x00F760FE, server.Session, start));
        Assert.False(server.World.StoryManager.StartQuestPlayer(server.Form("StubIdleQuest", "QUST"), server.Session, start));
        Assert.Equal("No quest enum for form 0x00F760FE", server.Console($"queststage {Player} 00F760FE 20"));
        Assert.Equal(held, actor.QuestInstances.Count);
    }

    /// <summary>
    /// An obstacle course whose first TargetData group resolves to no references still counts the
    /// next group's checkpoint and completes.
    /// </summary>
    [Fact]
    public void ObstacleCourseGoesPastACheckpointGroupWithoutReferences()
    {
        const BindingFlags Internal = BindingFlags.Instance | BindingFlags.NonPublic;
        var type = typeof(EN05_ObstacleCourse).Assembly.GetType("Server76.Logic.QuestsContainer.EN05CheckpointProgress");
        var progress = Activator.CreateInstance(type, [new uint[][] { [], [7u] }]);
        Assert.True((bool)type.GetMethod("Press", Internal).Invoke(progress, [7u]));
        Assert.True((bool)type.GetProperty("Complete", Internal).GetValue(progress));
    }

    [Fact]
    public void SchedulerSlotStartsThePublicEventOnce()
    {
        var world = server.World;
        Assert.Contains("started StubPublicEvent", world.PublicEvents.RunSlot(false, "test"));

        var running = Assert.Single(world.EventQuestManager.currentPublicEvents.Values);
        Assert.Equal(server.Form("StubPublicEvent", "QUST"), running.QuestFormID);
        Assert.True(world.QuestManager.PublicEventQuestsRootMarkers.TryGetValue(running.Quest, out var root));
        Assert.Equal(Forms.Container, world.ObjectManager[root.rootMarkerID]?.ReferenceFormID);

        // The periodic refresh keeps the stage the event started at.
        world.EventQuestManager.Tick(31f);
        var quest = running.EventQuestObject.GetComponent<EventQuestSnapshotComponent>().QuestComponent;
        Assert.Equal(10, quest.CurrentStage);
        Assert.Equal([10], quest.StagesDone);

        Assert.DoesNotContain("started", world.PublicEvents.RunSlot(false, "test"));
    }

    [Fact]
    public void TheCompletionRewardOfTheFinalStageIsPaidWhenTheQuestCompletes()
    {
        // Stage 100's only reward entry completes the quest.
        uint quest = server.Form("LC013_BigBendMisc", "QUST");
        var final = server.World.ESM.GetRawTyped<QUST>(quest, "QUST").Stages.Single(stage => stage.StageIndex == 100);
        var entry = new QuestLogEntry { StageFlags = QuestLogEntryFlags.CompleteQuest, RewardedItems = [new() { Item = Forms.Weapon, Count = 1 }] };
        final.LogEntries.Add(entry);
        try
        {
            long before = server.Count(Forms.Weapon);
            server.Console($"startquest {Player} {quest:X8}");
            Assert.StartsWith("_1039 -> stage 100 (complete)", server.Console($"queststage {Player} {quest:X8} 100"));
            Assert.Equal(before + 1, server.Count(Forms.Weapon));
        }
        finally
        {
            final.LogEntries.Remove(entry);
            server.Console($"resetquest {Player} {quest:X8}");
        }
    }

    sealed class RootProbe : GenericPublicEventQuest
    {
        protected override Quests GenericQuestIndex => Quests._1039;
        protected override uint GenericQuestFormId => 0;
        public uint Root(WorldStateService world, QUST quest) { worldState = world; return ResolvePublicEventRoot(quest); }
    }

    [Fact]
    public void PublicEventRootFallsBackWhenTheNamedCenterIsNotPlaced()
    {
        // The weapon has no placed reference; the crate alias does.
        var quest = new QUST();
        quest.RefAliases.Add(new RefAlias { Id = 0, Name = "EventCenter", ForcedReference = Forms.Weapon });
        quest.RefAliases.Add(new RefAlias { Id = 1, Name = "Crate", ForcedReference = Forms.ContainerRef });
        Assert.Equal(Forms.ContainerRef, new RootProbe().Root(server.World, quest));
    }
}
