/*
 * Spawns the participants of the Fasnacht event on request: the parade marchers with their start
 * markers, the obstacles around them and their quest bookkeeping; honeybeasts and squirrels placed
 * at random inside fixed circles; and the wave enemies sent against the marchers. Every marcher
 * case builds its actor, registers it in eventQuestObjects and selectedProtectrons, and hooks hit
 * and death triggers that share the marchersKilled counter and the updatePlayers flag. The wave
 * cases pick their targets from selectedProtectrons, so marchers must be spawned before radtoads,
 * suiciders, stingwings, wolves or the sloth. The butcher case calls this method again through
 * timers to spawn squirrels.
 */
using System.Numerics;
using Newtonsoft.Json;
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer;

public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
{
    /// <summary>
    /// Builds whatever npcId names; values with no matching case fall through the switch and do
    /// nothing. marker is read only by the radtoad and suicider cases, as their spawn marker.
    /// getPlayers is read only by the sloth's death trigger, which captures the list passed on this
    /// call, or null when the default is used.
    /// </summary>
    public void NPCSpawner(
        FormIndexLists.NPCs npcId,
        uint marker = 0,
        List<Actor> getPlayers = null
    )
    {
        // Stays 0 unless the case draws an entity ID from the pool. Marchers and the suicider take
        // a pooled ID; the other creatures are built with actorId 0 instead.
        var staticEventObjectId = 0u;
        // No default branch, so an unhandled npcId returns silently without error or logging.
        switch (npcId)
        {
            case FormIndexLists.NPCs.MasterOfCeremonies:
                // The Master of Ceremonies is not built here: its existing world reference is
                // switched on, and only then is it adopted, so the reference is enabled before
                // TryAdoptMasterOfCeremonies runs.
                worldState.CellManager.SetWorldReferenceEnabled(MasterCeremoniesReference(), true);
                TryAdoptMasterOfCeremonies();
                break;
            case FormIndexLists.NPCs.FasnachtBaker:
                //---Baker---
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                // FasnachtForm receives the marker key with a literal form ID, and
                // FasnachtPosition receives the same key with literal coordinates; the values they
                // return are what gets spawned. Every marcher case follows this same pattern with
                // its own key and numbers.
                var bakerStartMarkerForm = FasnachtForm("BakerStartMarker", 4819096);
                var bakerStartMarkerPosition = FasnachtPosition(
                    "BakerStartMarker",
                    new Vector3(-32895.375f, 34013.375f, 9552.168f)
                );
                // Places the start marker with the returned form and position and a yaw of about
                // 178.9 degrees. Every marcher marker is spawned with the same literal 0, 52 and 1
                // arguments.
                worldState.ObjectManager.CreateAndSpawnObject(
                    bakerStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 178.9457f),
                    bakerStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the marcher from the pooled ID, its NPC base form 4819080 and the marker
                // form. The next lines use the baker field directly, so this call must leave baker
                // set, or they would fail.
                BuildFasnachtMarcher(staticEventObjectId, 4819080, bakerStartMarkerForm);
                // Keeps the baker from roaming and lets it be activated. Each marcher case sets
                // both of these right after its build call.
                baker.AI.SetCanRoam(false);
                baker.CanActivate = true;

                // On every hit the baker plays its hit line; the trigger captures the baker field,
                // so the lambda reads whatever that field holds when it fires.
                baker.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(baker);
                    }
                );

                // Marcher weights vary by marcher: 105 for baker, beekeeper, candlemaker and
                // decorator, 110 for librarian, 115 for butcher and woodsman, and 120 for
                // musician.
                baker.Weight = 105;

                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819080,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Proximity multi-mine ring around baker
                SpawnPlaced(
                    4121487,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                // Ten mine references are placed around the baker, 4121487 through 4121495 plus
                // 4121498, all with base 4121476 and the FasnachtMines form type. Adding or
                // dropping one means another SpawnPlaced call.
                SpawnPlaced(
                    4121488,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121489,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121490,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121491,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121492,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121493,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121494,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121495,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4121498,
                    4121476,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                // Mining area for the Baker target
                SpawnPlaced(
                    4819119,
                    4819115,
                    canActivate: false
                );
                // The mining area is registered with the same IDs it was placed with (reference
                // 4819119, base 4819115). It is an ACTI object linked to objective 30, with
                // IsAlive false, unlike the marchers, which use objective 20 and IsAlive true.
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4819119,
                        objectBase = 4819115,
                        objectFormType = "ACTI",
                        LinkedObjective = 30,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // selectedProtectrons is the target pool the wave enemies draw from, so a marcher
                // becomes attackable by radtoads, suiciders, stingwings, wolves and the sloth only
                // after this Add.
                selectedProtectrons.Add(baker);

                // The death trigger counts the kill before playing the death line, so the counter
                // has already changed when PlayDeathDialog runs.
                baker.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        // marchersKilled is shared by all eight marcher cases, so it totals deaths
                        // across the whole parade rather than per marcher. For example, if the
                        // baker and the musician both die, it rises by two.
                        marchersKilled++;
                        updatePlayers = true;
                        // On death play the death dialog
                        PlayDeathDialog(baker);
                    }
                );
                // Makes the baker invulnerable through its core snapshot component. This comes
                // after the triggers are attached; the butcher and librarian use SetInvunerable
                // instead for the same step.
                baker.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            // Follows the baker pattern with its own marker key, base form 4819089 and yaw of
            // about 88.3 degrees. It places no obstacles, and here the target-pool Add comes
            // before the hit trigger.
            case FormIndexLists.NPCs.FasnachtBeekeeper:
                //--Beekeeper--
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var beekeeperStartMarkerForm = FasnachtForm(
                    "BeekeeperStartMarker",
                    4819097
                );
                var beekeeperStartMarkerPosition = FasnachtPosition(
                    "BeekeeperStartMarker",
                    new Vector3(-35534.176f, 35718.445f, 9621.566f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    beekeeperStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 88.327f),
                    beekeeperStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Must leave the beekeeper field set, since the next two lines and both triggers
                // read it.
                BuildFasnachtMarcher(staticEventObjectId, 4819089, beekeeperStartMarkerForm);
                beekeeper.AI.SetCanRoam(false);
                beekeeper.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819089,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Adds the beekeeper to the wave target pool before its triggers are attached.
                selectedProtectrons.Add(beekeeper);

                beekeeper.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(beekeeper);
                    }
                );

                beekeeper.Weight = 105;

                // Track beekeeper marcher kills and update progress above HUD
                beekeeper.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        // The beekeeper's death adds to the same shared kill counter and raises
                        // updatePlayers, the same as every other marcher.
                        marchersKilled++;
                        updatePlayers = true;
                        // On death play the death dialog
                        PlayDeathDialog(beekeeper);
                    }
                );
                // Sets the invulnerable flag on the core component as the last step of the case.
                beekeeper.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            /* Butcher Grave marcher spawn */
            case FormIndexLists.NPCs.FasnachtButcher:
                //--Butcher--
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                // The butcher reads its marker form and position through the same key-plus-default
                // pattern, and its marker is placed with a yaw of about 251.9 degrees.
                var butcherStartMarkerForm = FasnachtForm("ButcherStartMarker", 4819099);
                var butcherStartMarkerPosition = FasnachtPosition(
                    "ButcherStartMarker",
                    new Vector3(-36591.43f, 34079.742f, 9680.5f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    butcherStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 251.8835f),
                    butcherStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the butcher from base form 4819092; the butcher field must be set
                // afterwards for the steps below.
                BuildFasnachtMarcher(staticEventObjectId, 4819092, butcherStartMarkerForm);
                butcher.AI.SetCanRoam(false);
                butcher.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819092,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Places the butcher's activator, reference 4651950 on base 4651949, with
                // activation turned off.
                SpawnPlaced(
                    4651950,
                    4651949,
                    canActivate: false
                );
                // Registers that activator against objective 50 with IsAlive false, reusing the
                // reference and base IDs it was placed with.
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4651950,
                        objectBase = 4651949,
                        objectFormType = "ACTI",
                        LinkedObjective = 50,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // The inclusive bound makes 27 timers, with j running from 0 to 26 as the first
                // CreateTimer argument. Each timer spawns one squirrel, so the butcher case spawns
                // 27 squirrels in total.
                for (var j = 0; j <= 26; j++)
                {
                    worldState.TimerService.CreateTimer(
                        j,
                        (id) =>
                        {
                            // Re-enters this method with only npcId set. The squirrel case ignores
                            // marker and getPlayers, so the defaults are harmless here.
                            NPCSpawner(npcId: FormIndexLists.NPCs.Squirrel);
                        }
                    );
                }
                // The butcher joins the target pool after the squirrel timers are created, but
                // before its own triggers are attached.
                selectedProtectrons.Add(butcher);
                butcher.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(butcher);
                    }
                );
                // The butcher's weight is 115, which it shares with the woodsman.
                butcher.Weight = 115;
                // Track butcher marcher kills and update progress above HUD
                butcher.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;

                        // On death play the death dialog
                        PlayDeathDialog(butcher);
                    }
                );
                // Uses SetInvunerable rather than editing ActorCoreSnapshotComponent directly, the
                // same as the librarian case.
                butcher.SetInvunerable();
                break;
            // The candlemaker marker is placed with a yaw of about 15 degrees, and the case
            // surrounds the marcher with an activator and a mine ring.
            case FormIndexLists.NPCs.FasnachtCandlemaker:
                //---Candlemaker---
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var candlemakerStartMarkerForm = FasnachtForm(
                    "CandlemakerStartMarker",
                    4819098
                );
                var candlemakerStartMarkerPosition = FasnachtPosition(
                    "CandlemakerStartMarker",
                    new Vector3(-40720.28f, 32337.459f, 9828.579f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    candlemakerStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 14.9999f),
                    candlemakerStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the candlemaker from base form 4819090; the candlemaker field is used
                // from here on.
                BuildFasnachtMarcher(staticEventObjectId, 4819090, candlemakerStartMarkerForm);

                candlemaker.AI.SetCanRoam(false);
                candlemaker.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819090,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );

                #region Obstruction Placement

                // The obstruction activator, reference 4684525 on base 4684524, is placed without
                // activation and is registered just below against objective 60.
                SpawnPlaced(
                    4684525,
                    4684524,
                    canActivate: false
                );
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4684525,
                        objectBase = 4684524,
                        objectFormType = "ACTI",
                        LinkedObjective = 60,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Ten mine references share base 4684538: 4684539 through 4684547, plus 5894119,
                // which lies outside that run.
                SpawnPlaced(
                    4684539,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684540,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684541,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684542,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684543,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684544,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684545,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684546,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                SpawnPlaced(
                    4684547,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );
                // This tenth mine uses a reference far from the others but the same base form and
                // form type.
                SpawnPlaced(
                    5894119,
                    4684538,
                    formType: WorldSpaceSignature.FasnachtMines
                );

                #endregion Obstruction Placement

                // The candlemaker becomes a wave target only once its obstructions are placed.
                selectedProtectrons.Add(candlemaker);

                candlemaker.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(candlemaker);
                    }
                );

                candlemaker.Weight = 105;

                // Track candlemaker marcher kills and update progress above HUD
                candlemaker.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;

                        // On death play the death dialog
                        PlayDeathDialog(candlemaker);
                    }
                );
                // Invulnerability is the final step, after the hit and death triggers are
                // attached.
                candlemaker.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            // The decorator's marker uses a yaw of about 229.2 degrees. The case sets weight 105
            // before registration and places four activators, all linked to objective 70.
            case FormIndexLists.NPCs.FasnachtDecorator:
                //Decorator
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var decoratorStartMarkerForm = FasnachtForm(
                    "DecoratorStartMarker",
                    4819102
                );
                var decoratorStartMarkerPosition = FasnachtPosition(
                    "DecoratorStartMarker",
                    new Vector3(-38392.84f, 34422.676f, 9675.543f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    decoratorStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 229.1831f),
                    decoratorStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the decorator from base form 4819094; the decorator field is read by all
                // later steps and both triggers.
                BuildFasnachtMarcher(staticEventObjectId, 4819094, decoratorStartMarkerForm);
                decorator.AI.SetCanRoam(false);
                decorator.Weight = 105;
                decorator.CanActivate = true;

                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819094,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );

                #region Decorator Mine Field Placement

                // The first decorator activator, reference 4687843 on base 4687837, is placed
                // without the extra 1.25f argument the other three pass.
                SpawnPlaced(
                    4687843,
                    4687837,
                    canActivate: false
                );
                // Each of the four decorator activators gets its own eventQuestObjects entry, all
                // with objective 70 and IsAlive false, so that objective maps to four objects.
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4687843,
                        objectBase = 4687837,
                        objectFormType = "ACTI",
                        LinkedObjective = 70,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Reference 4687844 on base 4687842, placed with 1.25f as its third argument and
                // activation turned off.
                SpawnPlaced(
                    4687844,
                    4687842,
                    1.25f,
                    canActivate: false
                );
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4687844,
                        objectBase = 4687842,
                        objectFormType = "ACTI",
                        LinkedObjective = 70,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // Reference 4687846 on base 4687845, placed the same way as the previous
                // activator.
                SpawnPlaced(
                    4687846,
                    4687845,
                    1.25f,
                    canActivate: false
                );
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4687846,
                        objectBase = 4687845,
                        objectFormType = "ACTI",
                        LinkedObjective = 70,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                // The last decorator activator, reference 4687840 on base 4687839, again with
                // 1.25f and no activation.
                SpawnPlaced(
                    4687840,
                    4687839,
                    1.25f,
                    canActivate: false
                );
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4687840,
                        objectBase = 4687839,
                        objectFormType = "ACTI",
                        LinkedObjective = 70,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );

                #endregion Decorator Mine Field Placement

                // The decorator joins the wave target pool after its mine field is placed.
                selectedProtectrons.Add(decorator);
                decorator.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(decorator);
                    }
                );
                // At decorator death, count kill and play death dialog
                decorator.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;
                        PlayDeathDialog(decorator);
                    }
                );
                // The decorator is made invulnerable the same way as the baker, through the core
                // snapshot component.
                decorator.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            // The librarian marker uses a yaw of about 147.4 degrees. The case places an activator
            // and a line of steins, and passes questIndex to SpawnPlaced instead of adding
            // eventQuestObjects entries here.
            case FormIndexLists.NPCs.FasnachtLibrarian:
                //---Librarian---
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var librarianStartMarkerForm = FasnachtForm(
                    "LibrarianStartMarker",
                    4819100
                );
                var librarianStartMarkerPosition = FasnachtPosition(
                    "LibrarianStartMarker",
                    new Vector3(-38710.047f, 37282.027f, 9887.085f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    librarianStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 147.365f),
                    librarianStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the librarian from base form 4819091, then sets no-roam, weight 110 and
                // activation on the librarian field.
                BuildFasnachtMarcher(staticEventObjectId, 4819091, librarianStartMarkerForm);
                librarian.AI.SetCanRoam(false);
                librarian.Weight = 110;
                librarian.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819091,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                #region Mine Field Placement
                // Unlike the other marcher activators, this one passes FasnachtQuestIndex straight
                // to SpawnPlaced, and no separate eventQuestObjects entry is added for it in this
                // case.
                SpawnPlaced(
                    4130062,
                    4130061,
                    canActivate: false,
                    questIndex: FasnachtQuestIndex
                );
                // Spawn the stein line
                foreach (var steinId in SteinIds)
                {
                    // Stein
                    SpawnPlaced(
                        steinId,
                        4127705,
                        formType: WorldSpaceSignature.FasnachtSteins,
                        questIndex: FasnachtQuestIndex
                    );
                }

                #endregion Mine Field Placement

                // The librarian joins the target pool after the whole stein line has been placed.
                selectedProtectrons.Add(librarian);
                librarian.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(librarian);
                    }
                );
                // Track librarian marcher kills and update progress above HUD
                librarian.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;
                        // On death play the death dialog
                        PlayDeathDialog(librarian);
                    }
                );
                // Uses SetInvunerable, matching the butcher case.
                librarian.SetInvunerable();
                break;
            // The musician marker uses a yaw of about 68.8 degrees. This case places no obstacles
            // and gives the musician the highest marcher weight, 120.
            case FormIndexLists.NPCs.FasnachtMusician:
                //---Musician---
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var musicianStartMarkerForm = FasnachtForm(
                    "MusicianStartMarker",
                    4819101
                );
                var musicianStartMarkerPosition = FasnachtPosition(
                    "MusicianStartMarker",
                    new Vector3(-35463.867f, 31244.902f, 9553f)
                );
                worldState.ObjectManager.CreateAndSpawnObject(
                    musicianStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 68.7549f),
                    musicianStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the musician from base form 4819093; the musician field must be set for
                // the lines below.
                BuildFasnachtMarcher(staticEventObjectId, 4819093, musicianStartMarkerForm);
                musician.AI.SetCanRoam(false);
                musician.Weight = 120;
                musician.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819093,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );

                // The musician joins the target pool right after registration, since there is
                // nothing else to place.
                selectedProtectrons.Add(musician);

                musician.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(musician);
                    }
                );
                // Same death handling as the other marchers: count the kill, raise updatePlayers,
                // then play the death line.
                musician.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;

                        // On death play the death dialog
                        PlayDeathDialog(musician);
                    }
                );
                // Invulnerability is applied last, through the core snapshot component.
                musician.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            // The woodsman places one activator, linked to objective 100, the highest objective
            // used in this method.
            case FormIndexLists.NPCs.FasnachtWoodsman:
                //--Woodsman--
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var woodsmanStartMarkerForm = FasnachtForm(
                    "WoodsmanStartMarker",
                    4819103
                );
                var woodsmanStartMarkerPosition = FasnachtPosition(
                    "WoodsmanStartMarker",
                    new Vector3(-42809.652f, 34841.008f, 9798.413f)
                );
                // The woodsman's marker is the only one placed with zero rotation on all axes.
                worldState.ObjectManager.CreateAndSpawnObject(
                    woodsmanStartMarkerForm,
                    0,
                    52,
                    1,
                    new Vector3(0f, 0f, 0f),
                    woodsmanStartMarkerPosition,
                    WorldStateService.Appalachia
                );
                // Builds the woodsman from base form 4819095; weight is set before roaming here,
                // an order with no effect on the result.
                BuildFasnachtMarcher(staticEventObjectId, 4819095, woodsmanStartMarkerForm);
                woodsman.Weight = 115;
                woodsman.AI.SetCanRoam(false);
                woodsman.CanActivate = true;
                // add to event object list for account keeping
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = staticEventObjectId,
                        objectBase = 4819095,
                        objectFormType = "NPC_",
                        LinkedObjective = 20,
                        IsAlive = true,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                #region Mine Field Placement
                // Reference 4684527 on base 4684526, placed without activation and registered
                // below with IsAlive false.
                SpawnPlaced(
                    4684527,
                    4684526,
                    canActivate: false
                );
                worldState.QuestManager.eventQuestObjects.Add(
                    new QuestObjects
                    {
                        questObject = 4684527,
                        objectBase = 4684526,
                        objectFormType = "ACTI",
                        LinkedObjective = 100,
                        IsAlive = false,
                        QuestIndex = FasnachtQuestIndex,
                    }
                );
                #endregion
                // The woodsman becomes a wave target after its activator is registered.
                selectedProtectrons.Add(woodsman);
                woodsman.AI.AddTrigger(
                    AINodeActions.GotHurt,
                    (id, node, attacker) =>
                    {
                        PlayHitDialog(woodsman);
                    }
                );
                woodsman.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        marchersKilled++;
                        updatePlayers = true;

                        // On death play the death dialog
                        PlayDeathDialog(woodsman);
                    }
                );
                // Invulnerability is the last step of the woodsman case.
                woodsman.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.Invulnerable = true;
                });
                break;
            /* Fasnacht Honeybeasts */
            case FormIndexLists.NPCs.FasnachtHoneybeast:
                // Picks a random point inside a circle of radius 3328 around (-34664.69,
                // 35736.395), then passes it through GetRandomPos to get the build position. For
                // example, every honeybeast lands within 3328 units of that centre in X and Y.
                var honeybeastBuildLocation = GetRandomPos(
                    new Circle(
                        new Vector2(-34664.69f, 35736.395f),
                        3328f
                    ).RandomPositionWithin()
                );
                // Honeybeasts are built with actorId 0 and spawn marker 0, so they take no pooled
                // ID and rely only on the computed position.
                var honeyBeastActor = worldState.NPCDataHelper.BuildNPC(
                    actorId: 0,
                    resourceID: 1923033,
                    spawnMarker: 0,
                    name: "Honeybeast",
                    npc: NPCs.Honeybeast,
                    race: RaceList.HoneybeastRace,
                    templateNpc: NPCs.InvisibleMarker,
                    location: WorldStateService.Appalachia,
                    position: honeybeastBuildLocation,
                    rotation: default
                );
                // honeyBeasts holds the live honeybeasts; each one is added here and removed by
                // its own death trigger below.
                honeyBeasts.Add(honeyBeastActor);
                honeyBeastActor.Weight = 225;
                // The lambda captures this call's honeyBeastActor, so each death removes exactly
                // the beast that died, even when several have been spawned.
                honeyBeastActor.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, attacker) =>
                    {
                        honeyBeasts.Remove(honeyBeastActor);
                    }
                );
                M(4819089).Discovered = true;
                break;
            /* End Fasnacht Honeybeasts */

            /* Butcher Grave Squirrels */
            case FormIndexLists.NPCs.Squirrel:
                // Squirrels are placed at random within 1500 units of (-37772.59, 36244.117). Each
                // timer callback from the butcher case computes a fresh point.
                var squirrelBuildLocation = GetRandomPos(
                    new Circle(
                        new Vector2(-37772.59f, 36244.117f),
                        1500f
                    ).RandomPositionWithin()
                );
                // Each squirrel is built with actorId 0, so the 27 timer calls create 27 separate
                // actors without drawing from the pool.
                var squirrelActor = worldState.NPCDataHelper.BuildNPC(
                    actorId: 0,
                    resourceID: 4084481,
                    spawnMarker: 0,
                    name: "Squirrel",
                    npc: NPCs.SquirrelSummonCamper,
                    race: RaceList.DLC03SquirrelRace,
                    templateNpc: NPCs.PatrolBotaniZonePlayer,
                    location: WorldStateService.Appalachia,
                    position: squirrelBuildLocation,
                    rotation: default
                );
                squirrelActor.Weight = 25;
                // Every squirrel gets item 4123200, added with false as the second argument.
                squirrelActor.Inventory.AddItem(4123200, false);
                break;
            /* Radtoads */
            case FormIndexLists.NPCs.RedTada:
                // Radtoads are built at the origin vector but with the caller's marker as
                // spawnMarker, so they depend on marker for placement, unlike the circle-placed
                // creatures.
                var radtoadActor = worldState.NPCDataHelper.BuildNPC(
                    actorId: 0,
                    resourceID: 72558,
                    spawnMarker: marker,
                    name: "Radtoad",
                    npc: NPCs.RedTada,
                    race: RaceList.AntRace,
                    templateNpc: NPCs.RedTada,
                    location: WorldStateService.Appalachia,
                    position: new Vector3(),
                    rotation: default
                );
                radtoadActor.Weight = 25;

                // waveSpawns collects the radtoads and suiciders built here; stingwings, wolves
                // and the sloth are not added to it.
                waveSpawns.Add(radtoadActor);
                // Indexes selectedProtectrons directly, without filtering dead marchers, so at
                // least one marcher must have been added before a radtoad is spawned.
                var radtoadTargetIndex = MersenneRandom.Random(0, selectedProtectrons.Count);
                var radtoadTarget = selectedProtectrons[radtoadTargetIndex];
                radtoadActor.AI.SetMoveToTarget(radtoadTarget.EntityId);       // Moves to the position of the selected marcher
                // Gives the radtoad item 2710501, then item 400098 with a default item instance
                // built for that same form.
                radtoadActor.Inventory.AddItem(2710501, false);
                radtoadActor.Inventory.AddItem(
                    400098,
                    false,
                    -2,
                    true,
                    false,
                    ItemTransferReason.Script,
                    worldState.Inventories.BuildDefaultItemInstance(
                        400098
                    ),
                    1,
                    true
                );
                break;
            // The suicider is the only wave enemy built with a pooled actor ID, held in
            // staticEventObjectId.
            case FormIndexLists.NPCs.SuperMutantSuicider:    // mini nuke kamikaze
                staticEventObjectId = worldState.PoolService.GetFreeID(PoolTypes.ENTITY);
                var suicideActor = worldState.NPCDataHelper.BuildNPC(
                    actorId: staticEventObjectId,
                    resourceID: 1355352,
                    spawnMarker: marker,
                    name: "Supermutant Suicider",
                    npc: NPCs.SuperMutantSuicider,
                    race: RaceList.SuperMutantRace,
                    templateNpc: NPCs.PatrolSupermutant,
                    location: WorldStateService.Appalachia,
                    position: new Vector3(),
                    rotation: default
                );
                // Weight 200, and the suicider is tracked in waveSpawns like the radtoads.
                suicideActor.Weight = 200;
                waveSpawns.Add(suicideActor);
                // Four items are added through worldState.Inventories by entity ID, rather than
                // through the actor's own Inventory as the radtoad and squirrel cases do.
                worldState.Inventories.AddItem(
                    suicideActor.EntityId,
                    1320029
                );
                worldState.Inventories.AddItem(
                    suicideActor.EntityId,
                    6186849
                );
                worldState.Inventories.AddItem(
                    suicideActor.EntityId,
                    1784349
                );
                worldState.Inventories.AddItem(
                    suicideActor.EntityId,
                    2280282
                );
                // The target is chosen from every entry in selectedProtectrons, including dead
                // marchers, and this requires the pool to be non-empty.
                var suiciderTargetIndex = MersenneRandom.Random(0, selectedProtectrons.Count);
                var suiciderTarget = selectedProtectrons[suiciderTargetIndex];
                suicideActor.AI.SetCombatTarget(suiciderTarget);
                // Marks the actor as in combat in its core snapshot right after the combat target
                // is set.
                suicideActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                {
                    item.InCombat = true;
                });
                // Reads the behaviour component, sets the gun on, the weapon drawn and not culled,
                // then writes the same BehaviorComponent back through UpdateComponent. That keeps
                // the change on the same update path as the other component edits.
                var behavior = suicideActor.GetComponent<RemoteServerActorBehaviorComponent>();
                behavior.BehaviorComponent.GunState = GunState.ToggleOn;
                behavior.BehaviorComponent.WeaponDrawn = true;
                behavior.BehaviorComponent.WeaponIsCulled = false;
                suicideActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                {
                    item.BehaviorComponent = behavior.BehaviorComponent;
                });

                // MasterCeremoniesHomeRadius is passed as the movement speed, and later as the hit
                // amount for the blast.
                suicideActor.AI.SetMovementSpeed(MasterCeremoniesHomeRadius);
                // Everything after arrival happens in this trigger, in order: the action update,
                // the explosion object, the area hits, and finally the suicider's own death.
                suicideActor.AI.AddTrigger(
                    AINodeActions.PositionReached,
                    (id, node, actor) =>
                    {
                        // Sets fixed idle and action IDs on the behaviour component as the first
                        // step of the arrival sequence.
                        suicideActor.UpdateComponent<RemoteServerActorBehaviorComponent>(item =>
                        {
                            item.BehaviorComponent.NetAction_IdleFormID = 0x15D771;
                            item.BehaviorComponent.NetAction_ActionId = 0x4A59;
                        });
                        // A new pooled ID is drawn for the explosion object each time the trigger
                        // fires.
                        var explosionId = worldState.PoolService.GetFreeID(
                            PoolTypes.ENTITY
                        );
                        // The explosion is tracked at suiciderTarget.Position as read when the
                        // trigger fires, so it follows where the chosen marcher is at that moment,
                        // not where it stood at spawn time.
                        worldState.ObjectManager.TrackObject(
                            explosionId,
                            6186847,
                            6186847,
                            true,
                            Vector3.Zero,
                            suiciderTarget.Position,
                            suiciderTarget.LocationId,
                            WorldSpaceSignature.WHS04,
                            1.0f,
                            false,
                            false,
                            0L,
                            true
                        );
                        // Apply damage to all actors close to the suicider
                        if (suicideActor.AI != null)
                        {
                            // Hits are only requested when the AI is present; each nearby actor
                            // within 850 units of the suicider is hit once. For example, an actor
                            // 900 units away in CloseActors takes no hit.
                            foreach (var closeActor in suicideActor.AI.CloseActors)
                            {
                                if (suicideActor.InRadius(closeActor, 850f))
                                {
                                    // Each hit uses MasterCeremoniesHomeRadius as its amount, with
                                    // the label "Suicider nuke" and 0f as the last argument.
                                    worldState.Combat.RequestHitsOnActorFromServer(
                                        closeActor,
                                        MasterCeremoniesHomeRadius,
                                        "Suicider nuke",
                                        0f
                                    );
                                }
                            }
                        }
                        // Kill the suicider like a regular death.
                        suicideActor.SetDead("Seppuku by mini nuke", true, false, false, false);
                    }
                );
                break;
            case FormIndexLists.NPCs.Stingwing:
                // The inclusive bound spawns five stingwings per call, for i = 0 to 4.
                for (var i = 0; i <= 4; i++)
                {
                    // Each stingwing gets its own random point within 2816 units (5632 / 2) of the
                    // same centre used by the wolves and the sloth.
                    var stingwingBuildLocation = GetRandomPos(
                        new Circle(
                            new Vector2(-40407.18f, 32654.605f),
                            5632f / 2f
                        ).RandomPositionWithin()
                    );
                    var stingwingActor = worldState.NPCDataHelper.BuildNPC(
                        actorId: 0,
                        resourceID: 392115,
                        spawnMarker: 0,
                        name: "Stingwing",
                        npc: NPCs.Stingwing,
                        race: RaceList.StingwingRace,
                        templateNpc: NPCs.Stingwing,
                        location: WorldStateService.Appalachia,
                        position: stingwingBuildLocation,
                        rotation: default
                    );
                    stingwingActor.Weight = 25;
                    // Each stingwing draws its own random marcher, so the five can split across
                    // different targets. An empty selectedProtectrons would leave no valid index.
                    var targetIndex = MersenneRandom.Random(
                        0,
                        selectedProtectrons.Count
                    );
                    var selectedRobotTarget = selectedProtectrons[targetIndex];
                    stingwingActor.AI.SetCombatTarget(selectedRobotTarget);
                }
                break;
            case FormIndexLists.NPCs.Wolf:
                // Five wolves per call, with the same circle and the same per-actor random
                // targeting as the stingwings.
                for (var i = 0; i <= 4; i++)
                {
                    var wolfBuildLocation = GetRandomPos(
                        new Circle(
                            new Vector2(-40407.18f, 32654.605f),
                            5632f / 2f
                        ).RandomPositionWithin()
                    );
                    var wolfActor = worldState.NPCDataHelper.BuildNPC(
                        actorId: 0,
                        resourceID: 5598661,
                        spawnMarker: 0,
                        name: "Wolf",
                        npc: NPCs.Wolf,
                        race: RaceList.SuperMutantWolfRace,
                        templateNpc: NPCs.PatrolWolf,
                        location: WorldStateService.Appalachia,
                        position: wolfBuildLocation,
                        rotation: default
                    );
                    wolfActor.Weight = 75;
                    var targetIndex = MersenneRandom.Random(
                        0,
                        selectedProtectrons.Count
                    );
                    var selectedRobotTarget = selectedProtectrons[targetIndex];
                    // As with the stingwings, dead marchers are not filtered out before a wolf is
                    // given its combat target.
                    wolfActor.AI.SetCombatTarget(selectedRobotTarget);
                }
                break;
            case FormIndexLists.NPCs.MegaSlothBoss:                                 // Giant Sloth
                // Spawns object 5410144 at the circle's centre with a height of 9935.516, using
                // zero rotation and the literal arguments 0, 2364714 and 1.
                worldState.ObjectManager.CreateAndSpawnObject(
                    5410144,
                    0,
                    2364714,
                    1,
                    Vector3.Zero,
                    new Vector3(-40407.18f, 32654.605f, 9935.516f),
                    WorldStateService.Appalachia
                );
                // Summon the Sloth boss
                var slothBuildLocation = GetRandomPos(
                    new Circle(
                        new Vector2(-40407.18f, 32654.605f),
                        5632f / 2f
                    ).RandomPositionWithin()
                );
                // The sloth is built with actorId 0 at a random point within 2816 units of that
                // centre, with weight 375.
                var masterSlothActor = worldState.NPCDataHelper.BuildNPC(
                    actorId: 0,
                    resourceID: 5397011,
                    spawnMarker: 0,
                    name: "Mega Sloth",
                    npc: NPCs.MegaSlothBoss,
                    race: RaceList.MegaSlothRace,
                    templateNpc: NPCs.MegaSlothBossWatcherAI,
                    location: WorldStateService.Appalachia,
                    position: slothBuildLocation,
                    rotation: default
                );
                masterSlothActor.Weight = 375;
                // Lock onto a random alive protectron
                var slothTargets = selectedProtectrons
                    .Where(m => m != null && !m.IsDead)
                    .ToList();
                if (slothTargets != null && slothTargets.Count > 0)
                {
                    // Only this case filters out null and dead marchers before choosing a target.
                    // When none are alive, no combat target is set and the sloth is still left
                    // spawned.
                    masterSlothActor.AI.SetCombatTarget(slothTargets[MersenneRandom.Random(0, slothTargets.Count)]);
                }
                // On sloth death, report the boss defeat
                masterSlothActor.AI.AddTrigger(
                    AINodeActions.Died,
                    (id, node, actor) =>
                    {
                        // Reports the boss defeat with the getPlayers list from the call that
                        // spawned the sloth, which is null if that call used the default.
                        BossDefeated(getPlayers);
                    }
                );
                break;
        }
    }
}
