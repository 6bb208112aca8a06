/*
 * Offers a static helper that tells one player's client to show or hide a bone object. It sends a
 * client script call named for this script with the method "Show" or "Hide", and a null bone sends
 * entity id 0. Init and Dispose do nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class QuestsP01B_LyingBone : ScriptBase
    {
        public QuestsP01B_LyingBone(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public static void SetVisible(WorldStateService world, Actor player, TesObject bone, bool visible)
        {
            ClientScriptCalls.Send(world, player, bone?.EntityId ?? 0, "Quests:P01B_Lying:Bone", visible ? "Show" : "Hide");
        }

        public override void Init()
        {
        }

        public override void Dispose()
        {
        }
    }
}
