/*
 * Keeps workshop power state for placed objects. A wire between two objects is spawned as a spline
 * entity, recorded on the workshop, and mirrored as a link entry on both endpoints. Every wire
 * creation or removal ends in RecalculatePower, which groups wired objects into connected
 * components with a union-find over the workshop's wire list. It then weighs each component's
 * generation against its demand, read from the PRPS data of the base records, and pushes changed
 * Powered flags to objects and wires. Wire connect points come from snap-template sockets read out
 * of the ESM and cached per base form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.ESM.Geometry;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Classes;

namespace Server76.Logic.World.Managers;

public partial class WorkshopNetworkManager
{
    // World position of a base object's connect point of the given type (the raw Position when
    // the base exposes no wire connect point).
    private Vector3 WireConnectPoint(TesObject piece, uint connectType)
    {
        // The node list is built once per base form ID and cached, so later calls for any
        // reference of the same base skip the ESM lookups. An empty list is also cached when the
        // form, its SNTP field or any wire sockets are missing.
        var nodes = wireNodesByBase.GetOrAdd(piece.ReferenceFormID, baseId =>
        {
            // SNTP names the base's snap template.
            var snapTemplate = world.ESM?.GetRawForm(baseId)?.Field("SNTP");
            var local = new List<(uint, Vector3)>();
            if (snapTemplate is { Length: >= 4 })
            {
                CollectWireNodes(BitConverter.ToUInt32(snapTemplate, 0), local, 0);
            }
            return local;
        });
        // With no wire sockets, the object's origin stands in as the connect point.
        if (nodes.Count == 0) return piece.Position;
        var node = nodes.FirstOrDefault(n => n.ConnectType == connectType);
        // If no socket has the requested connect type, the first collected socket is used. Sockets
        // from the base's own template come before those of its PNAM parents.
        if (node == default) node = nodes[0];
        // The local socket offset is carried into world space by the object's position, rotation
        // and scale.
        return Vector3.Transform(node.LocalPosition, NifGeometryExtractor.ReferenceMatrix(
            piece.Position, piece.Rotation, piece.Scale));
    }

    // Gathers the wire-type sockets of a snap template, following the PNAM chain.
    private void CollectWireNodes(uint snapTemplateId, List<(uint ConnectType, Vector3 LocalPosition)> into, int depth)
    {
        var template = world.ESM?.GetRawForm(snapTemplateId);
        // Depth 0 is the base's own template. The guard lets at most four PNAM ancestors be
        // followed, five templates in all, which also ends a chain that loops back on itself.
        if (template == null || depth > 4) return;
        foreach (var enam in template.AllFields("ENAM"))
        {
            // SOCN (4) SNTP (4) Localposition (3 floats) ...: entries shorter than 20 bytes are skipped.
            if (enam.Length < 20) continue;
            // Bytes 4..7 name the socket's type form, and only types whose editor ID contains
            // "Wire" in any letter case count as wire sockets. world.ESM is non-null here because
            // the template was found through it.
            var wayPoint = world.ESM.GetRawForm(BitConverter.ToUInt32(enam, 4));
            if (wayPoint == null || !(wayPoint.EditorId?.Contains("Wire", StringComparison.OrdinalIgnoreCase) ?? false)) continue;
            // Bytes 0..3 become the connect type matched in WireConnectPoint, and bytes 8..19 are
            // the local X, Y, Z.
            into.Add((BitConverter.ToUInt32(enam, 0), new Vector3(
                BitConverter.ToSingle(enam, 8), BitConverter.ToSingle(enam, 12), BitConverter.ToSingle(enam, 16))));
        }
        var pnam = template.Field("PNAM");
        if (pnam is { Length: >= 4 })
        {
            // The parent template's sockets are appended after this template's own, so own sockets
            // stay first.
            CollectWireNodes(BitConverter.ToUInt32(pnam, 0), into, depth + 1);
        }
    }

    // Places the visible bendable-spline wire between the two connect points the client
    // requested, with power-link extra data on the wire and on both endpoints.
    private TesObject CreateWire(AccountSession session, uint endpoint0, uint endpoint1, uint connectType0, uint connectType1, Vector3 position, float zRotation, uint workshopId)
    {
        var endpointObject0 = world.ObjectManager[endpoint0];
        var endpointObject1 = world.ObjectManager[endpoint1];
        if (endpointObject0 == null || endpointObject1 == null)
        {
            Logging.Write(LogLevel.Error, "NewWire: endpoint {0}/{1} is not a tracked object (found {2}/{3}); wire refused",
                TypeHelpers.ToHex(endpoint0), TypeHelpers.ToHex(endpoint1), endpointObject0 != null, endpointObject1 != null);
            return null;
        }
        // The wire takes endpoint0's location. If that is 0, it falls back to the session actor's
        // location, then to 0.
        var locationId = endpointObject0.LocationId != 0 ? endpointObject0.LocationId : session?.ActiveActor?.LocationId ?? 0;
        // The spline's center and half extents come from both endpoints' connect points, so the
        // position argument is not used for placement.
        var (center, halfExtents) = WireSpan(endpointObject0, connectType0, endpointObject1, connectType1);
        var rotation = Vector3.Zero;

        var wire = world.ObjectManager.CreateAndSpawnObject(
            world.PoolService.GetFreeID(PoolTypes.ENTITY),
            WireBaseForm, WireBaseForm,
            1f, rotation, center, locationId,
            1,
            0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false,
            500f, false, false, LockLevel.Unlocked, false, false, false,
            UInt128.Zero, WorldSpaceSignature.ACTI, null, null, default,
            true, true, 0f, false, 0f, false, 0, false, false, false, false, false,
            1f, false, 0u, false, null, uint.MaxValue, session, true, 0u, uint.MaxValue);
        wire.IsQuestItem = true;
        wire.EnableComponent<BGSBendableSpline_SnapshotComponent>();
        wire.UpdateComponent<BGSBendableSpline_SnapshotComponent>(item => item.HalfExtents = halfExtents, isPrivate:false);
        // The wire carries an empty power-links component of its own; only the endpoints get link
        // entries.
        wire.EnableComponent<ExtraPowerLinksSnapshotComponent>();
        wire.UpdateComponent<ExtraPowerLinksSnapshotComponent>(item =>
        {
        }, isPrivate: false);

        // Link both cable ends through the bidirectional extra data.
        foreach (var (endpointObject, connectType) in new[] { (endpointObject0, connectType0), (endpointObject1, connectType1) })
        {
            // Each endpoint gets a link to the new wire entity, tagged with its own connect type.
            // Entries accumulate, so an object wired several times lists several links until
            // DropCable removes them.
            endpointObject.EnableComponent<ExtraPowerLinksSnapshotComponent>();
            endpointObject.UpdateComponent<ExtraPowerLinksSnapshotComponent>(item =>
            {
                item.ExtraExists = true;
                item.WiredLinks ??= new();
                item.WiredLinks.Add(new()
                {
                    FormID = wire.EntityId,
                    LinkType = connectType,
                });
            }, isPrivate:false);
        }

        // A workshop ID unknown to the manager is replaced by the one the session's actor is in.
        // If neither is known, the wire is still spawned but recorded nowhere, and no
        // recalculation runs.
        var targetWorkshopId = Workshops.ContainsKey(workshopId) ? workshopId : session?.ActiveActor?.inWorkShopID ?? 0;
        if (Workshops.TryGetValue(targetWorkshopId, out var workshop2))
        {
            // The record stores the computed center rather than the position argument. Its
            // endpoint IDs drive the union-find in RecalculatePower.
            workshop2.wires.Add(new WorkshopWire
            {
                WireEntityId = wire.EntityId,
                Endpoint0 = endpoint0,
                Endpoint1 = endpoint1,
                ConnectType0 = connectType0,
                ConnectType1 = connectType1,
                Position = center,
                ZRotation = zRotation
            });
        }
        // A new wire may energize (or cut off) a connected component; the whole workshop shares
        // the recalculation because a wire can bridge components through other objects.
        if (Workshops.TryGetValue(targetWorkshopId, out var workshop))
        {
            RecalculatePower(workshop);
        }
        return wire;
    }

    // What a placed base object contributes to the power pool, as (generated, required),
    // from the PRPS rules baked into its base record.
    private (float Generated, float Required) PowerOf(TesObject piece)
    {
        float generated = 0, required = 0;
        var rules = world.ESM?.GetRawForm(piece.ReferenceFormID)?.Field("PRPS");
        // PRPS is a run of 12-byte records: an actor value form ID, then a float amount. Only the
        // first 8 bytes of a record are read, so a trailing 8-byte record still counts; 24 bytes
        // give offsets 0 and 12.
        for (var offset = 0; rules != null && offset + 8 <= rules.Length; offset += 12)
        {
            var avifId = BitConverter.ToUInt32(rules, offset);
            var amount = BitConverter.ToSingle(rules, offset + 4);
            // Only positive amounts count; other actor values and zero or negative amounts are
            // ignored.
            if (avifId == PowerGeneratedAv && amount > 0) generated += amount;
            else if (avifId == PowerRequiredAv && amount > 0) required += amount;
        }
        return (generated, required);
    }

    // The shared pool math: endpoints joined by wires form power-sharing components; each
    // component is entirely powered when its generators can cover its consumers.
    public void RecalculatePower(Workshop workshop)
    {
        if (workshop?.objects == null) return;
        var parent = new Dictionary<uint, uint>();
        // Union-find with path compression. An ID seen for the first time is added as its own
        // root, so parent ends up holding every wired endpoint.
        uint Find(uint id)
        {
            if (!parent.TryGetValue(id, out var p)) { parent[id] = id; return id; }
            return p != id ? parent[id] = Find(p) : id;
        }
        foreach (var cable in workshop.wires)
        {
            // Joining roots rather than raw IDs merges whole components: cables A–B and B–C leave
            // A, B and C under one root.
            parent[Find(cable.Endpoint0)] = Find(cable.Endpoint1);
        }

        // Only live, non-deleted objects are looked up. ToDictionary throws when two entries share
        // an objectID, so object IDs must be unique within a workshop.
        var pieceBy = workshop.objects.Where(o => o.objectData != null && !o.objectData.Deleted)
            .ToDictionary(o => o.objectID, o => o.objectData);
        void SetPowered(TesObject piece, bool powered, float generated)
        {
            var core = piece.GetComponent<TESObjectREFRCoreSnapshotComponent>();
            // The update is skipped when nothing changed, so a recalculation does not resend
            // unchanged snapshot data. Objects without a core component are left alone.
            if (core == null || (core.Powered == powered && core.PowerGenerated == generated)) return;
            piece.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
            {
                item.Powered = powered;
                item.PowerGenerated = generated;
            }, isPrivate: false);
        }

        var totals = new Dictionary<uint, (float Generated, float Required)>();
        // Find writes into parent while compressing paths, so the keys are copied before the loop.
        // Endpoints that are not live objects of this workshop add nothing but still link their
        // neighbours.
        foreach (var id in parent.Keys.ToList())
        {
            if (!pieceBy.TryGetValue(id, out var piece)) continue;
            var (generated, required) = PowerOf(piece);
            var root = Find(id);
            totals.TryGetValue(root, out var total);
            total.Generated += generated;
            // A generator's own demand is not counted. For example, a generator making 10 and
            // needing 1, plus lamps needing 2 and 9, gives Generated 10 and Required 11, so the
            // component is unpowered.
            total.Required += generated > 0 ? 0 : required;
            totals[root] = total;
        }
        foreach (var (id, piece) in pieceBy)
        {
            var (generated, required) = PowerOf(piece);
            if (parent.ContainsKey(id))
            {
                var total = totals.GetValueOrDefault(Find(id));
                // A component needs some generation to be powered, so one with Generated 0 and
                // Required 0 stays off. Each wired piece reports its own generated amount as
                // PowerGenerated.
                var powered = total.Generated > 0 && total.Generated >= total.Required;
                SetPowered(piece, powered, generated);
            }
            else if (generated > 0)
            {
                SetPowered(piece, true, generated); // alone: a generator powers itself
            }
            else if (required > 0)
            {
                // An unwired consumer is switched off and shows no generation. Unwired objects
                // with neither value are not touched.
                SetPowered(piece, false, 0);
            }
        }
        foreach (var cable in workshop.wires)
        {
            // Wire entities that no longer exist are skipped. A wire takes the state of its first
            // endpoint's component, which the wire itself joined to the second endpoint's.
            if (world.ObjectManager[cable.WireEntityId] is not { } wireObject) continue;
            var total = totals.GetValueOrDefault(Find(cable.Endpoint0));
            SetPowered(wireObject, total.Generated > 0 && total.Generated >= total.Required, 0);
        }
    }

    private void RecalculatePower(uint workshopId)
    {
        // Unknown workshop IDs are ignored.
        if (Workshops.TryGetValue(workshopId, out var workshop)) RecalculatePower(workshop);
    }

    // A wire is a cable between two of a workshop's objects, so it dies with either end.
    private void RemoveWiresAttachedTo(Workshop workshop, uint objectId)
    {
        // Matching cables are copied first because DropCable removes them from workshop.wires
        // during the loop. Power is recomputed once, after all are gone.
        foreach (var cable in workshop.wires.Where(w => w.Endpoint0 == objectId || w.Endpoint1 == objectId).ToList())
        {
            DropCable(workshop, cable);
        }
        RecalculatePower(workshop);
    }

    private void RemoveCable(Workshop workshop, uint wireId)
    {
        // Unknown wire IDs are ignored, with no recalculation.
        if (workshop.wires.FirstOrDefault(w => w.WireEntityId == wireId) is not { } cable) return;
        DropCable(workshop, cable);
        RecalculatePower(workshop);
    }

    private void DropCable(Workshop workshop, WorkshopWire cable)
    {
        // Power is not recalculated here; both callers run RecalculatePower after dropping.
        workshop.wires.Remove(cable);
        // The wire entity is disabled and its count zeroed rather than removed from ObjectManager.
        // A wire already missing there is skipped.
        world.ObjectManager[cable.WireEntityId]?.UpdateComponent<TESObjectREFRCoreSnapshotComponent>(item =>
        {
            item.Disabled = true;
            item.DisableFade = true; // snap out: no visible despawn/flicker for a wire
            item.Count = 0;
        }, isPrivate:false);
        // The endpoints stop reporting the link they otherwise carry forever.
        foreach (var endpoint in new[] { cable.Endpoint0, cable.Endpoint1 })
        {
            // Every link to this wire is removed from each endpoint; endpoints that no longer
            // exist are skipped.
            world.ObjectManager[endpoint]?.UpdateComponent<ExtraPowerLinksSnapshotComponent>(item =>
            {
                item.WiredLinks?.RemoveAll(link => link.FormID == cable.WireEntityId);
            }, isPrivate:false);
        }
    }
}
