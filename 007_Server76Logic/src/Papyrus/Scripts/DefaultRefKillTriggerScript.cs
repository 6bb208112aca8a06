using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
	/// <summary>
	/// DefaultRefKillTriggerScript — kills the triggering actor when they enter the trigger
	/// volume.
	/// </summary>
	public class DefaultRefKillTriggerScript : ScriptBase
	{
		public override TrapVolume ContactVolume => TrapVolume.Footprint;

		public override void OnTriggerEnter(Actor actor, TesObject tesObject)
		{
			// Dead actors are skipped, so re-entering the volume never kills or logs twice for the
			// same death.
			if (actor == null || actor.IsDead) return;

			// bKillPlayersOnly (true): only kill non-AI actors (players); leave NPCs alone.
			if (GetBooleanProperty("bKillPlayersOnly", false) && actor.IsAI) return;

			// Mark the corpse inaccessible before killing the actor.
			uint corpseAvForm = GetObjectProperty("DeathQuest_CorpseInaccessible");
			// A zero form means the property is not set. The corpse value is then skipped, but the
			// actor is still killed.
			if (corpseAvForm != 0)
			{
				actor.SetActorValue(corpseAvForm, 1.0f, false, 0, 0, 0, 0);
			}

			actor.SetDead("DefaultRefKillTrigger", false, false, false, false);
			Logging.Write(LogLevel.Info, "DefaultRefKillTriggerScript: killed {0} at {1}",
				TypeHelpers.ToHex(actor.EntityId), TypeHelpers.ToHex(tesObject.EntityId));
		}

		public override void Dispose()
		{
		}

		public DefaultRefKillTriggerScript(VMAD esmData, WorldStateService worldStateService)
			: base(esmData, worldStateService)
		{
		}
	}
}
