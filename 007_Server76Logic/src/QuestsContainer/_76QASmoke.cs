/*
 * Sets up a fixed scene for the QASmoke quest. When Init runs, the quest writes one log line and
 * then spawns a hard-coded list of twenty-one objects in Appalachia, each with an ID drawn from
 * the entity pool. Two of the returned objects are changed after spawning: one gets an action
 * string with a parameter, and the other gets its script synced states replaced. Tick forwards to
 * the base quest, and joining actors and objective checks get no handling of their own. The class
 * keeps no state, so each call to Init spawns the whole set again.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using System.Numerics;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Overrides four QuestBase members. It needs no fields because every value Init uses is a literal.
/// </summary>
public class _76QASmoke : QuestBase
{
    /// <summary>
    /// eventData is not read. The method's whole effect is the log line and the spawns below, run
    /// top to bottom in this order.
    /// </summary>
    public override void Init(StoryManagerEventData eventData)
    {
        // Logged before any spawn, so the line appears even if a later spawn call throws.
        Logging.Write(LogLevel.Info, "Server creating instance of QASmoke Door");
        // Every spawn here passes the same location (Appalachia) and flag 0x1 and sets only the third rotation
        // component. The groups differ mainly in the WorldSpaceSignature value (41, 33, 35, 27)
        // and in the boolean right after the first true, which is set for the 35 group and for
        // forms 1114361 and 6178097.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 4801009, 4801009, 1, new Vector3(0.00f, 0.00f, 2.4456396f), new Vector3(953.7951660f, 31.5445747f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Form 5813 is spawned three times, here and on the next two lines, at different points
        // and headings. GetFreeID is called inside each statement, so each copy asks the pool for
        // its own ID.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5813, 5813, 1, new Vector3(0.00f, 0.00f, -2.2667398f), new Vector3(1052.0279541f, 113.6075745f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5813, 5813, 1, new Vector3(0.00f, 0.00f, -0.6959450f), new Vector3(1035.8582764f, -66.6881256f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5813, 5813, 1, new Vector3(0.00f, 0.00f, -5.4083314f), new Vector3(855.5624390f, -50.5184288f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // The signature-33 object further down sits at almost this exact point (871.73, 129.78)
        // but with heading 2.4456 instead of -3.8375.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 611153, 611153, 1, new Vector3(0.00f, 0.00f, -3.8375487f), new Vector3(871.7322388f, 129.7772675f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Same x and y as form 4801009 above, but z is 20471.08, which is 250 units higher
        // (20471.08 - 20221.08).
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1120427, 1120427, 1, new Vector3(0.00f, 0.00f, -5.4083200f), new Vector3(953.7970581f, 31.5423774f, 20471.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Z here is 19965.08, which is 256 below the group's usual 20221.08.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1137714, 1137714, 1, new Vector3(0.00f, 0.00f, -5.4083495f), new Vector3(789.6685181f, 228.0093689f, 19965.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)41, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // The only object with signature 33. Its reference is kept so that action data can be
        // attached once the spawn call has returned it.
        var initWorldObject = WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1699786, 1699786, 1, new Vector3(0.00f, 0.00f, 2.4456468f), new Vector3(871.7319336f, 129.7776337f, 20221.0839844f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)33, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Appends one entry to the returned object's ActionStrings list. The matching parameter
        // list is appended on the next line, in this order.
        initWorldObject.ActionStrings.Add("COC");
        // The single parameter string is passed unchanged inside a one-element array built with a
        // collection expression.
        initWorldObject.ActionParameters.Add(["00116EF7"]);
        // Nine objects with signature 35 follow. Unlike the signature 41 and 33 spawns, they pass
        // true for the boolean after the first true. Their z values run from about 20373 to 20444
        // instead of sharing one height.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899330, 5899330, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(908.4623413f, 167.9366608f, 20431.8203125f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899331, 5899331, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(896.3929443f, 157.4824371f, 20433.4453125f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899348, 5899348, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(885.6433716f, 148.4323425f, 20436.0566406f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899344, 5899344, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(860.5653687f, 128.4981537f, 20436.3125f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Form 5899341 is placed twice, here and on the next line, about 11 units apart along x
        // (849.49 to 838.29).
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899341, 5899341, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(849.4879761f, 118.3655777f, 20438.8183594f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899341, 5899341, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(838.2905884f, 109.0112686f, 20440.7070313f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899339, 5899339, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(825.6880493f, 98.7189484f, 20443.8886719f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // Form 5899886 is placed twice, with heading 2.4456 here and -3.8375 on the next line.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899886, 5899886, 1, new Vector3(0.00f, 0.00f, 2.4456370f), new Vector3(931.6275635f, 186.9029846f, 20373.1835938f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 5899886, 5899886, 1, new Vector3(0.00f, 0.00f, -3.8375502f), new Vector3(806.8887329f, 82.6962814f, 20375.0996094f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)35, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // The last four spawns use signature 27, far from the others (x near -53200, y near
        // 178700), and pass Vector3.Zero for rotation. This spawn alone passes 5 instead of 1 as
        // the fourth argument.
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1114361, 1114361, 5, Vector3.Zero, new Vector3(-53199.3320313f, 178716.1875f, 10509.4287109f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)27, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1129974, 1129974, 1, Vector3.Zero, new Vector3(-53102.2656250f, 178680.6718750f, 10489.8574219f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)27, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // This form and the next spawn share x and y. The next one sits 46 units lower (10446.57 -
        // 10400.57).
        WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 1129972, 1129972, 1, Vector3.Zero, new Vector3(-53295.3984375f, 178725.7343750f, 10446.5722656f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)27, null, null, 0, true, false, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // The reference is kept so its script snapshot component can be updated right after
        // spawning.
        var fastTravelObject = WorldState.ObjectManager.CreateAndSpawnObject(WorldState.PoolService.GetFreeID(PoolTypes.ENTITY), 6178097, 6178097, 1, Vector3.Zero, new Vector3(-53295.3984375f, 178725.7343750f, 10400.5722656f), WorldStateService.Appalachia, 0x1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500, false, false, 0, false, false, false, 0, (Server76.Common.Common.WorldSpaceSignature)27, null, null, 0, true, true, 0.0f, false, 0f, false, 0, false, false, false, false, false, 1, false, 0, false, null, 4294967295, null, false, 0, 4294967295);
        // The lambda assigns a new one-element collection holding 4 to CurrentSyncedStates. This
        // replaces any earlier value instead of adding to it.
        fastTravelObject.UpdateComponent<Data.Snapshots.Components.ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [4]);
    }

    /// <summary>
    /// Adds nothing per tick. It passes deltaTime through unchanged, so whatever QuestBase does
    /// each tick still runs.
    /// </summary>
    public override void Tick(float deltaTime)
    {
        // Removing this call would stop the base tick logic from running for this quest.
        base.Tick(deltaTime);
    }

    /// <summary>
    /// Empty: a joining session gets no extra setup, and Init's spawns are not repeated for it.
    /// </summary>
    public override void ActorJoinQuest(AccountSession session)
    {
    }

    /// <summary>
    /// Empty: both objects and actor are ignored, so no objective progress is handled here.
    /// </summary>
    public override void QuestObjectives(QuestObjects objects, World.Classes.Actor actor)
    {
    }
}
