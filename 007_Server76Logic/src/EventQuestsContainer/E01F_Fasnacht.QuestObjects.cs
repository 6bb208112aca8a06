/*
 * Spawns the fixed set of objects a Fasnacht event quest instance needs in the Appalachia world: a
 * root marker, a second prop, a registered bonfire entry, two simpler props, paired start markers
 * for each role, parade markers and a last batch of fifteen objects. Each object comes from one
 * call to the ObjectManager or QuestManager of worldState, made in a fixed sequence with literal
 * form ids, numeric arguments and coordinates. Some form ids and positions come from FasnachtForm
 * and FasnachtPosition, each given a string key and a literal value. Only the first two spawns and
 * the registered entry carry FasnachtQuestIndex. The later CreateAndSpawnObject calls pass 0u.
 */
using System.Numerics;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;

namespace Server76.Logic.EventQuestsContainer;

public partial class E01F_Fasnacht : EventQuestBase, Papyrus.Scripts.IFasnachtHost
{
    /// <summary>
    /// Creates every object in one pass and returns nothing. Nothing here checks whether these
    /// objects already exist, so a second call repeats every spawn call and calls Add on
    /// eventQuestObjects again.
    /// </summary>
    public void MoveQuestObjects()
    {
        // The root marker takes its form id from FasnachtForm with key "EventRootMarker" and
        // literal 0x498882, and its position from FasnachtPosition with the same key. Its last
        // argument is FasnachtQuestIndex; the marker calls further down pass 0u in that slot
        // instead. The long tail of false, 0, 500f and LockLevel.Unlocked arguments is the same in
        // every CreateAndSpawnObject call in this method, so changing one spawn's flags means
        // editing that call alone.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("EventRootMarker", 0x498882u), 0x0BA78D3C, 52, 1f,
            Vector3.Zero, FasnachtPosition("EventRootMarker", new Vector3(-35277.664f, 32517.47f, 9509.493f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, FasnachtQuestIndex);
        // Uses literal ids and coordinates with no helper lookup, the float argument 2f and
        // 0x47B7D2 as the third argument. That same value is stored below as objectBase of the
        // registered bonfire entry. This is the only call here with an extra trailing false after
        // the quest index, so it fills one more parameter than the other CreateAndSpawnObject
        // calls.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x47B7D8, 0x0BA6CDEC, 0x47B7D2, 2f,
            Vector3.Zero, new Vector3(-42288f, 34952f, 9743.199f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, FasnachtQuestIndex, false);

        // Registers BonfireRef in the quest manager's eventQuestObjects as an ACTI object linked
        // to objective 130, tagged with FasnachtQuestIndex and starting with IsAlive false.
        // BonfireRef is read as it stands when this line runs, so the entry stores whatever value
        // it holds at that moment.
        worldState.QuestManager.eventQuestObjects.Add(new QuestObjects
        {
            questObject = BonfireRef,
            objectBase = 0x47B7D2,
            objectFormType = "ACTI",
            LinkedObjective = 130,
            IsAlive = false,
            QuestIndex = FasnachtQuestIndex
        });

        // Goes through QuestManager.CreateSimpleObject, whose argument list ends after the
        // worldspace and the three values 1, 0, 0. No quest index is passed, so this call does not
        // tag the object with FasnachtQuestIndex.
        worldState.QuestManager.CreateSimpleObject(
            0x3F2A2D, 0x0BA5E352,
            52, 2f, Vector3.Zero,
            new Vector3(-42482.58f, 34907.434f, 9760f),
            WorldStateService.Appalachia, 1, 0, 0
        );

        // The form id comes from the OldManWinterEffigy member rather than a literal, and the
        // float argument is 0.6 instead of the 1f or 2f used elsewhere. new Vector3(0, 0, 0)
        // equals Vector3.Zero.
        worldState.QuestManager.CreateSimpleObject(
            OldManWinterEffigy, 0x0BA37493,
            0x3F6BBC, 0.6F, new Vector3(0, 0, 0),
            new Vector3(-42264.848f, 34932.504f, 9959.153f),
            WorldStateService.Appalachia, 1, 0, 0
        );
        // Start markers follow. The master of ceremonies has only a parade start marker, while
        // each of the eight roles gets a start marker followed by a parade start marker. Every one
        // of these calls takes its id and position through the helpers with a matching key, passes
        // 0u as second argument and as quest index, and uses 52 and 1f. Here the first Vector3
        // carries only a Z value, 114.5916.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("MasterCeremoniesParadeStartMarker", 0x47B7C5u), 0u, 52, 1f,
            new Vector3(0f, 0f,
                114.5916f),
            FasnachtPosition("MasterCeremoniesParadeStartMarker", new Vector3(-38677.52f, 33385f, 9647.547f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Baker pair: the start marker's first Vector3 has Z 178.9457, and the parade start marker
        // that follows passes Vector3.Zero. Beekeeper, Butcher, Candlemaker, Decorator, Librarian
        // and Musician repeat this pattern.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("BakerStartMarker", 0x498898u), 0u, 52, 1f,
            new Vector3(0f, 0f,
                178.9457f),
            FasnachtPosition("BakerStartMarker", new Vector3(-32895.375f, 34013.375f, 9552.168f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // The literal coordinates for the role parade start markers lie close together, with X
        // from -38820.74 to -39175.81 and Y from 33274.97 to 33597.73. The matching start markers
        // are spread much wider, for example Baker's at X -32895.375.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("BakerParadeStartMarker", 0x4988A4u), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("BakerParadeStartMarker", new Vector3(-38999.703f, 33274.97f, 9658.258f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Beekeeper start marker, with Z 88.327 in its first Vector3.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("BeekeeperStartMarker", 0x498899u), 0u, 52, 1f,
            new Vector3(0f, 0f,
                88.327f),
            FasnachtPosition("BeekeeperStartMarker", new Vector3(-35534.176f, 35718.445f, 9621.566f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("BeekeeperParadeStartMarker", 0x4988A5u), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("BeekeeperParadeStartMarker", new Vector3(-39175.81f, 33341.566f, 9660.559f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // The gap between a role's two id literals varies: 0xC for Baker (0x498898 to 0x4988A4),
        // 0xE for Butcher (0x49889B to 0x4988A9) and 0x11 for Candlemaker. Adding a role therefore
        // means supplying both ids, since neither can be derived from the other by a fixed offset.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("ButcherStartMarker", 0x49889Bu), 0u, 52, 1f,
            new Vector3(0f, 0f,
                251.8835f),
            FasnachtPosition("ButcherStartMarker", new Vector3(-36591.43f, 34079.742f, 9680.5f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("ButcherParadeStartMarker", 0x4988A9u), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("ButcherParadeStartMarker", new Vector3(-39099f, 33574.438f, 9659.458f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Candlemaker start marker, with the smallest nonzero Z here, 14.9999, placed further west
        // than the other start markers at X -40720.28.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("CandlemakerStartMarker", 0x49889Au), 0u, 52, 1f,
            new Vector3(0f, 0f,
                14.9999f),
            FasnachtPosition("CandlemakerStartMarker", new Vector3(-40720.28f, 32337.459f, 9828.579f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("CandlemakerParadeStartMarker", 0x4988ABu), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("CandlemakerParadeStartMarker", new Vector3(-39136.973f, 33463.52f, 9660.559f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Decorator pair, the start marker with Z 229.1831 and the parade start marker with
        // Vector3.Zero.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("DecoratorStartMarker", 0x49889Eu), 0u, 52, 1f,
            new Vector3(0f, 0f,
                229.1831f),
            FasnachtPosition("DecoratorStartMarker", new Vector3(-38392.84f, 34422.676f, 9675.543f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("DecoratorParadeStartMarker", 0x4988AAu), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("DecoratorParadeStartMarker", new Vector3(-38869.535f, 33380.344f, 9663.084f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Librarian start marker, with the largest Y among the start markers, 37282.027.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("LibrarianStartMarker", 0x49889Cu), 0u, 52, 1f,
            new Vector3(0f, 0f,
                147.365f),
            FasnachtPosition("LibrarianStartMarker", new Vector3(-38710.047f, 37282.027f, 9887.085f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("LibrarianParadeStartMarker", 0x4988A8u), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("LibrarianParadeStartMarker", new Vector3(-38933.676f, 33597.727f, 9655.9795f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Musician start marker, with the smallest Y among the start markers, 31244.902.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("MusicianStartMarker", 0x49889Du), 0u, 52, 1f,
            new Vector3(0f, 0f,
                68.7549f),
            FasnachtPosition("MusicianStartMarker", new Vector3(-35463.867f, 31244.902f, 9553f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("MusicianParadeStartMarker", 0x4988A7u), 0u, 52, 1f, Vector3.Zero,
            FasnachtPosition("MusicianParadeStartMarker", new Vector3(-38820.74f, 33488.99f, 9660.559f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Woodsman start marker, with Z 145.2449.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("WoodsmanStartMarker", 0x49889Fu), 0u, 52, 1f,
            new Vector3(0f, 0f,
                145.2449f),
            FasnachtPosition("WoodsmanStartMarker", new Vector3(-42809.652f, 34841.008f, 9798.413f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Apart from the master of ceremonies marker, this is the only parade start marker whose
        // first Vector3 is not zero; it carries Z 107.8989.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("WoodsmanParadeStartMarker", 0x4988A6u), 0u, 52, 1f,
            new Vector3(0f, 0f,
                107.8989f),
            FasnachtPosition("WoodsmanParadeStartMarker", new Vector3(-38978.11f, 33437.855f, 9660.559f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // A single spawn with literal id 0x00528D60, no helper lookup and 0x0024152A as its third
        // argument. From here on, every call passes zero as both second argument and quest index.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x00528D60, 0x00000000,
            0x0024152A, 1f, Vector3.Zero,
            new Vector3(-40407.18f, 32654.605f, 9935.516f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Parade markers follow, and all of them pass 0x0003180D as third argument. Their ids are
        // 0x47B7CC to 0x47B7D0, then 0x47CEC4. The entries for 0x47B7CE, 0x47B7D0 and 0x47CEC4 go
        // through the helpers under keys ParadeMarker3, ParadeMarker5 and ParadeMarker1B. The
        // entries for 0x47B7CC, 0x47B7CD and 0x47B7CF use literal ids and coordinates directly.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x47B7CC, 0x00000000,
            0x0003180D, 1f, Vector3.Zero,
            new Vector3(-34359.555f, 32554.088f, 9506.783f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x47B7CD, 0x00000000,
            0x0003180D, 1f, Vector3.Zero,
            new Vector3(-34705.582f, 37018.555f, 9610.305f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // For a direct marker, changing its id or position means editing the literal.
        // Helper-routed ones like ParadeMarker3 also depend on what FasnachtForm and
        // FasnachtPosition return for their key.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("ParadeMarker3", 0x47B7CEu), 0u, 0x0003180D,
            1f, Vector3.Zero,
            FasnachtPosition("ParadeMarker3", new Vector3(-36839.684f, 36911.83f, 9759.082f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x47B7CF, 0x00000000,
            0x0003180D, 1f, Vector3.Zero,
            new Vector3(-38858.81f, 35292.145f, 9685.297f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // ParadeMarker5 passes 0x47B7D0 as its literal, the last of the consecutive 0x47B7CC to
        // 0x47B7D0 run.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("ParadeMarker5", 0x47B7D0u), 0u, 0x0003180D,
            1f, Vector3.Zero,
            FasnachtPosition("ParadeMarker5", new Vector3(-42001.77f, 34183.37f, 9804.414f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // ParadeMarker1B comes last, though its literal coordinates lie between those of 0x47B7CC
        // and 0x47B7CD. Nothing in this method reads one spawn's result in another, so reordering
        // these calls changes no argument that is passed.
        worldState.ObjectManager.CreateAndSpawnObject(
            FasnachtForm("ParadeMarker1B", 0x47CEC4u), 0u, 0x0003180D,
            1f, Vector3.Zero,
            FasnachtPosition("ParadeMarker1B", new Vector3(-34473.613f, 32982.133f, 9558.388f)),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // The last batch holds fifteen spawns sharing 0x0003180C as third argument: five with ids
        // 0x3EE385 to 0x3EE389, then ten with ids 0x47CED3 to 0x47CEDC. Each uses a literal id and
        // coordinates, the float 1f and no helper lookup.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x003EE385, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-36363.34f, 31924.746f, 9198.133f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x003EE386, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-35978.137f, 30877.918f, 9173.986f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x003EE387, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-36126.332f, 32813.816f, 9152f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x003EE388, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-34120.914f, 34449.887f, 9152.189f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // Last of the 0x3EE385 run. These five sit lowest, with Z between 9152 and 9200.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x003EE389, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-32349.479f, 35257.36f, 9200f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // The second run starts here and rises by one per call through 0x47CEDC.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED3, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-35548.15f, 39610.316f, 9936.975f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED4, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-35580.152f, 38788.6f, 9674.113f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED5, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-38509.22f, 40143.516f, 9998.943f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // This call and the next two have Z above 10000 (10135.531, 10340.376 and 10135.02). The
        // rest of the batch ranges from 9152 to 9998.943.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED6, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-39255.9f, 39878.227f, 10135.531f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED7, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-40373.305f, 38499.8f, 10340.376f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED8, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-39246.93f, 38108.08f, 10135.02f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // The remaining three 0x47CED run entries move back to Z near 9600, between 9577.484 and
        // 9672.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CED9, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-34828.98f, 35288.957f, 9577.484f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CEDA, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-36168.293f, 34204.234f, 9664f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CEDB, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-37589.88f, 33959.797f, 9657.949f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
        // This is the final spawn. The method stores no reference to any spawned object, and the
        // only value it stores itself is the earlier eventQuestObjects entry.
        worldState.ObjectManager.CreateAndSpawnObject(
            0x0047CEDC, 0x00000000,
            0x0003180C, 1f, Vector3.Zero,
            new Vector3(-39087.105f, 34413.45f, 9672f),
            WorldStateService.Appalachia, 1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false, 500f, false, false,
            Server76.Common.Common.LockLevel.Unlocked, false, false, false, default,
            Server76.Common.Common.WorldSpaceSignature.WastelandNV, null, null, 0u);
    }
}
