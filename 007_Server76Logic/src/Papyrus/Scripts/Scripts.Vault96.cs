/*
 * Eight ScriptBase subclasses, each built from a VMAD record and a WorldStateService, whose Init
 * and three Run overloads do nothing but write a Debug log line the first time each is called for
 * that class. The once-only behaviour comes from four static bool flags per class, one per entry
 * point. The flags are shared by every instance of the same class but not between classes. The Run
 * messages name the script through ESMData.Scripts[0].Scriptname and identify the caller by
 * account, by object entity id in hex, or by actor entity id in hex. Dispose releases nothing, and
 * no class keeps state beyond its flags.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Answers all four ScriptBase entry points with at most one Debug log line each; every later
    /// call returns at once and leaves the session, object or actor passed in untouched.
    /// </summary>
    public class V96_1_QuantumParticleCellScript : ScriptBase
    {
        /// <summary>
        /// Checks and then sets _stubLoggedInit before logging, so only the first Init across all
        /// instances of this class writes. The message carries no script or object name because
        /// Init receives no arguments.
        /// </summary>
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// Per-account entry point. The first call logs the script name with the session's username
        /// and account id, and _stubLoggedRun then silences every later call, whichever session it
        /// comes from.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // Reads the first element of ESMData.Scripts and session.AccountInfo, so the VMAD
                // given to the constructor needs at least one script entry and the session needs
                // account info for this message to be built.
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        /// <summary>
        /// Object-only entry point with its own flag, _stubLoggedRun2, so an earlier per-account
        /// log does not silence this one.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // The entity id is written through ToHex, so the object appears by its hex id
                // rather than by name.
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        /// <summary>
        /// Actor-and-object entry point guarded by _stubLoggedRun3; only the actor's EntityId is
        /// put in the message, and the tesObject argument is not read.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        /// <summary>
        /// Left empty because the class holds no resources; the static flags are not touched, so
        /// disposing and recreating an instance does not bring the log lines back.
        /// </summary>
        public override void Dispose()
        {
        }
        /// <summary>
        /// Passes both arguments unchanged to ScriptBase; the ESMData that the Run messages read is
        /// reached through the base class, not through a field declared here.
        /// </summary>
        public V96_1_QuantumParticleCellScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// One flag per entry point, static so the once-only logging spans every instance of this
        /// class; they start false, are only ever set to true, and nothing shown resets them.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Same once-per-entry-point logging as the class above, with its own four static flags, so
    /// calls logged by another class never suppress the first log here.
    /// </summary>
    public class V96_1_VaultMissionPersonalQuestScript : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// The first per-account call logs; from then on the method returns without reading the
        /// session at all, so later calls no longer depend on AccountInfo being set.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionPersonalQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Declared separately from the flags of V96_1_QuantumParticleCellScript, because C# static
        /// fields belong to the class that declares them and are not shared across sibling
        /// subclasses of ScriptBase.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Another ScriptBase subclass with the identical pattern: four entry points, four static
    /// flags, one Debug line per entry point for the life of the loaded class.
    /// </summary>
    public class V96_1_VaultMissionQuestScript_Atrium : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        /// <summary>
        /// Only the first object-only call for this class is recorded, so a second object reaching
        /// this script leaves no trace in the log.
        /// </summary>
        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionQuestScript_Atrium(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Init, per-account Run, object Run and actor Run each keep their own flag here; for
        /// example, calling Init then the actor Run twice writes exactly two lines.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Follows the same pattern; because logging stops after the first call of each kind, the log
    /// alone cannot show how often this script is invoked.
    /// </summary>
    public class V96_1_VaultMissionQuestScript_Cryo : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        /// <summary>
        /// The actor argument is dereferenced only on the first call, while the flag is still
        /// false.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionQuestScript_Cryo(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Four flags scoped to this class; two instances of it share them, so the second
        /// instance's first call writes nothing.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Same logging pattern as its siblings; the lower-case class name is used as it stands, and
    /// the constructor below must match it exactly.
    /// </summary>
    public class v96_1_vaultmissionquestscript_engineer : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // As in every per-account Run here, the message is assembled only when
                // _stubLoggedRun is false, so the string formatting costs nothing after the first
                // call.
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public v96_1_vaultmissionquestscript_engineer(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Flags private to this class, separate from those of the other seven classes shown.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Identical structure again: each entry point logs once, Dispose is empty and the constructor
    /// forwards to ScriptBase.
    /// </summary>
    public class V96_1_VaultMissionQuestScript_Foyer : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionQuestScript_Foyer(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Static flags for this class only; after all four are set, every entry point of every
        /// instance here returns without any effect.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Same pattern; no method reads or changes the WorldStateService passed to the constructor
    /// beyond handing it to the base class.
    /// </summary>
    public class V96_1_VaultMissionQuestScript_Genetics : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                // The hex object id is the only caller detail logged here, since this overload
                // receives no session or actor.
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionQuestScript_Genetics(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Four once-only flags for this class, set on first use and never cleared by the code
        /// shown.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
    /// <summary>
    /// Last class with the same once-per-entry-point logging; its Init, three Run overloads and
    /// Dispose match the seven classes above line for line.
    /// </summary>
    public class V96_1_VaultMissionQuestScript_Main : ScriptBase
    {
        public override void Init()
        {
            if (!_stubLoggedInit)
            {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Debug, $"Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (!_stubLoggedRun)
            {
                _stubLoggedRun = true;
                // First per-account call for this class logs script name, username and account id;
                // further calls from any account are silent.
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for peer {session.AccountInfo.Username} ({session.AccountInfo.Id}) but method is not yet present.");
            }
        }

        public override void Run(TesObject tesObject)
        {
            if (!_stubLoggedRun2)
            {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for object {tesObject.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (!_stubLoggedRun3)
            {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Debug, $"Attempted to call {ESMData.Scripts[0].Scriptname} for actor {actor.EntityId.ToHex()} but method is yet present.");
            }
        }

        public override void Dispose()
        {
        }
        public V96_1_VaultMissionQuestScript_Main(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }


        /// <summary>
        /// Flags belonging to this class alone, so its first calls still log even after every other
        /// class here has already logged.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

    }
}
