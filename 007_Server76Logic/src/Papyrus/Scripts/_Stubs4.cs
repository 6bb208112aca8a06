/*
 * Five classes bind Papyrus script records to ScriptBase with one shared, logging-only shape. Each
 * Init and Run overload writes a single LogLevel.Stub message the first time it runs in any
 * instance of its class, then does nothing. The once-only behaviour rests on four static bool
 * fields per class, one per method. The fields are shared across instances and never reset,
 * including by Dispose. Run messages name the script from the first entry of ESMData.Scripts and
 * add either the session's username and account id or the hex entity id of the object or actor.
 * Constructors only hand the VMAD record and world state service to the base.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// The first Run(session, ...) call logs; a second call, even for a different session, finds
    /// the flag set and writes nothing.
    /// </summary>
    public class QUESTSBossRoomTestBRP_TrapRadiationScript : ScriptBase
    {
        /// <summary>
        /// Each flag guards exactly one method: Init, Run with a session, Run with an object, and
        /// Run with an actor. Setting one does not silence the others.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                // The flag is set before writing, so if Logging.Write throws, later calls still
                // stay silent.
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // This line needs ESMData.Scripts to have at least one entry and
                // session.AccountInfo to be non-null, or it throws. Because the flag is already
                // true, only the first call can reach it.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // tesObject is dereferenced only inside the guard. A null object therefore throws
                // on the first call, and later calls return quietly.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Nothing is released, and the static flags keep their values, so a new instance of this
        /// class will not log again.
        /// </summary>
        public override void Dispose()
        {
        }

        public QUESTSBossRoomTestBRP_TrapRadiationScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    /// <summary>
    /// Static fields belong to each class, so these flags are separate from the previous class's.
    /// Each class logs its own first calls independently.
    /// </summary>
    public class QuestsBossRoomTestOrganicTurret : ScriptBase
    {
        /// <summary>
        /// The fields default to false, so the first call of each method after the type loads is
        /// the one that logs.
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
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // The account is shown as "username (id)". With username u and id 7 the tail reads
                // "for peer u (7)".
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Leaves the flags untouched; logging stays off for methods already called.
        /// </summary>
        public override void Dispose()
        {
        }

        public QuestsBossRoomTestOrganicTurret(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    /// <summary>
    /// Same once-per-method logging. Which Papyrus name appears in the messages comes from the VMAD
    /// passed in, not from the class name.
    /// </summary>
    public class QuestsBS01_COMP_MedicAllyMedicScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Scripts[0] is the only script entry read, even if the record lists several.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // The actor must be non-null on the first call. After the flag is set, a null
                // actor no longer matters.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public QuestsBS01_COMP_MedicAllyMedicScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    /// <summary>
    /// Identical logging behaviour. Its four flags are independent of every other class here.
    /// </summary>
    public class QuestsBS01_InventionQuestScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                // The Init message carries no script or entity details, so it cannot tell which
                // instance triggered it.
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // EntityId is formatted with ToHex, so object ids appear in hex form in the log.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public QuestsBS01_InventionQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }

    /// <summary>
    /// Same pattern again. The constructor passes its arguments straight to ScriptBase.
    /// </summary>
    public class QuestsBS01_MQ02BS01_MQ02_EWSModuleRef : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Stub, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Runs once per class for all sessions. Later sessions calling this overload leave
                // no log trace.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                // As in the other overloads, the flag is set before the message, so a failing
                // write still counts as the one call.
                Logging.Write(LogLevel.Stub, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose()
        {
        }

        public QuestsBS01_MQ02BS01_MQ02_EWSModuleRef(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
