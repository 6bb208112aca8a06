/*
 * Spawns a new world entity at the position, rotation and location of an existing actor or object,
 * and returns the new entity ID or null. The signature of the base form's record chooses the path.
 * NPC and levelled NPC bases are built through the NPC data helper's BuildNPC. A fixed set of
 * object signatures goes through ObjectManager.CreateAndSpawnObject. Any other signature is logged
 * and rejected. Both spawn paths end in the same shared steps, which copy the request's disabled,
 * persistence and delete-when-able flags onto the spawned entity.
 */
using System.Numerics;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Source;

internal static class PapyrusPlacement
{
    internal static uint? Create(PapyrusExecutionContext context, PapyrusPlacementRequest request)
    {
        WorldStateService world = context.World;
        if (world == null) return null;
        // The target is looked up as an actor first and only then as a world object. If neither is
        // found, nothing is spawned.
        TesObject anchor = world.ActorManager.GetActor(request.Target) ?? world.GetObject(request.Target);
        if (anchor == null) return null;

        var signature = world.DataService.GetSignatureByFormID(request.BaseForm)?.Signature;
        TesObject placed;
        if (signature is WorldSpaceSignature.NPC_ or WorldSpaceSignature.LVLN)
        {
            // A plain NPC base is read directly. A levelled list is resolved from its raw ESM
            // record and the anchor's location, so the chosen NPC can depend on where the anchor
            // stands.
            NPCBaseDataModel definition = signature == WorldSpaceSignature.NPC_ ? world.DataService.GetNPCBaseData(request.BaseForm) : world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(request.BaseForm), anchor.LocationId);
            if (definition == null || definition.FormID == 0) return null;
            // Enum names are built from eight upper-case hex digits, so FormID 0x1A2B3 gives
            // "NPC_0001A2B3". A name that is not in the enum leaves the out value at 0.
            Enum.TryParse<FormIndexLists.NPCs>($"NPC_{definition.FormID:X8}", out FormIndexLists.NPCs npc);
            Enum.TryParse<FormIndexLists.NPCs>($"NPC_{definition.DefaultTemplateID:X8}", out var template);
            Enum.TryParse<FormIndexLists.RaceList>($"RACE_{definition.RaceID:X8}", out FormIndexLists.RaceList race);
            var actor = world.NPCDataHelper.BuildNPC(new NPCDefinition
            {
                npcID = definition.FormID,
                npc = npc,
                templateNPC = template == 0 ? npc : template,
                race = race,
                Name = definition.FullName,
                position = anchor.Position,
                rotation = anchor.Rotation / 0.017453292f,
                spawnlocationCell = anchor.LocationId,
                realCellID = anchor.LocationId
            }, false, false);
            if (actor == null) return null;
            // The disabled state is written to the core snapshot component as 1 or 0. The AI is
            // also told separately when the NPC starts disabled.
            actor.UpdateComponent<ActorCoreSnapshotComponent>(core => core.Disabled = (sbyte)(request.InitiallyDisabled ? 1 : 0));
            if (request.InitiallyDisabled) actor.AI?.SetDisabled();
            placed = actor;
        }
        else if (signature is WorldSpaceSignature.STAT or WorldSpaceSignature.MSTT or WorldSpaceSignature.FURN or WorldSpaceSignature.DOOR or WorldSpaceSignature.CONT or WorldSpaceSignature.FLOR or WorldSpaceSignature.TREE or WorldSpaceSignature.ACTI or WorldSpaceSignature.TACT
            or WorldSpaceSignature.ARMO or WorldSpaceSignature.BOOK or WorldSpaceSignature.MISC or WorldSpaceSignature.WEAP or WorldSpaceSignature.AMMO or WorldSpaceSignature.KEYM or WorldSpaceSignature.ALCH or WorldSpaceSignature.LIGH or WorldSpaceSignature.SCOL or WorldSpaceSignature.NOTE)
        {
            ObjectManager objects = world.ObjectManager;
            // The new entity ID comes from the ENTITY pool, and the base form is passed in two
            // slots. InitiallyDisabled travels among the positional arguments, which is how placed
            // objects start disabled.
            placed = objects.CreateAndSpawnObject(
                world.PoolService.GetFreeID(PoolTypes.ENTITY),
                request.BaseForm,
                request.BaseForm,
                1f,
                anchor.Rotation,
                anchor.Position,
                anchor.LocationId,
                1, 0, 0, false, false, 0, false, 0, 0, false, 0, 0, false, false,
                500f,
                false, false,
                default(LockLevel),
                false, true, false,
                default(UInt128),
                signature.Value,
                null, null,
                default(FormIndexLists.Quests),
                true, false, 0f, false, 0f, false, 0, false,
                request.InitiallyDisabled,
                false, false, false, 1f, false, 0u, false, null, uint.MaxValue, null, true, 0u, uint.MaxValue);
        }
        else
        {
            Server76.Logic.Common.Logging.Write(Server76.Logic.Common.LogLevel.VERBOSE, "Papyrus PlaceAtMe unsupported base 0x{0:X8} ({1})", request.BaseForm, signature);
            return null;
        }

        if (placed == null) return null;
        // Disabled is set here only for actors, because objects already received it through the
        // spawn call. Activation is turned off whenever the placement starts disabled.
        if (placed is Actor) placed.Disabled = request.InitiallyDisabled;
        placed.CanActivate = !request.InitiallyDisabled;
        placed.PapyrusForcePersist = request.ForcePersist;
        placed.PapyrusDeleteWhenAble = request.DeleteWhenAble;
        return placed.EntityId;
    }
}
