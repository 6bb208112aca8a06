using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    ///     The Encryptid battle (QUESTSE01B_EncryptidQuestScript): a shielded Assaultron boss and pylons that each
    ///     need a player as conduit.
    ///     <para>
    ///         The host drives the fight and calls in here. Three roles are played from native code:
    ///     </para>
    ///     <list type="bullet">
    ///         <item>
    ///             <b>The boss</b> (QUESTSE01B_EncryptidAssaultronBossScript): it gets the boss perk, hunts the players,
    ///             and is shielded by the assaultronStealthSpell effect until the pylons drop the shield.
    ///         </item>
    ///         <item>
    ///             <b>Each pylon computer</b> (QUESTSE01B_EncryptidPylonScript): activating an unmanned pylon makes the
    ///             player its conduit; conduits take periodic damage from the boss.
    ///         </item>
    ///         <item>
    ///             <b>Shield gating and phase changes</b> (QUESTSE01B_EncryptidPlayerScript): once every pylon is manned
    ///             the shield drops; below the wave 2 health fraction it comes back up once, the pylons reset and the
    ///             second wave starts.
    ///         </item>
    ///     </list>
    /// </summary>
    public class QuestsE01B_EncryptidQuestScript: ScriptBase
    {
        //the pylons and how each one is driven (PylonData)
        private sealed class Pylon
        {
            public uint                ComputerAlias;
            public uint                ModelAlias;
            public uint                PlayerAlias;
            public short               NotActivatedObjective;
            public short               ActivatedObjective;
            //who is conduiting this pylon right now (0 → none)
            public uint                Conduit;
        }


        /// <summary>
        /// Filled once by the constructor from PylonData, in entry order. The list never changes
        /// size afterwards; only each pylon's Conduit changes, and 0 there means unmanned.
        /// </summary>
        private readonly List<Pylon> pylons;

        private bool                                             pylonsAvailable;  //the pylons can be activated
        private bool                                             shieldDown;       //all conduits manned: the boss is vulnerable
        private bool                                             rearmed;          //wave 2 has raised the shield again
        /// <summary>
        /// Delay before the stealth effect goes on. The timer checks shieldDown when it fires, so a
        /// shield dropped inside these two seconds is not re-stealthed.
        /// </summary>
        private const  double                                    StealthDelaySeconds = 2.0;

        private QuestsE01B_EncryptidPlayerScript                    playerScript;
        private QuestsE01B_EncryptidPylonScript                     pylonScript;
        private QuestsE01B_EncryptidAssaultronBossScript            bossScript;


        public override void Init()
        {
        }

        public override void Run(AccountSession session, TesObject tesObject)
        {
            return;
        }

        public override void Run(TesObject tesObject)
        {
            return;
        }

        public override void Run(Actor actor, TesObject tesObject)
        {
            return;
        }

        public override void Dispose()
        {
        }


        public QuestsE01B_EncryptidQuestScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
            pylons = ReadPylonData();
        }
        
        
        
        

        /// <summary>
        ///     Reads the pylon/player links from PylonData (alias ids and objective indices).
        ///     Missing fields stay 0.
        /// </summary>
        private List<Pylon> ReadPylonData()
        {
            var list = new List<Pylon>();

            // The first property named PylonData in any script wins, matched case-insensitively.
            // If there is none, the list is empty, no computer ever matches a pylon and
            // TryActivatePylon always returns false.
            var pylonData = ESMData?.Scripts?.SelectMany(
                     script => script.Properties ?? new List<VMAD.VmadPropertyStruct>())
               .FirstOrDefault(p => string.Equals(p.Propertyname, "PylonData", StringComparison.OrdinalIgnoreCase));

            foreach (var entry in pylonData?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>())
            {
                var pylon = new Pylon();

                foreach (var property in entry.Properties ?? new List<VMAD.VmadPropertyStruct>())
                {
                    // A missing or negative alias becomes 0 instead of wrapping to a huge uint.
                    // For example, -1 becomes Max(0, -1) = 0.
                    var index = (uint) Math.Max(0, (int)(property.Data?.ObjectData?.Alias ?? -1));

                    // Field names here are matched case-sensitively, unlike the PylonData lookup.
                    // Unknown names are ignored.
                    switch (property.Propertyname)
                    {
                        case "PylonAlias":                      pylon.ComputerAlias      = index;   break;
                        case "PylonModelAlias":                 pylon.ModelAlias         = index;   break;
                        case "PylonPlayer":                     pylon.PlayerAlias        = index;   break;
                        case "PylonNotActivatedObjectiveIndex": pylon.NotActivatedObjective = (short) (property.Data?.Int32Data ?? 0); break;
                        case "PylonActivatedObjectiveIndex":    pylon.ActivatedObjective    = (short) (property.Data?.Int32Data ?? 0); break;
                    }
                }

                // An entry is added even when every field is missing, so such a pylon still has to
                // be manned before the shield can drop.
                list.Add(pylon);
            }

            return list;
        }


        /// <summary>The boss is spawning (the host calls this as it creates the boss).</summary>
        public void OnAssaultronSpawned(IEncryptidHost host)
        {
            var boss = host.Assaultron;

            if (boss == null)
                return;

            //the quest's boss perk
            uint perk = GetObjectProperty("AssaultronDamagePerk");

            // 0 means the property is absent, so no perk is applied.
            if (perk != 0)
                worldStateService.PerkHandler.ApplyPerk(boss, perk);

            //the shield is up until the pylons say otherwise
            SetShield(boss, true);

            // Boss returns null only for a null boss, which was already ruled out above.
            Boss(boss)?.Hunt(boss, host.Players);
        }



        //the boss's shield: the assaultronStealthSpell effect while it is up; dropping it makes the boss vulnerable
        private void SetShield(Actor boss, bool up)
        {
            if (boss == null)
                return;
            
            uint stealth  = GetObjectProperty("assaultronStealthSpell");

            if (stealth != 0)
            {
                if (up)
                {
                    // After a short delay the stealth effect is applied at magnitude 1, unless the shield has come down meanwhile.
                    
                    worldStateService.TimerService.CreateTimer(StealthDelaySeconds, (timerEntityId) =>
                    {
                        if (!boss.IsDead && !boss.Deleted && !shieldDown)
                            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(boss, stealth, null, 1.0f, 0);
                    }, false, true, false, 0);
                }
                else
                    worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(boss, stealth);
            }

            // Vulnerability switches at once, even when the stealth property is 0. Only the
            // stealth effect waits for the delay.
            Boss(boss)?.SetVulnerable(boss, !up);
        }



        /// <summary>
        ///     The pylon computers open, the first wave starts and the pylon objectives come up.
        /// </summary>
        public void OnPylonsAvailable(IEncryptidHost host)
        {
            // Repeated calls do nothing, so wave 1 and the objectives are not started twice.
            if (pylonsAvailable)
                return;

            pylonsAvailable = true;

            ShowAll(host, GetObjectProperty("E01B_Encryptid_Message_PylonsReady"));

            host.StartWave("Eyebombs Only");

            host.DisplayObjective(25);  //the shield objective

            //every pylon still needs a conduit
            foreach (var pylon in pylons)
                host.DisplayObjective(pylon.NotActivatedObjective);
        }



        /// <summary>
        ///     Activating a pylon computer (QUESTSE01B_EncryptidPylonScript): an unmanned pylon makes this player its conduit.
        ///     Returns false when the object is no pylon of this encounter or there is no player.
        /// </summary>
        public bool TryActivatePylon(IEncryptidHost host, Actor player, TesObject computer)
        {
            //match the activated computer to its pylon by reference
            uint reference = computer == null ? 0 : (computer.originalFormID != 0 ? computer.originalFormID : computer.EntityId);

            // A null computer gives reference 0. The originalFormID is preferred and the EntityId
            // is used only when it is 0.
            var pylon = pylons.FirstOrDefault(p => host.ForcedRef(p.ComputerAlias) == reference);

            // False only for a non-pylon or a missing player. Every other refusal returns true, so
            // the caller treats the activation as handled.
            if (pylon == null || player == null)
                return false;

            //"Player can't activate if Quest has finished or this pylon is already being channeled"
            if (!pylonsAvailable || shieldDown || pylon.Conduit != 0)
                return true;

            // Set before the All check below, so this pylon already counts as manned there.
            pylon.Conduit = player.EntityId;
            host.FillAlias(pylon.PlayerAlias, player.EntityId);

            host.CompleteObjective(pylon.NotActivatedObjective);
            host.DisplayObjective(pylon.ActivatedObjective);

            SetConduit(host, pylon, player, true);

            Logging.Write(LogLevel.DEBUG, "E01B_Encryptid: player {0} is the conduit for pylon alias {1}", player.EntityId.ToHex(), pylon.ComputerAlias);

            //all pylons are manned: the shield goes down
            if (pylons.All(p => p.Conduit != 0))
                DropShield(host);

            return true;
        }



        /// <summary>
        ///     The encounter's periodic work: damage to the conduits, conduits dying, the boss hunting, and the shield
        ///     coming back up for wave 2.
        /// </summary>
        public void Tick(IEncryptidHost host)
        {
            //the conduit's hit: PylonConduitSpellDamage, 10 by default
            float pylonDamage = GetFloatProperty("PylonConduitSpellDamage", GetIntProperty("PylonConduitSpellDamage", 10));


            // Nothing stops one player from manning two pylons, so Distinct keeps them to one hit
            // per tick.
            foreach (uint conduitId in pylons.Where(p => p.Conduit != 0).Select(p => p.Conduit).Distinct())
            {
                var player = host.Players.FirstOrDefault(p => p.EntityId == conduitId);

                // Conduits that are missing from Players or dead take no damage here; the next
                // loop unplugs them.
                if (player != null && !player.IsDead)
                    player.ApplyDamage(pylonDamage, host.Assaultron, 0f, 1, false, null, ArmorInfoManager.DamageTypeEnergy, null, false, false);
            }
            
            
            
            

            //a conduit who died or left comes unplugged
            foreach (var pylon in pylons.Where(p => p.Conduit != 0).ToList())
            {
                var player = host.Players.FirstOrDefault(p => p.EntityId == pylon.Conduit);

                if (player == null || player.IsDead)
                {
                    // With the shield down, a lost conduit only completes its objective and the
                    // shield stays down. Before that, the pylon is released so someone can take it
                    // again.
                    if (shieldDown)
                        EndConduit(host, pylon, player);
                    else
                        ReleaseConduit(host, pylon, player);
                }
            }

            var boss = host.Assaultron;

            Boss(boss)?.Hunt(boss, host.Players);

            //wave 2: once the boss drops to the health fraction while its shield is down, the shield comes back up (only once)
            float threshold = GetFloatProperty("Wave2HealthPercentage", 0.5f);

            // rearmed makes this one-shot. For example, with the default 0.5 and a base health of
            // 1000, it triggers at 500 HP or less. A boss whose health is unknown reads as 1 and
            // never triggers it.
            if (shieldDown && !rearmed && boss != null && !boss.IsDead && HealthFraction(boss) <= threshold)
                RaiseShield(host);
        }



        /// <summary>
        ///     All conduits are manned: the boss's shield comes down and it takes damage.
        /// </summary>
        private void DropShield(IEncryptidHost host)
        {
            // Set before SetShield so that any stealth timer still pending sees it and skips the
            // effect.
            shieldDown = true;

            var boss = host.Assaultron;

            SetShield(boss, false);

            if (boss != null)
            {
                uint explosion = GetObjectProperty("AssaultronVulnerableExplosion");

                if (explosion != 0)
                    worldStateService.CreateExplosion(boss.EntityId, boss.LocationId, explosion, boss.Position);
            }

            ShowAll(host, GetObjectProperty("E01B_Encryptid_Message_Vulnerable"));

            host.CompleteObjective(25);     //the shield objective
            host.DisplayObjective(30);      //get the Assaultron down
            Logging.Write(LogLevel.DEBUG, "E01B_Encryptid: all pylons manned — the Assaultron's shield is down");
        }



        /// <summary>
        ///     Below the wave 2 health fraction: the shield comes back up, the pylons reset and the second wave starts.
        /// </summary>
        private void RaiseShield(IEncryptidHost host)
        {
            // rearmed is set first so Tick cannot trigger wave 2 again. shieldDown is cleared
            // before SetShield so the delayed stealth effect is applied.
            rearmed     = true;
            shieldDown  = false;

            var boss = host.Assaultron;

            SetShield(boss, true);

            host.HideObjective(30);
            host.DisplayObjective(25);

            // Every pylon goes back to unmanned with its not-activated objective shown again. This
            // includes pylons whose conduit ended while the shield was down.
            foreach (var pylon in pylons)
                ReleaseConduit(host, pylon, host.Players.FirstOrDefault(p => p.EntityId == pylon.Conduit));

            host.StartWave("Gutsy Only");

            Logging.Write(LogLevel.DEBUG, "E01B_Encryptid: Assaultron re-shielded at {0:P0} — pylons reset", GetFloatProperty("Wave2HealthPercentage", 0.5f));
        }

        //current health as a fraction of base health (1 when unknown)
        private static float HealthFraction(Actor actor)
        {
            var core = actor.GetComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>();

            // For example, 250 current HP out of 1000 base gives 0.25. A missing component or a
            // base of 0 or less gives 1.
            return core == null || core.BaseHealth <= 0 ? 1.0f : actor.GetCurrentHP() / core.BaseHealth;
        }


        //A conduit is lost while the shield is down: the pylon's objective completes
        //Same code as ReleaseConduit but forgoes the reset steps
        private void EndConduit(IEncryptidHost host, Pylon pylon, Actor player)
        {
            if (player != null)
                SetConduit(host, pylon, player, false);
            else
                Pylons(host)?.SetActive(host.ForcedRef(pylon.ModelAlias), false);

            pylon.Conduit = 0;

            // Conduit is now 0, but TryActivatePylon refuses activation while shieldDown is set.
            // The PlayerAlias also stays filled, so this pylon cannot be retaken until RaiseShield
            // or Reset.
            host.CompleteObjective(pylon.ActivatedObjective);
        }



        /// <summary>A conduit comes unplugged so the pylon can be taken again.</summary>
        private void ReleaseConduit(IEncryptidHost host, Pylon pylon, Actor player)
        {
            if (player != null)
                SetConduit(host, pylon, player, false);
            else
                Pylons(host)?.SetActive(host.ForcedRef(pylon.ModelAlias), false);

            pylon.Conduit = 0;

            // Filling the alias with 0 clears it for the next conduit.
            host.FillAlias(pylon.PlayerAlias, 0);

            host.HideObjective(pylon.ActivatedObjective);
            host.DisplayObjective(pylon.NotActivatedObjective);
        }



        /// <summary>
        ///     The conduit's part: the player gets or loses the conduit perk and spell, and the pylon model is switched
        ///     on or off.
        /// </summary>
        private void SetConduit(IEncryptidHost host, Pylon pylon, Actor player, bool active)
        {
            // Each of the perk and spell steps is skipped when its property is 0. The player
            // script and the model switch always run.
            uint perk = GetObjectProperty("PlayerConduitPerk");

            if (perk != 0)
            {
                if (active)
                    worldStateService.PerkHandler.ApplyPerk(player, perk);
                else
                    worldStateService.PerkHandler.RemovePerk(player, perk);
            }

            uint spell = GetObjectProperty("E01B_Encryptid_PylonConduitSpell");

            if (spell != 0)
            {
                if (active)
                    worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(player, spell, null, 1.0f, 0);
                else
                    worldStateService.PerkHandler.RemoveMagicEffectsFromSPEL(player, spell);
            }

            PlayerScript.SetConduit(player, active);
            Pylons(host)?.SetActive(host.ForcedRef(pylon.ModelAlias), active);
        }



        /// <summary>The host calls this when the encounter is torn down; the conduits are released and the state cleared.</summary>
        public void Reset(IEncryptidHost host)
        {
            // Only manned pylons are released; objectives of unmanned pylons are left as they are.
            foreach (var pylon in pylons)
            {
                if (pylon.Conduit != 0)
                    ReleaseConduit(host, pylon, host.Players.FirstOrDefault(p => p.EntityId == pylon.Conduit));
            }

            // Clearing pylonsAvailable lets a later OnPylonsAvailable start wave 1 again.
            pylonsAvailable = shieldDown = rearmed = false;
        }



        private void ShowAll(IEncryptidHost host, uint message)
        {
            if (message == 0)
                return;

            // Players without a session get no message.
            foreach (var player in host.Players.Where(p => p?.Session != null))
                worldStateService.ShowHUDMessage(player.Session, message);
        }

        //lazily created helper scripts for the player, pylon and boss roles
        private QuestsE01B_EncryptidPlayerScript  PlayerScript => playerScript  ?? (playerScript  = new QuestsE01B_EncryptidPlayerScript(null, worldStateService));
        /// <summary>
        /// Created on first use and kept for the script's lifetime, with no ESM data of its own.
        /// </summary>
        private QuestsE01B_EncryptidPylonScript   Pylons(IEncryptidHost host)  => pylonScript   ?? (pylonScript   = new QuestsE01B_EncryptidPylonScript(null, worldStateService));
        /// <summary>
        /// A null boss yields null, so callers' ?. skips the boss calls entirely.
        /// </summary>
        private QuestsE01B_EncryptidAssaultronBossScript Boss(Actor boss)      => boss == null ? null : bossScript ?? (bossScript = new QuestsE01B_EncryptidAssaultronBossScript(null, worldStateService));
    }
}
