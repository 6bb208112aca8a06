/*
 * Gives protectronSCRIPT a ScriptBase implementation whose three Run overloads and Dispose are
 * empty. Unlike the logging variants, calling them writes nothing and changes nothing.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
	public class protectronSCRIPT : ScriptBase
	{
		public override void Run(AccountSession session, TesObject tesObject) { }
		public override void Run(TesObject tesObject) { }
		public override void Run(Actor actor, TesObject tesObject) { }
		public override void Dispose() { }

		/// <summary>
		/// The arguments pass straight to ScriptBase.
		/// </summary>
		public protectronSCRIPT(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
	}
}
