/*
 * Static helpers that let server-side scripts drive client-side script objects. They build script
 * RMI messages that name an entity, script and function, and queue them to one player or to
 * clients near the entity. They also write synced variables onto an entity's script snapshot
 * component, build typed arguments, and resolve, look up or enable authored references. An object
 * missing from the object manager is tracked on demand before its component is written.
 */
using Server76.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.Papyrus.Scripts;

internal static class ClientScriptCalls
{
    public static void Broadcast(WorldStateService world, TesObject entity, string scriptName, string function, float range = 8000F, params Tuple<byte, object>[] args)
    {
        if (world == null || entity == null) return;
        var message = Build(entity.EntityId, scriptName, function, args);
        // A range of zero or less sends to every client. Otherwise only clients within range of
        // the entity that already know it get it.
        if (range <= 0) world.QueueAll(message);
        else world.QueueAllInRange(entity.Position, range, message, requireEntityBase: entity.EntityId);
    }

    public static void Send(WorldStateService world, Actor player, uint entity, string scriptName, string function, params Tuple<byte, object>[] args)
    {
        // Nothing is sent when the player has no session or the entity ID is zero.
        if (world == null || player?.Session == null || entity == 0) return;
        world.QueueService.Queue(player.Session, Build(entity, scriptName, function, args));
    }

    /// <summary>
    /// A null or empty args array becomes an empty parameter list.
    /// </summary>
    private static BaseGameNetworkMessage Build(uint entity, string scriptName, string function, Tuple<byte, object>[] args)
    {
        return MessageTransformer.New<ScriptRMIMsgToClient>(item => item.ScriptRMIMsg = new ScriptRMIMsg
        {
            m_entityId = entity,
            m_scriptName = scriptName,
            m_functionName = function,
            paramValues = args?.Length > 0 ? args.ToList() : [],
        });
    }

    public static void SetSyncedVariables(WorldStateService world, TesObject obj, params IReadOnlyList<ScriptObjectSnapshotComponent.Variable> values)
    {
        if (world == null || obj == null)
            return;
        // When the object manager does not already hold the object, it is tracked with zero
        // position and rotation.
        var entity = world.ObjectManager[obj.EntityId] ?? world.ObjectManager.TrackObject(obj.EntityId, obj.ResourceId, obj.ReferenceFormID, false, new Vector3(), new Vector3(), 0, obj.FormType, 1F);
        if (entity == null) return;
        if (!entity.HasComponent<ScriptObjectSnapshotComponent>()) entity.EnableComponent<ScriptObjectSnapshotComponent>();
        var list = values.ToList();
        entity.UpdateComponent<ScriptObjectSnapshotComponent>(item =>
        {
            // Replaces the whole variable list rather than merging into it, and sets the count to
            // match.
            item.Variables = list;
            item.VariableCount = (ushort)list.Count;
        });
    }

    public static ScriptObjectSnapshotComponent.Variable IntVar(int value) => new()
    {
        VariableType = Server76.Common.Common.ScriptVarTypes.Int,
        VariableValue = new ScriptObjectSnapshotComponent.Variable.VarTypeInt { Value = value },
    };

    /// <summary>
    /// Each argument tuple pairs a type tag with a value: 1 for a reference, 5 for a bool.
    /// </summary>
    public static Tuple<byte, object> Ref(uint entity) => new(1, entity);
    public static Tuple<byte, object> Bool(bool value) => new(5, value);

    public static uint LinkedRef(WorldStateService world, TesObject source, uint keyword = 0)
    {
        // Uses the authored form ID when it is positive, otherwise the entity ID; a null source
        // gives 0, and the method then returns 0 without a lookup.
        var sourceRef = source?.originalFormID > 0 ? source.originalFormID : source?.EntityId ?? 0;
        var record = sourceRef == 0 ? null : world.DataService.Get<REFR>(sourceRef);
        return record?.Linkedreferences?.TryGetValue(keyword, out var linked) == true ? linked : 0;
    }

    public static TesObject Resolve(WorldStateService world, TesObject source, uint authoredRef)
    {
        // Looks first for a live copy in the source's location, then for an object with that ID;
        // source must be non-null whenever authoredRef is non-zero.
        return authoredRef == 0 ? null : world.ObjectManager.GetByOriginalFormId(authoredRef, source.LocationId) ?? world.ObjectManager.TryGet(authoredRef);
    }

    public static void SetEnabled(WorldStateService world, TesObject source, uint authoredRef, bool enabled)
    {
        if (authoredRef == 0 || source == null) return;
        // Here, any location ID at or above 0xFC000000 takes the instanced path.
        if (source.LocationId >= 0xFC000000) world.CellManager.TrySetInstancedReferenceEnabled(source.LocationId, authoredRef, enabled);
        else world.CellManager.SetWorldReferenceEnabled(authoredRef, enabled);
    }
}
