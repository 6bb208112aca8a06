using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
namespace Server76.Logic.QuestsContainer;

using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

/// <summary>
/// A companion's lite intro quest: on start it fills the player alias and marks the type's camp
/// object as available; it completes once one of the type's camp objects is placed.
/// </summary>
public abstract class CompanionLiteIntroBase : StoryTellerQuestBase {
	/// <summary>The actor value that marks the type's camp object as available; set to 1 on start unless already positive.</summary>
	protected abstract uint CampObjectAvailableAv { get; }
	/// <summary>The reference form ids of the type's camp objects; placing any of them completes the intro.</summary>
	protected abstract IReadOnlyCollection<uint> CampObjectBases { get; }

	/// <summary>
	/// Without an owner actor, neither the player alias nor the actor value is touched.
	/// </summary>
	internal override void OnStoryStarted() {
		Actor? player = Story.OwnerActor;
		if (player is null) return;
		FillPlayerAlias(player.EntityId);
		// An actor value id of 0 means the type has no availability flag to set.
		if (CampObjectAvailableAv != 0) {
			// !(v > 0) also holds for NaN and for an unreadable value, so the flag is raised to 1
			// then. A value that is already positive is never lowered.
			if (!player.TryGetDisplayValue(CampObjectAvailableAv, out float v) || !(v > 0)) player.SetActorValue(CampObjectAvailableAv, 1f, false, 0, 0, 0, 0);
		}
	}
	/// <summary>Completes the intro when one of the type's camp objects is placed while the quest is active.</summary>
	internal override bool HandleStoryWorkshopObjectPlaced(Actor? actor, TesObject? placedObject) {
		// Only an active, not yet completed quest reacts, so placing another object after
		// completion returns false instead of completing again.
		if (placedObject is null || Story.Complete || !Story.Active) return false;
		if (!CampObjectBases.Contains(placedObject.ReferenceFormID)) return false;
		Story.CompleteQuest();
		Logging.Write(LogLevel.Debug, "Lite-ally intro {0} completed: camp object {1} built by {2}", QuestIndex, placedObject.ReferenceFormID.ToHex(), actor?.EntityId.ToHex());
		return true;
	}

	/// <summary>
	/// Names are tried in order and only the first alias that exists is filled. uint.MaxValue from
	/// AliasNamed means the name is absent. If no name matches, nothing is filled.
	/// </summary>
	private void FillPlayerAlias(uint playerEntityId) {
		foreach (var alias in new[] { "Alias_Player", "Player", "PlayerRef" }) {
			var idx = Story.AliasNamed(alias);
			if (idx != uint.MaxValue) {
				Story.FillAlias(idx, playerEntityId);
				return;
			}
		}
	}
}

/// <summary>
/// A companion's lite camp quest: on start it fills the player alias.
/// </summary>
public abstract class CompanionLiteCampBase : StoryTellerQuestBase {
	/// <summary>
	/// Same lookup as FillPlayerAlias: the first existing name wins, and if none exists no alias is
	/// filled.
	/// </summary>
	internal override void OnStoryStarted() {
		Actor? player = Story.OwnerActor;
		if (player is null) return;
		foreach (var alias in new[] { "Alias_Player", "Player", "PlayerRef" }) {
			var idx = Story.AliasNamed(alias);
			if (idx != uint.MaxValue) {
				Story.FillAlias(idx, player.EntityId);
				return;
			}
		}
	}
}

public sealed class COMP_Quest_Intro_Lite_Beggar : CompanionLiteIntroBase {
	/// <summary>
	/// QuestIndex is assigned before base.Init runs, so that call already sees this quest's index.
	/// </summary>
	public override void Init(StoryManagerEventData eventData) {
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Intro_Lite_Beggar;
		base.Init(eventData);
	}
	protected override uint CampObjectAvailableAv => 5789364u;
	protected override IReadOnlyCollection<uint> CampObjectBases { get; } = [5789376u, 5789372u];
}
public sealed class COMP_Quest_Intro_Lite_Hunter : CompanionLiteIntroBase {
	public override void Init(StoryManagerEventData eventData) {
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Intro_Lite_Hunter;
		base.Init(eventData);
	}
	protected override uint CampObjectAvailableAv => 5789380u;
	protected override IReadOnlyCollection<uint> CampObjectBases { get; } = [5790926u];
}
public sealed class COMP_Quest_Intro_Lite_RaiderPunk : CompanionLiteIntroBase {
	public override void Init(StoryManagerEventData eventData) {
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Intro_Lite_RaiderPunk;
		base.Init(eventData);
	}
	protected override uint CampObjectAvailableAv => 5672522u;
	protected override IReadOnlyCollection<uint> CampObjectBases { get; } = [5700516u, 5700529u];
}
public sealed class COMP_Quest_Intro_Lite_Scavenger : CompanionLiteIntroBase {
	public override void Init(StoryManagerEventData eventData) {
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Intro_Lite_Scavenger;
		base.Init(eventData);
	}
	protected override uint CampObjectAvailableAv => 5789381u;
	protected override IReadOnlyCollection<uint> CampObjectBases { get; } = [5790944u];
}
public sealed class COMP_Quest_Intro_Lite_Wanderer : CompanionLiteIntroBase {
	public override void Init(StoryManagerEventData eventData) {
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Intro_Lite_Wanderer;
		base.Init(eventData);
	}
	protected override uint CampObjectAvailableAv => 5789382u;
	protected override IReadOnlyCollection<uint> CampObjectBases { get; } = [5789383u];
}

public sealed class COMP_Quest_Camp_Lite_Beggar : CompanionLiteCampBase { public override void Init(StoryManagerEventData eventData) { QuestIndex = FormIDRemapper.FormIndexLists.Quests.COMP_Quest_Camp_Lite_Beggar; base.Init(eventData); } }
