/*
 * Turns script records into server-side handlers, one class per script, each built from a VMAD
 * record and the shared WorldStateService passed on to ScriptBase. Most of these classes do no
 * game work: each entry point writes one warning the first time it is reached, and static flags
 * keep the log quiet after that. The three SURV cure classes do act. The addiction cure removes
 * the effects of a SPEL named by an object property and records a challenge stat. The disease
 * cures call Actor.CureTrackedDiseases on the target, either from a Run entry point or when an
 * effect starts.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System.Linq;
using System.Text.Json;

namespace Server76.Logic.Papyrus.Scripts {
    /// <summary>
    /// Every entry point only logs a warning and changes no world state, so calling it has no
    /// effect beyond the log.
    /// </summary>
    public class SuperMutantRaceScript : ScriptBase {
        /// <summary>
        /// These flags are static, so they are shared by all instances of this class. Each overload
        /// has its own flag, so the class writes at most four warnings for the life of the process,
        /// however many instances exist.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        /// <summary>
        /// The Init message carries no script name, so it reads the same for every class in this
        /// file.
        /// </summary>
        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// The script name comes from the first entry of ESMData.Scripts, and the peer is named by
        /// account username and id. Three calls from different sessions still give just one line,
        /// for the first caller.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        /// <summary>
        /// Object-only call. The object is named by its entity id in hex.
        /// </summary>
        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Only the actor's entity id is logged. The TesObject argument is ignored.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Nothing is held per instance, so there is nothing to release.
        /// </summary>
        public override void Dispose() {
        }

        /// <summary>
        /// All state lives in ScriptBase. ESMData there is what the log lines read the script name
        /// from.
        /// </summary>
        public SuperMutantRaceScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Same log-once pattern as SuperMutantRaceScript, with flags of its own, so warnings from one
    /// class never silence another.
    /// </summary>
    public class SupplyRunActivatorStateUpdate : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// The session's AccountInfo is read to name the peer, and the TesObject is ignored.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        /// <summary>
        /// The constructor only forwards the record and service to ScriptBase.
        /// </summary>
        public SupplyRunActivatorStateUpdate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Every entry point logs once and then returns at once.
    /// </summary>
    public class SupplyRunAmbientEWS : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        /// <summary>
        /// Only the first call across all instances logs. Later calls are an empty check of the
        /// static flag.
        /// </summary>
        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunAmbientEWS(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Four flags guard Init and the three Run overloads separately, so the first call to each is
    /// logged once.
    /// </summary>
    public class SupplyRunMaster : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// The log format has three slots: script name, username, and account id as a string.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunMaster(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// A log-once class. No override touches the actor, object or world state.
    /// </summary>
    public class SupplyRunMutationsBloodyExplosion : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// The log names the actor; the object argument is passed through unused.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunMutationsBloodyExplosion(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// A log-once class with its own static flags.
    /// </summary>
    public class SupplyRunMutationsFailsafeAddSpellOnEffectScript : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// Once _stubLoggedRun3 is set, this returns without reading ESMData or the actor.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunMutationsFailsafeAddSpellOnEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// A log-once class. Dispose and the constructor add nothing beyond ScriptBase.
    /// </summary>
    public class SupplyRunMutationsFreezingTouchFreezeEffect : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        /// <summary>
        /// Logs the object's hex entity id on the first call only.
        /// </summary>
        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunMutationsFreezingTouchFreezeEffect(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Log-once class. The static flags are shared by all of its instances.
    /// </summary>
    public class SupplyRunMutationsResilientImpactVFX : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// The actor's id is read only on the first call, while the flag is still false.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SupplyRunMutationsResilientImpactVFX(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Log-once class. Its methods leave addictions unchanged; SURV_CureAddictionEffectScript below
    /// is the class that removes them.
    /// </summary>
    public class SURV_AddictionScript : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        /// <summary>
        /// Peer-scoped call. It logs the account once and returns.
        /// </summary>
        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SURV_AddictionScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Log-once class with four static flags.
    /// </summary>
    public class SURV_CollectWaterPerkScript : ScriptBase {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public override void Init() {
            if (!_stubLoggedInit) {
                _stubLoggedInit = true;
                Logging.Write(LogLevel.Warn, "Init called but method is not yet present.");
            }
        }

        public override void Run(AccountSession session, TesObject tesObject) {
            if (!_stubLoggedRun) {
                _stubLoggedRun = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.", ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
            }
        }

        public override void Run(TesObject tesObject) {
            if (!_stubLoggedRun2) {
                _stubLoggedRun2 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
            }
        }

        /// <summary>
        /// The first actor call logs; every later call is skipped.
        /// </summary>
        public override void Run(Actor actor, TesObject tesObject) {
            if (!_stubLoggedRun3) {
                _stubLoggedRun3 = true;
                Logging.Write(LogLevel.Warn, "Attempted to call {0} for actor {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), actor.EntityId.ToHex());
            }
        }

        public override void Dispose() {
        }

        public SURV_CollectWaterPerkScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }
    
    /// <summary>
    /// Removes one addiction, named by the AddictionToCure property, from an actor. Both the
    /// session and the actor entry points go through Cure. This class does not override Init, so
    /// Init is whatever ScriptBase provides.
    /// </summary>
    public class SURV_CureAddictionEffectScript : ScriptBase {
        public override void Run(AccountSession session, TesObject tesObject) {
            // A null session gives a null target through the null-conditional, and Cure then
            // returns without effect.
            Cure(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject) {
            Cure(actor);
        }

        /// <summary>
        /// The effects are removed before the stat is recorded, and the stat is recorded only if
        /// the actor had one of the addiction's effects when the cure began.
        /// </summary>
        private void Cure(Actor target) {
            // A value of 0 is treated as "no addiction configured" and ends the cure before any
            // lookup.
            uint addictionId = GetObjectProperty("AddictionToCure");
            if (target == null || addictionId == 0)
                return;

            // The form id is looked up as a SPEL in the data service.
            SPEL addictionSpell = worldStateService.DataService.Get<SPEL>(addictionId);
            // This must be worked out before the removal below, which is meant to take these
            // effects off the actor; checking afterwards would miss them. A missing spell or
            // effect list gives null, and "== true" turns that into false. Example: a spell with
            // two effects, one of them in ActiveActorEffects, gives true.
            bool hadAddiction = addictionSpell?.Effects?.Effects?.Any(effect => target.ActiveActorEffects.ContainsKey(effect.Baseeffect)) == true;

            // This runs even when hadAddiction is false, so the call is made whether or not the
            // actor has the effects.
            worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(target, addictionId);
            // The stat goes only to session-bound actors that really had the addiction: a count of
            // 1 tagged with the addiction's form. If there is no ChallengeManager, the
            // null-conditional skips recording.
            if (hadAddiction && target.IsSessionBound)
                worldStateService.ChallengeManager?.RecordStat(target, "Addictions Cured", 1, ChallengeTarget.Form(addictionId));
        }

        /// <summary>
        /// The object-only entry point has no actor to cure, so it does nothing.
        /// </summary>
        public override void Run(TesObject tesObject) { }
        public override void Dispose() { }

        public SURV_CureAddictionEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }

    /// <summary>
    /// Clears every disease the actor tracks, for either a session's active actor or a given actor,
    /// and logs how many were removed.
    /// </summary>
    public class SURV_DiseaseCureAllEffectScript : ScriptBase {
        public override void Run(AccountSession session, TesObject tesObject) {
            // With a null session, the target is null, so Cure counts zero and logs nothing.
            Cure(session?.ActiveActor);
        }

        public override void Run(Actor actor, TesObject tesObject) {
            Cure(actor);
        }

        private void Cure(Actor target) {
            // CureTrackedDiseases returns the number removed. A null target falls back to 0
            // through the ?? operator.
            int cured = target?.CureTrackedDiseases() ?? 0;
            // The log is written only when something was cured, so an actor with no diseases
            // leaves no log line. Example: two diseases cured writes "cured 2 disease(s)" with the
            // hex entity id.
            if (cured > 0)
                Logging.Write(LogLevel.Warn, "SURV_DiseaseCureAllEffectScript: cured {0} disease(s) on {1}.", cured, target.EntityId.ToHex());
        }

        /// <summary>
        /// No actor is available from an object alone, so this entry point is empty.
        /// </summary>
        public override void Run(TesObject tesObject) { }
        public override void Dispose() { }

        public SURV_DiseaseCureAllEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) {
        }
    }

    /// <summary>
    /// Cures tracked diseases when a magic effect starts, not through Run. The host, caster,
    /// magnitude and duration are ignored.
    /// </summary>
    public class SURV_DiseaseCureEffectScript : ScriptBase {
        public override void OnEffectStart(Actor target, TesObject effectHost, Actor caster, float magnitude, uint duration) {
            // A null target is skipped, and the count of cured diseases is discarded, so nothing
            // is logged.
            target?.CureTrackedDiseases();
        }

        /// <summary>
        /// No per-instance state to release.
        /// </summary>
        public override void Dispose() { }
        public SURV_DiseaseCureEffectScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
    }
}
