using System;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

// Hidden keypad code of the cave. Revealing it disables the blank digit boards and spawns a
// numbered chalk board in place of each one, so the code can be read on the wall.
public static class W05Vault79CaveCode
{
    public const string Code = "528419";

    /// <summary>
    /// Chalk digit forms are consecutive from this value, so digit d uses ChalkDigitZero + d; digit
    /// 5 gives 0x003A2514.
    /// </summary>
    private const uint ChalkDigitZero = 0x003A250FU;
    /// <summary>
    /// Spawned boards get SpawnIdBase + slot index, so slot 3 is 0x7E790003. The fixed ids let a
    /// repeat Reveal find the boards it already spawned.
    /// </summary>
    private const uint SpawnIdBase = 0x7E790000U;

    private readonly struct Slot
    {
        public readonly uint MarkerRef;
        public readonly Vector3 Position;
        public readonly Vector3 RotationRadians;

        public Slot(uint markerRef, float x, float y, float z, float rx, float ry, float rz)
        {
            MarkerRef = markerRef;
            Position = new Vector3(x, y, z);
            RotationRadians = new Vector3(rx, ry, rz);
        }
    }

    // One slot per digit of Code, in the same order.
    private static readonly Slot[] Slots =
    {
        new(0x005693B6U, -649.61945f, -1007.0307f, -112.91068f, 1.037e-08f, 0.03058898f, 3.1415927f),
        new(0x005693B0U, -622.8609f, -1007.0307f, -117.5563f, -2.234e-08f, -0.10641215f, 3.1415927f),
        new(0x005693B5U, -609.5929f, -1007.0307f, -109.76205f, 3.226e-08f, 0.12208733f, 3.1415927f),
        new(0x005693B9U, -647.9144f, -1007.0307f, -144.06685f, 5.841e-09f, 0.01158893f, 3.1415927f),
        new(0x005693BCU, -628.8423f, -1007.0307f, -138.90945f, 1.679e-14f, -0.01291144f, 3.1415927f),
        new(0x005693BFU, -606.4489f, -1007.0307f, -139.65797f, -1.42e-08f, -0.07241185f, 3.1415927f),
    };

    /// <summary>
    /// Parsed on every access; "528419" gives 528419, and Matches compares the entered value as a
    /// number.
    /// </summary>
    public static uint NumericCode => uint.Parse(Code);

    public static bool Matches(uint enteredCode) => enteredCode == NumericCode;

    /// <summary>
    /// Spawn a numbered chalk board at each authored board slot. Idempotent: a repeat read
    /// keeps the existing spawned objects.
    /// </summary>
    public static void Reveal(WorldStateService world, Actor actor)
    {
        if (world == null || actor == null)
            return;

        // The boards are spawned into the actor's current location, not a fixed cell.
        uint cellId = actor.LocationId;

        // Disable each blank board marker and spawn the matching numbered chalk board on top.
        for (int i = 0; i < Slots.Length && i < Code.Length; i++)
        {
            var slot = Slots[i];
            int digit = Code[i] - '0';
            // A non-digit character skips the whole slot, so its blank board stays enabled.
            if (digit < 0 || digit > 9)
                continue;

            // Track the board marker first if the object manager does not know it yet.
            TesObject board = world.ObjectManager[slot.MarkerRef];
            if (board == null)
            {
                board = world.ObjectManager.TrackObject(
                    slot.MarkerRef,
                    world.DataService.GetResourceIDByFormID(slot.MarkerRef),
                    world.DataService.Get<REFR>(slot.MarkerRef)?.Reference ?? 0);
            }
            // If tracking fails, the blank board stays visible but the chalk board below is still
            // spawned.
            if (board != null)
            {
                board.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
                {
                    item.Disabled = true;
                    item.DisableFade = true;
                });
            }

            uint statFormId = ChalkDigitZero + (uint)digit;
            uint spawnId = SpawnIdBase + (uint)i;
            // Checked after disabling, so a repeat call disables the markers again but never
            // spawns a second board.
            if (world.ObjectManager.Contains(spawnId))
                continue;

            world.ObjectManager.CreateAndSpawnObject(
                spawnId,
                0,
                statFormId,
                1f,
                slot.RotationRadians,
                slot.Position,
                cellId);
        }

        Logging.Write(LogLevel.DebugVerbose, "Vault79 cave code revealed on board for {0} (code {1}) in cell {2}",
            TypeHelpers.ToHex(actor.EntityId), Code, TypeHelpers.ToHex(cellId));
    }
}
