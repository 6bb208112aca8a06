/*
 * Lets a player fix a fuse box by spending fuses from inventory. Activation through a session or
 * an actor runs PlaceFuses, which uses and clears the box's IsActivated flag, checks the fuse
 * count, and either shows a notification or removes the fuses and enables four linked references.
 * A per-instance completed flag makes the success path run at most once.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class FuseBox_BoxScript : AuthoredTriggerScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;
        /// <summary>
        /// Per instance; once set, every later activation of this box is ignored.
        /// </summary>
        private bool completed;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stubbed, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession? session, TesObject tesObject)
        {
            // A null session passes a null actor, which PlaceFuses rejects.
            PlaceFuses(session?.ActiveActor, tesObject);
        }

        /// <summary>
        /// Object-only runs log once at LogLevel.Stubbed and place no fuses.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stubbed, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            PlaceFuses(actor, tesObject);
        }

        private void PlaceFuses(Actor actor, TesObject box)
        {
            // Requires an actor with a session and a box whose IsActivated is set. The flag is
            // cleared right away, so each activation is handled once, even when fuses are short.
            if (completed || actor?.Session == null || box == null || !box.IsActivated)
            {
                return;
            }

            box.IsActivated = false;
            uint fuseFormId = GetObjectProperty("Fuse");
            // NumberOfMissingFuses below 1 is raised to 1.
            int requiredCount = System.Math.Max(1, GetIntProperty("NumberOfMissingFuses", 1));
            // A Fuse property of 0, or no such item in inventory, counts as 0 available. For
            // example, with 2 required and 1 carried, FuseBox_Notification is shown and the fuse
            // is kept.
            uint available = fuseFormId == 0 ? 0 : actor.Inventory?.GetItem(fuseFormId)?.Count ?? 0;
            if (available < requiredCount)
            {
                ShowMessage(actor, "FuseBox_Notification");
                return;
            }

            // The fuses are taken before completed is set, and then SetLinkedEnabled enables each
            // of LinkCustom01 through LinkCustom04 from the box.
            worldStateService.Inventories.RemoveSome(actor.EntityId, fuseFormId, (uint)requiredCount, true);
            completed = true;
            SetLinkedEnabled(box, "LinkCustom01", true);
            SetLinkedEnabled(box, "LinkCustom02", true);
            SetLinkedEnabled(box, "LinkCustom03", true);
            SetLinkedEnabled(box, "LinkCustom04", true);
        }

        public override void Dispose()
        {
        }

        public FuseBox_BoxScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }
    }
}
