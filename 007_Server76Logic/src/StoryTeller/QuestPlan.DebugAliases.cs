/*
 * Yields one debug snapshot per valid alias id, combining the plan's own alias data with fill data
 * looked up by id in an optional dictionary.
 */
namespace Server76.Logic.StoryTeller
{
    public sealed partial class QuestPlan
    {
        /// <summary>
        /// Lazy iterator: nothing runs until enumerated.
        /// </summary>
        public System.Collections.Generic.IEnumerable<StoryTellerDebugAliasSnapshot> DebugAliases(System.Collections.Generic.IReadOnlyDictionary<uint, Server76.Logic.Data.Snapshots.Models.Alias> filled)
        {
            foreach (uint id in this.validAliasIds())
            {
                Server76.Logic.Data.Snapshots.Models.Alias fromSnap = null;
                // A null dictionary or an unfilled id leaves fromSnap null, so the fill fields
                // fall back to 0.
                if (filled != null)
                    filled.TryGetValue(id, out fromSnap);
                // An EntityId of 0 gives an empty name; otherwise it is eight-digit hex, so 42
                // becomes 0x0000002A.
                yield return new StoryTellerDebugAliasSnapshot
                {
                    Id = id,
                    Name = this.AliasName(id),
                    Kind = this.AliasKind(id),
                    ForcedRef = this.ForcedRefFor(id),
                    FormId = fromSnap == null ? 0U : fromSnap.FormID,
                    RefDisplayMessageFormId = fromSnap == null ? 0U : fromSnap.RefDisplayMessageFormID,
                    FilledEntityId = fromSnap == null ? 0U : fromSnap.EntityId,
                    FilledEntityName = fromSnap == null || fromSnap.EntityId <= 0U ? string.Empty : $"0x{fromSnap.EntityId:X8}"
                };
            }
        }
    }
}
