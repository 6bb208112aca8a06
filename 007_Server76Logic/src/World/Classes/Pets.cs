/*
 * Spawns a pet NPC beside an owner actor through the shared world state service. SpawnARandomPet
 * picks one of five pet NPC types and hands it to SpawnPet. SpawnPet picks a race and takes a free
 * entity ID from the pool. It then creates the spawn at the owner's position and location, and
 * attaches ownership and flag extra data that refer back to the owner.
 */
using System.Text.Json;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using Vector3 = System.Numerics.Vector3;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes;

public class Pets
{
    /// <summary>
    /// Given at construction; every pet spawn and entity ID request goes through this service.
    /// </summary>
    private readonly WorldStateService worldState;

    public Pets(WorldStateService service)
    {
        worldState = service;
    }
    /// <summary>
    /// Spawn a random pet next to the actor
    /// </summary>
    /// <param name="actor">Owner actor</param>
    public void SpawnARandomPet(Actor actor)
    {
        // With a null owner nothing is spawned and no entity ID is taken from the pool.
        if (actor == null)
            return;
        
        List<FormIndexLists.NPCs> RandomPetList = [FormIndexLists.NPCs.PetDog, FormIndexLists.NPCs.PetCat, FormIndexLists.NPCs.PetCrocodile, FormIndexLists.NPCs.PetMirelurk, FormIndexLists.NPCs.PetSettlementMirelurk];
        // The value from MersenneRandom over 0 and the list count is used directly as an index
        // into the five-entry list.
        var random = MersenneRandom.Random(0, RandomPetList.Count);
        SpawnPet(RandomPetList[random], actor);
    }

    private void SpawnPet(FormIndexLists.NPCs petType, Actor actor)
    {
        // Race starts at 0, so any NPC type the switch does not list keeps that value.
        FormIndexLists.RaceList race = 0;
        switch (petType)
        {
            case FormIndexLists.NPCs.PetDog:
                race = FormIndexLists.RaceList.Dog;
                break;
            case FormIndexLists.NPCs.PetCat:
                race = FormIndexLists.RaceList.Dog;
                break;
            case FormIndexLists.NPCs.PetCrocodile:
                race = FormIndexLists.RaceList.Dog;
                break;
            case FormIndexLists.NPCs.PetMirelurk:
                race = FormIndexLists.RaceList.Mirelurk;
                break;
            case FormIndexLists.NPCs.PetSettlementMirelurk:
                race = FormIndexLists.RaceList.Mirelurk;
                break;
        }
        
        // The spawn uses a fresh ENTITY ID from the pool and the owner's current position and
        // location ID. petType fills two argument slots.
        var spawnData = worldState.CreateSpawn(worldState.PoolService.GetFreeID(PoolTypes.ENTITY), 0x4F60A6, false,
                    actor.Position, "Pet", petType, actor, race, false, petType, actor.LocationId,
                    Vector3.Zero, 0, false, false, false, false, false, default, 0, 0, 0, 0, 150f,
                    false, false, false, 1f, 5, 50, 0);

        // Extra data is added after creation. The ownership entry sets RefOwnerID to the owner's
        // entity ID, tying the pet to that actor.
        spawnData.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
        {
            item.AddExtraDatas([
                new ExtraDataOwnership
                {
                    ExtraDataType = ExtraData.Ownership,
                    RefOwnerID = actor.EntityId,
                    FormID = 7,
                    NoCrime = false
                },
                new ExtraDataFlags
                {
                    ExtraDataType = ExtraData.Flags,
                    uiFlags = 0x4000
                }
            ]);
        });
    }

    private void SpawnPetFurniture(uint petType, Actor actor)
    {
        switch (petType)
        {
            case 0x411B72:
            case 0x411B73:
            case 0x411B74:
            case 0x424565:
                break;
        }
    }
}
