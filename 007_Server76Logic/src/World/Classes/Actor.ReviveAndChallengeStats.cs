using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.AI;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ModSupport;
using Server76.Logic.NetworkHandling;
using Server76.Logic.World.Managers;
using Server76.Logic.World.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Server76.Logic.World.Classes;

public partial class Actor : TesObject
{
    private bool ApplyDownedDamage(float dmg, Actor attacker)
    {
        if (dmg <= 0 || !IsBleedingOut) return false;

        float scaled = dmg * worldState.DataService.GetGameSettingFloat("fCombatPlayerBleedoutHealthDamageMult", 1f);
        if (scaled <= 0) return false;

        // The flag is set only for this one health write, and the finally clears it even if
        // SetHealth throws, so later writes never see it left on.
        writingDownedHealth = true;
        try
        {
            SetHealth(this.GetCurrentHP() - scaled,
                $"Downed dmg from attacker {attacker?.EntityId.ToHex()}");
        }
        finally
        {
            writingDownedHealth = false;
        }

        // Shorten the bleedout by the same fraction of its time budget (paused while a reviver holds)
        float shortenMs = scaled * (BleedoutTimeMs / BleedoutHealthPool());
        // A non-negative paused remainder means a revive hold has frozen the clock, so the frozen
        // remainder is shortened instead of the expiry time.
        if (bleedoutPausedRemainingMs >= 0) bleedoutPausedRemainingMs -= shortenMs;
        else bleedoutExpireAtMs = (uint)Math.Max(0, bleedoutExpireAtMs - (long)shortenMs);

        if (BleedoutRemainingMs() <= 0)
        {
            // Only a non-null attacker replaces LastAttacker, so an earlier attacker keeps the
            // credit when the damage source is unknown.
            if (attacker is not null) LastAttacker = attacker;
            SetDead($"finished while bleeding out by {attacker?.EntityId.ToHex()}", disable: false, immediateDead: true);
            // The result is whether SetDead actually left the actor dead, not merely that the
            // clock ran out.
            return IsDead;
        }

        PublishBleedoutClock();

        // (re)arm the expiry for the new — shorter — remaining window
        if (bleedoutPausedRemainingMs < 0)
            ScheduleBleedoutExpiry(BleedoutRemainingMs());
        return false;
    }

    /// <summary>
    /// Publishes the bleedout expiry as the server clock: on the private core for a
    /// session-bound actor and, in Nuclear Winter, on the QuickPlay Babylon data component.
    /// </summary>
    private void PublishBleedoutClock()
    {
        // Clamped before the uint cast so an overrun clock publishes "now" rather than a wrapped
        // value. At Timestamp 10000 with 2500 ms left, the published time is 12500.
        uint expireAt = worldState.Timestamp + (uint)Math.Max(0f, BleedoutRemainingMs());

        if (IsSessionBound)
            this.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item => item.ServerTimeMS = expireAt);

        if (InNuclearWinter
            && this.GetComponent<QuickPlayBabylonDataComponent>() is not null)
        {
            this.UpdateComponent<QuickPlayBabylonDataComponent>(item => item.serverTimeMS = expireAt);
        }
    }

    private void ClearBleedoutInvulnerability()
    {
        // Only invulnerability that bleedout granted is removed; invulnerability from any other
        // source is left alone.
        if (!bleedoutGrantedInvulnerability) return;
        bleedoutGrantedInvulnerability = false;
        this.UpdateComponent<ActorCoreSnapshotComponent>(item => item.Invulnerable = false);
    }

    /// <summary>Clears the bleedout timer and revive state.</summary>
    private void EndBleedout()
    {
        // Bumping the serial makes any revive hold timer armed for this bleedout do nothing when
        // it fires.
        bleedoutSerial++;
        if (bleedOutTimerId != 0)
        {
            worldState.TimerService.Delete(bleedOutTimerId);
            bleedOutTimerId = 0;
        }
        if (reviveHoldTimerId != 0)
        {
            worldState.TimerService.Delete(reviveHoldTimerId);
            reviveHoldTimerId = 0;
        }
        // The reviver's link is cleared only if it still points here, because it may already be
        // reviving someone else.
        if (activeReviver is not null && ReferenceEquals(activeReviver.RevivingTarget, this))
            activeReviver.RevivingTarget = null;
        activeReviver = null;
        // -1 is the "not paused" marker; any negative value counts as not paused.
        bleedoutPausedRemainingMs = -1f;
        ClearBleedoutInvulnerability();
    }

    private bool CanBeRevivedBy(Actor reviver)
    {
        string why = ReviveRefusal(reviver);
        if (why is null) return true;
        Logging.Write(LogLevel.Verbose, "Revive of {0} by {1} refused: {2}",
            EntityId.ToHex(), reviver?.EntityId.ToHex() ?? "null", why);
        return false;
    }

    /// <summary>
    /// Why 'reviver' can't revive this actor, or null when they can.
    /// </summary>
    private string ReviveRefusal(Actor reviver)
    {
        if (reviver is null) return "no reviver";
        if (ReferenceEquals(reviver, this)) return "cannot revive yourself";
        if (!IsBleedingOut)
            return $"target is not down (life state {this.GetComponent<ActorCoreSnapshotComponent>()?.ActorLifeState}, dead {IsDead})";
        if (reviver.IsDead || reviver.IsBleedingOut) return "reviver is down or dead";
        // Only players or Nuclear Winter bots can revive.
        if (!reviver.IsSessionBound && reviver.AI?.Babylon is null) return "reviver is not a player or NW bot";
        if (NoBleedoutRecovery) return "target is flagged NoBleedoutRecovery";
        return null;
    }

    /// <summary>
    /// Rescuer committed to the timed revive hold.
    /// 
    /// The bleedout clock is frozen for the whole hold (its remainder moves into
    /// bleedoutPausedRemainingMs, which the expiry reschedule then skips). The hold is
    /// cancelled when it is not finished within fHoldToReviveHoldTime plus a slack.
    /// </summary>
    public bool BeginRevive(Actor reviver)
    {
        if (!CanBeRevivedBy(reviver)) return false;
        // Another reviver who is still standing blocks this one. A reviver who has died or gone
        // down can be replaced.
        if (activeReviver is not null && !ReferenceEquals(activeReviver, reviver)
            && !activeReviver.IsDead && !activeReviver.IsBleedingOut)
        {
            Logging.Write(LogLevel.Verbose, "Revive of {0} by {1} refused: {2} is already reviving",
                EntityId.ToHex(), reviver.EntityId.ToHex(), activeReviver.EntityId.ToHex());
            return false;
        }

        // A reviver holds only one target. Switching targets cancels the old hold, and that
        // target's clock resumes.
        if (reviver.RevivingTarget is not null && !ReferenceEquals(reviver.RevivingTarget, this))
            reviver.RevivingTarget.CancelRevive(reviver);

        activeReviver = reviver;
        reviver.RevivingTarget = this;
        // The clock is frozen only once. A replacement reviver keeps the remainder already frozen
        // instead of reading a clock that is not running.
        if (bleedoutPausedRemainingMs < 0)
        {
            bleedoutPausedRemainingMs = Math.Max(0f, BleedoutRemainingMs());
            if (bleedOutTimerId != 0)
            {
                worldState.TimerService.Delete(bleedOutTimerId);
                bleedOutTimerId = 0;
            }
        }

        // Copied into a local so the lambda and the log line use the value as it was frozen.
        float cached = bleedoutPausedRemainingMs;
        if (InNuclearWinter && this.GetComponent<QuickPlayBabylonDataComponent>() is not null)
        {
            this.UpdateComponent<QuickPlayBabylonDataComponent>(item =>
            {
                item.ReviverId = reviver.EntityId;
                item.BleedoutCachedDuration = cached;
            });
        }

        if (reviveHoldTimerId != 0) worldState.TimerService.Delete(reviveHoldTimerId);
        // The serial is captured so a timer that fires after this bleedout has ended, or after a
        // new one has begun, is ignored.
        int serial = bleedoutSerial;
        float holdAllottedMs = worldState.DataService.GetGameSettingFloat("fHoldToReviveHoldTime", 5f);
        // The deadline is the allotted hold time plus a slack of 5 in the same units. With the
        // default setting of 5, that is 10.
        reviveHoldTimerId = worldState.TimerService.CreateTimer(
            holdAllottedMs + 5f,
            _ =>
            {
                // The timer has already fired, so its id is dropped first; otherwise CancelRevive
                // would try to delete it.
                reviveHoldTimerId = 0;
                if (serial == bleedoutSerial && ReferenceEquals(activeReviver, reviver))
                    CancelRevive(reviver);
            });

        Logging.Write(LogLevel.Verbose, "Player {0} started reviving {1} ({2:0} ms left)",
            reviver.EntityId.ToHex(), EntityId.ToHex(), cached);
        return true;
    }

    /// <summary>
    /// Ends the revive hold by 'reviver' (or by whoever holds it when null). A target that
    /// is still bleeding out resumes its countdown from the frozen remainder.
    /// </summary>
    public void CancelRevive(Actor reviver)
    {
        // A null reviver cancels whoever holds the revive. A reviver who is not the holder changes
        // nothing. (&& binds tighter than ||.)
        if (activeReviver is null || reviver is not null && !ReferenceEquals(activeReviver, reviver))
            return;
        if (ReferenceEquals(activeReviver.RevivingTarget, this))
            activeReviver.RevivingTarget = null;
        activeReviver = null;
        if (reviveHoldTimerId != 0)
        {
            worldState.TimerService.Delete(reviveHoldTimerId);
            reviveHoldTimerId = 0;
        }
        // A target that was revived or has died has no clock to resume.
        if (!IsBleedingOut) return;

        float remaining = Math.Max(0f, bleedoutPausedRemainingMs);
        bleedoutPausedRemainingMs = -1f;
        // 4000 ms frozen, resumed at Timestamp 50000, gives an expiry of 54000.
        bleedoutExpireAtMs = worldState.Timestamp + (uint)remaining;
        if (InNuclearWinter && this.GetComponent<QuickPlayBabylonDataComponent>() is not null)
            this.UpdateComponent<QuickPlayBabylonDataComponent>(item => item.ReviverId = uint.MaxValue);
        PublishBleedoutClock();
        ScheduleBleedoutExpiry(remaining);
    }

    /// <summary>
    /// This actor stopped reviving: its revive target is dropped and the revive on it cancelled.
    /// </summary>
    public void AbandonRevive()
    {
        Actor helper = RevivingTarget;
        // The link is cleared before the call, so this actor no longer points at the target
        // whether or not the cancel finds it as the holder.
        RevivingTarget = null;
        if (helper is null) return;
        helper.CancelRevive(this);
    }

    /// <summary>
    /// Revives this downed actor by 'reviver'. Outside Nuclear Winter the reviver spends a
    /// stimpak, whose effects are then applied to the revived actor.
    /// </summary>
    public bool TryRevive(Actor reviver, bool useAltHealItem = false)
    {
        if (!CanBeRevivedBy(reviver)) return false;

        uint stimpakFormId = 0;
        if (!InNuclearWinter)
        {
            stimpakFormId = ReviveItemFormId;
            // "is not > 0" rejects both a missing inventory and a count of zero.
            if (reviver.Inventory?.GetItemCount(stimpakFormId) is not > 0)
            {
                Logging.Write(LogLevel.Verbose, "Player {0} tried to revive {1} with no stimpak",
                    reviver.EntityId.ToHex(), EntityId.ToHex());
                return false;
            }
            // The stimpak is taken before any revive state changes; nothing after this point
            // refuses the revive.
            worldState.Inventories.RemoveSome(reviver.EntityId, stimpakFormId, 1, showOnHUD: true);
        }

        // Clear the reviver's link before EndBleedout resets the revive state
        if (ReferenceEquals(reviver.RevivingTarget, this)) reviver.RevivingTarget = null;
        // Bleedout timers, the hold and invulnerability are torn down before the life state flips
        // to Alive, so no leftover expiry can kill the revived actor.
        EndBleedout();

        // fPlayerBaseReviveHealth is a flat amount of health, at least 1.
        float restoreAmount = Math.Max(1f, worldState.DataService.GetGameSettingFloat("fPlayerBaseReviveHealth", 1f));

        this.UpdateComponent<ActorCoreSnapshotComponent>(item =>
        {
            item.ActorLifeState = ActorLifeState.Alive;
            item.DeathFade = false;
        });
        SetHealth(restoreAmount, "Revived");

        // stimpakFormId stays 0 only in Nuclear Winter, where no item effects are applied.
        if (stimpakFormId != 0)
            worldState.PerkHandler.ApplyMagicEffectsFromALCH(this, stimpakFormId, 0);

        if (IsAI)
        {
            AI?.SetEnabled();
        }

        if (InNuclearWinter && this.GetComponent<QuickPlayBabylonDataComponent>() is not null)
            this.UpdateComponent<QuickPlayBabylonDataComponent>(item => item.ReviverId = uint.MaxValue);

        TriggerOnExitBleedout(reviver);
        reviver.TriggerOnRevivedPlayer(this);
        // Challenge credit goes to the reviver.
        if (reviver is not null)
            worldState.ChallengeManager?.RecordStat(reviver, "Players Revived", 1,
                ChallengeTarget.Of(this));

        if (IsSessionBound)
        {
            this.UpdateComponent<PlayerPrivateCoreSnapshotComponent>(item =>
            {
                item.RespawnTimerAborted = true;
                item.LastFatalSpellFormID = 0u;
                // Overwrites the bleedout expiry published earlier with the current time.
                item.ServerTimeMS = worldState.Timestamp;
            });
        }

        Logging.Write(LogLevel.Info, "Player {0} revived {1} to {2} hp{3}",
            reviver.EntityId.ToHex(), EntityId.ToHex(), restoreAmount,
            useAltHealItem ? " (alt heal item requested; not wired)" : "");
        return true;
    }

    private void CreditDeath(Actor attacker)
    {
        // With no attacker, the death is credited to the actor itself.
        KilledBy = attacker?.EntityId ?? EntityId;

        // Self-kills fire no kill triggers and give no challenge or match credit.
        if (attacker is not null && !ReferenceEquals(attacker, this))
        {
            attacker.TriggerOnActorKill(this);
            worldState.ChallengeManager?.OnActorKilled(attacker, this);
            // Babylon mode: credits the running match with the kill.
            worldState.BabylonManager?.Match?.CreditCreatureKill(this, attacker);
        }

        // Non-AI actors leave a loot bag with what they were carrying.
        if (!IsAI)
            worldState.Inventories.CreateDeathLootBag(this);

        // Kill XP for a player attacker, unless the victim blocks it
        if (attacker is { IsSessionBound: true } &&
            attacker.EntityId != this.EntityId &&
            !HasKeyword(BlockXPFromInfiniteRespawnEnemiesKeyword))
        {
            // Kill XP is a flat 100, whatever the victim is.
            worldState.Progression.ApplyXP(attacker.Session, 100, XPSource.Kill);
        }

        // Mod "death" observers see the final kill state set above.
        if (worldState.Mods?.Events.HasHandlers("death") == true)
            worldState.Mods.Events.Raise("death", new DeathEvent(this, attacker));
    }

    public List<BaseGameNetworkMessage> GetSyncLearnedRecipes()
    {
        var messages = new List<BaseGameNetworkMessage>();

        // Only wire indexes inside the client's COBJ table are sent.
        uint clientCount = worldState.DataService.ClientCobjCount;
        // Only indexes from 1 to the client's COBJ count are sent. They are deduplicated, sorted
        // and split into messages of 128: 300 indexes give messages of 128, 128 and 44. No recipes
        // give an empty list.
        foreach (var chunk in known_COBJ_Recipes.Where(index => index >= 1 && index <= clientCount).Distinct().Order().Chunk(128))
        {
            messages.Add(MessageTransformer.New<SyncAllRecipesMessage>(item =>
            {
                // A chunk holds at most 128 entries, so the count fits in a ushort.
                item.RecipeCount = (ushort)chunk.Count();
                item.Recipes = chunk.Select(a => a).ToList();
            }));
        }

        return messages;
    }

    public SyncBooksReadMessage GetSyncBooksRead()
    {
        // Books without a wire index (0) are dropped. A message is always returned, even with no
        // books.
        var indexes = ReadBooks
            .Select(book => worldState.DataService.GetWireIndexByFormID(book, WorldSpaceSignature.BOOK))
            .Where(index => index != 0)
            .Order()
            .ToList();

        return MessageTransformer.New<SyncBooksReadMessage>(item =>
        {
            item.BookCount = (ushort)indexes.Count;
            item.Books = indexes.Select(index => (uint)index).ToList();
        });
    }
    
    /// <summary>Key for the challenge tables: one entry per stat, plus one per resolved target.</summary>
    private static ulong ChallengeKey(uint statId, uint targetFormId) => ((ulong)statId << 32) | targetFormId;

    /// <summary>Progress under the general key (target 0).</summary>
    public uint GetChallengeStatAmount(uint statId)
        => challengeProgress.TryGetValue(ChallengeKey(statId, 0), out var entry) ? entry.Amount : 0u;

    /// <summary>Progress toward a specific target.</summary>
    public uint GetChallengeStatAmount(uint statId, uint targetFormId)
        => challengeProgress.TryGetValue(ChallengeKey(statId, targetFormId), out var entry) ? entry.Amount : 0u;
    
    /// <summary>
    /// Resolves a CHAL record to its challenge tracker slot: the CHAL wire index, split into
    /// ChallengeTrackerEntriesPerComponent entries per component, starting at
    /// ChallengeTrackerBaseComponentId.
    /// </summary>
    public bool TryResolveChallengeTrackerSlot(uint formId, out ushort ordinal, out uint componentId, out int dataIndex)
    {
        ordinal     = worldState.DataService.GetWireIndexByFormID(formId, WorldSpaceSignature.CHALLENGE);
        componentId = 0;
        dataIndex   = 0;
        // A wire index of 0 means the CHAL record has none, so there is no slot.
        if (ordinal == 0) return false;

        int index = ordinal;
        // With 64 entries per component, ordinal 130 resolves to component offset 2, entry 2.
        int componentOffset = index / ChallengeTrackerEntriesPerComponent;
        dataIndex           = index % ChallengeTrackerEntriesPerComponent;
        if (componentOffset < 0 || componentOffset >= ChallengeTrackerComponentCount)
        {
            Logging.Write(LogLevel.Warning,
                "Challenge tracker ordinal {0} for {1} is outside component storage",
                ordinal, formId.ToHex());
            return false;
        }

        componentId = (uint)(ChallengeTrackerBaseComponentId + componentOffset);
        return true;
    }

    /// <summary>Stores an exact live tracker value.</summary>
    public void SetChallengeTrackerProgress(uint formId, uint amount)
    {
        if (!TryResolveChallengeTrackerSlot(formId, out ushort ordinal, out uint componentId, out int dataIndex)) return;

        // The challenge component is created on the first write to its slot range.
        if (!TesObjectComponents.ContainsKey(componentId))
            this.EnableComponent<PlayerPrivateChallengeComponent>(componentId);

        this.UpdateComponent<PlayerPrivateChallengeComponent>(componentId, item =>
        {
            item.Set(dataIndex, amount);
        }, true);

        Logging.Write(LogLevel.Info,
            "Challenge tracker write {0}: amount={1}, ordinal={2}, component={3}, dataIndex={4}",
            formId.ToHex(), amount, ordinal, componentId, dataIndex);
    }

    /// <summary>
    /// Operator report of this player's challenge state: non-zero tracker slots, stat
    /// progress entries and completed challenges.
    /// </summary>
    public string GetChallengeDebugReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Challenge stats for {Session?.AccountInfo?.Username ?? "?"} (entity {EntityId.ToHex()}) ===");

        sb.AppendLine("-- Component slots (comp.idx  ord = value / threshold  form editorId) --");
        int slotCount = 0;
        for (uint comp = ChallengeTrackerBaseComponentId; comp < ChallengeTrackerBaseComponentId + ChallengeTrackerComponentCount; comp++)
        {
            var state = this.GetComponent<PlayerPrivateChallengeComponent>(comp);
            if (state is null) continue;
            for (int i = 0; i < ChallengeTrackerEntriesPerComponent; i++)
            {
                uint value = state.Get(i);
                if (value == 0) continue;

                slotCount++;
                // This inverts the slot resolution to get back the CHAL wire index for the slot.
                uint ord    = (comp - ChallengeTrackerBaseComponentId) * ChallengeTrackerEntriesPerComponent + (uint)i;
                uint formId = worldState.DataService.GetFormIDByWireIndex(ord, WorldSpaceSignature.CHALLENGE);
                var chal    = formId != 0 ? worldState.DataService.Get<CHAL>(formId) : null;
                // The threshold is the record's required count, otherwise the float value of its
                // global, otherwise 0.
                uint threshold = chal is null ? 0 : chal.Requiredcount != 0 ? chal.Requiredcount
                            : chal.Requiredcountglobal != 0 ? (uint)(worldState.DataService.Get<GLOB>(chal.Requiredcountglobal)?.Fltv ?? 0f) : 0;

                bool done = CompletedChallenges.Contains(formId);
                sb.AppendLine($"  {comp}.{i,-2} ord {ord,-5} = {value,-6} / {threshold,-6} {(done ? "[DONE] " : "       ")}{formId.ToHex()} {chal?.EditorId ?? "?"}");
            }
        }
        if (slotCount == 0) sb.AppendLine("  (no non-zero slots set)");

        sb.AppendLine($"-- challengeProgress ({challengeProgress.Count}: statId target = amount) --");
        foreach (var entry in challengeProgress.Values.OrderBy(x => x.StatID).ThenBy(x => x.TargetFormID))
        {
            sb.AppendLine($"  stat {entry.StatID.ToHex()} {ChallengeStatTable.GetStatName(entry.StatID) ?? "?"} target {entry.TargetFormID.ToHex()} = {entry.Amount}");
        }

        sb.AppendLine($"-- CompletedChallenges ({CompletedChallenges.Count}) --");
        foreach (var formId in CompletedChallenges.ToList())
        {
            sb.AppendLine($"  {formId.ToHex()} {worldState.DataService.Get<CHAL>(formId)?.EditorId ?? "?"}");
        }

        return sb.ToString();
    }

    /// <summary>Copies the challenge counters for the save, under the same lock the writers take.</summary>
    public List<ChallengeCounter> SnapshotChallengeCounters()
    {
        // New counter objects are built so the save holds copies that later writes cannot change.
        lock (ChallengeCounters)
        {
            return ChallengeCounters.Values
                .Select(c => new ChallengeCounter { FormId = c.FormId, Amount = c.Amount, Period = c.Period })
                .ToList();
        }
    }

    private List<uint> SnapshotCompletedChallenges()
    {
        lock (CompletedChallenges) { return CompletedChallenges.ToList(); }
    }
}
