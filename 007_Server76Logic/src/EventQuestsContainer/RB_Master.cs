using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.EventQuestsContainer
{
    /// <summary>
    /// The Region Boss coordinator. When a nuke detonates, each region boss whose fixed
    /// blast circle contains the detonation point is a candidate; the nearest one is armed.
    /// </summary>
    public class RB_Master : QuestBase
    {
        // Nuke blast radius in game units. The blast circle is centered on the nuke.
        private const float NukeBlastRadius = 20460f;

        /// <summary>One armable region boss: its quest, start keyword, the FIXED blast-circle
        /// center the nuke has to land near, and the action that launches it.</summary>
        private sealed class RegionBoss
        {
            public string Name;
            public uint QuestFormId;
            public uint StartKeyword;
            public Vector2 Center;   // fixed blast-circle center (x,y)
            public Action<AccountSession> Launch;
        }

        /// <summary>
        /// This stays null until Init runs, and TryTrigger returns false until then.
        /// </summary>
        private List<RegionBoss> bosses;

        public override void Init(StoryManagerEventData eventData)
        {
            // This is assigned before base.Init, so the base initialisation sees this quest's
            // index.
            QuestIndex = FormIndexLists.Quests.QF_RB_Master_962FF2;
            base.Init(eventData);

            bosses = BuildRegionBosses();

            Logging.Write(LogLevel.Art, "RB_Master registered (Region Boss coordinator); {0} nuke-triggered bosses armed.", bosses.Count);
        }

        /// <summary>Nuke-triggered region bosses. Each arms within NukeBlastRadius of its fixed
        /// blast-circle center.</summary>
        private List<RegionBoss> BuildRegionBosses()
        {
            return new List<RegionBoss>
            {
                new RegionBoss
                {
                    Name = "Scorched Earth",
                    QuestFormId = 0x3E271D,
                    StartKeyword = 0x3E60D9,
                    Center = new Vector2(196802.5f, -165989.6f),
                    Launch = session => new CB15_ScorchedEarth(WorldState).RunQuest(session),
                },
                new RegionBoss
                {
                    Name = "A Colossal Problem",
                    QuestFormId = 0x583D14,
                    StartKeyword = 0x583D15,
                    Center = new Vector2(57338.4f, 111261.2f),
                    Launch = session => new E06_Colossus(WorldState).RunQuest(session),
                },
            };
        }

        /// <summary>
        /// RB_Master's distance monitor: called on each nuke detonation with the nuke's position.
        /// Arms the nearest region boss whose blast circle the nuke lands in; returns false if
        /// none matched.
        /// </summary>
        public bool TryTrigger(AccountSession session, Vector3 nukezone)
        {
            if (bosses == null)
            {
                return false;
            }

            // Height is dropped, so only the horizontal distance counts. A nuke 20000u north of
            // Scorched Earth's center is inside its 20460u circle.
            var pos = new Vector2(nukezone.X, nukezone.Y);

            // Fissure sites hear about every detonation, even when no boss is armed. The call is
            // skipped when there is no instance.
            EN07_FissureSites.Instance?.Nuked(nukezone, NukeBlastRadius);

            // Every boss's distance is logged, not only the bosses in range.
            foreach (var b in bosses)
            {
                Logging.Write(LogLevel.Art, "RB_Master: nuke ({0:F0},{1:F0}) is {2:F0}u from {3} (radius {4:F0}).",
                    pos.X, pos.Y, Vector2.Distance(pos, b.Center), b.Name, NukeBlastRadius);
            }

            // The boundary is inclusive. The two centers are about 310,000u apart, far more than
            // twice the radius, so at most one of them can match. On a tie, OrderBy keeps list
            // order.
            var boss = bosses.Where(b => Vector2.Distance(pos, b.Center) <= NukeBlastRadius)
                .OrderBy(b => Vector2.Distance(pos, b.Center))
                .FirstOrDefault();

            if (boss == null)
            {
                Logging.Write(LogLevel.Art, "RB_Master: nuke at ({0:F0},{1:F0}) is not on a region-boss site; no boss armed.", pos.X, pos.Y);
                return false;
            }

            Logging.Write(LogLevel.Art, "RB_Master: nuke at ({0:F0},{1:F0}) armed region boss {2} (quest 0x{3:X8}, keyword 0x{4:X8}).",
                pos.X, pos.Y, boss.Name, boss.QuestFormId, boss.StartKeyword);
            // Each call builds a new quest object and runs it for the session that set off the
            // nuke.
            boss.Launch(session);
            return true;
        }

        public override FormIndexLists.Quests GetQuestIndex() => QuestIndex;
    }
}
