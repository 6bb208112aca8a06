/*
 * Provides shared helpers for quest classes. They read named values from the quest's attached
 * script properties, look up bound forms and the owner's item counts, give items and bind them to
 * aliases, and set stages only once. OnStoryStarted fills each still-empty player-named alias with
 * the owner actor. Script data is reached through ScriptContaining, then Property, then the Row
 * readers. Each of these matches names case-insensitively and returns a fallback when anything
 * along the chain is null.
 */
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Quest.Base;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.QuestsContainer;

public abstract class P01QuestBase : StoryTellerQuestBase
{
    internal override void OnStoryStarted()
    {
        FillPlayerAlias();
    }

    protected void FillPlayerAlias()
    {
        if (Story.OwnerActor == null)
            return;

        // Any alias named Player, ActivePlayer or currentPlayer, in any case, is filled only while
        // it is still empty, so an existing binding is kept.
        foreach (var alias in Story.Definition.RefAliases.Where(alias =>
                     string.Equals(alias.Name, "Player", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(alias.Name, "ActivePlayer", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(alias.Name, "currentPlayer", StringComparison.OrdinalIgnoreCase)))
            if (Story.GetAliasEntityId(alias.Id) == 0)
                Story.FillAlias(alias.Id, Story.OwnerActor.EntityId);
    }

    protected ScriptStruct? ScriptContaining(string name)
    {
        // Returns the first script whose name contains the text, ignoring case, or null when there
        // is no adapter or no match.
        return Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(script =>
            script.Scriptname?.Contains(name, StringComparison.OrdinalIgnoreCase) == true);
    }

    protected static VmadPropertyStruct? Property(ScriptStruct? script, string name)
    {
        return script?.Properties?.FirstOrDefault(property =>
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase));
    }

    protected static int RowInt(ScriptpropertiesStruct? row, string name, int fallback = 0)
    {
        // Only the first Int-typed property with this name is read; same-named properties of other
        // types are ignored, and the fallback is used when none is found.
        return row?.Properties?.FirstOrDefault(property =>
            property.Propertytype == VMADType.Int &&
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.Int32Data ??
               fallback;
    }

    protected static uint RowForm(ScriptpropertiesStruct? row, string name)
    {
        return row?.Properties?.FirstOrDefault(property =>
                property.Propertytype == VMADType.Object &&
                string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.ObjectData?
            .FormID ?? 0;
    }

    protected static int RowAlias(ScriptpropertiesStruct? row, string name)
    {
        // Reads the object property's alias field, or -1 when the row, property or object data is
        // missing.
        return row?.Properties?.FirstOrDefault(property =>
                property.Propertytype == VMADType.Object &&
                string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.ObjectData?
            .Alias ??
               -1;
    }

    protected static string? RowString(ScriptpropertiesStruct? row, string name)
    {
        return row?.Properties?.FirstOrDefault(property =>
            property.Propertytype == VMADType.String &&
            string.Equals(property.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data.LenStringData;
    }

    protected uint BoundForm(string name)
    {
        return Story.BoundForm(name);
    }

    protected uint ItemCount(uint form)
    {
        // Returns 0 for an unbound form or when there is no owner actor.
        return form == 0 || Story.OwnerActor == null ? 0 : Story.OwnerActor.Inventory.GetItem(form)?.Count ?? 0;
    }

    protected void GiveItem(uint form, uint count = 1, string? aliasName = null)
    {
        if (form == 0 || count == 0 || Story.OwnerActor == null)
            return;

        // Tops up rather than adds: asking for 3 while holding 1 adds 2, and holding 4 adds
        // nothing.
        var current = ItemCount(form);
        if (current < count)
            Story.World.Inventories.AddItem(Story.OwningPlayer, form, (int)(count - current));

        if (string.IsNullOrWhiteSpace(aliasName))
            return;

        var alias = Story.AliasNamed(aliasName);
        var item = Story.OwnerActor.Inventory.GetItem(form);
        // Binding is skipped when AliasNamed returns uint.MaxValue or when the owner holds none of
        // the form.
        if (alias != uint.MaxValue && item != null)
            Story.FillAlias(alias, item.SerializeID, form);
    }

    protected bool SetStage(ushort stage)
    {
        // Stage 0 and stages already set return false, which callers treat as nothing new having
        // happened.
        if (stage == 0 || Story.HasStage(stage))
            return false;

        Story.SetStage(stage);
        return true;
    }

    /// <summary>
    /// Returns null when there is no session or the quest is unbound or unresolvable. Otherwise an
    /// active quest is returned as is. If a keyword is bound, a script event is fired with it and
    /// the quest is checked again, and it is started directly only if it is still not active.
    /// </summary>
    protected StoryTeller.StoryTeller? StartBoundQuest(string questBinding, string keywordBinding)
    {
        var quest = BoundForm(questBinding);
        var keyword = BoundForm(keywordBinding);

        if (Story.OwnerActor?.Session == null || quest == 0 ||
            !Story.World.StoryTellers.TryResolveQuest(quest, out var questType))
            return null;

        var existing = Story.World.StoryTellers.Get(Story.OwningPlayer, questType);
        if (existing?.Active == true)
            return existing;

        if (keyword != 0)
        {
            Story.World.StoryManager.InvokeScriptEvent(new StoryManagerEventData
                { actor = Story.OwnerActor, keywordID = keyword }, keyword);
            existing = Story.World.StoryTellers.Get(Story.OwningPlayer, questType);
        }

        return existing?.Active == true
            ? existing
            : Story.World.StoryTellers.StartQuest(Story.OwnerActor.Session, questType);
    }

    protected void SetTextVariable(string name, float value)
    {
        // Text variables are addressed by their position in QTVR_Variables, and unknown names are
        // ignored.
        var index = Story.Definition.QTVR_Variables.FindIndex(variable =>
            string.Equals(variable, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            Story.SetTextVariable((uint)index, value);
    }
}
