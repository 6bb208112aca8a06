/*
 * When an actor spawns, reads a faction form ID and a rank from the script's properties and adds
 * that faction to the actor's faction list, unless the list already holds that form ID.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Server76.Logic.Papyrus.Scripts
{
    public sealed class Creatures_DefaultAddToFaction : ScriptBase
    {
        public override void OnObjectSpawn(TesObject tesObject)
        {
            // Only actors carry factions, so any other spawned object is ignored.
            if (tesObject is not Actor actor) return;

            // The form ID is taken from FactionToAdd first and from Faction as a fallback. A value
            // of 0 counts as unset, and if both are 0 nothing is added.
            uint factionFormId = GetObjectProperty("FactionToAdd");
            if (factionFormId == 0) factionFormId = GetObjectProperty("Faction");
            if (factionFormId == 0) return;

            // Matching is by FormID only, so an existing membership keeps its current rank.
            if (actor.Factions != null && actor.Factions.Any(f => f.FormID == factionFormId))
                return;

            // The Rank lookup, defaulting to 0, supplies the default value passed to the
            // FactionRank lookup.
            int rank = GetIntProperty("FactionRank", GetIntProperty("Rank", 0));
            actor.Factions ??= new List<Server76.Logic.Common.Faction>();
            // Clamps the rank into the sbyte range before the cast: a rank of 200 becomes 127, and
            // -300 becomes -128.
            actor.Factions.Add(new Server76.Logic.Common.Faction { FormID = factionFormId, Rank = (sbyte)Math.Clamp(rank, -128, 127) });
        }

        public override void Dispose() { }

        public Creatures_DefaultAddToFaction(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService) { }
    }
}
