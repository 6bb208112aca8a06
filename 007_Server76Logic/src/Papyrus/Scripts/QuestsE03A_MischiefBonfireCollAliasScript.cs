using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// 5B coll-alias lighter (CK "OnActivate" resolution). Marks the bonfire lit and
    /// broadcasts the toggle so it runs on every client in range. Fires ONCE - the
    /// bonfire is locked against further activation once lit.
    /// FORM 0x00371ab5.
    /// </summary>
    public class QuestsE03A_MischiefBonfireCollAliasScript : Quests_DefaultProgressBarCollAliasOnActivate
    {
        public QuestsE03A_MischiefBonfireCollAliasScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override bool OnMemberActivated(IProgressBarHost host, Actor actor, TesObject member, uint reference)
        {
            // When the base check refuses, the bonfire stays activatable and unlit.
            if (!base.OnMemberActivated(host, actor, member, reference))
                return false;

            // Lock the campfire shut, then light it for everyone in range.
            member.CanActivate = false;
            // No session is passed, so every client in range of the fire sees it lit, not only the
            // presser.
            QuestsE03A_MischiefBonfireScript.Toggle(worldStateService, member, true);

            return true;
        }
    }
}
