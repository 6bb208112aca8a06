/*
 * Completes the challenge named by ChallengeToComplete for the player who activates this object.
 * All three Run overloads resolve an account session and pass it to Complete.
 */
using Server76.Logic.NetworkHandling;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Activator user logic. Completes the configured challenge for the player
    /// who activates the object.
    /// </summary>
    public class DefaultCompleteChallengeOnActivate : ScriptBase
    {
        public DefaultCompleteChallengeOnActivate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            Complete(session, tesObject);
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            // A null actor gives a null session, which Complete rejects.
            Complete(actor?.Session, tesObject);
        }

        public override void Run(TesObject tesObject)
        {
            Complete(tesObject?.InteractingActor?.Session, tesObject);
        }

        private void Complete(AccountSession session, TesObject target)
        {
            // Needs a session with an active actor and an object still flagged as activated.
            if (session?.ActiveActor == null || target == null || !target.IsActivated)
            {
                return;
            }

            // The flag is consumed before the property lookup, so an unset challenge still uses up
            // the activation.
            target.IsActivated = false;

            uint challenge = GetObjectProperty("ChallengeToComplete");
            if (challenge == 0)
            {
                return;
            }

            worldStateService.ChallengeManager.CompleteDirectChallenge(session, challenge);
        }

        public override void Dispose()
        {
        }
    }
}
