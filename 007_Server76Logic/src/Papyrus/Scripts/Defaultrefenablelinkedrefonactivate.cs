/*
 * When an object is activated, finds the REFR record behind it and takes the reference linked
 * under the LinkKeyword property. It then enables that reference, or disables it when ShouldEnable
 * is false, through the cell manager. All three Run overloads route to EnableLinked and drop the
 * session or actor.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
	/// <summary>
	/// DefaultRefEnableLinkedRefOnActivate — when activated, enables (or
	/// disables) one linked reference resolved through the REFR
	/// LinkedReferences sub-record + a script property keyword.
	/// </summary>
	public class Defaultrefenablelinkedrefonactivate : ScriptBase
	{
		/// <summary>
		/// Who activated the object makes no difference; only tesObject is passed on.
		/// </summary>
		public override void Run(AccountSession session, TesObject tesObject) => EnableLinked(tesObject);
		public override void Run(Actor actor, TesObject tesObject) => EnableLinked(tesObject);
		public override void Run(TesObject tesObject) => EnableLinked(tesObject);

		private void EnableLinked(TesObject tesObject)
		{
			// Acts only on objects with IsActivated set, and clears the flag straight away. Each
			// activation is therefore used by one Run call, even when a later step returns early.
			if (tesObject == null || !tesObject.IsActivated || ESMData == null) return;
			tesObject.IsActivated = false;

			// GetBooleanProperty is given true as the fallback, so a missing ShouldEnable property
			// leads to enabling.
			bool shouldEnable = GetBooleanProperty("ShouldEnable", true);
			// The script's LinkKeyword script property.
			uint linkKeyword = GetObjectProperty("LinkKeyword");

			// A non-zero originalFormID is preferred as the REFR lookup key. With an
			// originalFormID of 0, the object's EntityId is used instead.
			uint activatorForm = tesObject.originalFormID != 0 ? tesObject.originalFormID : tesObject.EntityId;
			REFR refr = worldStateService.DataService.Get<REFR>(activatorForm);
			// Returns without any change or log if the REFR record, its link map, or the keyword
			// entry is missing, or if the linked form is 0.
			if (refr?.Linkedreferences == null || !refr.Linkedreferences.TryGetValue(linkKeyword, out uint linkedForm) || linkedForm == 0)
				return;

			// Instanced cells use the instanced toggle, everything else the world toggle.
			bool reachable = (tesObject.LocationId >= 0xFC000000u && tesObject.LocationId <= 0xFC7FFFFFu)
				? worldStateService.CellManager.TrySetInstancedReferenceEnabled(tesObject.LocationId, linkedForm, shouldEnable)
				: worldStateService.CellManager.SetWorldReferenceEnabled(linkedForm, shouldEnable);
			// If the cell manager reports false, nothing is logged; the IsActivated flag has
			// already been cleared by then.
			if (!reachable) return;
			Logging.Write(LogLevel.Info, "DefaultRefEnableLinkedRefOnActivate: {0} {1} linked ref {2} (kw {3})",
				TypeHelpers.ToHex(tesObject.EntityId), shouldEnable ? "enabled" : "disabled",
				TypeHelpers.ToHex(linkedForm), TypeHelpers.ToHex(linkKeyword));
		}

		public override void Dispose()
		{
		}

		public Defaultrefenablelinkedrefonactivate(VMAD esmData, WorldStateService worldStateService)
			: base(esmData, worldStateService)
		{
		}
	}
}
