/*
 * Scripted raid events for one vault, each class bound by its script name to placed objects. Most
 * classes extend VaultRaidScriptBase and override OnActivated or OnTriggerEnter. A handler returns
 * early unless FirstTime(source, 600) passes, then plays sounds, sends client calls, enables or
 * disables referenced objects and activates linked references, with later steps queued through
 * After at fixed second offsets. Vault79GearDoorExplosivesScript walks a chain of linked charges
 * with its own timers, and Vault79KillGhoulsScript marks nearby AI actors dead. The
 * ScriptBase-derived classes only write one log line per method.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    /// Runs the wall breach as two timed stages after the drill sound, so the visual swap lands
    /// about six seconds after activation.
    /// </summary>
    public class Vault79MotherlodeVaultWallScrip : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79MotherlodeVaultWallScrip";

        public Vault79MotherlodeVaultWallScrip(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        protected override void OnActivated(Actor actor, TesObject source)
        {
            // Every one-shot handler here passes the same 600 to FirstTime and stops when it
            // fails; code after this line must stay behind it, or a repeat activation replays the
            // whole sequence.
            if (!FirstTime(source, 600)) return;
            // Falls back to the activated object when DrillVaultWallSoundRef is unset or does not
            // resolve, so the sounds still play somewhere. The resolved object is captured by the
            // delayed action below.
            TesObject drill = Resolve(source, GetObjectProperty("DrillVaultWallSoundRef")) ?? source;
            PlaySound(drill, "sMotherlodeOverload");
            CallClient(source, "ClientCameraShake1");
            // Timeline: overload sound and first shake at 0 s, breach at 6 s, second collapse
            // sound at 8 s.
            After(6, () =>
            {
                PlaySound(drill, "sMotherlodeBustThroughWall");
                PlaySound(source, "sMineCollapse1");
                CallClient(source, "ClientCameraShake2");
                // The markers swap in pairs: the tunnel marker goes off while the crash and both
                // smoke markers come on. Keep the pairs together, or the old and new scenery can
                // show at once.
                SetPropertyEnabled(source, "MotherlodeTunnelEnableMarker", false);
                SetPropertyEnabled(source, "MotherlodeCrashEnableMarker", true);
                SetPropertyEnabled(source, "SmokeEnableMarker", true);
                SetPropertyEnabled(source, "SmokeEnableMarker2", true);
                // Collision is turned off in the same step that enables the motherlode object.
                SetEnabled(source, LinkedByProperty(source, "Vault79MotherlodeCollision"), false);
                SetEnabled(source, LinkedByProperty(source, "Vault79Motherlode"), true);
                // Builds LinkCustom01 to LinkCustom04. The format only works for one-digit i,
                // since i = 10 would give LinkCustom010.
                for (int i = 1; i <= 4; i++)
                    ActivateLinkedByProperty(actor, source, $"LinkCustom0{i}");
            });
            After(8, () => PlaySound(source, "sMineCollapse2"));
        }
    }

    public class Vault79MotherlodeTunnelScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79MotherlodeTunnelScript";

        public Vault79MotherlodeTunnelScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Unlike the wall script, only the second collapse sound is delayed; the enable marker and
        /// both links fire in the same call as the first shake.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            CallClient(source, "ClientCameraShake");
            // A missing or unresolved myCollapseMarker falls back to the activated object. Both
            // collapse sounds use the same resolved object, 1.5 s apart.
            TesObject collapse = Resolve(source, GetObjectProperty("myCollapseMarker")) ?? source;
            PlaySound(collapse, "sMineCollapse1");
            After(1.5, () => PlaySound(collapse, "sMineCollapse2"));
            SetPropertyEnabled(source, "ActorEnableMarker", true);
            ActivateLinkedByProperty(actor, source, "LinkCustom02");
            ActivateLinkedByProperty(actor, source, "LinkCustom03");
        }
    }

    public class Vault79MineCollapseScript : VaultRaidScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        protected override string ScriptName => "Vault79MineCollapseScript";

        public Vault79MineCollapseScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Trigger entry, not activation. Three guards run first: the actor must be session-bound,
        /// the trigger object must exist, and FirstTime must pass.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            // Comparing with != true also rejects a null actor, because a null-conditional result
            // of null is not true.
            if (actor?.IsSessionBound != true || tesObject == null || !FirstTime(tesObject, 600))
                return;

            // A non-zero myCollapseMarker is activated; at zero the trigger's first linked
            // reference (index 0) is used instead.
            uint markerId = GetObjectProperty("myCollapseMarker");
            ActivateAuthored(actor, tesObject, markerId != 0 ? markerId : Linked(tesObject, 0));
        }
    }

    public class Vault79SecurityTerminalScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79SecurityTerminalScript";

        public Vault79SecurityTerminalScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Has no FirstTime gate, so each activation fires LinkCustom01 to LinkCustom03 again.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            for (int i = 1; i <= 3; i++)
                ActivateLinkedByProperty(actor, source, $"LinkCustom0{i}");
        }
    }

    public class Vault79WendigoSceneScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79WendigoSceneScript";

        public Vault79WendigoSceneScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Enables the three actors right away, then builds up to the ambush over 2.5 s.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            SetPropertyEnabled(source, "Wendigo1", true);
            SetPropertyEnabled(source, "Ghoul1", true);
            SetPropertyEnabled(source, "Ghoul2", true);
            // Resolved once at activation; both eating sounds share this object.
            TesObject eat = Resolve(source, GetObjectProperty("WendigoEatMarker")) ?? source;
            PlaySound(eat, "WendigoEatingSound");
            PlaySound(eat, "WendigoEatingSound2");
            // Timeline: eating sounds at 0 s, ghoul noises at 1 s, screams and Shake at 2.5 s.
            After(1, () => { PlaySound(source, "GhoulNoise1"); PlaySound(source, "GhoulNoise2"); });
            After(2.5, () =>
            {
                // The ambush marker is resolved inside the delayed action, so the lookup happens
                // at 2.5 s and not at activation.
                TesObject amb = Resolve(source, GetObjectProperty("WendigoAmbushMarker")) ?? source;
                PlaySound(amb, "WendigoScream1");
                PlaySound(amb, "WendigoScream2");
                CallClient(source, "Shake");
            });
        }
    }

    public class Vault79WendigoFightScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79WendigoFightScript";

        public Vault79WendigoFightScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Screams go out every 0.8 s (0, 0.8, 1.6, 2.4 s). The four LinkCustom references are
        /// enabled together at the 1.6 s step.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            PlaySound(source, "SnallygasterScream");
            After(0.8, () => { PlaySound(source, "WendigoScream1"); CallClient(source, "Shake"); });
            After(1.6, () =>
            {
                PlaySound(source, "WendigoScream2");
                for (int i = 1; i <= 4; i++)
                    SetEnabled(source, LinkedByProperty(source, $"LinkCustom0{i}"), true);
            });
            After(2.4, () => PlaySound(source, "WendigoScream3"));
        }
    }

    public class Vault79KillGhoulsScript : VaultRaidScriptBase
    {
        public override TrapVolume ContactVolume => TrapVolume.Footprint;

        protected override string ScriptName => "Vault79KillGhoulsScript";

        public Vault79KillGhoulsScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Kills the alive AI actors tied to the trigger's partner reference. There is no FirstTime
        /// gate here, so only a disabled trigger object stops it from running on each entry.
        /// </summary>
        public override void OnTriggerEnter(Actor actor, TesObject tesObject)
        {
            if (actor?.IsSessionBound != true || tesObject == null || tesObject.Disabled)
                return;

            // The partner is the trigger's first linked reference; with none (0) nothing can
            // match, so the scan is skipped.
            uint partner = Linked(tesObject, 0);
            if (partner == 0)
                return;

            int killed = 0;
            // Each AI actor is scanned, and three filters decide whether it dies: alive, same
            // location as the trigger, and tied to the partner.
            foreach (Actor candidate in worldStateService.ActorManager.GetAIActors())
            {
                if (candidate == null || candidate.IsDead)
                    continue;
                if (candidate.LocationId != tesObject.LocationId)
                    continue;

                // Spawned actors are looked up by originalFormID when it is set, and otherwise by
                // their own EntityId. That id is then matched to the placed REFR record.
                uint formId = candidate.originalFormID != 0 ? candidate.originalFormID : candidate.EntityId;
                REFR candidateRecord = worldStateService.DataService.Get<REFR>(formId);
                // An actor matches when it is the partner itself, or when its REFR lists the
                // partner among its linked references. A missing record or link table counts as no
                // match.
                if (formId != partner && candidateRecord?.Linkedreferences?.Values.Contains(partner) != true)
                    continue;
                candidate.SetDead(ScriptName, false, true, false, false);
                killed++;
            }

            // Logs only when at least one actor was killed, so empty triggers stay quiet.
            if (killed > 0)
                Logging.Write(LogLevel.Info, "Vault79KillGhouls {0}: killed {1} linked actors", TypeHelpers.ToHex(tesObject.EntityId), killed);
        }
    }

    public class Vault79_MachineSoundScript : ScriptBase
    {
        /// <summary>
        /// The four flags are static, so they are shared by every instance of this class; each
        /// method logs at most once per process, whatever object calls it.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public Vault79_MachineSoundScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            // Sets the flag before logging, so later calls return at once.
            if (_stubLoggedInit) return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun) return;
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2) return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3) return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose() { }
    }

    public class Vault79_PlatformHelperScript : ScriptBase
    {
        /// <summary>
        /// Static like the other stub classes' flags: one log line per method for all instances.
        /// </summary>
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public Vault79_PlatformHelperScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            if (_stubLoggedInit) return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun) return;
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2) return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3) return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose() { }
    }

    public class Vault79GearDoorExplosivesScript : VaultRaidScriptBase
    {
        private const string Name = "Vault79GearDoorExplosivesScript";
        /// <summary>
        /// Delay between consecutive charges in the chain.
        /// </summary>
        private const double ChainStepSeconds = 0.25;

        protected override string ScriptName => Name;

        public Vault79GearDoorExplosivesScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Activation only starts the chain from the activated object. Detonate is public static,
        /// so it can also be called without an instance.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source) =>
            Detonate(worldStateService, source);

        /// <summary>Walks the explosive's own linked-reference chain
        /// (charge → charge), scheduling each charge's explosion effect
        /// and shake at 0.25 s steps.
        /// </summary>
        public static void Detonate(WorldStateService world, TesObject first)
        {
            // Nothing to schedule without a world or a starting charge.
            if (world == null || first == null) return;
            // Tracks the charges already visited. A chain that loops back to an earlier charge
            // stops there instead of scheduling forever.
            HashSet<uint> seen = new HashSet<uint>();
            TesObject cur = first;
            double offset = 0;
            // Three conditions end the walk: the next link does not resolve (null), the charge was
            // already visited (Add returns false), or the 65th distinct charge is reached (Count
            // is 65 after Add). At most 64 charges are scheduled.
            while (cur != null && seen.Add(cur.EntityId) && seen.Count <= 64)
            {
                // Copies cur into a variable scoped to this iteration. The lambda would otherwise
                // capture the shared cur, which has moved on by the time the timer fires.
                TesObject charge = cur;
                // The first charge gets offset 0, raised to 0.05 s by Math.Max; later ones get
                // 0.25, 0.5, 0.75 s and so on. Three charges fire at 0.05, 0.25 and 0.5 s.
                world.TimerService.CreateTimer(Math.Max(0.05, offset), _ =>
                {
                    // Both client calls go to PresentationRange around the charge, not to the
                    // activating actor alone.
                    ClientScriptCalls.Broadcast(world, charge, Name, "PlaceExplosionEffect", PresentationRange);
                    ClientScriptCalls.Broadcast(world, charge, Name, "Shake", PresentationRange);
                }, false, true, false, 0);
                offset += ChainStepSeconds;
                // Follows link index 0 of the current charge to the next charge; a zero or
                // unresolvable link ends the loop.
                cur = ClientScriptCalls.Resolve(world, cur, ClientScriptCalls.LinkedRef(world, cur, 0));
            }
            // Logs the size of the visited set once all timers are queued, before any of them
            // fires.
            Logging.Write(LogLevel.Info, "Vault79GearDoorExplosives: detonated {0} charges from {1}", seen.Count,
                TypeHelpers.ToHex(first.EntityId));
        }
    }

    public class Vault79ReactorDoorOpenScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79ReactorDoorOpenScript";

        public Vault79ReactorDoorOpenScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Banging and the first ghoul noise play at 0 s, the second ghoul noise at 1.5 s, and the
        /// door opening with all enables at 3 s.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            // myDoorDummy is used twice: as the sound source here, and as the object activated at
            // 3 s.
            TesObject door = Resolve(source, GetObjectProperty("myDoorDummy")) ?? source;
            PlaySound(door, "sBangingOnDoor");
            PlaySound(Resolve(source, GetObjectProperty("myGhoulSoundMarker")) ?? source, "sGhoulNoise");
            After(1.5, () => PlaySound(Resolve(source, GetObjectProperty("myGhoulSound2Marker")) ?? source, "sGhoulNoise"));
            After(3, () =>
            {
                // The klaxon is activated before the door, and both run before the actor and boss
                // markers are enabled, all within the same 3 s step.
                ActivateAuthored(actor, source, GetObjectProperty("myKlaxonDummy"));
                ActivateAuthored(actor, source, GetObjectProperty("myDoorDummy"));
                SetPropertyEnabled(source, "myActorEnableMarker", true);
                SetPropertyEnabled(source, "myBossEnableMarker", true);
                SetPropertyEnabled(source, "myBossEnableLegendaryMarker", true);
                ActivateLinkedByProperty(actor, source, "LinkCustom01");
            });
        }
    }

    public class Vault79ReactorSecurityActivateScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79ReactorSecurityActivateScript";

        public Vault79ReactorSecurityActivateScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Has no FirstTime gate; every activation fires LinkCustom01 to LinkCustom08. Adding a
        /// ninth link still formats correctly, but a tenth would produce LinkCustom010.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            for (int i = 1; i <= 8; i++)
                ActivateLinkedByProperty(actor, source, $"LinkCustom0{i}");
        }
    }

    public class Vault79KnifeClimbScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public Vault79KnifeClimbScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            if (_stubLoggedInit) return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun) return;
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2) return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3) return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose() { }
    }

    public class Vault79MotherlodeDustScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public Vault79MotherlodeDustScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            if (_stubLoggedInit) return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun) return;
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2) return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3) return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose() { }
    }

    public class Vault79ReactorVentilationScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79ReactorVentilationScript";

        public Vault79ReactorVentilationScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Switches the room to the fan-on state in one step, with no delayed actions.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            // Both fan sounds play from the resolved sound reference, or from the activated object
            // when none resolves.
            TesObject fan = Resolve(source, GetObjectProperty("myFanOnSoundRef")) ?? source;
            PlaySound(fan, "myFanOnSound2");
            PlaySound(fan, "myFanOnSound");
            // The trigger pairs are set opposite each other: the fan-on and kill triggers come on,
            // the fan-off and radiation-disable triggers go off.
            SetPropertyEnabled(source, "myFanOnEnableTrigger", true);
            SetPropertyEnabled(source, "myFanOffEnableTrigger", false);
            SetPropertyEnabled(source, "myRadDisableTrigger", false);
            SetPropertyEnabled(source, "myKillTrigger", true);
            // Door, klaxon and security dummies are activated in this order, after the trigger
            // states are set.
            ActivateAuthored(actor, source, GetObjectProperty("myDoorDummy"));
            ActivateAuthored(actor, source, GetObjectProperty("myKlaxonDummy"));
            ActivateAuthored(actor, source, GetObjectProperty("mySecurityDummy"));
        }
    }

    public class Vault79_SentryBotPodScript : VaultRaidScriptBase
    {
        protected override string ScriptName => "Vault79_SentryBotPodScript";

        public Vault79_SentryBotPodScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Linked references are found by the keyword properties here, not by object properties.
        /// The pod runs as a 3.5 s sequence.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            if (!FirstTime(source, 600)) return;
            // The sound marker is resolved through its keyword link, with the activated object as
            // fallback; all three pod sounds use it.
            TesObject sound = Resolve(source, LinkedByProperty(source, "Vault79_SentryPodSoundMarker_Keyword")) ?? source;
            // The klaxon marker is enabled before it is activated, so the activation reaches an
            // enabled object.
            SetEnabled(source, LinkedByProperty(source, "Vault79_KlaxonMarker_Keyword"), true);
            ActivateLinkedByProperty(actor, source, "Vault79_KlaxonMarker_Keyword");
            PlaySound(sound, "SentryPodSoundStart");
            ActivateLinkedByProperty(actor, source, "Vault79_SentryPodDoor_Keyword");
            // Timeline: start sound, klaxon and door at 0 s; middle sound and steam at 1.5 s; end
            // sound, sentry bot enable and helper activations at 3.5 s.
            After(1.5, () =>
            {
                PlaySound(sound, "SentryPodSoundMiddle");
                SetEnabled(source, LinkedByProperty(source, "Vault79_SteamEnableMarker_Keyword"), true);
            });
            After(3.5, () =>
            {
                PlaySound(sound, "SentryPodSoundEnd");
                // The bot is enabled in the same step that activates the pod helper and sentry
                // activator, after the end sound is queued.
                SetEnabled(source, LinkedByProperty(source, "Vault79_SentryBot_Keyword"), true);
                ActivateLinkedByProperty(actor, source, "Vault79_PodHelper_Keyword");
                ActivateLinkedByProperty(actor, source, "Vault79_SentryActivator_Keyword");
            });
        }
    }

    public class Vault79SentryBotDeathScript : ScriptBase
    {
        private static bool _stubLoggedInit;
        private static bool _stubLoggedRun;
        private static bool _stubLoggedRun2;
        private static bool _stubLoggedRun3;

        public Vault79SentryBotDeathScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        public override void Init()
        {
            if (_stubLoggedInit) return;
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Unimplemented, "Init called but method is not yet present.");
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            if (_stubLoggedRun) return;
            _stubLoggedRun = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for peer {1} ({2}) but method is not yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), session.AccountInfo.Username, session.AccountInfo.Id.ToString());
        }

        public override void Run(TesObject tesObject)
        {
            if (_stubLoggedRun2) return;
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for object {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(tesObject.EntityId));
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            if (_stubLoggedRun3) return;
            _stubLoggedRun3 = true;
            Logging.Write(LogLevel.Unimplemented, "Attempted to call {0} for actor {1} but method is yet present.",
                ESMData.Scripts[0].Scriptname.ToString(), TypeHelpers.ToHex(actor.EntityId));
        }

        public override void Dispose() { }
    }

    public class Vault79RaRaVentSoundScript : VaultRaidScriptBase
    {
        /// <summary>
        /// Holds the last play time per entity id. Static, so it is shared by every instance of the
        /// script; ConcurrentDictionary allows reads and writes from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, DateTime> lastPlayed =
            new ConcurrentDictionary<uint, DateTime>();

        protected override string ScriptName => "Vault79RaRaVentSoundScript";

        public Vault79RaRaVentSoundScript(VMAD esmData, WorldStateService worldStateService)
            : base(esmData, worldStateService)
        {
        }

        /// <summary>
        /// Throttles replays per object to one every 2 s, then schedules the optional dust, knife
        /// and bug-kill effects from the script's properties.
        /// </summary>
        protected override void OnActivated(Actor actor, TesObject source)
        {
            DateTime now = DateTime.UtcNow;
            // Activations at 0, 1.5 and 2.1 s: the one at 1.5 s is dropped and leaves the stored
            // time at 0, so the one at 2.1 s plays (2.1 − 0 ≥ 2).
            if (lastPlayed.TryGetValue(source.EntityId, out DateTime prev)
                && (now - prev).TotalSeconds < 2)
                return;
            // The time is stored before anything plays, so an activation that arrives while
            // effects are still queued is throttled too.
            lastPlayed[source.EntityId] = now;
            PlaySound(source, "mySound");
            // With no keyword link (0) the dust step is skipped entirely.
            uint dust = LinkedByProperty(source, "RaRaDustFXKeyword");
            if (dust != 0)
            {
                // The delay comes from DustDelayTimerLength, 0.7 s when the property is absent.
                After(GetFloatProperty("DustDelayTimerLength", 0.7f), () =>
                    ActivateAuthored(actor, source, dust));
            }
            // Either knife property being non-zero schedules both sounds together, after
            // KnifeDelayTimerLength (default 0.2 s).
            if (GetObjectProperty("myKnifeSound") != 0 || GetObjectProperty("myKnifeVSFleshSound") != 0)
            {
                After(GetFloatProperty("KnifeDelayTimerLength", 0.2f), () =>
                {
                    PlaySound(source, "myKnifeSound");
                    PlaySound(source, "myKnifeVSFleshSound");
                });
            }
            // The marker id is read before the lambda, so the closure captures this value. At 0.1
            // s by default, the bug-kill sound plays at the resolved marker, or at the vent itself
            // when the marker does not resolve.
            uint bugMarker = GetObjectProperty("myBugKillMarker");
            if (GetObjectProperty("myBugKillSound") != 0)
            {
                After(GetFloatProperty("BugKillDelayTimerLength", 0.1f), () =>
                    PlaySound(Resolve(source, bugMarker) ?? source, "myBugKillSound"));
            }
        }
    }
}
