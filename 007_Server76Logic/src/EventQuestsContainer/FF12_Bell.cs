/*
 * Runs a three-wave molerat public event through quest stages and the first active participant's
 * storyteller. Configuration reads the entry and exit radii and two dirt container forms from the
 * quest's script properties. On start it sets stage 100, enables the bells alias and launches the
 * first wave. Each wave's cleared callback sets the next stage and launches the next wave, and
 * DropBasicDirt records each death and spawns basic dirt there. After the final wave, good dirt
 * spawns at the last recorded death, the quest completes and the finished flag makes later
 * callbacks do nothing.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.EventQuestsContainer;

public sealed class FF12_Bell : GenericPublicEventQuest
{
    /// <summary>
    /// Holds the IDs of waves already launched, compared case-insensitively. A failed launch
    /// removes its ID so the wave can be tried again.
    /// </summary>
    private readonly HashSet<string> startedWaves = new(StringComparer.OrdinalIgnoreCase);
    private uint basicDirt;
    private uint goodDirt;
    /// <summary>
    /// Records the most recent death seen by DropBasicDirt. The good dirt spawns here after the
    /// final wave, and this stays at its default if no death was recorded.
    /// </summary>
    private Vector3 lastDeathPosition;
    private uint lastDeathLocation;
    /// <summary>
    /// Set once stage 1000 is reached. After that, StartWave and WaveCleared return at once.
    /// </summary>
    private bool finished;
    protected override Quests GenericQuestIndex => Quests.DOES420428_FF12_Event;
    protected override uint GenericQuestFormId => 417276u;
    protected override IReadOnlyCollection<short> OpeningObjectives => new short[] { 300 };
    protected override void ConfigurePublicEvent()
    {
        // Falls back to 10000 and 14000 when no float script property with that name exists.
        EntryRadius = VmadFloat("DistanceToAddPlayers", 10000f);
        ExitRadius = VmadFloat("DistanceToRemovePlayers", 14000f);
        ReadDirtContainers();
    }
    protected override void OnPublicEventStarted()
    {
        SharedStory.SetStage(100);
        EnableBells();
        StartWave("Easy Molerats", 200, 225);
    }
    protected override void OnStoryTellerJoined(StoryTeller.StoryTeller storyteller)
    {
        uint keywordID = storyteller.BoundForm("MiscQuestKeyword");
        if (keywordID != 0 && storyteller.OwnerActor is not null)
            worldState.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = storyteller.OwnerActor, keywordID = keywordID }, keywordID);
    }
    private void StartWave(string id, ushort firstStage, ushort clearedStage)
    {
        // HashSet.Add returns false for an ID that was already started, so a repeated call does
        // nothing.
        if (finished || !startedWaves.Add(id)) return;
        StoryTeller.StoryTeller storyteller = SharedStory?.ActiveParticipants.FirstOrDefault();
        // With no participant, the ID is released so a later call can retry.
        if (storyteller is null) { startedWaves.Remove(id); return; }
        SharedStory.SetStage(firstStage);
        // The stage is already set before the spawn is attempted, so a failed spawn leaves the
        // stage advanced while the wave ID becomes free again.
        if (!storyteller.StartEncounterWave(id, 0, DropBasicDirt, onWaveCleared: () => WaveCleared(clearedStage)))
        { startedWaves.Remove(id); Logging.Write(LogLevel.WARNING, "FF12_Bell: authored wave '{0}' could not spawn.", id); }
    }
    private void WaveCleared(ushort stage)
    {
        if (finished) return;
        SharedStory.SetStage(stage);
        // Chain: the first wave reports 225 and starts Medium with cleared stage 250. Medium
        // reports 250 and starts Hard with 1000, and 1000 ends the event.
        if (stage == 225) StartWave("Medium Molerats", 225, 250);
        else if (stage == 250) StartWave("Hard Molerats", 250, 1000);
        else if (stage == 1000)
        {
            // Spawns the good dirt before finished is set, so it goes to the last death position
            // recorded during the waves.
            SpawnDirt(goodDirt, lastDeathPosition, lastDeathLocation);
            finished = true;
            SharedStory.CompleteObjective(300);
            SharedStory.CompleteQuest();
            IsRunning = false;
            ReadyForCleanUp = true;
        }
    }
    private void DropBasicDirt(Actor dead)
    {
        if (dead is null) return;
        lastDeathPosition = dead.Position;
        lastDeathLocation = dead.LocationId;
        SpawnDirt(basicDirt, dead.Position, dead.LocationId);
    }
    private void SpawnDirt(uint container, Vector3 position, uint location)
    {
        // A zero form means ReadDirtContainers found no matching property, so nothing spawns.
        if (container == 0) return;
        ObjectManager om = worldState.ObjectManager;
        uint uncommitted = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
        TesObject dirt = om.CreateAndSpawnObject(uncommitted, resourceId: 0, referenceFormID: container, scale: 1f, angle: Vector3.Zero, transform: position, locationId: location, questIndex: questIndex);
        if (dirt is null) return;
        StoryTeller.StoryTeller storyteller = SharedStory?.ActiveParticipants.FirstOrDefault();
        // Falls back to uint.MaxValue when there is no participant, and then no alias is filled.
        uint aliasId = container == goodDirt
            ? storyteller?.AliasNamed("GoodLoot") ?? uint.MaxValue
            : storyteller?.AliasNamed("BasicLoot") ?? uint.MaxValue;
        if (aliasId != uint.MaxValue) SharedStory.FillAlias(aliasId, dirt.EntityId, container);
    }
    private void EnableBells()
    {
        StoryTeller.StoryTeller storyteller = SharedStory?.ActiveParticipants.FirstOrDefault();
        if (storyteller is null) return;
        uint alias = storyteller.AliasNamed("Bells");
        // The bells are enabled and the shared alias filled only if the plan could fill the alias.
        if (storyteller.TryFillAliasFromPlan(alias))
        {
            uint refId = storyteller.GetAliasEntityId(alias);
            storyteller.SetPlacedReferenceEnabled(refId, true);
            SharedStory.FillAlias(alias, refId);
        }
    }
    private void ReadDirtContainers()
    {
        // Takes the first script whose name contains MoleratTreasure. Each property whose name
        // contains Good or Basic supplies its nested ContainerToDrop form ID, or 0 if that ID is
        // absent.
        VMAD.ScriptStruct script = getQuest?.Virtualmachineadapter?.Scripts?.FirstOrDefault(value => value.Scriptname?.Contains("MoleratTreasure", StringComparison.OrdinalIgnoreCase) == true);
        foreach (VMAD.VmadPropertyStruct property in script?.Properties ?? new List<VMAD.VmadPropertyStruct>())
        {
            uint value = property.Data?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "ContainerToDrop", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
            if (property.Propertyname?.Contains("Good", StringComparison.OrdinalIgnoreCase) == true) goodDirt = value;
            else if (property.Propertyname?.Contains("Basic", StringComparison.OrdinalIgnoreCase) == true) basicDirt = value;
        }
    }
    /// <summary>
    /// Searches the float properties of all quest scripts by name, case-insensitively. It returns
    /// the first match, or the fallback when any link in the chain is null.
    /// </summary>
    private float VmadFloat(string name, float fallback)
        => getQuest?.Virtualmachineadapter?.Scripts?
            .SelectMany(script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
            .FirstOrDefault(property => property.Propertytype == VMADType.Float && string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))
            ?.Data?.FloatData ?? fallback;
}
