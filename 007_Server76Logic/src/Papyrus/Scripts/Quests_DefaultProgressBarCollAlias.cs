using System.Linq;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Structs;

namespace Server76.Logic.Papyrus.Scripts
{
	// role-based collection-alias scripts - the script's alias property names the role; members
	// (CollectionMembers) come from the host; credits flow to the host quest.
	// Shared by the OnKill / OnActivate / OnDestructibleDestroyed role scripts.
	public class Quests_DefaultProgressBarCollAlias : ScriptBase
	{
		/// <summary>
		/// Entries are only ever added here, so a reference counts toward completion once, however
		/// often it is marked.
		/// </summary>
		protected readonly System.Collections.Generic.HashSet<uint> used = new();

		public Quests_DefaultProgressBarCollAlias(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

		/// <summary>
		/// Only the first attached script's alias id is used; -1 when there is no script data.
		/// </summary>
		public int AliasId => ESMData?.Scripts?.FirstOrDefault()?.AttachedAliasId ?? -1;

		/// <summary>
		/// The generic entry points do nothing; progress comes only through the role methods below.
		/// </summary>
		public override void Init() { }
		public override void Dispose() { }
		public override void Run(NetworkHandling.AccountSession session, TesObject tesObject) { }
		public override void Run(TesObject tesObject) { }
		public override void Run(Actor actor, TesObject tesObject) { }

		// ProgressBarUtilityScript shared bits
		protected float ModPercentage => GetFloatProperty("ModPercentage", 1.0f);

		// stage window [StartStage, EndStage] - when any window exists, events only count while one window is
		// open: its start stage done AND its end stage not yet reached.
		public bool InValidStages(IProgressBarHost host)
		{
			var windows = ValidStageWindows();
			// With no windows every event counts. Example: window (10, 20) counts once stage 10 is
			// done, and stops counting once stage 20 is done.
			return windows.Count == 0 || windows.Any(w => host.IsStageDone(w.Start) && !host.IsStageDone(w.End));
		}

		private System.Collections.Generic.List<(ushort Start, ushort End)> ValidStageWindows()
		{
			var windows = new System.Collections.Generic.List<(ushort Start, ushort End)>();
			var validStages = ESMData?.Scripts?.SelectMany(s => s.Properties ?? new())
				.FirstOrDefault(p => string.Equals(p.Propertyname, "ValidStages", System.StringComparison.OrdinalIgnoreCase))
				?.Data?.ScriptArray ?? new();
			foreach (var s in validStages)
			{
				var start = 0;
				var end = 0;
				foreach (var p in s.Properties ?? new())
				{
					// Names match case-insensitively; a missing start or end stays 0.
					if (string.Equals(p.Propertyname, "startStage", System.StringComparison.OrdinalIgnoreCase)) start = p.Data?.Int32Data ?? 0;
					else if (string.Equals(p.Propertyname, "EndStage", System.StringComparison.OrdinalIgnoreCase)) end = p.Data?.Int32Data ?? 0;
				}

				// Out-of-range ints are clamped to fit ushort: -5 becomes 0 and 70000 becomes
				// 65535.
				windows.Add(((ushort)System.Math.Clamp(start, 0, ushort.MaxValue), (ushort)System.Math.Clamp(end, 0, ushort.MaxValue)));
			}

			return windows;
		}

		// base credit is kept unless the actor qualifies for the bonus, which multiplies by BonusMultiplier instead.
		protected float Multiplier(Actor actor)
		{
			var bonus = GetFloatProperty("BonusMultiplier", 1f);
			// A BonusMultiplier at or below 1 is never applied, so it cannot lower credit. A null
			// actor gets base credit.
			if (actor == null || bonus <= 1f) return 1f;

			var wearing = GetObjectProperty("WearingKeyword");
			if (wearing != 0) // a carried item has WearingKeyword
			{
				// Only stacks with a positive count qualify. A null inventory leaves worn null,
				// which falls through to the perk check.
				var worn = actor.Inventory?.GetAllItems(true).Any(item => item.Count > 0
					&& worldStateService.DataService.GetRawKeywords(item.ItemFormID).Contains(wearing));
				if (worn == true) return bonus;
			}

			foreach (var perk in new[] { GetObjectProperty("BonusSuccessPerk"), GetObjectProperty("SuccessPerk") })
			{
				// Either perk qualifies. Perks are matched by index for the current world type.
				if (perk != 0 && actor.ActorPerkIndexes.Contains(worldStateService.DataService.GetPERKIndex(perk, worldStateService.WorldType))) return bonus;
			}

			return 1f;
		}

		// a repeatable source re-credits even after first credit; otherwise each source counts once.
		protected bool Credit(IProgressBarHost host, Actor actor, uint source, bool repeatable = false)
		{
			// Example: ModPercentage 0.05 with a qualifying actor and BonusMultiplier 2 passes 0.1
			// to the host.
			return host.AddProgress(source, ModPercentage * Multiplier(actor), repeatable);
		}

		// member marked used; once every member is used, complete the script's ObjectiveToComplete.
		// A script with no ObjectiveToComplete property completes no objective.
		protected void MarkUsed(IProgressBarHost host, uint reference)
		{
			used.Add(reference);
			// The value is cast to short for completion; 0 or negative completes nothing.
			var objective = GetIntProperty("ObjectiveToComplete", 0);
			var members = host.CollectionMembers(AliasId);
			// An empty member list never completes. The check repeats on every mark, so once all
			// members are used, each further mark calls CompleteObjective again.
			if (objective > 0 && members.Count > 0 && members.All(used.Contains)) host.CompleteObjective((short)objective);
		}

		public bool WasUsed(uint reference) => used.Contains(reference);
	}

	// On Activate - credit a member the tracked actor activates, optionally enabling its linked ref or
	// disabling the member itself.
	public class Quests_DefaultProgressBarCollAliasOnActivate : Quests_DefaultProgressBarCollAlias
	{
		public System.Collections.Generic.HashSet<uint> EnabledRefs { get; } = new();

		public System.Collections.Generic.HashSet<uint> DisabledRefs { get; } = new();

		public Quests_DefaultProgressBarCollAliasOnActivate(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

		public virtual bool OnMemberActivated(IProgressBarHost host, Actor actor, TesObject member, uint reference)
		{
			// An already-used member returns false before any side effect, so each member is
			// handled once here.
			if (!InValidStages(host) || used.Contains(reference)) return false;

			// enable the member's linked ref; a KeywordToAddOnActivate locks the member.
			if (GetBooleanProperty("EnableLinkedRefOnActivate", false)) EnableLinkedRef(reference, 0);
			if (GetObjectProperty("KeywordToAddOnActivate") != 0) member.CanActivate = false;
			// The member is disabled before crediting and recorded in DisabledRefs.
			if (GetBooleanProperty("DisableRefOnActivate", false)) { worldStateService.CellManager.SetWorldReferenceEnabled(reference, false); DisabledRefs.Add(reference); }

			// Credit's result is not checked: the member is marked used even if the host adds
			// nothing. Crediting first puts this member's progress in before a possible objective
			// completion.
			Credit(host, actor, reference, false);
			MarkUsed(host, reference);
			return true;
		}

		// the linked ref of a member reference under the given keyword
		protected uint EnableLinkedRef(uint reference, uint keyword)
		{
			// Returns 0 and enables nothing when there is no placed record, no link under the
			// keyword, or a zero link.
			var placed = worldStateService.DataService.Get<ESM.Signatures.REFR>(reference);
			if (placed?.Linkedreferences == null || !placed.Linkedreferences.TryGetValue(keyword, out var linked) || linked == 0) return 0;

			worldStateService.CellManager.SetWorldReferenceEnabled(linked, true);
			EnabledRefs.Add(linked);
			return linked;
		}

		/// <summary>
		/// Mirror of EnableLinkedRef; does nothing when no non-zero link exists under the keyword.
		/// </summary>
		protected void DisableLinkedRef(uint reference, uint keyword)
		{
			var placed = worldStateService.DataService.Get<ESM.Signatures.REFR>(reference);
			if (placed?.Linkedreferences != null && placed.Linkedreferences.TryGetValue(keyword, out var linked) && linked != 0)
			{
				worldStateService.CellManager.SetWorldReferenceEnabled(linked, false);
				DisabledRefs.Add(linked);
			}
		}
	}

	// On Kill - credit a kill of the target faction.
	public class Quests_DefaultProgressBarCollAliasOnKill : Quests_DefaultProgressBarCollAlias
	{
		public Quests_DefaultProgressBarCollAliasOnKill(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

		public bool OnKill(IProgressBarHost host, Actor killer, Actor victim)
		{
			var faction = GetObjectProperty("TargetFaction");
			// Faction 0 accepts any victim; a victim with null Factions fails a set faction. A
			// null killer still gets base credit.
			if (victim == null || !InValidStages(host) || (faction != 0 && !(victim.Factions?.Any(f => f.FormID == faction) ?? false))) return false;

			return Credit(host, killer, victim.EntityId, false);
		}
	}

	// On Destructible Destroyed - credit a destroyed object carrying the target keyword.
	public class Quests_DefaultProgressBarCollAliasOnDestructibleDestroyed : Quests_DefaultProgressBarCollAlias
	{
		public Quests_DefaultProgressBarCollAliasOnDestructibleDestroyed(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }

		public bool OnDestroyed(IProgressBarHost host, Actor attacker, TesObject destroyed)
		{
			var keyword = GetObjectProperty("TargetKeyword");
			// Keyword 0 accepts any destroyed object. Keywords come from ReferenceFormID while
			// credit is keyed by EntityId.
			if (destroyed == null || !InValidStages(host) || (keyword != 0 && !worldStateService.DataService.GetRawKeywords(destroyed.ReferenceFormID).Contains(keyword))) return false;

			return Credit(host, attacker, destroyed.EntityId, false);
		}
	}
}
