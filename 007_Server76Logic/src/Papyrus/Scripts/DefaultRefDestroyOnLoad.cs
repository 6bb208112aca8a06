/*
 * Removes any object this script is attached to as soon as its OnObjectSpawn fires, then logs the
 * object's hex EntityId at Info level.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
	/// <summary>
	/// DefaultRefDestroyOnLoad — deletes the object as soon as it is spawned
	/// into the world.
	/// </summary>
	public class DefaultRefDestroyOnLoad : ScriptBase
	{
		public override void OnObjectSpawn(TesObject tesObject)
		{
			// Skips null objects and objects already marked Deleted, so these are neither deleted
			// again nor logged a second time.
			if (tesObject == null || tesObject.Deleted) return;
			tesObject.Delete(null, true);
			Logging.Write(LogLevel.Info, "DefaultRefDestroyOnLoad: destroyed {0} on load", TypeHelpers.ToHex(tesObject.EntityId));
		}

		public override void Dispose()
		{
		}

		public DefaultRefDestroyOnLoad(VMAD esmData, WorldStateService worldStateService)
			: base(esmData, worldStateService)
		{
		}
	}
}
