/*
 * All three Run overloads go to PowerOn and differ only in which actor is named in the log.
 * PowerOn reads two marker references from script properties, then enables one and disables the
 * other through the cell manager.
 */
namespace Server76.Logic.Papyrus.Scripts
{
    using global::Server76.Common;
    using global::Server76.Logic.Common;
    using global::Server76.Logic.ESM.Signatures;
    using global::Server76.Logic.ESM.SubSignatures;
    using global::Server76.Logic.NetworkHandling;
    using global::Server76.Logic.Services.ServiceClasses;
    using global::Server76.Logic.World.Classes;

    /// <summary>
    /// Restores LC004 power: the lit light-enable marker is shown, the
    /// parallel light-disable marker is hidden.
    /// </summary>
    public class LC004_PowerOnScript(VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            PowerOn(session?.ActiveActor);
        }

        public override void Run(TesObject tesObject)
        {
            PowerOn(tesObject?.InteractingActor);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            PowerOn(actor);
        }

        private void PowerOn(Actor actor)
        {
            var enabled = GetObjectProperty("LC004_LightEnableMarker");
            var disabled = GetObjectProperty("LC004_LightDisableMarker");

            // A property that yields 0 leaves its marker untouched. The two checks are
            // independent, so one marker can change without the other.
            if (enabled != 0)
            {
                worldStateService.CellManager.SetWorldReferenceEnabled(enabled, true);
            }

            if (disabled != 0)
            {
                worldStateService.CellManager.SetWorldReferenceEnabled(disabled, false);
            }

            // Logs the actor's EntityId in hex, or "world" when there is no actor, for example an
            // object run with no interacting actor.
            Logging.Write(LogLevel.Information, "LC004_PowerOnScript: asylum power restored by {0}", (actor != null ? TypeHelpers.ToHex(actor.EntityId) : null) ?? "world");
        }

        public override void Dispose()
        {
        }
    }
}
