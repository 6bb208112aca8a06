/*
 * Wraps an MTNZ05QuestScript built from the quest record's script adapter and drives it from a
 * two-second poll timer plus one immediate tick. Ticks do nothing until the messenger alias holds
 * an entity. The first tick that sees one initialises the script and sets stage 100 if it is not
 * already set; later ticks forward to the script's Tick. Stage changes, variable lookups and alias
 * events for the messenger (activated, death) and the part (pickedup) are passed to the script.
 * The timer is deleted when the story goes inactive, finishes or is disposed.
 */
using Server76.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Public encounter MTNZ05 "Messenger". The quest script is driven on a
    /// poll timer: once the messenger alias is filled the script is
    /// initialised and stage 100 is set; afterwards stages, variables and
    /// messenger/part alias events are forwarded to it.
    /// </summary>
    public sealed class RE_Scene_MTNZ05_Messenger : StoryTellerQuestBase
    {
        private const double PollSeconds = 2.0;
        private Server76.Logic.Papyrus.Scripts.MTNZ05QuestScript script;
        private uint pollTimerId;
        private bool initialized;

        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests.RE_Scene_MTNZ05_Messenger;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // The record is read through the raw ESM reader first, then the data service; if both
            // yield null, the script receives a null adapter.
            var qust = WorldState.ESM?.GetRawTyped<QUST>(108084, "QUST")
                    ?? WorldState.DataService.Get<QUST>(108084);
            script = new MTNZ05QuestScript(
                qust?.Virtualmachineadapter, WorldState);
            pollTimerId = Story.World.TimerService.CreateTimer(
                PollSeconds, _ => Tick());
            // The immediate tick means an alias that is already filled does not wait two seconds.
            Tick();
        }

        internal override void OnStoryStage(ushort stage)
        {
            script?.OnStage(Story, stage);
        }

        internal override bool TryGetStoryVariable(string name, out object value)
        {
            value = null;
            return script != null && script.TryGetVariable(name, out value);
        }

        internal override bool CanAutoFillStoryAlias(uint aliasId)
        {
            // Aliases 6, 31 and 35 are kept out of automatic filling.
            return aliasId is not (6 or 31 or 35);
        }

        internal override bool WatchesStoryAliasEvent(
            uint aliasId, string kind)
        {
            return script != null &&
                   ((aliasId == script.MessengerAlias &&
                     (kind == "activated" || kind == "death")) ||
                    (aliasId == script.PartAlias && kind == "pickedup"));
        }

        internal override bool HandleStoryAliasEvent(
            uint aliasId, string kind, uint actorEntityId, uint targetEntityId)
        {
            if (script == null) return false;
            var actor = Story.World.ActorManager.GetActor(actorEntityId);
            if (aliasId == script.MessengerAlias && kind == "activated")
                script.OnMessengerActivated(Story, actor);
            else if (aliasId == script.MessengerAlias && kind == "death")
                script.OnMessengerDied(Story);
            else if (aliasId == script.PartAlias && kind == "pickedup")
            {
                script.OnPartPickedUp(Story, actor);
                // A part pickup is handled but reported as false; the activated and death events,
                // and any other pair, return true.
                return false;
            }
            return true;
        }

        internal override void OnStoryFinishing(bool failed) => DeleteTimer();

        public override void Dispose()
        {
            DeleteTimer();
            base.Dispose();
        }

        private void Tick()
        {
            if (Story == null || !Story.Active)
            {
                DeleteTimer();
                return;
            }
            if (!initialized)
            {
                var messenger = Story.GetAliasEntityId(script.MessengerAlias);
                // Both 0 and uint.MaxValue mean the messenger alias is not filled yet, so the poll
                // tries again next tick.
                if (messenger == 0 || messenger == uint.MaxValue) return;
                initialized = true;
                script.OnInit(Story);
                // The stage check keeps a story that already holds stage 100 from setting it
                // again.
                if (!Story.HasStage(100)) Story.SetStage(100);
                return;
            }
            script.Tick(Story);
        }

        private void DeleteTimer()
        {
            if (pollTimerId == 0) return;
            Story.World.TimerService.Delete(pollTimerId);
            pollTimerId = 0;
        }
    }
}
