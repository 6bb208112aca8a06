/*
 * Runs a timed escort event through hooks that each take the quest's StoryTeller. OnInit picks a
 * delivery marker, hides one random part in a part-marker container and sets the deadline.
 * Activating the messenger moves stage 100 to 200, then to 210 once the player hands over the
 * part. Stage 300 measures the route and starts the first of four encounter waves. Tick starts the
 * other waves as the messenger advances, or fails the event at the deadline. Stage 400 plays the
 * delivery scene, and failure or the messenger's death sets stage 600.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public class MTNZ05QuestScript : ScriptBase
{
    /// <summary>
    /// Form ids of the delivery ref type and of the globals that Seconds reads.
    /// </summary>
    private const uint DeliveryRefType = 0x4E57Bu;
    private const uint MinDistanceGlobal = 0x4F8551u;
    private const uint MaxDistanceGlobal = 0x4F8550u;
    private const uint EventTimerGlobal = 0x3C1D00u;

    private const uint TriggerAlias = 8u;
    private const uint DeliveryMarkerAlias = 6u;
    private const uint PlayerWithPartAlias = 41u;

    private const uint IntroScene = 0x3C473Bu;
    private const uint StartEscortScene = 0x3C4742u;
    private const uint DeliveryScene = 0x4E5ECu;

    private const string RandomPartVariable = "iRandomPart";

    private uint messengerAlias;
    private uint partAlias;
    private uint partMarkerAlias;
    private IReadOnlyList<uint> partMarkerAliases = Array.Empty<uint>();
    private IReadOnlyList<uint> partsList = Array.Empty<uint>();
    /// <summary>
    /// -1 until PlacePart picks a part. This blocks a second placement and keeps TryGetVariable
    /// returning false.
    /// </summary>
    private int randomPart = -1;
    /// <summary>
    /// 0 until a part is placed. The hand-over branch of OnMessengerActivated requires it to be
    /// nonzero.
    /// </summary>
    private uint selectedPart;
    private Vector3 routeStart;
    /// <summary>
    /// Stays 0 when the messenger or the delivery position was missing, which stops Tick from
    /// starting further waves.
    /// </summary>
    private float routeLength;
    private int wavesStarted;
    /// <summary>
    /// DateTime.MinValue until OnInit sets it, so a Tick on an active quest before then fails the
    /// event at once.
    /// </summary>
    private DateTime deadline;
    private bool failing;

    private static readonly string[] Waves = new[] { "Wave 1", "Wave 2", "Wave 3", "Wave 4" };

    public MTNZ05QuestScript(VMAD esmData, WorldStateService? worldStateService)
        : base(esmData, worldStateService)
    {
        messengerAlias = (uint)Math.Max(0, GetAliasProperty("HandyMessenger"));
        partAlias = (uint)Math.Max(0, GetAliasProperty("SelectedRobotPart"));
        partMarkerAlias = (uint)Math.Max(0, GetAliasProperty("PartMarker"));
        partMarkerAliases = GetAliasArrayProperty("PartMarkers");

        uint partsListId = GetObjectProperty("MTNZ05_PartsList");
        // Zero entries are dropped. A missing list gives an empty array, so PlacePart places
        // nothing.
        partsList = worldStateService.DataService.Get<FLST>(partsListId)?.Formids
            ?.Where(form => form != 0u).ToArray() ?? Array.Empty<uint>();
    }

    public uint MessengerAlias => messengerAlias;
    public uint PartAlias => partAlias;

    public override void Init()
    {
    }

    public override void Run(AccountSession? session, TesObject? tesObject)
    {
    }

    public override void Run(TesObject tesObject)
    {
    }

    public override void Run(Actor actor, TesObject? tesObject)
    {
    }

    public override void Dispose()
    {
    }

    public bool TryGetVariable(string name, out object? value)
    {
        value = null;
        // Leading colons and a trailing _var are ignored, case-insensitively, so
        // "::iRandomPart_var" matches. A null name never matches.
        string trimmed = name?.TrimStart(':');
        if (trimmed != null && trimmed.EndsWith("_var", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];
        if (!string.Equals(trimmed, RandomPartVariable, StringComparison.OrdinalIgnoreCase) || randomPart < 0)
            return false;

        value = randomPart;
        return true;
    }

    public void OnInit(StoryTeller.StoryTeller story)
    {
        SelectDeliveryMarker(story);
        PlacePart(story);
        // The event timer global gives seconds, or 30 * 60 = 1800 when it is missing or not
        // positive.
        deadline = DateTime.UtcNow.AddSeconds(Seconds(EventTimerGlobal, 30 * 60));
    }

    public void OnMessengerActivated(StoryTeller.StoryTeller story, Actor? player)
    {
        if (player == null || failing) return;

        // At stage 100 without 200, the intro scene plays. If the scene cannot be queued, stage
        // 200 is set directly so the quest still advances.
        if (story.HasStage(100) && !story.HasStage(200))
        {
            story.FillAlias(PlayerWithPartAlias, player.EntityId);
            if (!story.TryQueueAuthoredScene(IntroScene, 0, null))
                story.SetStage(200);
            return;
        }

        // The hand-over needs at least one of the selected part in the player's inventory. A null
        // inventory counts as none.
        if (story.HasStage(200) && !story.HasStage(210) && selectedPart != 0)
        {
            uint carried = player.Inventory?.GetItemCount(selectedPart) ?? 0;
            if (carried > 0)
            {
                story.FillAlias(PlayerWithPartAlias, player.EntityId);
                // Stage 210 is set before the part is removed, so a repeat activation fails the
                // HasStage(210) test and cannot take a second part.
                story.SetStage(210);
                worldStateService.Inventories.RemoveSome(player.EntityId, selectedPart, 1, true);
                Repair(story);
                if (!story.TryQueueAuthoredScene(StartEscortScene, 0, null))
                    story.SetStage(300);
            }
        }
    }

    public void OnPartPickedUp(StoryTeller.StoryTeller story, Actor? player)
    {
        if (player != null)
            story.FillAlias(PlayerWithPartAlias, player.EntityId);
    }

    public void OnStage(StoryTeller.StoryTeller story, ushort stage)
    {
        switch (stage)
        {
            case 300:
                Actor? messenger = Messenger(story);
                // The route length is the straight line from the messenger's current position to
                // the delivery marker. If either is missing it stays 0, and only the wave started
                // below ever runs.
                routeStart = messenger?.Position ?? Vector3.Zero;
                Vector3? deliveryPosition = story.ResolvePosition(story.GetAliasEntityId(DeliveryMarkerAlias));
                routeLength = deliveryPosition.HasValue && messenger != null
                    ? Vector3.Distance(routeStart, deliveryPosition.Value)
                    : 0.0f;
                StartNextWave(story);
                break;
            case 400:
                if (!story.TryQueueAuthoredScene(DeliveryScene, 0, null))
                    story.SetStage(500);
                break;
        }
    }

    public void Tick(StoryTeller.StoryTeller story)
    {
        // Once stage 400 is reached or failure has begun, the deadline no longer applies.
        if (!story.Active || failing || story.HasStage(400))
            return;

        if (DateTime.UtcNow >= deadline)
        {
            Fail(story);
            return;
        }

        // Wave n+1 starts when the messenger's straight-line distance from routeStart reaches n/4
        // of routeLength. For example, with routeLength 8000 and one wave started, it needs 2000
        // units. At most one wave starts per tick, and movement in any direction counts.
        if (story.HasStage(300) && wavesStarted < Waves.Length && routeLength > 0.0f)
        {
            Actor? messenger = Messenger(story);
            if (messenger != null
                && Vector3.Distance(routeStart, messenger.Position) / routeLength
                >= (float)wavesStarted / Waves.Length)
            {
                StartNextWave(story);
            }
        }
    }

    public void OnMessengerDied(StoryTeller.StoryTeller story)
    {
        if (!story.HasStage(400) && !story.HasStage(600))
            story.SetStage(600);
    }

    private void StartNextWave(StoryTeller.StoryTeller story)
    {
        if (wavesStarted >= Waves.Length)
            return;

        story.StartEncounterWave(Waves[wavesStarted]);
        wavesStarted++;
    }

    private void SelectDeliveryMarker(StoryTeller.StoryTeller story)
    {
        // A marker already in the alias is kept. 0 and uint.MaxValue both count as empty.
        if (story.GetAliasEntityId(DeliveryMarkerAlias) != 0 &&
            story.GetAliasEntityId(DeliveryMarkerAlias) != uint.MaxValue)
        {
            return;
        }

        story.TryFillAliasFromPlan(TriggerAlias);
        // Distances are measured from the trigger alias, or from the messenger when the trigger
        // has no position. With neither position, no marker is chosen.
        Vector3? reference = story.ResolvePosition(story.GetAliasEntityId(TriggerAlias))
                             ?? story.ResolvePosition(story.GetAliasEntityId(messengerAlias));
        if (reference == null)
            return;

        // Seconds also reads these distance globals, defaulting to 20000 and 40000 units.
        float minUnits = (float)Seconds(MinDistanceGlobal, 20000.0);
        float maxUnits = (float)Seconds(MaxDistanceGlobal, 40000.0);

        List<(uint Marker, float DistanceUnits)> candidates = new List<(uint Marker, float DistanceUnits)>();
        foreach (uint marker in worldStateService.DataService.GetAllLocationRefTypeMarkers(DeliveryRefType))
        {
            Vector3? markerPos = story.ResolvePosition(marker);
            if (markerPos == null)
                continue;

            float units = Vector3.Distance(reference.Value, markerPos.Value);
            candidates.Add((marker, units));
        }

        // Markers are chosen in this order: a random one inside the min-max window, else the
        // nearest one beyond min, else the farthest of all. A default tuple with Marker 0 means a
        // rule found nothing. With markers at 15000, 45000 and 60000 the window is empty and 45000
        // is taken. With only 5000 and 12000, 12000 is taken.
        List<(uint Marker, float DistanceUnits)> window = candidates
            .Where(c => c.DistanceUnits >= minUnits && c.DistanceUnits <= maxUnits)
            .ToList();
        (uint Marker, float DistanceUnits) selected = window.Count > 0
            ? window[Random.Shared.Next(window.Count)]
            : candidates
                .Where(c => c.DistanceUnits >= minUnits)
                .OrderBy(c => c.DistanceUnits)
                .FirstOrDefault();
        if (selected.Marker == 0)
        {
            selected = candidates
                .OrderByDescending(c => c.DistanceUnits)
                .FirstOrDefault();
        }

        if (selected.Marker == 0)
        {
            Logging.Write(LogLevel.Warning, "MTNZ05QuestScript: no MTNZ05_Delivery_LocRef marker to deliver to");
            return;
        }

        story.FillAlias(DeliveryMarkerAlias, selected.Marker);
        Logging.Write(LogLevel.Warning,
            "MTNZ05QuestScript: delivery marker 0x{0:X8} at {1:0} units ({2} of {3} markers in {4:0}-{5:0})",
            selected.Marker, selected.DistanceUnits, window.Count, candidates.Count, minUnits, maxUnits);
    }

    private void PlacePart(StoryTeller.StoryTeller story)
    {
        // Once randomPart is set, later calls return, so at most one part is placed.
        if (partsList.Count == 0 || randomPart >= 0)
            return;

        List<uint> candidates = partMarkerAliases
            .Select(alias => story.ResolveSceneAlias(alias))
            .Where(reference => reference != 0 && reference != uint.MaxValue)
            .ToList();

        if (candidates.Count == 0)
        {
            Logging.Write(LogLevel.Warning,
                "MTNZ05QuestScript: no PartMarker filled — the part cannot be placed");
            return;
        }

        // The part and the container are picked independently. The container fills the part-marker
        // alias before the item is created there under the part alias.
        randomPart = Random.Shared.Next(partsList.Count);
        selectedPart = partsList[randomPart];
        uint container = candidates[Random.Shared.Next(candidates.Count)];
        story.FillAlias(partMarkerAlias, container);

        uint itemRef = story.CreateAliasItemAt(partAlias, selectedPart, container);
        Logging.Write(LogLevel.Warning, "MTNZ05QuestScript: part {0} (0x{1:X8}) placed at marker 0x{2:X8} as 0x{3:X8}",
            randomPart, selectedPart, container, itemRef);
    }

    private void Repair(StoryTeller.StoryTeller story)
    {
        Actor? messenger = Messenger(story);
        var health = messenger?.GetComponent<ActorCoreSnapshotComponent>();
        // Heals only when the snapshot exists and its base health is positive.
        if (health != null && health.BaseHealth > 0.0f)
            messenger.SetHealth(health.BaseHealth, "MTNZ05 messenger repaired");
    }

    private void Fail(StoryTeller.StoryTeller story)
    {
        // Set first so ticks and activations are ignored while the failure scenes play.
        failing = true;
        Actor? messenger = Messenger(story);
        // Having reached stage 300 selects the escort failure scene instead of the part-failed
        // one, and enables the explosion in Finish.
        bool escorting = story.HasStage(300);

        uint dialogue = GetObjectProperty(escorting
            ? "MTNZ05_Messenger_FailureScene"
            : "MTNZ05_Messenger_PartFailedScene");

        // Passed as the last scene callback, or called directly when a scene cannot be queued.
        // During an escort, if the explosion property is set, it explodes a living messenger and
        // marks it dead. It then sets stage 600 unless the quest is inactive or already has that
        // stage.
        void Finish()
        {
            if (escorting)
            {
                uint explosion = GetObjectProperty("MTNZ05MessengerExplosion");
                if (messenger != null && explosion != 0 && !messenger.IsDead)
                {
                    worldStateService.CreateExplosion(messenger.EntityId, messenger.LocationId, explosion, messenger.Position);
                    messenger.SetDead("MTNZ05 messenger fell apart");
                }
            }

            if (story.Active && !story.HasStage(600))
                story.SetStage(600);
        }

        if (!escorting)
        {
            if (!story.TryQueueAuthoredScene(dialogue, 0, Finish))
                Finish();
            return;
        }

        uint fallApart = GetObjectProperty("MTNZ05_Messenger_FallApartScene");

        void FallApart()
        {
            if (!story.TryQueueAuthoredScene(fallApart, 0, Finish))
                Finish();
        }

        // Escort failure chains the dialogue, then the fall-apart scene from its callback, then
        // Finish. If the dialogue cannot be queued, the fall-apart scene is skipped and Finish
        // runs at once.
        if (!story.TryQueueAuthoredScene(dialogue, 0, FallApart))
            Finish();
    }

    private Actor? Messenger(StoryTeller.StoryTeller story)
    {
        uint id = story.GetAliasEntityId(messengerAlias);
        return id == 0 || id == uint.MaxValue ? null : worldStateService.ActorManager.GetActor(id);
    }

    private double Seconds(uint global, double fallback)
    {
        var value = worldStateService.DataService.Get<GLOB>(global)?.Fltv;
        // Only a positive global value is used; otherwise the fallback is returned.
        return value is { } seconds && seconds > 0.0f ? seconds : fallback;
    }
}
