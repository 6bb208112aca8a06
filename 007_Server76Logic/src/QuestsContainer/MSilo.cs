/*
 * Defines the silo master quest: Init records its quest index, and when a player joins, the
 * player's silo is resolved through MSiloStartup and mapped to a site by MSiloPersonal.
 * EnsureMasterInstance then creates one master instance per player. It is static and takes the
 * world service and session as arguments, so a caller does not need an MSilo object. It changes
 * nothing when the actor or site is missing or the actor already holds the instance. Creation is
 * followed by two InvokeQuest updates that share one alias list, and then the quest index is
 * recorded as in progress on the actor.
 */
using System;
using System.Collections.Generic;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// QUST 003D72E6 "MSilo" — master quest for a nuclear silo. When a player joins, the silo site for that
    /// player is resolved and the player's master instance of this quest is created for it.
    /// </summary>
    public class MSilo : QuestBase
    {
        /// <summary>
        /// The index is assigned before base.Init, and the startup log line is written only after
        /// base initialization returns.
        /// </summary>
        public override void Init(StoryManagerEventData eventData)
        {
            QuestIndex = FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests;
            base.Init(eventData);
            Logging.Write(LogLevel.Startup, "Server creating instance of QUST_003D72E6 <MSilo>");
        }

        public override void ActorJoinQuest(AccountSession session)
        {
            // The base join logic always runs first, even when no silo instance follows.
            base.ActorJoinQuest(session);
            var actor = session?.ActiveActor;
            // A null site means no known site for this player, as the debug log below reports.
            var site = MSiloPersonal.SiteFor(MSiloStartup.ResolveSiloFor(actor));
            if (actor == null)
                return;
            if (site == null)
            {
                Logging.Write(LogLevel.Debug, "MSilo: no known site for player {0} — not starting the silo instance", actor.EntityId.ToHex());
                return;
            }
            EnsureMasterInstance(WorldState, session, site);
        }

        /// <summary>
        /// Creates (at most once per player) the per-player master MSilo quest instance, with alias 2 set to the
        /// site's interior reference and alias 73 set to its exterior reference.
        /// </summary>
        internal static void EnsureMasterInstance(Server76.Logic.Services.ServiceClasses.WorldStateService world, AccountSession session, MSiloPersonal.Site site)
        {
            var actor = session?.ActiveActor;
            if (actor == null || site == null)
                return;
            // This lookup makes repeated joins harmless: a second call for the same player returns
            // here.
            var existing = actor.GetQuestInstance(FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests);
            if (existing != null)
                return;
            // Both aliases carry only form ids. The same list is reused for creation and for both
            // InvokeQuest calls, so alias 2 and alias 73 stay identical across them.
            var aliases = new List<Alias>()
            {
                new Alias() { FormID = site.Interior, RefDisplayMessageFormID = 0, EntityId = uint.MaxValue, AliasId = 2 },
                new Alias() { FormID = site.Exterior, RefDisplayMessageFormID = 0, EntityId = uint.MaxValue, AliasId = 73 },
            };
            var textVars = new List<TextVarVal>();
            world.QuestManager.CreateQuestInstance(session, FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests,
                0, /* flags */ 33598625, new List<short>() { 1 }, new List<short>() { 10 },
                new List<short>() { 1 }, aliases, textVars,
                0, 0, 0, 0, 0,
                false, false, 0, 0, 65535, false, 0, false, false, 0, true, false);
            // The instance is looked up again after creation to get the QuestSequence that both
            // InvokeQuest calls need.
            var masterInstance = actor.GetQuestInstance(FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests);
            var questSeq = masterInstance.QuestSequence;
            // The two calls differ only in their seventh argument, 8 here and 4 next, and are sent
            // in that order.
            world.QuestManager.InvokeQuest(actor, questSeq, FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests, 0, (QuestFlags)33598473, 0, 8, 1, 0, false, false, 65535, 255, 65535, aliases, false, 0, false,  textVars);
            world.QuestManager.InvokeQuest(actor, questSeq, FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests, 0, (QuestFlags)33598473, 0, 4, 1, 0, false, false, 65535, 255, 65535, aliases, false, 0, false,  textVars);
            // The Contains check keeps the index listed at most once, even though the earlier
            // early return already covers actors that hold the instance.
            if (!actor.inProgressQuestIndexes.Contains((uint)FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests))
                actor.inProgressQuestIndexes.Add((uint)FormIndexLists.Quests._MSilo_QUST_003D72E6_Quests);
        }

        public override void QuestObjectives(QuestObjects objects, Actor actor)
        {
        }

        public override void QuestStages(QuestObjects objects, Actor actor)
        {
        }

        public override FormIndexLists.Quests GetQuestIndex()
        {
            return QuestIndex;
        }

        public override UInt32 GetQuestFormID()
        {
            return QuestFormID;
        }
    }
}
