using Server76.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class MTR06_OnReadSchematicCode : ScriptBase
    {
        /// <summary>
        /// Sets the value to 1 even if the reader already has the key. The key is given only when
        /// none is held.
        /// </summary>
        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            var reader = session?.ActiveActor;

            if (reader == null)
                return;

            var valueToSet = GetObjectProperty("ValueToSet");

            if (valueToSet != 0)
                reader.SetActorValue(valueToSet, 1f);

            var keyToGive = GetObjectProperty("KeyToGive");

            // A null inventory or missing item counts as not holding the key, because a null Count
            // compared with 0 is false.
            if (keyToGive == 0 || reader.Inventory?.GetItem(keyToGive)?.Count > 0)
                return;

            worldStateService.Inventories.AddItem(reader, keyToGive, 1, -2, false, ItemTransferReason.NpcIdleAction);
            // With no host, entity 0 is reported as the source.
            worldStateService.StoryTellers?.NotifyItemPickedUp(reader, bookHost?.EntityId ?? 0, keyToGive);
        }

        public MTR06_OnReadSchematicCode(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void Dispose() { }
    }
}
