using GameDataStub;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Tests;

/// <summary>Condition functions given ordinary arguments, and native scripts run directly.</summary>
[Collection(QuestServerCollection.Name)]
public class PapyrusFindsTests(QuestServer server)
{
    [Fact]
    public void ConditionFunctionsTakeAnIntegerForAnEnumAndAnActorForAnObject()
    {
        var actor = server.Session.ActiveActor;
        // GetIsSex (PEX 70) reads the condition's number as the sex; GetDistance (PEX 1) to itself.
        Assert.True(actor.AreConditionsTrue([new() { Function = 70, Paramone = actor.Female ? 1u : 0u }]));
        Assert.Equal(0f, actor.PEX.GetFunctionByID(1)([actor]));
    }
}
