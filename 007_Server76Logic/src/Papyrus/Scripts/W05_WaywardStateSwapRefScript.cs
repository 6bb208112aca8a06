/*
 * Decides, per player, whether a placed object bound to this script should be shown, and tells
 * that player's client. AnswerStateCheck maps the entity to its authored REFR and reads
 * StateIndex, MaintainPresenceAfterStageSet, MaintainStateValue, ToggleOnTimer and a form property
 * from that REFR's script data. It compares them with the actor's display value for that form,
 * then queues an UpdateClientEnableState call to the client. Init and the three Run overloads each
 * log one error on their first call and do nothing else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_WaywardStateSwapRefScript : ScriptBase
    {
        /// <summary>
        /// These are static once-only log flags, shared across all instances.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Error, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Error, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        internal static void AnswerStateCheck(WorldStateService world, AccountSession session, uint entityId)
        {
            Actor actor = session?.ActiveActor;
            if (actor == null)
            {
                return;
            }

            // A tracked object's nonzero originalFormID names the authored REFR. An untracked
            // entity, or a zero value, falls back to entityId itself.
            uint refrFormId = world.ObjectManager[entityId]?.originalFormID is { } originalFormID && originalFormID != 0
                ? originalFormID
                : entityId;

            ESM.Signatures.REFR refr = world.DataService.Get<ESM.Signatures.REFR>(refrFormId);
            // The script name, and the property names below, are matched ignoring case. If no
            // script matches, every property is null and every value keeps its default.
            var script = refr?.Virtualmachineadapter?.Scripts?.FirstOrDefault(s =>
                string.Equals(s.Scriptname, nameof(W05_WaywardStateSwapRefScript), StringComparison.OrdinalIgnoreCase));
            VMAD.VmadPropertyStruct FindProperty(string name)
                => script?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase));

            VMAD.VmadPropertyStruct stateProperty = FindProperty("StateIndex");
            // A property that is present but has the wrong type counts as absent, so StateIndex
            // falls back to -1, which never matches.
            int stateIndex = stateProperty != null && stateProperty.Propertytype == VMADType.INT ? stateProperty.Data.Int32Data : -1;

            VMAD.VmadPropertyStruct maintainProperty = FindProperty("MaintainPresenceAfterStageSet");
            bool maintain = maintainProperty != null && maintainProperty.Propertytype == VMADType.BOOL && maintainProperty.Data.BooleanData;

            VMAD.VmadPropertyStruct maintainValueProperty = FindProperty("MaintainStateValue");
            float maintainValue = maintainValueProperty != null && maintainValueProperty.Propertytype == VMADType.FLOAT ? maintainValueProperty.Data.FloatData : -1f;

            VMAD.VmadPropertyStruct toggleProperty = FindProperty("ToggleOnTimer");
            float toggle = toggleProperty != null && toggleProperty.Propertytype == VMADType.FLOAT ? toggleProperty.Data.FloatData : -1f;

            uint buildIndexFormId = FindProperty("W05_MQ_004P_ChangeWaywardStates")?.Data?.ObjectData?.FormID ?? 0;
            // Without the form property, or with no display value tracked for it, value is 0.
            float value = buildIndexFormId != 0 && actor.TryGetDisplayValue(buildIndexFormId, out float tracked) ? tracked : 0f;

            // Examples: StateIndex 2 with value 2 enables. StateIndex 1 with maintain true,
            // MaintainStateValue 1 and value 3 enables through the maintain branch. StateIndex -1
            // with maintain false always disables.
            bool enable = (stateIndex >= 0 && value == stateIndex)
                || (maintain && maintainValue >= 0f && value >= maintainValue);

            // The reply goes only to the asking session and carries the passed entityId, not
            // refrFormId. Its parameters are enable as BOOL, then toggle and value as FLOAT, in
            // that order.
            world.QueueService.Queue(session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
            {
                item.ScriptRMIMsg = new ScriptRMIMsg
                {
                    m_scriptName = nameof(W05_WaywardStateSwapRefScript),
                    m_functionName = "UpdateClientEnableState",
                    m_entityId = entityId,
                    paramValues = new List<Tuple<byte, object>>
                    {
                        new Tuple<byte, object>((byte)VMADType.BOOL, enable),
                        new Tuple<byte, object>((byte)VMADType.FLOAT, toggle),
                        new Tuple<byte, object>((byte)VMADType.FLOAT, value)
                    }
                };
            }));

            Logging.Write(LogLevel.Info, "W05_WaywardStateSwapRefScript: {0} state {1} vs player {2:X8} value {3} -> {4}",
                refrFormId.ToHex(), stateIndex, actor.EntityId, value, enable ? "enable" : "disable");
        }

        public W05_WaywardStateSwapRefScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
