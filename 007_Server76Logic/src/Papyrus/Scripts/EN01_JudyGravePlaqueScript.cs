/*
 * Each of the three Run overloads picks an actor from its arguments and hands it, with the
 * activated object, to Examine, which does all the work.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.Papyrus.Scripts
{
    // EN01_JudyGravePlaqueScript shows the EN01_JudyGraveMessagePostDiary
    // message box to the player who activates the plaque.
    public class EN01_JudyGravePlaqueScript : ScriptBase
    {
        public EN01_JudyGravePlaqueScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            // ActiveActor may be null here; Examine then still consumes the activation but sends
            // nothing.
            Examine(session?.ActiveActor, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            Examine(actor, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            // Uses the object's InteractingActor as the actor to show the message to.
            Examine(tesObject?.InteractingActor, tesObject);
        }

        /// <summary>
        /// A missing actor or session, or a zero message property, does not stop the flag from
        /// being cleared. The activation is spent even when no message box can be sent.
        /// </summary>
        private void Examine(Actor actor, TesObject tesObject)
        {
            // Consume the activation so that one activation shows the message
            // only once, whichever overload handles it.
            if (tesObject == null || !tesObject.IsActivated || ESMData == null)
                return;

            tesObject.IsActivated = false;
            uint message = GetObjectProperty("EN01_JudyGraveMessagePostDiary");
            if (message != 0 && actor?.Session != null)
            {
                // The request goes only to the activating actor's session and carries just the
                // message FormID.
                worldStateService.QueueService.Queue(actor.Session,
                    MessageTransformer.New<RequestDisplayMessageBoxOnClient>(item =>
                    {
                        item.MessageFormID = message;
                    }));
            }
        }

        public override void Dispose()
        {
        }
    }
}
