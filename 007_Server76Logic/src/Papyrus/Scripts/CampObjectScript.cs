/*
 * Applies a camp object's attached script properties to the player whose session triggers it. Each
 * script entry in the object's VMAD data whose name matches this class is read property by
 * property. One property spawns a helper NPC that sits on the object as furniture, is owned by the
 * player's active actor, and is watched by a repeating timer tied to the object's disabled state.
 * Another property applies a list of perks to the active actor. The other Run overloads and Init
 * only write a log line. The script data and world state service come from the constructor through
 * the base class.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class CampObjectScript : ScriptBase
{
	public override void Init()
	{
		Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
	}

	public override void Run(AccountSession session, TesObject tesObject)
	{
		// With no script data attached, Run does nothing.
		if (ESMData != null)
		{
			foreach (var script in ESMData.Scripts)
			{
				// Entries named after other scripts are skipped. If several entries carry this
				// name, each one is applied in turn.
				if (script.Scriptname == nameof(CampObjectScript))
				{
					/*SQL FIELD: ActorBaseToSpawn/PerksToAddToPlayer|CampObjectScript.psc*/
					foreach (var prop in script.Properties)
					{
						// Property names other than the two cases fall through the switch and have
						// no effect.
						switch (prop.Propertyname)
						{
							case "ActorBaseToSpawn":
                            {
                                // The helper spawns only when the active actor has a camp id and
                                // the object manager resolves it. Otherwise this break leaves only
                                // the case, so the remaining properties are still processed.
                                if (session.ActiveActor.CampId == 0 ||
                                    worldStateService.ObjectManager[session.ActiveActor.CampId] == null)
                                {
                                    break;
                                }
								uint ActorBaseFormId = prop.Data.ObjectData.FormID;
								var actorBase = worldStateService.DataService.Get<Server76.Logic.ESM.Signatures.NPC_>(ActorBaseFormId);
								// The enum member names are built from a prefix plus the hex form
								// ID. When no member matches, the out value is the enum's default
								// and the spawn still goes ahead.
								Enum.TryParse("RACE_" + actorBase.Race.ToHex(), out FormIndexLists.RaceList race);
								Enum.TryParse("NPC_" + ActorBaseFormId.ToHex(), out FormIndexLists.NPCs npc);
								// The helper spawns at this object's position in Appalachia with
								// fixed health 500.
								Actor campActor = worldStateService.NPCDataHelper.BuildNPC(new NPCDefinition()
								{
									achrID = 0,
									position = new(tesObject.Position.X, tesObject.Position.Y, tesObject.Position.Z),
									Name = actorBase.Name,
									npc = npc,
									templateNPC = 0,
									spawnlocationCell = WorldStateService.Appalachia,
									realCellID = WorldStateService.Appalachia,
									race = race,
									npcID = ActorBaseFormId,
									oMods = null,
									rotation = new(),
									dialog = new(),
									health = 500,
									resourceId = ActorBaseFormId
								});
                                // Setting both the desired and the occupied furniture id to this
                                // object's entity id, along with the interacting flag, makes the
                                // new actor start out already using the object.
                                campActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
                                {
                                    item.DesiredFurnitureId = tesObject.EntityId;
                                    item.OccupiedFurnitureId = tesObject.EntityId;
                                    item.InteractingWithFurniture = true;
                                });

                                // This check repeats. Once the host object is disabled, the helper
                                // is marked dead, fading and disabled, and the check stops.
                                worldStateService.TimerService.CreateTimer(1, (id =>
                                {
	                                // The closure captures this object and this helper, so each
	                                // spawn gets its own watcher. The timer keeps firing until the
	                                // object is disabled and then removes itself by its own id.
	                                if (tesObject.GetComponent<TESObjectREFRCoreSnapshotComponent>().Disabled)
	                                {
		                                campActor.UpdateComponent<ActorCoreSnapshotComponent>(item =>
		                                {
			                                item.ActorLifeState = Server76.Common.Common.ActorLifeState.Dead;
			                                item.DeathFade = true;
			                                item.Disabled = 1;
		                                });
		                                worldStateService.TimerService.Delete(id);
	                                }
                                }), repeat: true);

                                // The ownership entry points at the player's active actor entity,
                                // which ties the helper to that player.
                                campActor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item => item.AddExtraDatas([
	                                new ExtraDataOwnership()
	                                {
		                                ExtraDataType = ExtraData.Ownership,
		                                RefOwnerID = session.ActiveActor.EntityId,
		                                FormID = 7u,
		                                NoCrime = false
	                                },
	                                new ExtraDataFlags()
	                                {
		                                ExtraDataType = ExtraData.Flags,
		                                uiFlags = 0x4000
	                                }
                                ]));
                                break;
                            }
							case "PerksToAddToPlayer":
                            {
	                            // Each form ID in the array is applied to the active actor in
	                            // array order. An empty array applies nothing.
	                            foreach (var perk in prop.Data.ObjectDataArray)
	                            {
                                    worldStateService.PerkHandler.ApplyPerk(session.ActiveActor, perk.FormID);
	                            }
                                break;
                            }
						}
					}
				}
			}
		}
	}

	public override void Run(TesObject tesObject)
	{
		Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.",
			ESMData.Scripts[0].Scriptname, tesObject.EntityId.ToHex());
	}

	public override void Run(Actor actor, TesObject tesObject)
	{
		Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.",
			ESMData.Scripts[0].Scriptname, actor.EntityId.ToHex());
	}

	/// <inheritdoc/>
	public override void Dispose()
	{
	}

	/// <summary>
	/// Both arguments go to the base class, which provides the ESMData and worldStateService
	/// members used in Run.
	/// </summary>
	public CampObjectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
	{
	}
}
