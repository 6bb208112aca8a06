/*
 * Every path ends in Complete, which asks the world's challenge manager to complete a challenge
 * form for the owner's account session. Start and resume run a catch-up scan of held items and
 * actor values, while the pickup, furniture and hit events each test only their own row lists.
 * Rows are read from array properties of the script whose name contains BadgeHandlerQuestScript.
 * The class keeps no state of its own, so repeated events request the same completions again.
 */
using Server76.Common;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.QuestsContainer;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

// Pip-Boy badges: completes the bound badge challenge when the owner holds or picks up
// a listed item, plays a listed instrument (or any instrument at a listed location),
// reaches an actor-value threshold, or hits a listed actor type with a syringer.
public sealed class P01C_Tadpole_BadgeHandlerQuest : P01QuestBase
{
	// script-property lists whose entries are {ItemToAcquire, ChallengeToComplete} (may be empty)
	private static readonly string[] AcquireLists =
	{
		"Miner_ItemsToAcquire", "Gardener_ItemsToAcquire", "Entomologist_ItemsToAcquire",
		"Archaeologist_ItemsToAcquire", "AtomicsFan_ItemsToAcquire", "Chemist_ItemsToAcquire",
		"Collector_ItemsToAcquire",
	};

	public override void Init(StoryManagerEventData data)
	{
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.P01C_Tadpole_BadgeHandlerQuest;
		base.Init(data);
	}

	internal override void OnStoryStarted()
	{
		base.OnStoryStarted();
		// The scan runs after the base start hook, so items already owned when the quest begins
		// complete their challenges at once.
		CatchUp();
	}

	internal override void OnStoryResumed()
	{
		CatchUp();
	}

	private void CatchUp()
	{
		Actor? actor = Story.OwnerActor;
		if (actor == null)
			return;
		// Rows whose item form is 0 are skipped, and any count above zero counts as holding the
		// item.
		foreach (var (item, challenge) in AcquireRows())
			if (item != 0 && ItemCount(item) > 0)
				Complete(challenge);
		CheckActorValues(actor);
	}

	internal override bool HandleStoryItemPickedUp(Actor actor, uint itemRefId, uint itemBaseFormId)
	{
		if (!ReferenceEquals(actor, Story.OwnerActor))
			return false;
		uint item = itemBaseFormId != 0 ? itemBaseFormId : itemRefId;
		bool matched = false;
		foreach (var (acquire, challenge) in AcquireRows())
			if (acquire == item)
				matched |= Complete(challenge);
		CheckActorValues(actor);
		return matched;
	}

	internal override void HandleStoryFurnitureEntered(Actor actor, TesObject furniture)
	{
		if (!ReferenceEquals(actor, Story.OwnerActor))
			return;
		uint furnitureId = furniture.ReferenceFormID;
		foreach (var row in Rows("Musician_PlayInstrumentData"))
			if (RowForm(row, "InstrumentToPlay") == furnitureId)
				Complete(RowForm(row, "ChallengeToComplete"));
		uint instrumentKeyword = BoundForm("MusicInstrumentFurnitureKeyword");
		// If the instrument keyword is unbound (0) or missing from the furniture's keywords, the
		// location rows are never checked.
		if (instrumentKeyword == 0 || !Story.World.DataService.GetRawKeywords(furnitureId).Contains(instrumentKeyword))
			return;
		foreach (var row in Rows("Musician_PlayInstrumentAtLocationData"))
			if (InLocation(actor, RowForm(row, "MusicLocation")))
				Complete(RowForm(row, "ChallengeToComplete"));
	}

	internal override void HandleStoryActorHit(Actor attacker, Actor target, uint weaponFormId)
	{
		if (!ReferenceEquals(attacker, Story.OwnerActor) || weaponFormId == 0)
			return;
		uint syringer = BoundForm("WeaponTypeSyringer");
		if (syringer == 0 || !Story.World.DataService.GetRawKeywords(weaponFormId).Contains(syringer))
			return;
		foreach (var row in Rows("ShootActorWithSyringerData"))
			if (ActorHasKeyword(target, RowForm(row, "ActorTypeKeyword")))
				Complete(RowForm(row, "ChallengeToComplete"));
	}

	// ActorValueCheckData rows: {CompletionValue, StatAV, ChallengeToComplete}
	private void CheckActorValues(Actor actor)
	{
		foreach (var row in Rows("ActorValueCheckData"))
		{
			uint av = RowForm(row, "StatAV");
			// A missing CompletionValue reads as 0, and the threshold > 0 test then stops that row
			// from ever completing; with a CompletionValue of 5, a display value of 5 completes
			// the challenge and 4.9 does not.
			float threshold = row?.Properties?.FirstOrDefault(p =>
				string.Equals(p.Propertyname, "CompletionValue", StringComparison.OrdinalIgnoreCase))?.Data.FloatData ?? 0f;
			if (av != 0
				&& actor.TryGetDisplayValue(av, out float current)
				&& current >= threshold
				&& threshold > 0f)
				Complete(RowForm(row, "ChallengeToComplete"));
		}
	}

	/// <summary>
	/// A missing script or property yields an empty list, so callers loop zero times.
	/// </summary>
	private IEnumerable<ScriptpropertiesStruct> Rows(string property)
		=> Property(ScriptContaining("BadgeHandlerQuestScript"), property)?.Data.ScriptArray
		   ?? new List<ScriptpropertiesStruct>();

	private IEnumerable<(uint Item, uint Challenge)> AcquireRows()
		=> AcquireLists.SelectMany(Rows)
			.Select(row => (RowForm(row, "ItemToAcquire"), RowForm(row, "ChallengeToComplete")));

	/// <summary>
	/// True only when the challenge is nonzero, the owner has an AccountSession, and the challenge
	/// manager exists and reports success.
	/// </summary>
	private bool Complete(uint challenge)
		=> challenge != 0
			&& Story.OwnerActor?.Session is Server76.Logic.NetworkHandling.AccountSession session
			&& Story.World.ChallengeManager?.CompleteDirectChallenge(session, challenge) == true;

	private bool InLocation(Actor actor, uint wanted)
	{
		uint current = actor.LocationId == Server76.Logic.Services.ServiceClasses.WorldStateService.Appalachia
			? actor.CurrentChallengeLocation
			: Story.World.DataService.Get<Server76.Logic.ESM.Signatures.CELL>(actor.LocationId)?.Location ?? 0;
		// Walks up the parent locations for at most 16 steps; if wanted is the grandparent, depth
		// 0 checks the start, depth 1 checks the parent and depth 2 matches.
		for (int depth = 0; current != 0 && depth < 16; depth++)
		{
			if (current == wanted)
				return true;
			current = Story.World.DataService.Get<Server76.Logic.ESM.Signatures.LCTN>(current)?.Parentlocation ?? 0;
		}
		return false;
	}

	/// <summary>
	/// Checks the actor's own keywords through an eight-digit hex string such as 0x00001A2B, then
	/// the raw keywords of its base NPC and its race; a keyword of 0 matches nothing.
	/// </summary>
	private bool ActorHasKeyword(Actor? target, uint keyword)
		=> keyword != 0 && (target!.HasKeyword($"0x{keyword:X8}")
			|| Story.World.DataService.GetRawKeywords(target.baseNPCType.GetFormID()).Contains(keyword)
			|| Story.World.DataService.GetRawKeywords(target.Race.GetFormID()).Contains(keyword));
}
