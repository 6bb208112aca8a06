/*
 * Snaps a nearby power armor onto a workshop display rack, both when the rack is placed and when
 * the rack is polled on update. Polling is throttled per rack through a static map of due times
 * shared by all instances, so each rack scans at most once per 5000 ms of world time. Snap scans
 * every object in the rack's location and takes the first in range and within heading tolerance
 * that has the power-armor keyword. It moves that object onto the rack's position with a corrected
 * yaw, logs it, and stops.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class WorkshopPowerArmorDisplayScript : ScriptBase
    {
        private const double CheckIntervalMs = 5000.0;
        /// <summary>
        /// Keyed by rack EntityId and shared across all script instances. Entries are never removed
        /// here.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, double> nextCheck = new();

        public WorkshopPowerArmorDisplayScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override bool PollsOnUpdate => true;

        public override void OnWorkshopObjectPlaced(Actor placer, TesObject rack)
        {
            Snap(rack);
        }

        public override void Run(TesObject tesObject)
        {
            if (tesObject == null || tesObject.Deleted)
                return;

            double now = worldStateService.Timestamp;
            if (nextCheck.TryGetValue(tesObject.EntityId, out double due) && now < due)
                return;

            // The due time is stored before Snap runs, so a scan that finds nothing still waits
            // the full interval. For example, now=12000 stores 17000.
            nextCheck[tesObject.EntityId] = now + CheckIntervalMs;
            Snap(tesObject);
        }

        private void Snap(TesObject rack)
        {
            uint powerArmorKeyword = GetObjectProperty("FurnitureTypePowerArmor");
            // A zero keyword means the property did not resolve, and no scan happens.
            if (rack == null || powerArmorKeyword == 0u)
                return;

            float search = GetFloatProperty("fPowerArmorSearchRadius", 280f);
            float zMin = GetFloatProperty("fAllowedDistanceZMin", -100f);
            float zMax = GetFloatProperty("fAllowedDistanceZMax", 100f);
            float ignoreDist = GetFloatProperty("fIgnoreHeadingAngleDistance", 40f);
            float angleTol = GetFloatProperty("fAllowedHeadingAngle", 22f);
            float[] offsets = { GetFloatProperty("fHeadingAngleModifier01", 0f), GetFloatProperty("fHeadingAngleModifier02", 180f) };
            // Rotation.Z is in radians; it is converted to degrees so it can be compared with the
            // degree-based tolerances and offsets.
            float rackYaw = rack.Rotation.Z * (180.0f / MathF.PI);

            foreach (TesObject other in worldStateService.ObjectManager.AllObjects.ToList())
            {
                if (other == null || other == rack || other.Deleted || other.LocationId != rack.LocationId)
                    continue;

                Vector3 delta = other.Position - rack.Position;
                float horizontal = MathF.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
                // Objects within 0.5 units both horizontally and vertically already sit on the
                // rack and are skipped, which keeps the poll from snapping them again.
                if (horizontal > search || delta.Z < zMin || delta.Z > zMax || (horizontal < 0.5f && MathF.Abs(delta.Z) < 0.5f))
                    continue;

                if (!worldStateService.DataService.GetRawKeywords(other.ReferenceFormID).Contains(powerArmorKeyword))
                    continue;

                float yaw = other.Rotation.Z * (180.0f / MathF.PI);
                float? target = null;
                foreach (float offset in offsets)
                {
                    float candidate = rackYaw + offset;
                    // C# % keeps the dividend's sign, so adding 540 wraps the result into 0..180.
                    // For yaw 350 and candidate 10: (340+540)%360=160, and 160-180=-20, giving 20.
                    float diff = MathF.Abs((((yaw - candidate) % 360f) + 540f) % 360f - 180f);
                    // Within ignoreDist any heading is accepted, so the first offset (default 0)
                    // is always chosen.
                    if (horizontal <= ignoreDist || diff <= angleTol)
                    {
                        target = candidate;
                        break;
                    }
                }

                if (target == null)
                    continue;

                Vector3 rotation = new(other.Rotation.X, other.Rotation.Y, target.Value * (MathF.PI / 180.0f));
                other.SetPosition(rack.Position, rotation, rack.LocationId, false, false,
                    1f, false, 0x332260, Server76.Common.Common.MotionSequence.DebugMove, false);

                Common.Logging.Write(Common.LogLevel.Debug, "PA display {0} snapped power armor {1}", Server76.Common.TypeHelpers.ToHex(rack.EntityId), Server76.Common.TypeHelpers.ToHex(other.EntityId));
                // At most one armor is snapped per call.
                return;
            }
        }

        public override void Init()
        {
            // no-op
        }

        public override void Dispose()
        {
            // no-op
        }
    }
}
