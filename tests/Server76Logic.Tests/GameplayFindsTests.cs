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
