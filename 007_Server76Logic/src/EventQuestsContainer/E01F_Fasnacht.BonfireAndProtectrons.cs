/*
 * Sends a bonfire stage's story objectives and HUD entry to the given players, and spawns five
 * protectrons drawn without repeats from eight candidates.
 */
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;

namespace Server76.Logic.EventQuestsContainer
{
    public partial class E01F_Fasnacht : EventQuestBase, IFasnachtHost
    {
        private void StartBonfireObjective(List<Actor> getPlayers)
        {
            // The three calls differ only in the second list value, 120, 140 and 160.
            StoryObjective(getPlayers, [3], [120], [3]);
            StoryObjective(getPlayers, [3], [140], [3]);
            StoryObjective(getPlayers, [3], [160], [3]);

            StoryObjectiveHud(getPlayers, 8000, [4, 1], [130, 130], [1, 1]);
        }
        public void RollForProtectrons()
        {
            List<NPCs> protectrons = [
                NPCs.BOSFasnachtProtectron3,
                NPCs.BOSFasnachtProtectron2,
                NPCs.BOSFasnachtProtectron5,
                NPCs.BOSFasnachtProtectron1,
                NPCs.BOSFasnachtProtectron7,
                NPCs.BOSFasnachtProtectron4,
                NPCs.BOSFasnachtProtectron6,
                NPCs.BOSFasnachtProtectron8
            ];
            // Each pass removes its pick, so the list shrinks from eight to four entries and no
            // protectron spawns twice.
            for (int i = 0; i < 5; i++)
            {
                int selectedIndex = MersenneRandom.Random(0, protectrons.Count);
                NPCs protectron = protectrons[selectedIndex];
                // Remove drops the first equal entry; the listed values are distinct, so this
                // removes exactly the chosen one.
                protectrons.Remove(protectrons[selectedIndex]);
                NPCSpawner(protectron);
            }
        }
    }
}
