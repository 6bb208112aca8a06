using System.Reflection;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.EventQuests.Helpers;
using Server76.Logic.EventQuestsContainer;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using GameDataStub;
using Glow = Server76.Logic.EventQuestsContainer.SFM01_Glow_CUT_FlaggedToNotExplort;

namespace Server76.Logic.Tests;

/// <summary>Event quest data and rewards, a seat taken by script, and the Hunter/Hunted coordinator.</summary>
public class GameplayFindsTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public void SummervilleBallotsHoldTheWholeSecretElectionRun()
    {
        Assert.Contains(3835667u, new EN06_Pres_Data().SummervilleBallots());
    }

    [Fact]
    public void HunterHuntedCoordinatorOfARestartedServerIsTheOneInUse()
    {
        new TestServer().Dispose();
        using var server = new TestServer();
        var world = ServiceHost.GetService<WorldStateService>(false);
        var coordinator = world.QuestManager.ActivePrivateQuests.Values.OfType<GQ_HunterHuntedMasterQuest>().Single();
        Assert.Same(coordinator, typeof(GQ_HunterHuntedMasterQuest).GetProperty("Instance", Any).GetValue(null));
    }
}

[Collection(QuestServerCollection.Name)]
public class GlowQueenRewardTests(QuestServer server)
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public void QueenDeathEntryWithOnlyRewardItemsGivesThem()
    {
        var quest = new QUST();
        quest.Stages.Add(new QuestStage { StageIndex = 600, LogEntries = [new QuestLogEntry { RewardedItems = [new() { Item = Forms.Weapon, Count = 1 }] }] });
        // A shared quest needs an objective: the stand-in's quest gets one for this case.
        uint form = server.Form("LC013_BigBendMisc", "QUST");
        var objective = new QuestObjective { Index = 10 };
        server.World.ESM.GetRawTyped<QUST>(form, "QUST").Objectives.Add(objective);
        var shared = new StoryTellerPublicEvent(server.World, Quests._1039, form, 77, 10, 0);
        var participant = shared.Join(server.Session);
        var glow = new Glow { worldState = server.World, getQuest = quest };
        typeof(Glow).GetField("queenDeathStage", Any).SetValue(glow, (ushort)600);
        typeof(GenericPublicEventQuest).GetField("story", Any).SetValue(glow, shared);
        try
        {
            long before = server.Count(Forms.Weapon);
            typeof(Glow).GetMethod("GrantCompletionRewards", Any).Invoke(glow, null);
            Assert.Equal(before + 1, server.Count(Forms.Weapon));
        }
        finally
        {
            participant?.StopQuest();
            server.World.ESM.GetRawTyped<QUST>(form, "QUST").Objectives.Remove(objective);
        }
    }
}

[Collection("World")]
public class ScriptedSeatTests(WorldFixture fixture)
{
    [Fact]
    public void ScriptedSeatFarAwayIsTakenOnceTheActorHasWalkedThere()
    {
        // Any placed object is a piece with one seat; the settler has to walk to it first.
        var settler = fixture.World.ActorManager.GetActor(Forms.NpcRef);
        var seat = fixture.World.ObjectManager.AllObjects
            .Where(o => o.LocationId == settler.LocationId && o.EntityId != settler.EntityId && System.Numerics.Vector3.Distance(o.Position, settler.Position) is > 400f and < 1200f)
            .First();
        Assert.True(settler.AI.UseFurniture(seat.EntityId, 1));
        WorldFixture.WaitFor(() => settler.IsBusyInFurniture, "the settler to sit", 30);
    }
}
