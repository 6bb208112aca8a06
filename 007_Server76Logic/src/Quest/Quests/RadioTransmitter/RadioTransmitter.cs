using System;
using System.Linq;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Data;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Quest.Base;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Quest.Quests.RadioTransmitter;

/// <summary>
/// Boosted radio signal. Its audience is every actor whose signal is boosted:
/// one carrying the boosted keyword or having completed the intro quest.
/// </summary>
public class RDR_Radio_Boosted : AmbientRadioSignalQuestBase
{
	private const string QuestScript = "RDRRadioBoostedQuestscript";

	protected override string TransmitterAliasName => "RadioTransmitter_Boosted";

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.RDR_Radio_Boosted;
		base.Init(eventData);
	}

	/// <summary>
	/// The script properties are read again on every audience check.
	/// </summary>
	protected override bool IsAudience(Actor actor)
		=> SignalBoosted(actor, ScriptFormProperty(QuestScript, "MTNS01_SignalBoosted_Keyword"),
			ScriptFormProperty(QuestScript, "MTNS01_Intro"), WorldState);

	/// <summary>
	/// Because &amp;&amp; binds before ||, either the keyword or the completed intro quest is
	/// enough; an intro of 0 leaves only the keyword.
	/// </summary>
	internal static bool SignalBoosted(Actor actor, uint boostedKeyword, uint introQuest, WorldStateService world)
		=> HasKeywordForm(actor, boostedKeyword)
			|| introQuest != 0 && actor.completedQuestIndexes.Contains(world.DataService.GetQUSTIndex(introQuest));
}

/// <summary>
/// Weak radio signal. It addresses only actors whose signal is not boosted,
/// and sends detection events only until the intro quest is completed.
/// </summary>
public class RDR_Radio_Weak : AmbientRadioSignalQuestBase
{
	private const string QuestScript = "RDRRadioWeakQuestscript";

	protected override string TransmitterAliasName => "RadioTransmitter_Weak";

	public override void Init(StoryManagerEventData eventData)
	{
		QuestIndex = FormIDRemapper.FormIndexLists.Quests.RDR_Radio_Weak;
		base.Init(eventData);
	}

	/// <summary>
	/// This is the boosted test negated, but it reads this quest's own script properties.
	/// </summary>
	protected override bool IsAudience(Actor actor)
		=> !RDR_Radio_Boosted.SignalBoosted(actor, ScriptFormProperty(QuestScript, "MTNS01_SignalBoosted_Keyword"),
			ScriptFormProperty(QuestScript, "MTNS01_Intro"), WorldState);

	/// <summary>
	/// Detection events stop once the intro quest is completed; with no intro bound (0) they are
	/// always sent.
	/// </summary>
	protected override bool CanSendDetectionEvent(Actor actor)
	{
		uint introQuest = ScriptFormProperty(QuestScript, "MTNS01_Intro");
		return introQuest == 0
			|| !actor.completedQuestIndexes.Contains(WorldState.DataService.GetQUSTIndex(introQuest));
	}
}
