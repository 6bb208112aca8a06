using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Server side of the bonfire's ToggleBonfire: sends the lit state to the clients as a
    /// script RMI call on the bonfire, either to one session or to everyone within
    /// 15000 units of the fire.
    /// </summary>
    public class QuestsE03A_MischiefBonfireScript : ScriptBase
    {
        public QuestsE03A_MischiefBonfireScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// The instance overrides do nothing. All the work is in the static Toggle, which needs no
        /// script instance.
        /// </summary>
        public override void Init() { }
        public override void Dispose() { }
        public override void Run(AccountSession session, TesObject tesObject) { }
        public override void Run(TesObject tesObject) { }
        public override void Run(Actor actor, TesObject tesObject) { }

        /// <summary>
        /// Unicast when a session is given: only the presser gets the lit echo.
        /// Broadcast to everyone in range without a session.
        /// </summary>
        public static void Toggle(WorldStateService world, TesObject fire, bool lit, AccountSession session = null)
        {
            // A null world or fire sends nothing and throws nothing.
            if (world == null || fire == null)
                return;

            var msg = MessageTransformer.New<ScriptRMIMsgToClient>(msg => msg.ScriptRMIMsg = new ScriptRMIMsg
            {
                m_entityId = fire.EntityId,
                m_scriptName = "Quests:E03A_Mischief:BonfireScript",
                m_functionName = "ToggleBonfire",
                paramValues = [new(5, lit)]
            });

            // With a session only that client is told. Other players nearby keep their old state
            // until a call without a session broadcasts to everyone within 15000 units.
            if (session != null)
                world.QueueService.Queue(session, msg);
            else
                world.QueueAllInRange(fire.Position, 15000f, msg, null, fire.EntityId);
        }
    }
}
