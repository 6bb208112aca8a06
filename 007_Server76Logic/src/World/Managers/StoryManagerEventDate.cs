using Server76.Logic.World.Classes;
using System.Numerics;

namespace Server76.Logic.World.Managers
{
	public class StoryManagerEventData
	{
		/// <summary>
		/// These ids start at uint.MaxValue as their unset value, while locationLctnId and
		/// subjectRefId start at 0, so an unset check must use the default of that particular
		/// field.
		/// </summary>
		public uint keywordID { get; set; } = 0xFFFFFFFF;
		public uint locationId { get; set; } = 0xFFFFFFFF;
		public uint LCTNRecord { get; set; } = 0xFFFFFFFF;
		public uint objectRefID1 { get; set; } = 0xFFFFFFFF;
		public uint objectRefID2 { get; set; } = 0xFFFFFFFF;
		public uint locationLctnId { get; set; }
		public uint instancedLocationId { get; set; } = 0xFFFFFFFF;
		public uint subjectRefId { get; set; }
		/// <summary>
		/// Either actor may be null. Code that reads these must handle a missing actor.
		/// </summary>
		public Actor? actor { get; set; }
		public Actor? targetActor { get; set; }
		/// <summary>
		/// A null position means no position was supplied, which is different from the origin.
		/// </summary>
		public Vector2? subjectPosition { get; set; }
		public float Value1 { get; set; }
		public float Value2 { get; set; }

		/// <summary>
		/// Active quest INST sGlob for EQUIPPED/USING/GAME_INPUT/
		/// TIMER_THRESHOLD.
		/// </summary>
		public uint QuestInstanceId { get; set; } = 0;

		/// <summary>
		/// Remaining seconds on the event's (quest, inst) TIMER,
		/// surfaced to TIMER_THRESHOLD. Null when no timer is armed
		/// for the (quest, inst) pair.
		/// </summary>
		public float? questTimerSeconds { get; set; }

		/// <summary>
		/// Any resolver on this class may itself be null, and a resolver may return null. A caller
		/// has to check both before using a value.
		/// </summary>
		public Func<string, string, float?>? scriptVariableResolver { get; set; }

		/// <summary>
		/// Resolves an ACTOR value on the quest's subject reference.
		/// </summary>
		public Func<uint, float?>? subjectActorValueResolver { get; set; }

		/// <summary>
		/// Resolves the quest's current stage. Null when the
		/// quest is not initialized or no stage state is known.
		/// </summary>
		public Func<uint, int?>? questStageResolver { get; set; }

		/// <summary>
		/// Resolves whether the quest has started and reached its
		/// final stage. false if the quest is still running (or has
		/// no stage yet); null when the quest's INST state is not
		/// initialized.
		/// </summary>
		public Func<uint, bool?>? questStageDoneResolver { get; set; }

		/// <summary>
		/// The quest (QUST FormId) that owns this INST firing. Used
		/// for resolution of owning-quest condition refs
		/// (GetIsAliasRef / GetAliasID / GetRefCollectionCount). 0 when
		/// the quest is not determinable.
		/// </summary>
		public uint owningQuestFormId { get; set; }

		/// <summary>
		/// Base form of the quest's subject reference.
		/// </summary>
		public uint subjectBaseFormId { get; set; }

		/// <summary>
		/// True when the owning quest declares the condition's ref
		/// as an ALIAS; null when the quest cannot be determined.
		/// </summary>
		public Func<uint, bool?>? subjectIsAliasRef { get; set; }

		/// <summary>
		/// Resolves the ref currently filling the given alias.
		/// </summary>
		public Func<uint, uint>? aliasRefResolver { get; set; }

		/// <summary>
		/// Resolves how many live references currently share the given
		/// collection alias (for GetRefCollectionCount). Null when the
		/// count cannot be resolved.
		/// </summary>
		public Func<uint, int?>? refCollectionCountResolver { get; set; }

		/// <summary>
		/// Alias id for <see cref="subjectRefId"/>, or -1 when unknown.
		/// </summary>
		public int subjectAliasId { get; set; } = -1;
	}

	/// <summary>
	/// passed and indeterminate are separate flags, so a result can carry either one without the
	/// other.
	/// </summary>
	public class EvalTypeObject
	{
		public bool passed { get; set; }
		public TypeReturned evalType { get; set; }
		public bool indeterminate { get; set; }
	}
}
