/*
 * Turns C.A.M.P. ally objects into live NPCs and handles recruiting of the lighter ally variants.
 * SpawnAnAlly maps a placed camp object's base ID to one ally kind and hands off to SpawnAlly.
 * SpawnAlly creates the actor through the shared WorldStateService, marks the placing player as
 * owner, adds a fixed per-ally loadout and puts the actor on the placed object. TryRecruitLiteAlly
 * works apart from spawning: it looks up an NPC base in a private table, sets an actor value on
 * the player and starts a quest. The injected WorldStateService is the only instance state; all
 * ally data lives in static tables and switch statements.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
    public class Ally
    {
        /// <summary>
        /// Keys are camp object base IDs, the same ones SpawnAnAlly switches on, and values are
        /// quest IDs. Several objects can share one quest, as both Beggar objects and both Raider
        /// objects do here.
        /// </summary>
        public static readonly Dictionary<uint, uint> CampObjectToCampQuest = new Dictionary<uint, uint>
        {
            [5633746] = 5565246,  //Commander
            [5719707] = 5775714,  //Beckett
            [5789376] = 5775701,  //Beggar
            [5789372] = 5775701,  //Beggar (new)
            [5790926] = 5775727,  //Hunter (guardian of wild life)
            [5700516] = 5672113,  //Raider01
            [5700529] = 5672113,  //Raider02
            [5790944] = 5775729,  //Scavenger (C.A.M.P. Scavenging)
            [5789383] = 5775726,  //Wanderer (C.A.M.P. Sightseeing)
        };

        // NPC base → (CampObjectAvailable actor value, sponsoring quest)
        private static readonly Dictionary<uint, (uint CampObjectAvailable, uint Quest)> LiteAllyRecruit = new Dictionary<uint, (uint, uint)>
        {
            // Each key is also the NPC base that SpawnAnAlly passes for the matching ally, so a
            // spawned Beggar, Hunter, Raider Punk, Scavenger or Wanderer has an entry here, while
            // Commander and Beckett have none.
            [5779028] = (5789364, 5775730),  // Beggar
            [5779014] = (5789380, 5775699),  // Hunter
            [5672527] = (5672522, 5672114),  // Raider Punk
            [5779015] = (5789381, 5790674),  // Scavenger
            [5779011] = (5789382, 5775731),  // Wanderer
        };

        /// <summary>
        /// Supplies the spawn, ID pool, inventory and story services; it is set once in the
        /// constructor and used by every call on this instance.
        /// </summary>
        private readonly WorldStateService worldState;

        public Ally(WorldStateService service)
        {
            worldState = service;
        }

        /// <summary>
        /// Recruits a lite ally for the supplied NPC base: sets the CampObjectAvailable
        /// actor value on the player and starts the sponsoring quest.
        /// Returns true if this lookup handled a lite-ally recruit.
        /// </summary>
        public bool TryRecruitLiteAlly(Actor player, uint npcBase)
        {
            if (player == null) return false;
            // Bases not in the table, Commander and Beckett among them, return false and leave the
            // player untouched.
            if (!LiteAllyRecruit.TryGetValue(npcBase, out var entry)) return false;

            // A positive value already on the player makes this return false without touching
            // anything, so repeated calls do not start the quest again; a missing value or a value
            // of 0 lets the recruit go ahead.
            if (player.TryGetDisplayValue(entry.CampObjectAvailable, out var existing) && existing > 0f)
                return false;

            // Seed the CampObjectAvailable actor value on the player.
            player.SetActorValue(entry.CampObjectAvailable, 1);

            // The actor value above is set even without a session, but starting the quest needs
            // one, so a player with no session still gets true back with no quest started.
            if (player.Session != null)
            {
                // Start the sponsoring quest for this player.
                worldState.StoryManager.StartQuestPlayer(
                    entry.Quest,
                    player.Session,
                    new StoryManagerEventData { actor = player });
            }

            // IDs are logged in hex so they can be compared with form IDs elsewhere in the logs.
            Logging.Write(LogLevel.Info, "Recruited lite ally base {0} for {1} (CampObjectAvailable {2})",
                npcBase.ToHex(), player.EntityId.ToHex(), entry.CampObjectAvailable.ToHex());
            return true;
        }

        /// <summary>
        /// itemID is the placed object's own ID and becomes the furniture the ally occupies, while
        /// baseItem picks which ally to build. Unrecognised base items return null, so callers must
        /// check the result. player must not be null, since SpawnAlly reads its LocationId and
        /// EntityId.
        /// </summary>
        public Actor SpawnAnAlly(uint itemID, uint baseItem, Vector3 position, Vector3 heading, Actor player)
        {
            switch (baseItem)
            {
                case 5633746: //commander campObject
                    return SpawnAlly(FormIndexLists.NPCs._ALLYCommander, "Commander Daguerre", 5565285, itemID, position, heading, player);

                case 5719707: //beckett campObject
                    return SpawnAlly(FormIndexLists.NPCs._ALLYBeckett, "Beckett", 5676222, itemID, position, heading, player);

                // Both Beggar objects spawn the same ally, matching their shared quest in
                // CampObjectToCampQuest.
                case 5789372:
                case 5789376:
                    return SpawnAlly(FormIndexLists.NPCs._ALLYBeggar, "Beggar", 5779028, itemID, position, heading, player);

                case 5790926:
                    return SpawnAlly(FormIndexLists.NPCs._ALLYGuardianOfTheWildHunter, "Hunter", 5779014, itemID, position, heading, player);


                case 5700516:
                case 5700529: //raider criminal
                    return SpawnAlly(FormIndexLists.NPCs._ALLYRaiderCriminal, "Raider Punk", 5672527, itemID, position, heading, player);

                case 5790944: //scavenger
                    return SpawnAlly(FormIndexLists.NPCs._ALLYScavenger, "Scavenger", 5779015, itemID, position, heading, player);

                case 5789383: //wanderer spawn item
                    return SpawnAlly(FormIndexLists.NPCs._ALLYWanderer, "Wanderer", 5779011, itemID, position, heading, player);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a new list on each call with the weapons and gear for the given ally kind; a kind
        /// without a case gives an empty list, so no items are added to that ally.
        /// </summary>
        private List<uint> GetAllyInventory(FormIndexLists.NPCs npc)
        {
            List<uint> inventory = new List<uint>();
            switch (npc)
            {
                case FormIndexLists.NPCs._ALLYCommander:
                    inventory.AddRange(new List<uint>
                    {
                        5898624, //ally10mmPistol
                    });
                    break;

                case FormIndexLists.NPCs._ALLYBeckett:
                    inventory.AddRange(new List<uint>
                    {
                        1359696, //ally10mmLeverActionRifle ("Beckett's Gear")
                        5659597 //ally308Rifle
                    });
                    break;

                case FormIndexLists.NPCs._ALLYBeggar:
                    inventory.AddRange(new List<uint>
                    {
                        4349263, //allySawnOffShotgun
                        5368948, //allyHuntingRifle 
                        5730735 //CombatHelmetForRaiders
                    });
                    break;

                case FormIndexLists.NPCs._ALLYGuardianOfTheWildHunter:
                    inventory.AddRange(new List<uint>
                    {
                        5824178, //allyCompoundBow
                        5824179, //allyRecurveBow
                    });
                    break;

                // This loadout uses different weapon IDs from the Beggar list, but the same helmet
                // ID.
                case FormIndexLists.NPCs._ALLYRaiderCriminal:
                    inventory.AddRange(new List<uint>
                    {
                        493529, //allySawnOffShotgun
                        3898751, //allyHuntingRifle
                        5730735 //CombatHelmetForRaiders
                    });
                    break;

                case FormIndexLists.NPCs._ALLYScavenger:
                    inventory.AddRange(new List<uint>
                    {
                        5838434, //allyCricketBat
                        5856210, //allyLeverActionBigCowboyRifle
                    });
                    break;

                case FormIndexLists.NPCs._ALLYWanderer:
                    inventory.AddRange(new List<uint>
                    {
                        5796737, //alIThrowingKnife
                        5832984, //allyLeverActionBigCowboyRifle
                    });
                    break;
            }

            return inventory;
        }

        private List<uint> GetAllyIdleDialog(FormIndexLists.NPCs npc)
        {
            List<uint> dialog = new List<uint>();

            switch (npc)
            {
                case FormIndexLists.NPCs._ALLYCommander: //commander daguerre
                    break;

                case FormIndexLists.NPCs._ALLYBeckett:
                    break;

                case FormIndexLists.NPCs._ALLYGuardianOfTheWildHunter: //guardian of wild life hunter
                    break;

                case FormIndexLists.NPCs._ALLYBeggar: //beggar
                    break;

                case FormIndexLists.NPCs._ALLYRaiderCriminal:
                    break;

                case FormIndexLists.NPCs._ALLYScavenger:
                    break;

                case FormIndexLists.NPCs._ALLYWanderer:
                    break;
            }

            return dialog;
        }

        private Actor SpawnAlly(FormIndexLists.NPCs ally, string name, uint baseID, uint furnID, Vector3 position, Vector3 heading, Actor player)
        {
            // Every ally gets this race, whatever its kind.
            FormIndexLists.RaceList raceList = FormIndexLists.RaceList.WayfarerRace;

            // A new entity ID is taken from the pool for each spawn. The actor is placed 75 units
            // toward negative X from the placed object. Only the Z part of heading is used, turned
            // half a circle by invertAngle, and the X and Y rotation are zero.
            Actor result = worldState.CreateSpawn(
                worldState.PoolService.GetFreeID(PoolTypes.ENTITY),
                baseID, //npc base
                false,
                new Vector3(position.X - 75, position.Y, position.Z),
                name,
                ally,
                null, //actor owner
                raceList, //race
                false, //isClone
                ally, //actor creature
                player.LocationId, //worldSpace
                new Vector3(0, 0, invertAngle(heading.Z)),
                0,
                false,
                false,
                false,
                false,
                false,
                0,
                0,
                0,
                0,
                0,
                150f,
                false, //dontSaveChanges
                false,
                false,
                1f,
                5,
                50,
                0
                );

            // The ownership entry points at the placing player's entity, which ties the new ally
            // to whoever placed the camp object.
            result.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
            {
                item.AddExtraDatas(new List<ExtraDataBase>
                {
                    new ExtraDataOwnership
                    {
                        ExtraDataType = ExtraData.extra_Ownership,
                        RefOwnerID = player.EntityId,
                        FormID = 7, //faction trespassers
                        NoCrime = false
                    },
                    new ExtraDataFlags
                    {
                        ExtraDataType = ExtraData.extra_Flags,
                        uiFlags = 16384,
                    },
                });
            });
            // Each listed item is added once, with count 1, into slot 2 of the new actor's
            // inventory, in the order GetAllyInventory returns them.
            var allyInventory = GetAllyInventory(ally);
            foreach (var item in allyInventory)
            {
                worldState.Inventories.AddItem(
                                    result.EntityId,             // targetContainerID   (who's receiving it)
                                    item,                        // itemID              (form/base ID from ESM)
                                    1,                           // count
                                    2,                           // itemSlot
                                    false,                       // showToast
                                    ItemTransferReason.REASON_GET_FROM_CONTAINER, // reason
                                    true,                        // displayMsg
                                    true,                        // fromLooseEntity
                                    null,                        // extraData
                                    true,                        // visible
                                    false,                       // openContainer
                                    false,                       // closeProgression
                                    false,                       // ignoreSendToOwner
                                    false                        // ignoreDistance
                                    );
            }

            // Occupied and desired furniture are both set to the placed object's ID, so the ally
            // starts out already using the camp object that spawned it.
            result.UpdateComponent<ActorCoreSnapshotComponent>(item =>
            {
                item.InteractingWithFurniture = true;
                item.OccupiedFurnitureId = furnID; 
                item.DesiredFurnitureId = furnID;
                item.ProcessMe = true;
            });

            Logging.Write(LogLevel.Debug, "Spawning Ally {0} for {1}", name, player.EntityId.ToHex());

            return result;
        }

        /// <summary>
        /// Adds pi and wraps by 2 pi. For 0.5 the result is about 3.64. For 4 it is 7.14 % 6.28,
        /// about 0.86. C# % keeps the sign of the dividend, so an angle below minus pi stays
        /// negative: -4 gives about -0.86.
        /// </summary>
        public float invertAngle(float angle)
        {
            return (angle + (float)System.Math.PI) % (2f * (float)System.Math.PI);
        }
    }
}
