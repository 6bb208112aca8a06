/*
 * Spawns the NPC named by the Actor01 property at the position of the XMarker reference when the
 * owning object has been activated. Run reads both form IDs from this script's own VMAD entry,
 * loads the NPC and reference records, fills an NPCDefinition placed in the interacting actor's
 * location, hands it to BuildNPC, and then clears the activation flag. A second run therefore
 * returns early until the object is activated again. The session, actor and Init entry points only
 * write a warning.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class DLC01_Babylon_SpawnEnemyTest : ScriptBase
    {
        public override void Init()
        {
            Logging.Write(LogLevel.Warning, $"Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
        }

        public override void Run(TesObject tesObject)
        {
            var esm = ESMData;
            // Returns unless the object is currently activated.
            if (esm == null || tesObject.IsActivated == false)
                return;

            uint actor01FormId = 0;
            uint xmarkerFormId = 0;
            foreach (VMAD.ScriptStruct scriptStruct in esm.Scripts)
            {
                // Only properties under this exact script name are read; if several matching
                // entries exist, the last value found wins.
                if (scriptStruct.Scriptname != "DLC01_Babylon_SpawnEnemyTest")
                    continue;

                foreach (VMAD.VmadPropertyStruct prop in scriptStruct.Properties)
                {
                    switch (prop.Propertyname)
                    {
                        case "Actor01":
                            actor01FormId = prop.Data.ObjectData.FormID;
                            break;
                        case "XMarker":
                            xmarkerFormId = prop.Data.ObjectData.FormID;
                            break;
                    }
                }
            }

            // Both properties are required; a missing one leaves its ID at 0 and nothing spawns.
            if (actor01FormId == 0 || xmarkerFormId == 0)
                return;

            NPC_ npcResource = worldStateService.DataService.Get<NPC_>(actor01FormId);
            if (npcResource == null) 
            {
                return;
            }

            REFR referenceResource = worldStateService.DataService.Get<REFR>(xmarkerFormId);
            if (referenceResource == null)
                return;

            uint npcFormId = npcResource.FormID;
            // Builds the NPCs enum member name from the NPC_ prefix and the hexadecimal form ID.
            var expected = $"NPC_{TypeHelpers.ToHex(npcFormId)}";

            var npcEnum = worldStateService.DataService.Get<NPC_>(npcFormId);

            // The parse result is discarded, so an unmatched race leaves raceEnum at the enum's
            // default value; the same holds for npcID below.
            _ = Enum.TryParse<RaceList>($"RACE_{TypeHelpers.ToHex(npcEnum.Race)}",
                out RaceList raceEnum);
      
            _ = Enum.TryParse<NPCs>(expected,
                out NPCs npcID);

            // Position comes from the marker, rotation is zero, health is fixed at 500, and both
            // cell fields use the interacting actor's location ID.
            var npcDefinition = new NPCDefinition
            {
                achrID = 0,
                position = referenceResource.Position.ToVector3(),
                Name = npcEnum.Name,
                npc = npcID,
                templateNPC = NPCs.NPC_0,
                spawnlocationCell = tesObject.InteractingActor.LocationId,
                realCellID = tesObject.InteractingActor.LocationId,
                race = raceEnum,
                npcID = npcFormId,
                oMods = null,
                rotation = Vector3.Zero,
                dialog = new List<ActorDialog>(),
                health = 500f,
                resourceId = npcResource.FormID,
            };

            worldStateService.NPCDataHelper.BuildNPC(npcDefinition, true, false);
            // Clearing the flag makes the check at the top return on later runs, so one activation
            // spawns one NPC.
            tesObject.IsActivated = false;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Logging.Write(LogLevel.Warning, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {TypeHelpers.ToHex(actor.EntityId)} but method is yet present.");
        }

        public override void Dispose() { }

        public DLC01_Babylon_SpawnEnemyTest(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
