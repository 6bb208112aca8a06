/*
 * Gates contact with a grid on a Vault51Access requirement read from the ESM data. On enter, live
 * non-AI actors with a session that meet the required value pass. Others get a denial,
 * rate-limited per actor: it is logged, then either a client animation state is pushed or a rank
 * message and alarm sound follow. On leave, the laser-grid client state is reset for actors still
 * below the minimum.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using System;
    using System.Collections.Generic;
    using global::Server76.Common;
    using global::Server76.Logic.Common;
    using global::Server76.Logic.Common.FormIDRemapper.FormIndexLists;
    using global::Server76.Logic.ESM.Signatures;
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Babylon;
    using global::Server76.Logic.World.Classes;

    public class LaserGridScript : ScriptBase
    {
        /// <summary>
        /// Held per instance and keyed by actor entity ID, so each grid keeps its own denial times;
        /// cleared in Dispose.
        /// </summary>
        private readonly Dictionary<uint, DateTime> lastDenied = new Dictionary<uint, DateTime>();

        public LaserGridScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        private static readonly TrapVolume GridContact = new()
        {
            Padding = 40
        };

        /// <summary>
        /// Evaluated on each access. With neither requirement in the data there is no contact
        /// volume; otherwise the grid uses the shared volume padded by 40.
        /// </summary>
        public override TrapVolume ContactVolume => Vault51Access.LaserGridRequirement(ESMData) is not null || Vault51Access.Requirement(ESMData) is not null ? GridContact : null;

        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (actor?.Session == null || actor.IsAI || actor.IsDead)
            {
                return;
            }

            var rank = Vault51Access.Requirement(ESMData);
            var laserRank = Vault51Access.LaserGridRequirement(ESMData);

            if (rank is null && laserRank is null)
            {
                return;
            }

            // When both requirements exist, the rank one supplies the value and level. For
            // example, rank level 3 with laser minimum 5 gives required 3, yet the laser-grid
            // branch below still chooses the denial response.
            var valueFormId = rank is not null ? rank.Value.avif : laserRank.Value.avif;
            var required = rank is not null ? (int)rank.Value.level : laserRank.Value.minimum;

            // A zero value form ID lets everyone through. A value that cannot be read counts as
            // below the requirement.
            if (valueFormId == 0 || actor.TryGetDisplayValue(valueFormId, out var current) && current >= required)
            {
                return;
            }

            // For example, an actor denied at t=0 who re-enters at t=2s is ignored silently. At
            // t=3.5s the denial repeats and the timestamp is updated.
            if (lastDenied.TryGetValue(actor.EntityId, out var last) && (DateTime.UtcNow - last).TotalSeconds < 3)
            {
                return;
            }

            lastDenied[actor.EntityId] = DateTime.UtcNow;
            Logging.Write(LogLevel.Information, "Vault 51 grid {0:X8}: denied contact for {1:X8}, required rank {2}", tesObject.EntityId, actor.EntityId, required);

            if (laserRank is not null)
            {
                SendClientState(actor, tesObject, true);
                return;
            }

            Vault51Access.ShowRankMessage(actor, required, worldStateService);

            var alarm = GetObjectProperty("BabylonUIOverseerLevelLow");
            if (alarm == 0)
            {
                alarm = 0x47137Au;
            }

            // Builds the enum name from eight uppercase hex digits; for example, 0x47137A gives
            // SNDR_0047137A. No sound plays if no such member exists.
            if (Enum.TryParse($"SNDR_{alarm:X8}", out SoundDescriptors sound) && alarm != 0)
            {
                worldStateService.TestSoundMsg(actor.Session, sound);
            }
        }

        public override void OnTriggerLeave(Actor actor, TesObject tesObject)
        {
            if (actor?.Session == null || actor.IsAI)
            {
                return;
            }

            // Leave ignores the rank requirement and the dead check and is not rate-limited. Only
            // actors below the laser-grid minimum get the reset.
            var laserRank = Vault51Access.LaserGridRequirement(ESMData);

            if (laserRank is null)
            {
                return;
            }

            if (actor.TryGetDisplayValue(laserRank.Value.avif, out var current) && current >= laserRank.Value.minimum)
            {
                return;
            }

            SendClientState(actor, tesObject, false);
        }

        private void SendClientState(Actor actor, TesObject tesObject, bool inTrigger)
        {
            // Sent to this actor only, naming the LaserGridScript client function with inTrigger
            // and a constant false.
            ClientScriptCalls.Send(
                worldStateService,
                actor,
                tesObject.EntityId,
                nameof(LaserGridScript),
                "UpdateClientAnimationStateValue",
                ClientScriptCalls.Bool(inTrigger),
                ClientScriptCalls.Bool(false));
        }

        public override void Dispose()
        {
            lastDenied.Clear();
        }
    }
}
