using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.DevOverlay;

/// <summary>
/// Dev-UI world-labels producer. For the viewer's own character, gathers labels
/// for the objects and other actors it can see: placed objects from the
/// ObjectManager and actors from the ActorManager, filtered by location,
/// distance, a forward view cone and line of sight.
/// </summary>
public static class DevUIInView
    {
        /// <summary>
        /// Compared squared, so 8192 becomes 67108864 and no square root is needed.
        /// </summary>
        private const float MaxRadius = 8192f;
        private const float ConeHalfAngleDeg = 55f;     // 110° cone, looking forward
        private const int MaxEntries = 200;
        /// <summary>Line of sight only removes entries, it never adds any.</summary>
        private const bool UseLineOfSight = true;
        private const int LosTestBudget = 400;  // tested nearest-first
        /// <summary>Sign applied to the replicated pitch before it is sent to the
        /// consumer.</summary>
        private const float PitchSign = -1f;
        /// <summary>Eye height above the actor's position; halved while the
        /// replicated stance says aiming.</summary>
        private const float CameraEyeHeight = 120f;  // standing eye's height over feet
        /// <summary>Height added to a label above the entity position.</summary>
        private const float ObjectLabelLift = 40f;
        private const float ActorLabelLift = 100f;

        /// <summary>Build a view for one viewer character. Never null: a missing
        /// world or viewer returns an empty view.</summary>
        public static InViewModel Gather(WorldStateService worldState, Actor peer)
        {
            var view = new InViewModel();
            if (worldState == null || peer == null) return view;

            // Locations are compared in resolved cell space; location ids in the
            // instance band mark an instanced location.
            uint realLoc = worldState.WorldSim?.ResolveLocation(peer.LocationId) ?? peer.LocationId;
            // Instanced only when the raw id lies in 0xFC000000..0xFEFFFFFF, checked before
            // resolution.
            view.Instanced = peer.LocationId >= 0xFC000000u && peer.LocationId <= 0xFEFFFFFFu;
            
            float eyeHeight = CameraEyeHeight;
            // A failing stance lookup leaves the standing eye height of 120.
            try
            {
                var behavior = peer.GetComponent<RemoteServerActorBehaviorComponent>()?.BehaviorComponent;
                if (behavior?.ActorStance == ActorStance.Aiming)
                {
                    eyeHeight = CameraEyeHeight / 2;
                }
            }
            catch { /* no replicated stance → standing eye */ }
            var body = peer.Position;
            var eye = body + new Vector3(0, 0, eyeHeight);
            // Prefer the replicated motion rotation; fall back to the actor's own.
            var rot = peer.GetComponent<RemoteServerActorMotionComponent>()?.MotionComponent?.Rotation ?? peer.Rotation;
            // Yaw comes from Z and pitch from X. Only the sent pitch is sign-flipped; the cone
            // uses yaw alone.
            float yaw = rot.Z, pitch = PitchSign * rot.X;
            view.EyeX = eye.X; view.EyeY = eye.Y; view.EyeZ = eye.Z;
            view.Yaw = yaw; view.Pitch = pitch;
            // Yaw 0 faces +Y and yaw π/2 faces +X, so yaw is measured from +Y toward +X.
            var forward2D = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
            // cos(55°) ≈ 0.574. A target passes when its horizontal direction's dot with forward
            // is at least this.
            float coneCos = MathF.Cos(ConeHalfAngleDeg * (MathF.PI / 180f));
            float radiusSq = MaxRadius * MaxRadius;

            // COLLECT: labelled objects from our ObjectManager and other actors,
            // cone/radius/location cheap-filtered
            // FIRST — LOS sits after the filter, over survivors only.
            var candidates = new List<(TesObject o, float d2, byte kind)>(); // 0 obj, 1 aiActor, 2 psActor
            foreach (var obj in worldState.ObjectManager.SpawnedObjects.Values)
            {
                if (obj == null || obj.Deleted || obj.Disabled) continue;
                if (obj.IsActor || obj is Actor) continue; // actors come from the actor loop below
                if (!LabeledTypes.Contains(obj.FormType)) continue;
                if (!InScopeCheap(obj, realLoc, body, forward2D, coneCos, radiusSq, worldState, out float d2)) continue;
                candidates.Add((obj, d2, 0));
            }
            foreach (var a in worldState.ActorManager.GetActors())
            {
                if (a == null || ReferenceEquals(a, peer) || a.Deleted || a.Disabled) continue;
                if (!InScopeCheap(a, realLoc, body, forward2D, coneCos, radiusSq, worldState, out float d2)) continue;
                candidates.Add((a, d2, a.IsAI ? (byte)1 : (byte)2));
            }
            // Ascending squared distance, so the entry cap and the LOS budget keep the nearest
            // candidates.
            candidates.Sort((x, y) => x.d2.CompareTo(y.d2));

            int losTested = 0;
            foreach (var (o, _, kind) in candidates)
            {
                if (view.Entries.Count >= MaxEntries) break;
                // Line of sight is the most expensive test: it runs last, nearest
                // first, on a bounded number of candidates.
                if (UseLineOfSight && worldState.WorldSim != null)
                {
                    // Every test counts against the budget, rejected ones too. After 400 tests the
                    // loop stops even below 200 entries. Without WorldSim there is no LOS and no
                    // budget.
                    if (losTested++ >= LosTestBudget) break;
                    string blocker = worldState.WorldSim.LineOfSightBlocker(body, realLoc, o.Position);
                    // Skip entries hidden behind solid geometry or terrain; other
                    // blocker kinds still pass.
                    if (blocker != null && (blocker.StartsWith("solid") || blocker.StartsWith("terrain"))) continue;
                }
                uint formId, refId;
                string name;
                if (kind == 0)
                {
                    // Objects in the instance band use their original form id as
                    // reference id when one is known.
                    uint entityId = o.EntityId;
                    // Inside the instance band, a nonzero originalFormID replaces the entity id as
                    // reference id.
                    refId = (entityId >= 0xFC000000u && entityId <= 0xFEFFFFFFu)
                            ? (o.originalFormID != 0 ? o.originalFormID : entityId)
                            : entityId;
                    // Prefer the native reference form id for the name lookup.
                    formId = o.ReferenceFormID != 0 ? o.ReferenceFormID : refId;
                    name = ResolveName(worldState, o, formId);
                }
                else
                {
                    var a = (Actor)o;
                    formId = a.ReferenceFormID; refId = a.EntityId;
                    // If ResolveName finds nothing, the blank or "Unknown" name is kept as it is.
                    name = string.IsNullOrWhiteSpace(a.Name) || a.Name == "Unknown"
                        ? ResolveName(worldState, a, formId) ?? a.Name : a.Name;
                }
                var p = o.Position;
                // Actors get a higher label lift than objects, 100 against 40.
                float lift = kind == 0 ? ObjectLabelLift : ActorLabelLift;
                view.Entries.Add(new InViewEntry
                {
                    EntityId = o.EntityId,
                    // formId = native identity used for the name; refId = the
                    // reference id the client resolves.
                    FormId = formId, RefId = refId, Name = name,
                    X = p.X, Y = p.Y, Z = p.Z + lift,
                    Kind = kind
                });
            }
            return view;
        }

        /// <summary>Every CHEAP in-scope test (location, radius, cone), no LOS.</summary>
        private static bool InScopeCheap(TesObject o, uint realLoc, Vector3 peerPos, Vector2 forward2D,
            float coneCos, float radiusSq, WorldStateService worldState, out float distSq)
        {
            distSq = float.MaxValue;
            // Both locations are resolved before comparing. On a mismatch, distSq stays
            // float.MaxValue.
            if ((worldState.WorldSim?.ResolveLocation(o.LocationId) ?? o.LocationId) != realLoc) return false;
            var to = o.Position - peerPos;
            distSq = to.LengthSquared();
            // Rejects NaN or infinite positions as well as anything beyond the radius.
            if (!float.IsFinite(distSq) || distSq > radiusSq) return false;
            var to2D = new Vector2(to.X, to.Y);
            float len = to2D.Length();
            // The cone is horizontal only. Targets within 0.01 horizontally, straight above or
            // below, always pass it.
            if (len > 0.01f && Vector2.Dot(forward2D, to2D / len) < coneCos) return false;
            return true;
        }

        /// <summary>Debug name for a label: the ESM name, then the object's
        /// editor id, then the ESM record's editor id.</summary>
        private static string ResolveName(WorldStateService worldState, TesObject o, uint formId)
        {
            // Exceptions from either ESM lookup are swallowed, and the next source is tried.
            try
            {
                string esmName = worldState.ESM?.GetRawName(formId);
                if (!string.IsNullOrWhiteSpace(esmName)) return esmName;
            }
            catch { /* ESM unavailable */ }
            if (!string.IsNullOrWhiteSpace(o.EditorID)) return o.EditorID;
            try
            {
                // the record's editor id, for objects that don't carry one
                string editorId = worldState.ESM?.GetRawNode(formId)?.EditorId;
                if (!string.IsNullOrWhiteSpace(editorId)) return editorId;
            }
            catch { }
            // Null when no source has a non-blank name.
            return null;
        }
        
        /// <summary>Form types that get a label.</summary>
        private static readonly HashSet<WorldSpaceSignature> LabeledTypes = new()
        {
            WorldSpaceSignature.REFR, WorldSpaceSignature.ACHR, WorldSpaceSignature.PGRE,
            WorldSpaceSignature.PHZD, WorldSpaceSignature.PMIS, WorldSpaceSignature.PLYR,
            WorldSpaceSignature.PARW, WorldSpaceSignature.TEDO, WorldSpaceSignature.TACT,
            WorldSpaceSignature.PPAK,
            WorldSpaceSignature.IDLE, WorldSpaceSignature.TERM, WorldSpaceSignature.FURN,
            WorldSpaceSignature.NOTE, WorldSpaceSignature.SCRL, WorldSpaceSignature.DOOR,
            WorldSpaceSignature.BOOK, WorldSpaceSignature.ANIO,
        };
    }
