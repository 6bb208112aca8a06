/*
 * Helpers for quest stages that run on a story. On start, player-style aliases are bound to the
 * owning actor. Named VMAD scripts and properties are looked up, and typed values are read from
 * property rows with fallbacks. Other helpers read inventory counts, grant quest items, set stages
 * at most once, fill aliases and set text variables by name. Helpers that touch the owner actor
 * skip their work when there is none.
 */
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;

namespace Server76.Logic.QuestsContainer;

/// <summary>
/// Small, ordinary operations for authored Daily and Miscellaneous quest stages.
/// Nothing here knows about a day of the week or any particular quest body.
/// </summary>
public abstract class AuthoredDailyQuestBase : StoryTellerQuestBase
{
    /// <summary>
    /// Each ref alias whose FromEventData is "R3", or whose name contains "player" in any letter
    /// case, is bound to the owner's entity. This happens only while the alias is still unfilled
    /// (entity id 0), so bindings made earlier are kept.
    /// </summary>
    internal override void OnStoryStarted()
    {
        if (Story.OwnerActor == null) return;

        foreach (var alias in Story.Definition.RefAliases.Where(value =>
                     value.FromEventData == "R3" ||
                     (value.Name?.Contains("player", StringComparison.OrdinalIgnoreCase) ?? false)))
            if (Story.GetAliasEntityId(alias.Id) == 0)
                Story.FillAlias(alias.Id, Story.OwnerActor.EntityId);
    }

    /// <summary>
    /// Matches on a case-insensitive substring of the script name and takes the first hit. Returns
    /// null when the definition has no adapter, no scripts or no match.
    /// </summary>
    protected ScriptStruct Script(string name) =>
        Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(value =>
            value.Scriptname?.Contains(name, StringComparison.OrdinalIgnoreCase) ?? false);

    protected static VmadPropertyStruct Property(ScriptStruct script, string name) =>
        script?.Properties?.FirstOrDefault(value =>
            string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The property type must be Int as well as the name matching, so a Form property with the same
    /// name yields the fallback. A null row, a null property list or no match also yields the
    /// fallback.
    /// </summary>
    protected static int RowInt(ScriptpropertiesStruct row, string name, int fallback = 0) =>
        row?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Int &&
            string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.Int32Data
        ?? fallback;

    /// <summary>
    /// Returns 0 for no match, for a non-Form property, or when the property has no object data.
    /// </summary>
    protected static uint RowForm(ScriptpropertiesStruct row, string name) =>
        row?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Form &&
            string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.ObjectData?.FormID
        ?? 0;

    /// <summary>
    /// Uses the same match as RowForm but reads the object's alias index instead, so -1 marks a
    /// missing or unusable property.
    /// </summary>
    protected static int RowAlias(ScriptpropertiesStruct row, string name) =>
        row?.Properties?.FirstOrDefault(value =>
            value.Propertytype == VMADType.Form &&
            string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.ObjectData?.Alias
        ?? -1;

    protected uint BoundForm(string name) => Story.BoundForm(name);

    /// <summary>
    /// Returns 0 for form 0, for a missing owner, or when the owner holds none of the item.
    /// </summary>
    protected uint Count(uint form) =>
        form == 0 || Story.OwnerActor == null ? 0 :
        Story.OwnerActor.Inventory.GetItem(form)?.Count ?? 0;

    protected void Give(uint form, uint count = 1)
    {
        // Does nothing at all for form 0, a count of 0 or a missing owner. Items go to the owning
        // player, tagged as a quest-item transfer.
        if (form != 0 && count > 0 && Story.OwnerActor != null)
            Story.World.Inventories.AddItem(
                Story.OwningPlayer, form, (int)count, -2, true, ItemTransferReason.QuestItem);
    }

    protected bool Set(ushort stage)
    {
        // Stage 0 and stages already reached are refused without change, so repeat calls have no
        // effect. The return value tells the caller whether this call advanced the quest.
        if (stage == 0 || Story.HasStage(stage)) return false;
        Story.SetStage(stage);
        return true;
    }

    protected void Fill(params uint[] aliases)
    {
        // Entries equal to uint.MaxValue are skipped, so any lookup result with that value is
        // ignored rather than filled.
        foreach (var alias in aliases.Where(value => value != uint.MaxValue))
            Story.TryFillAliasFromPlan(alias);
    }

    protected void FillNamed(params string[] aliases) =>
        Fill(aliases.Select(Story.AliasNamed).ToArray());

    protected void SetText(string name, float value)
    {
        // The variable index is the position of the name in QTVR_Variables, matched ignoring case.
        // An unknown name sets nothing.
        var index = Story.Definition.QTVR_Variables.FindIndex(variable =>
            string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) Story.SetTextVariable((uint)index, value);
    }
}
