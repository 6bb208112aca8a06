/*
 * Runs a public event built around one Vertibird actor. The event starts when the public event
 * begins or a storyteller joins, using the first active participant to fill the shared story's
 * aliases and spawn the Vertibird from that participant's plan. While the Vertibird lives, Tick
 * sends its health as objective progress every quarter second and raises the story stage as health
 * falls. The Vertibird's death, or its actor missing or deleted, completes the quest once. Entry
 * and exit radii come from float script properties on the quest record, with fixed fallbacks.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

public sealed class FFZ16_Swatter : GenericPublicEventQuest
{
    private uint vertibirdId;
    private bool started;
    private bool finished;
    private float progressTick;

    protected override Quests GenericQuestIndex => Quests.FFZ16_Event;
    protected override uint GenericQuestFormId => 0x00029183;
    protected override IReadOnlyCollection<short> OpeningObjectives => [10];

    protected override void ConfigurePublicEvent()
    {
        // VmadFloat falls back to 10000 and 12000 when no matching float property exists.
        EntryRadius = VmadFloat("ActivityEnterRadius", 10000);
        ExitRadius = VmadFloat("ActivityExitRadius", 12000);
    }

    protected override void OnPublicEventStarted()
    {
        StartSwatter();
    }

    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        // A storyteller who joins after the spawn gets the existing aliases, including the
        // Vertibird, without a second spawn.
        if (vertibirdId != 0)
        {
            FillEventAliases(storyteller, spawnVertibird: false);
        }

        StartSwatter();
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (!started || finished || vertibirdId == 0)
        {
            return;
        }

        Actor vertibird = worldState.ActorManager.GetActor(vertibirdId);
        if (vertibird is null || vertibird.IsDead || vertibird.Deleted)
        {
            CompleteSwatter();
            return;
        }

        // Progress is sent at most once per 0.25 seconds of accumulated tick time. A longer tick
        // still triggers only one send.
        progressTick += deltaTime;
        if (progressTick < 0.25f)
        {
            return;
        }

        progressTick = 0;
        float health = Math.Clamp((float)vertibird.GetHealthPercentage(), 0, 100);
        // Health is scaled from 0–100 to a byte. For example, 60% gives 153 and 100% gives 255.
        SharedStory.ObjectiveBatch(
            [3],
            [10],
            [1],
            0,
            false,
            0,
            (byte)Math.Clamp((int)MathF.Round(health * 2.55f), 0, 255));

        // At most one stage is set per tick. Stages only move up, and a jump in health can skip
        // stages: a drop from 80% to 20% goes straight to 400.
        if (health <= 25 && SharedStory.CurrentStage < 400)
        {
            SharedStory.SetStage(400);
        }
        else if (health <= 50 && SharedStory.CurrentStage < 300)
        {
            SharedStory.SetStage(300);
        }
        else if (health <= 75 && SharedStory.CurrentStage < 200)
        {
            SharedStory.SetStage(200);
        }
    }

    private void StartSwatter()
    {
        // The first active participant drives the spawn. Nothing happens if there is none or the
        // event has already started.
        StoryTeller.StoryTeller driver = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (driver is null || started)
        {
            return;
        }

        FillEventAliases(driver, spawnVertibird: true);
        if (vertibirdId == 0)
        {
            Logging.Write(LogLevel.warning, "FFZ16_Swatter: the authored Vertibird alias did not spawn.");
            return;
        }

        Actor vertibird = worldState.ActorManager.GetActor(vertibirdId);
        if (vertibird is not null)
        {
            // Completion can come from this event or from Tick. The finished flag in
            // CompleteSwatter makes sure only the first call has effect.
            vertibird.OnDeath += (sender) => CompleteSwatter();
        }
        started = true;
        SharedStory.SetStage(100);
        // The wave is chosen from qpRoot modulo 3. A root id of 7, for example, gives "Wave 2".
        driver.StartEncounterWave($"Wave {qpRoot % 3 + 1}");
    }

    private void FillEventAliases(StoryTeller.StoryTeller driver, bool spawnVertibird)
    {
        // AliasNamed returns uint.MaxValue for names the driver cannot resolve, and those are
        // skipped. The location aliases are all filled with the event root.
        foreach (uint alias in new[] {
                driver.AliasNamed("CenterPoint"),
                driver.AliasNamed("Critter Spawn Area"),
                driver.AliasNamed("VertibirdStartMarker"),
                driver.AliasNamed("VertibirdSpawnLoc") }.Where(value => value != uint.MaxValue))
        {
            SharedStory.FillAlias(alias, qpRoot, qpRoot);
        }

        uint vertibirdAlias = driver.AliasNamed("Vertibird");
        // A spawn is only tried when asked for and the alias exists. If the plan fill fails,
        // vertibirdId stays 0.
        if (spawnVertibird && vertibirdAlias != uint.MaxValue && driver.TryFillAliasFromPlan(vertibirdAlias))
        {
            vertibirdId = driver.GetAliasEntityId(vertibirdAlias);
        }

        if (vertibirdAlias != uint.MaxValue && vertibirdId != 0)
        {
            SharedStory.FillAlias(vertibirdAlias, vertibirdId);
        }
    }

    private void CompleteSwatter()
    {
        if (finished || SharedStory is null)
        {
            return;
        }

        finished = true;
        SharedStory.SetStage(1000);
        SharedStory.CompleteObjective(10);
        SharedStory.CompleteQuest();
        IsRunning = false;
        ReadyForCleanUp = true;
    }

    /// <summary>
    /// Searches every script's properties for the first Float property whose name matches, ignoring
    /// case. If the quest, its adapter or its scripts are missing, the fallback is used.
    /// </summary>
    private float VmadFloat(string name, float fallback) =>
        (getQuest?.Virtualmachineadapter?.Scripts ?? [])
        .SelectMany(script => script.Properties ?? [])
        .FirstOrDefault(property => property.Propertytype == VMADType.Float && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
        ?.Data?.FloatData ?? fallback;
}
