using System;
using System.Collections.Concurrent;
using Server76.Logic.Common;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.Papyrus.Scripts
{
    /// <summary>
    ///     The herd brahmin (QUESTSE01B_HerdHerdScript): a player wearing the bell can lead a brahmin that
    ///     hasn't been scared off; each player can ring the bell again after a short cooldown.
    /// </summary>
    public class QuestsE01B_HerdHerdScript : ScriptBase
    {
        //herd scared keyword
        private const             string                             ScaredKeywordToken  = "0x004787C7";
        private const             uint                               BellSound           = 4716377;   //bell sound effect
        private const             uint                               PerkCooldownSpell   = 4698736;   //cooldown SPEL
        private const             uint                               WontLeaveHerdMessage= 4672861;   //"won't leave her herd" message

        /// <summary>
        /// Five seconds per player, counted from the moment the bell is rung.
        /// </summary>
        private static readonly   TimeSpan                           Cooldown            = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Keyed by player EntityId. Entries are never removed; an expired entry simply reads as
        /// ready.
        /// </summary>
        private readonly          ConcurrentDictionary<uint, DateTime> cooldowns           = new();   //player → when the bell is usable again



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


        public QuestsE01B_HerdHerdScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }



        /// <summary>
        ///     Whether this player can herd this brahmin right now: the brahmin alive and not scared off,
        ///     the bell equipped, and the per-player bell cooldown over.
        /// </summary>
        public bool CanHerd(Actor player, Actor brahmin)
        {
            // A scared brahmin cannot be herded, whatever the bell or cooldown state.
            if (player == null || brahmin == null || brahmin.IsDead || brahmin.HasKeyword(ScaredKeywordToken))
                return false;

            //the player must be wearing the bell
            if (player.Inventory?.IsItemEquipped(4544555) != true)
                return false;

            // A player with no entry is ready. At exactly the stored time the bell is usable
            // again, because the check is >=.
            return !cooldowns.TryGetValue(player.EntityId, out var ready) || DateTime.UtcNow >= ready;
        }



        /// <summary>The bell is rung at a brahmin.</summary>
        /// <param name="accepted">Whether the brahmin accepted the player.</param>
        public void Herd(QUESTSE01B_HerdQuestScript quest, Actor player, Actor brahmin, bool accepted)
        {
            // The cooldown is set even when the brahmin refuses, and it overwrites any earlier
            // entry. This dictionary, not the cooldown spell, is what CanHerd checks.
            cooldowns[player.EntityId] = DateTime.UtcNow + Cooldown;

            //the player waits before ringing again
            worldStateService.PerkHandler.ApplyMagicEffectsFromSPEL(player, PerkCooldownSpell, null, 1.0f, 0);

            //the bell sound plays at the brahmin
            quest.PlaySound(brahmin, BellSound);
            
            //"She won't leave her herd" when the brahmin didn't accept
            if (!accepted && player.Session != null)
                worldStateService.ShowHUDMessage(player.Session, WontLeaveHerdMessage);
        }
    }
}
