/*
 * Sets up the SQ_Master quest. Init sets the quest index, runs base initialisation, then looks up
 * this quest's own record. From the script attached to that record it takes two form IDs and keeps
 * them in two fields. The remaining overrides defer to the base class or do nothing.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using System.Diagnostics;
using global::Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Classes;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer
{
    public class SQ_Master : Quest.Base.QuestBase
    {
        /// <summary>
        /// Form ID from the SQ_Master_EBS_Header script property. It stays 0 if the record, its
        /// script adapter or that property is absent.
        /// </summary>
        private uint ebs_header;
        /// <summary>
        /// Form ID from the SQ_Master_EBS_Footer property, under the same rules as ebs_header.
        /// </summary>
        private uint ebs_footer;
        public override void Init(StoryManagerEventData eventData)
        {
            Logging.Write(LogLevel.Debug, "Server creating instance of QUST_000525B8- SQ_Master");
            QuestIndex = Quests.SQ_FalloutMain; //155
            base.Init(eventData);

            // QuestFormID is read only after base.Init has run. A missing record skips the
            // property scan entirely, leaving both fields at 0.
            ESM.Signatures.QUST master = WorldState.DataService.Get<ESM.Signatures.QUST>(QuestFormID);
            if (master != null)
            {
                ESM.SubSignatures.VMAD script = master.Virtualmachineadapter;
                if (script != null)
                {
                    foreach (ESM.SubSignatures.VMAD.ScriptStruct scriptStruct in script.Scripts)
                    {
                        // Only the script named sq_masterscript is inspected, and properties of
                        // any other attached script are ignored. If a property name appears more
                        // than once, the last one wins.
                        if (scriptStruct.Scriptname == "sq_masterscript")
                        {
                            foreach (ESM.SubSignatures.VMAD.VmadPropertyStruct prop in scriptStruct.Properties)
                            {
                                switch (prop.Propertyname)
                                {
                                    case "SQ_Master_EBS_Header":
                                        ebs_header = prop.Data.ObjectData.FormID; //inital EBS starter
                                        break;
                                    case "SQ_Master_EBS_Footer":
                                        ebs_footer = prop.Data.ObjectData.FormID; //final EBS footer
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }
        public override void Tick(float deltaTime) { base.Tick(deltaTime); }
        public override void ActorJoinQuest(AccountSession session)
        {
        }
        public override void QuestObjectives(QuestObjects objects, Actor actor) { }
        public override void QuestStages(QuestObjects objects, Actor actor) { }

        public override Quests GetQuestIndex() { return QuestIndex; }

        public override uint GetQuestFormID() { return QuestFormID; }
        public void EmergencyBroadcastSystem(World.Classes.Actor actor, uint ebsTopic)
        {
        }
    }
}
