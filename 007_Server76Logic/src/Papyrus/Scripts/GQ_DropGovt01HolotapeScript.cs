/*
 * Reacts to a holotape being played by recording a flag on the playing actor and starting the
 * matching story event.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// On holotape play, sets the GQ_DropGovt01Flag actor value on the active actor and sends a
    /// story event with the GQ_DropGovtIntroKeyword keyword.
    /// </summary>
    public class GQ_DropGovt01HolotapeScript : ScriptBase
    {
        public override void Init()
        {
        }

        /// <summary>
        /// session is nullable. Without a session or an active actor, nothing is logged or changed.
        /// </summary>
        public override void OnHolotapePlay(AccountSession? session, TesObject noteHost)
        {
            Actor? actor = session?.ActiveActor;
            if (actor is null)
                return;

            uint flagId = GetObjectProperty("GQ_DropGovt01Flag");
            uint keywordId = GetObjectProperty("GQ_DropGovtIntroKeyword");
            // Logs both form ids in hex before they are used, so a 0 property still shows in the
            // log even though its step is then skipped.
            Logging.Write(LogLevel.Info, "GQ_DropGovt01Holotape: flag AV {0}, keyword {1} for {2}",
                flagId.ToHex(), keywordId.ToHex(), actor.EntityId.ToHex());
            // Each step stands alone: a missing flag still lets the event fire, and a missing
            // keyword still lets the flag be set.
            if (flagId != 0)
                actor.SetActorValue(flagId, 1f);
            // StoryManager is checked with ?., so when the service has none, the event is skipped
            // silently.
            if (keywordId != 0)
                worldStateService.StoryManager?.InvokeScriptEvent(
                    new StoryManagerEventData { actor = actor, keywordID = keywordId }, keywordId);
        }

        public override void Dispose()
        {
        }

        public GQ_DropGovt01HolotapeScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
