/*
 * Configures one vault raid controller with fixed form IDs, two missions, entrance and exit doors
 * and a gear door value, then drives the exterior vault door. SetGearDoor records the requested
 * state in doorOpen and passes it to the static OpenExteriorDoor or CloseExteriorDoor, each acting
 * on the given WorldStateService. Opening spawns and hides world objects, sets a script state,
 * unlocks the entrance load door and turns off collision on three entities. Closing flips
 * visibility back and restores collision. Both paths end by refreshing terminal token data and
 * logging.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Services.ServiceClasses;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer;

public class V96 : VaultRaidController
{
    internal const uint EntranceLoadDoor = 0x3F3985;

    internal const uint ExitLoadDoor = 0x3F3986;

    /// <summary>
    /// Backs Missions; static, so every instance shares the same two entries.
    /// </summary>
    private static readonly VaultMissionInfo[] MissionTable =
    [
        new(5499013, FormIndexLists.Quests.V96EscapedExperimentsSTAT, "Escaped Experiments", 4361034),
        new(4323327, FormIndexLists.Quests.V96ComputerCoreVirusStat, "Mainframe Virus", 4361035),
    ];

    private static readonly uint[] Entrances = [EntranceLoadDoor];

    private static readonly uint[] Exits = [ExitLoadDoor];

    private static readonly uint[] GearDoorValues = [0x54ED60];

    protected override uint QuestForm => 4323331;

    protected override FormIndexLists.Quests QuestIndexValue => FormIndexLists.Quests.V96V63BProbeBot;

    protected override FormIndexLists.Quests MiscQuestIndex => FormIndexLists.Quests.DefaultSTAT;

    protected override uint ExteriorLocation => 728386;

    protected override uint InteriorLocation => 4323334;

    protected override uint InteriorCell => 4597787;

    protected override uint ExteriorCell => WorldStateService.Appalachia;

    protected override IReadOnlyList<VaultMissionInfo> Missions => MissionTable;

    /// <summary>
    /// Yields 0 when no settings instance exists.
    /// </summary>
    protected override int ConfiguredMission => Common.Settings.Instance?.Vault96Mission ?? 0;

    protected override uint DoorSubterminal => 4189397;

    protected override uint BeginMissionTerminal => 4364954;

    protected override IReadOnlyCollection<uint> EntranceDoors => Entrances;

    protected override IReadOnlyCollection<uint> ExitDoors => Exits;

    protected override IReadOnlyList<uint> ExtraGearDoorValues => GearDoorValues;

    /// <summary>
    /// Starts false for each instance. OpenExteriorDoor is internal and static, so calling it
    /// directly does not update this flag.
    /// </summary>
    private bool doorOpen;

    protected override void SetGearDoor(bool open)
    {
        // Repeated requests return early, so objects are not spawned twice. On a fresh instance,
        // SetGearDoor(false) does nothing because the flag already reads false.
        if (open == doorOpen)
        {
            return;
        }

        doorOpen = open;

        if (open)
        {
            OpenExteriorDoor(worldState);
        }
        else
        {
            CloseExteriorDoor(worldState);
        }
    }

    internal static void OpenExteriorDoor(WorldStateService world)
    {
        // The spawned object is hidden at once, with fading off. If the spawn returns null, the
        // update is skipped.
        world.ObjectManager.CreateAndSpawnObject(0x5A2278, 0, 0x4675CD, 1, default, default, WorldStateService.Appalachia)?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = true;
            item.DisableFade = true;
        });
        world.ObjectManager.CreateAndSpawnObject(0x3F316A, 0, 0x3F06A3, 1, default, default, WorldStateService.Appalachia);
        // Looks up the object spawned on the line above by its ID and sets its synced states to
        // the single value 4. Nothing happens if the lookup finds no object.
        world.ObjectManager[0x3F316A]?.UpdateComponent<ScriptObjectSnapshotComponent>(item => item.CurrentSyncedStates = [4]);
        world.ObjectManager.CreateAndSpawnObject(0x53F194, 0, 0x18DC72, 1, default, default, WorldStateService.Appalachia);
        world.ObjectManager.CreateAndSpawnObject(0x55F784, 0, 0x01C337, 1, default, default, WorldStateService.Appalachia);
        var stopScene = world.ObjectManager.CreateAndSpawnObject(0x5A2279, 0, 0x21, 1, default, default, WorldStateService.Appalachia);
        // Passing true disables collision on every client; CloseExteriorDoor passes false to
        // restore it.
        SetCollision(world, true);
        stopScene?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = true;
            item.DisableFade = true;
        });
        // Only opening changes the lock; closing leaves this door unlocked.
        world.ObjectManager[EntranceLoadDoor]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Locked = false;
            item.LockLevel = Server76.Common.Common.LockLevel.Unlocked;
        });
        world.TerminalNetManager?.RefreshTokenData();

        Logging.Write(LogLevel.Vault, "V96: exterior vault door opened.");
    }

    private static void CloseExteriorDoor(WorldStateService world)
    {
        // Closing toggles Disabled on objects spawned by opening rather than removing them.
        world.ObjectManager[0x3F316A]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = true;
            item.DisableFade = true;
        });
        world.ObjectManager[0x5A2278]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = false;
            item.DisableFade = false;
        });
        // Unlike the object above, DisableFade is left as opening set it.
        world.ObjectManager[0x5A2279]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item => item.Disabled = false);
        SetCollision(world, false);
        world.TerminalNetManager?.RefreshTokenData();

        Logging.Write(LogLevel.Vault, "V96: exterior vault door closed.");
    }

    private static void SetCollision(WorldStateService world, bool disabled)
    {
        // Each ID gets its own message, queued to every client. Opening and closing use the same
        // list, so the two calls mirror each other.
        foreach (var entity in (uint[]) [0x3EEC4D, 0x3F3179, 0x5A2279])
        {
            world.QueueAll(MessageTransformer.New<ClientSpecificCollisionChangeMsg>(item =>
            {
                item.DisableCollision = disabled;
                item.EntityID = entity;
            }));
        }
    }
}
