/*
 * Drives one quest's server-side progress. On each stage it fills the aliases that stage needs
 * from the fill plan, blows open the vault door and starts the atrium robot encounter waves. A
 * Tick pass about once a second repeats the breach and wave steps for the stages the story already
 * has, so that work is redone if it did not take effect at the stage event. The two sets keep a
 * door from being breached twice and a wave binding from being started twice.
 */
using System.Collections.Generic;
using System.Numerics;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.QuestsContainer;

/// <summary>"Final Destination": the rescue team breaks into Vault 79.</summary>
public sealed class W05_MQR_205P : StoryTellerQuestBase
{
    /// <summary>
    /// Entity ids of doors already breached; when HashSet.Add returns false, BreachVault stops
    /// before detonating or reopening that door again.
    /// </summary>
    private readonly HashSet<uint> breachedDoors = [];
    /// <summary>
    /// A binding is added only after StartEncounterWave returns true, so a failed start is tried
    /// again on later passes.
    /// </summary>
    private readonly HashSet<string> restoredWaves = [];
    private float recoveryElapsed;

    /// <summary>
    /// Stage 940 maps to the all-rooms wave and its boss; any other stage, 930 in practice, maps to
    /// the standard wave only.
    /// </summary>
    internal static string[] LaterWaves(ushort stage) =>
        stage == 940 ? ["AtriumRobotsWave02AllRooms", "AtriumRobotsWave02AllRoomsBoss"] : ["AtriumRobotsWave02Standard"];

    public override void Init(StoryManagerEventData eventData)
    {
        // QuestIndex is assigned before base.Init so that it is already set when the base runs.
        QuestIndex = FormIDRemapper.FormIndexLists.Quests.W05_MQR_205P;
        base.Init(eventData);
    }
    internal override void OnStoryStarted() =>
        Fill("currentPlayer", "Meg", "Lou", "Johnny", "Gail", "RaRa", "Vault79Entrance", "Vault79Keypad");

    internal override void OnStoryStage(ushort stage)
    {
        // The breach and wave steps run before the switch fills this stage's aliases; BreachVault
        // fills the two aliases it needs itself.
        if (stage == 250) BreachVault();
        if (stage == 260) Story.TryQueueAuthoredScene("003_DoorBlownUp");
        if (stage is 930 or 940) RestoreLaterWave(stage);
        switch (stage)
        {
            case 100 or 105 or 107 or 110:
                Fill("Meg", "Lou", "Johnny", "Gail", "RaRa", "Vault79Entrance",
                    "Vault79Keypad", "VaultDoor");
                break;
            case 200 or 210 or 250 or 300:
                Fill("Meg", "Lou", "Johnny", "Gail", "RaRa", "VaultDoor", "PrimeVault79Explosive");
                break;
            case 310 or 315 or 320 or 325 or 330:
                Fill("Johnny", "Gail", "RaRa", "0310JohnnyMarker", "0310GailMarker",
                    "0310RaRaMarker", "0310Trigger", "DecontaminationTerminal",
                    "FacilitiesManagementKeycard", "FacilitiesManagementKeycardMarker", "Breaker");
                break;
            case 400 or 420 or 500:
                Fill("Johnny", "Gail", "RaRa", "SecurityIntercom", "SecurityRoomDoor",
                    "SecurityTrigger", "SecurityJohnnyMarker", "SecurityGailMarker", "SecurityRaRaMarker");
                break;
            case 600 or 610 or 620:
                Fill("Gail", "Johnny", "RaRa", "SecurityIntercom", "BiometricScanner",
                    "SecurityTerminal", "SecurityRoomTurrets", "SecurityLasersButton");
                // The turrets alias is filled once as a single alias and then as a collection.
                FillCollection("SecurityRoomTurrets");
                break;
            case 700 or 800 or 810:
                Fill("Johnny", "Gail", "RaRa", "SentryBot", "SentryBotDoor",
                    "CorridorRobotEnableMarker", "0810JohnnyMarker", "0810GailMarker");
                break;
            case 900 or 910:
                Fill("RaRa", "RaRaOverseerVentMarker", "RaRaOverseerVentFurniture", "OverseerRoomExitDoor",
                    "OverseerRoomDoors", "AtriumRobotsWave01", "RaRaCowerIdleMarker");
                break;
            case 915:
                Fill("RaRaOverseerVentMarker", "AtriumRobotsWave01");
                // Stage 915 starts wave 01 directly, without the location and distance check in
                // RestoreLaterWave.
                if (Story.StartEncounterWave("AtriumRobotsWave01")) restoredWaves.Add("AtriumRobotsWave01");
                break;
            case 920 or 930 or 940:
                Fill("RaRa", "OverseerOfficeDoor", "OptionalRoomTrigger", "OptionalDoor",
                    "EndDoorTrigger", "endDoor", "AtriumRobotsWave02", "AtriumRobotsWave02Boss");
                break;
            case 1100 or 1110:
                Fill("RaRa", "OptionalDoor", "OptionalRoomVent", "OptionalVentExit", "PlasmaGun", "PlasmaGunMarker");
                break;
            case 1200 or 1220 or 1230:
                Fill("RaRa", "RaRaEndDoorMarker", "RaRaEndDoorVentEnter",
                    "RaRaEndDoorVentLastActivator", "RaRaEndDoorVentExit", "endDoor");
                break;
        }
    }

    public override void Tick(float deltaTime)
    {
        // Time builds up inside the condition and only while the story is active. With 0.4 s ticks
        // the pass runs on the third tick at 1.2 s, and the reset then drops the extra 0.2 s.
        if (Story?.Active != true || (recoveryElapsed += deltaTime) < 1)
        {
            return;
        }
        recoveryElapsed = 0;
        // Repeating this every pass is harmless because breachedDoors stops a second breach of the
        // same door.
        if (Story.HasStage(250)) BreachVault();
        // Wave 01 is restored only between stage 915 and stage 920.
        if (Story.HasStage(915) && !Story.HasStage(920)) RestoreLaterWave(915);
        // From stage 1220 on, the later waves are no longer restored.
        if (Story.HasStage(1220)) return;
        if (Story.HasStage(940)) RestoreLaterWave(940);
        else if (Story.HasStage(930)) RestoreLaterWave(930);
    }

    private void RestoreLaterWave(ushort stage)
    {
        // Alias 22 serves as the anchor. Waves start only if that entity is in the owner's
        // location and within 5000 units, and the squared distances are compared to avoid a square
        // root.
        Story.TryFillAliasFromPlan(22);
        var ent = Story.ResolveEntity(Story.GetAliasEntityId(22));
        var owner = Story.OwnerActor;
        if (ent == null || owner == null || ent.LocationId != owner.LocationId ||
            Vector3.DistanceSquared(ent.Position, owner.Position) > 5000f * 5000f) return;
        foreach (var waveBinding in stage == 915 ? new[] { "AtriumRobotsWave01" } : LaterWaves(stage))
        {
            if (restoredWaves.Contains(waveBinding) || !Story.StartEncounterWave(waveBinding)) continue;
            restoredWaves.Add(waveBinding);
        }
    }

    private void BreachVault()
    {
        Fill("VaultDoor", "PrimeVault79Explosive");
        var entrance = Story.ResolveEntity(
            Story.GetAliasEntityId(Story.AliasNamed("VaultDoor")));
        // The door is recorded as breached only after it resolves and shares the owner's location,
        // because the set's Add is the last check.
        if (entrance == null || entrance.LocationId != Story.OwnerActor?.LocationId || !breachedDoors.Add(entrance.EntityId)) return;
        // The explosive is destroyed and detonated only while stage 260 is unset; after that, only
        // the door's open and destroyed state is applied again.
        if (!Story.HasStage(260))
        {
            var explosive = Story.ResolveEntity(
                Story.GetAliasEntityId(Story.AliasNamed("PrimeVault79Explosive")));
            if (explosive?.LocationId == entrance.LocationId)
            {
                Story.World.ObjectManager.DamageDestructible(Story.OwningPlayer, explosive, float.MaxValue, true);
                Vault79GearDoorExplosivesScript.Detonate(Story.World, explosive);
            }
        }
        entrance.UpdateComponent((TESObjectREFRCoreSnapshotComponent s) => { s.Open = true; s.FormFlagDestroyed = true; });
        // Setting stage 260 records the breach, so later passes skip the detonation.
        if (!Story.HasStage(260)) Story.SetStage(260, true);
    }

    private void FillCollection(string name)
    {
        var alias = Story.AliasNamed(name);
        // AliasNamed returning uint.MaxValue means the name was not found, and the fill is
        // skipped.
        if (alias != uint.MaxValue) Story.TryFillAliasCollectionFromPlan(alias);
    }

    private void Fill(params string[] names)
    {
        foreach (var name in names)
        {
            var alias = Story.AliasNamed(name);
            // Unknown names are skipped silently, so each name in the list is filled independently
            // of the others.
            if (alias != uint.MaxValue) Story.TryFillAliasFromPlan(alias);
        }
    }
}
