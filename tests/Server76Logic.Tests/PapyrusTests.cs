using GameDataStub;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common.Common;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Papyrus.Source;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Tests;

/// <summary>
/// A native script on an object's event, a source script through the console, a condition
/// function by its PEX index.
/// </summary>
[Collection(QuestServerCollection.Name)]
public class PapyrusTests(QuestServer server)
{
    const string Player = QuestServer.Player;
    const int GetDisabled = 35;

    /// <summary>The player stands in the stand-in cell, so its references are spawned.</summary>
    TesObject Placed(uint formId)
    {
        server.Console("loadcellxy 0 0");
        server.Console($"server tp {Player} 1024 1100 0");
        for (var waited = System.Diagnostics.Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            if (server.World.ObjectManager[formId] is { } placed)
                return placed;
        throw new TimeoutException($"0x{formId:X8} was not spawned.");
    }

    /// <summary>
    /// The switch's VMAD names DefaultRefEnableLinkedRefOnActivate (ShouldEnable false): its
    /// activation disables the door linked by the keyword, and GetDisabled (PEX 35) sees that.
    /// </summary>
    [Fact]
    public void ActivatingTheSwitchRunsItsNativeScriptAndAConditionSeesTheDoorDisabled()
    {
        var door = Placed(Forms.DoorRef);
        var crate = Placed(Forms.ContainerRef);
        Placed(Forms.ActivatorRef);
        List<CTDA.ConditionsStruct> disabled = [new() { Function = GetDisabled }];
        Assert.False(door.AreConditionsTrue(disabled));

        server.Console($"animtest1state {Forms.ActivatorRef:X8} {Player}");

        Assert.False(door.CanActivate);
        Assert.True(door.AreConditionsTrue(disabled));
        Assert.False(crate.AreConditionsTrue(disabled));
        // A condition run on another subject is not this object's to answer.
        Assert.True(crate.AreConditionsTrue([new() { Function = GetDisabled, Runon = 1 }]));
    }

    [Fact]
    public void ConsoleRunsASourceScriptEventThroughItsFunctionAndBranch()
    {
        uint reward = Forms.Armor;
        long before = server.Count(reward);

        Assert.Equal("Source script 'NoSuchScript' not found.", server.Console($"papyrus event {Player} _1039 NoSuchScript OnQuestInit"));
        server.Console($"papyrus event {Player} _1039 Fragments:Quests:QF_SourceScriptCheck OnQuestInit");

        // Reward(2) gives 3, so the If branch adds 3 of the quest's RewardItem, the Else branch 1.
        Assert.Equal(before + 3, server.Count(reward));
    }

    [Fact]
    public void UnknownFunctionIsPassedOverAndUnknownMembersAreNotRun()
    {
        PapyrusSourceRepository.Shared.RegisterSource("""
            ScriptName UnknownCallCheck extends Quest
            Event OnQuestInit()
                NoSuchFunction(1)
                Reached = 1
            EndEvent
            """);
        var interpreter = new PapyrusSourceInterpreter(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
        var context = new PapyrusExecutionContext { World = server.World };

        Assert.True(interpreter.RunEvent(context, "UnknownCallCheck", "OnQuestInit"));
        Assert.Equal(1, context.Variables["Reached"]);
        Assert.False(interpreter.RunFunction(context, "UnknownCallCheck", "NoSuchFunction"));
        Assert.False(interpreter.RunEvent(context, "NoSuchScript", "OnQuestInit"));
    }

    [Fact]
    public void CancelTimerStopsATimerThatStartTimerStarted()
    {
        PapyrusSourceRepository.Shared.RegisterSource("""
            ScriptName TimerCancelCheck extends Quest
            Event OnQuestInit()
                StartTimer(0.2, 7)
                CancelTimer(7)
            EndEvent
            Event OnTimer(int aiTimerID)
                Fired = 1
            EndEvent
            """);
        var interpreter = new PapyrusSourceInterpreter(PapyrusSourceRepository.Shared, new PapyrusServerFunctionRegistry());
        var context = new PapyrusExecutionContext { World = server.World };

        Assert.True(interpreter.RunEvent(context, "TimerCancelCheck", "OnQuestInit"));
        Thread.Sleep(1500);
        Assert.False(context.Variables.ContainsKey("Fired"));
    }

    /// <summary>A note that only shows the marker leaves a discovered one travelable.</summary>
    [Fact]
    public void ReadingAMapNoteKeepsAKnownMarkerDiscovered()
    {
        const uint marker = 0x00F76090;
        var actor = server.Session.ActiveActor;
        actor.MapMarkers[marker] = MapMarkerFlags.Discovered;
        var note = new VMAD { Scripts = [new() { Scriptname = "DefaultOnReadAddToMap", Properties =
            [new() { Propertyname = "MapMarker", Propertytype = VMADType.Object, Data = new() { ObjectData = new() { FormID = marker } } }] }] };

        new DefaultOnReadAddToMap(note, server.World).OnRead(server.Session, null);

        Assert.Equal(MapMarkerFlags.Discovered, actor.MapMarkers[marker]);
    }
}
