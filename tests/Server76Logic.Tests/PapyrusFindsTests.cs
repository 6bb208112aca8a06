using GameDataStub;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Papyrus.Source;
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

    [Fact]
    public void ASourceScriptIsFoundByItsWholeNameOnly()
    {
        var repository = new PapyrusSourceRepository();
        Assert.True(repository.TryGet(Program.SourceScript, out _));
        Assert.False(repository.TryGet("Fragments:Quests:MyQF_SourceScriptCheck", out _));
    }

    [Fact]
    public void AnAssignmentToAVariableNamedReturnSomethingIsNoReturn()
    {
        var function = new PapyrusSourceParser().Parse("Function F()\nReturnCount = 1\nReturn ReturnCount\nEndFunction").Functions["F"];
        Assert.Equal([PapyrusStatementKind.Assignment, PapyrusStatementKind.Return], function.Statements.Select(s => s.Kind));
    }

    [Fact]
    public void ATalesCollectibleStaysActivatableForOtherPlayersAfterOneClaim()
    {
        var source = new TesObject(0xFD01F0A2, 0, PoolTypes.SERVER, []) { CanActivate = true };
        var vmad = new VMAD { Scripts = [new() { Scriptname = nameof(TalesFromWV_OnActivateAddItem), Properties =
            [new() { Propertyname = "HolotapePart1", Propertytype = VMADType.Object, Data = new() { ObjectData = new() { FormID = Forms.Armor } } }] }] };
        long before = server.Count(Forms.Armor);

        new TalesFromWV_OnActivateAddItem(vmad, server.World).Run(server.Session, source);

        Assert.Equal(before + 1, server.Count(Forms.Armor));
        Assert.True(source.CanActivate);
    }

    [Fact]
    public void ARespawnedStranglerHeartIsNotDrivenByTheOldCycle()
    {
        var heart = server.World.ObjectManager.TrackObject(0xFD01F094);
        var script = new V94_1_StranglerHeartScript(new VMAD(), server.World);
        script.OnObjectHit(heart, server.Session.ActiveActor);
        script.OnObjectSpawn(heart);

        // The old cycle's first step (OpenWaiting after 8-12 s) falls due.
        server.World.TimerService.Tick(13);

        Assert.Equal(0u, heart.GetComponent<ScriptObjectSnapshotComponent>().CurrentSyncedStates[0]);
    }
}
