/*
 * Handles the session variant of Run for a radio-station terminal, turning one pending activation
 * into a single story-manager event.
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
    /// On activation, clears the terminal's activated flag and sends a story event with the
    /// GQ_DropGovtIntroKeyword keyword for the active actor.
    /// </summary>
    public class GQ_AirDropRadioStationTerminalScript : ScriptBase
    {
        public override void Run(AccountSession session, TesObject tesObject)
        {
            Actor? actor = session?.ActiveActor;
            // Returns without change when the object is not flagged as activated. A repeated Run
            // with no new activation therefore sends nothing.
            if (actor is null || tesObject is null || !tesObject.IsActivated)
                return;

            // The flag is cleared before the keyword lookup. The activation is consumed even when
            // the keyword property is 0 and no event is sent.
            tesObject.IsActivated = false;
            uint eventKeywordId = GetObjectProperty("GQ_DropGovtIntroKeyword");
            if (eventKeywordId != 0)
                worldStateService.StoryManager.InvokeScriptEvent(
                    new StoryManagerEventData { actor = actor, keywordID = eventKeywordId, objectRefID1 = tesObject.EntityId },
                    eventKeywordId);
        }

        public override void Dispose()
        {
        }

        public GQ_AirDropRadioStationTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
