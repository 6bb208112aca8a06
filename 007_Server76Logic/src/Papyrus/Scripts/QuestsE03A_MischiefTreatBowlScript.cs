using System;
using System.Numerics;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// 5B treat bowl (CK "OnActivate" resolution, FORM 0x00371ab1). Per player in a valid
    /// stage and off the per-player cooldown: one random decision - TrickChance (default 25%)
    /// Trick else Treat (TreatList) - fires the TreatExplosion onto the bowl, pays the treat
    /// list on a treat, and credits the objective either way.
    /// </summary>
    public class QuestsE03A_MischiefTreatBowlScript : Quests_DefaultProgressBarCollAliasOnActivate
    {
        public QuestsE03A_MischiefTreatBowlScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override bool OnMemberActivated(IProgressBarHost host, Actor actor, TesObject member, uint reference)
        {
            // Short-circuit order means the cooldown is only tried once the actor and stage checks
            // pass.
            if (actor == null || !InValidStages(host) || !QuestsE03A_MischiefTreatBowlCooldownScript.TryStart(worldStateService, actor.EntityId, member))
                return false;

            // The CK fold order: the explosion and the result line land first.
            bool trick = Random.Shared.NextDouble() < GetFloatProperty("TrickChance", 0.25f);

            // CK SpawnExplosion: one authored blast onto the bowl.
            uint explosion = GetObjectProperty("TreatExplosion");
            // Zero means no blast is authored. The explosion is skipped while the payout and
            // credit still go ahead, with the blast placed 32 units above the bowl.
            if (explosion != 0)
                worldStateService.CreateExplosion(actor.EntityId, member.LocationId, explosion, member.Position + new Vector3(0, 0, 32));

            // The trick side pays nothing.
            // The treat side pays the authored LVLI through the core list physics.
            if (!trick)
            {
                // An unresolved TreatList yields null, and the treat then pays nothing but still
                // credits.
                LVLI treatList = worldStateService.DataService.Get<LVLI>(GetObjectProperty("TreatList"));

                if (treatList != null)
                {
                    // A missing session or player session counts as level 1 before normalizing.
                    worldStateService.Inventories.ProcessLeveledItemList(treatList, actor.EntityId, Actor.NormalizePlayerLevel(actor.Session?.PlayerSession?.Level ?? 1));
                }
            }

            Logging.Write(LogLevel.Trace, "Mischief: player {0:X8} {1} at bowl {2:X8}", actor.EntityId, trick ? "tricked" : "treated", reference);

            // Treat or trick - either was a hit, so the counter ticks per hit.
            Credit(host, actor, reference, true);
            return true;
        }
    }
}
