/*
 * Spawns the bot a workshop station asks for when that station is placed, and records which bot
 * belongs to which station by their entity ids. OnStationPlaced is the entry point. SpawnBot
 * resolves the requested form to NPC data, fills in a definition at the station's position and
 * cell, and hands it to the world's NPC helper to build.
 */
using System;
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Helpers;
using System.Numerics;

namespace Server76.Logic.World.Managers;

public class CollectronManager
{
    private readonly WorldStateService world;
    // Tracked stations -> their actor's EntityId.
    private readonly Dictionary<uint, uint> stationBot = new();

    public CollectronManager(WorldStateService world)
    {
        this.world = world;
    }

    // A workshop station was just placed. createdActorBase is the object's own requested actor - levelled or base NPC - or 0 when it has none.
    public void OnStationPlaced(TesObject station, Actor? placer, uint createdActorBase)
    {
        // A null station returns before anything is logged.
        if (station == null)
            return;
        // With no requested actor (0), nothing is spawned, but the placement is still logged.
        if (createdActorBase != 0)
        {
            var bot = SpawnBot(createdActorBase, station.Position, station.LocationId);
            // A failed spawn leaves no entry, and placing the same station entity again overwrites
            // the bot id recorded for it earlier.
            if (bot != null)
                stationBot[station.EntityId] = bot.EntityId;
        }
        Logging.Write(LogLevel.Debug, "Workshop station {0} placed (bot {1})",
            station.EntityId.ToHex(), createdActorBase.ToHex());
    }

    // Base or levelled NPC -> definition -> actor, placed at the station's position and cell.
    private Actor? SpawnBot(uint baseFormId, Vector3 pos, uint location)
    {
        // Base NPC data is tried first; the id is treated as a levelled list and resolved for this
        // cell only when that lookup returns null.
        var nb = world.DataService.GetNPCBaseData(baseFormId)
                 ?? world.NPCDataHelper.ProcessLevelledNPC(world.ESM?.GetRawLvln(baseFormId), location);
        if (nb == null)
            return null;
        // These look up enum members by hex-built names. A failed parse leaves the enum's default
        // value, and the template falls back to the NPC's own enum.
        Enum.TryParse("RACE_" + nb.RaceID.ToHex(), out RaceList raceE);
        Enum.TryParse("NPC_" + nb.FormID.ToHex(), out NPCs npcE);
        if (!Enum.TryParse("NPC_" + nb.DefaultTemplateID.ToHex(), out NPCs templateE))
            templateE = npcE;
        // The name falls back to ShortName when FullName is empty, and health falls back to 200
        // when BaseHealth is zero or negative.
        var def = new NPCDefinition
        {
            achrID = 0, npcID = nb.FormID, npc = npcE, templateNPC = templateE, race = raceE,
            Name = string.IsNullOrEmpty(nb.FullName) ? nb.ShortName : nb.FullName,
            position = pos, rotation = Vector3.Zero,
            spawnlocationCell = location, realCellID = location,
            dialog = new System.Collections.Generic.List<ActorDialog>(),
            health = nb.BaseHealth > 0 ? nb.BaseHealth : 200, resourceId = nb.FormID,
        };
        return world.NPCDataHelper.BuildNPC(def, false, false);
    }
}
