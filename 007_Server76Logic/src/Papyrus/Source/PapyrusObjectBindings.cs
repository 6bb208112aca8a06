/*
 * Copies script property values from a record's script data into a Papyrus execution context.
 * Apply finds the context's quest, then binds the scripts attached to that quest and those on the
 * Self object, keeping only scripts that pass the name filter. Object properties become form or
 * entity ids in context.Properties, and every other type goes into context.Variables. Object
 * references pass through a local resolver that turns quest alias references into ids, trying the
 * actor's tracked quest instance first and then the quest's static alias definitions. Quest
 * scripts are bound before Self's, so a property name present in both ends up with Self's value.
 */
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.Signatures;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

using Server76.Common;

namespace Server76.Logic.Papyrus.Source;

public static class PapyrusObjectBindings
{
    /// <summary>
    /// Returns without doing anything when there is no context or world. A null or blank scriptName
    /// binds every script on both sources.
    /// </summary>
    public static void Apply(PapyrusExecutionContext context, string scriptName = null)
    {
        if (context?.World is null)
            return;

        // A QuestIndex of 0 means there is no quest, so the resolver skips all alias handling and
        // returns data.FormID unchanged.
        var quest = context.QuestIndex != 0
            ? context.World.DataService.Get<QUST>(context.QuestIndex.GetFormID())
            : null;

        // Local resolver shared by all property binding, capturing quest and context. It returns 0
        // for null data or an alias that cannot be resolved. An Alias of 0 or more is read as an
        // alias reference; a negative Alias returns FormID as is.
        uint ResolveObject(ESM.SubSignatures.VMADObjectData data)
        {
            if (data is null)
                return 0;

            if (quest is not null && data.Alias >= 0)
            {
                // With FormID 0 the alias belongs to the context's own quest; a nonzero FormID
                // names the quest that owns the alias.
                var ownerForm = data.FormID != 0 ? data.FormID : quest.FormID;
                // This needs an actor, because alias fills are tracked per actor. A tracked quest
                // instance gives the live entity id filling the alias.
                if (context.Actor is not null &&
                    context.World.StoryTellers is not null &&
                    context.World.StoryTellers.TryResolveQuest(ownerForm, out var scopedQuest))
                {
                    var tracked = context.World.StoryTellers.Get(context.Actor.EntityId, scopedQuest);
                    if (tracked is not null)
                        return tracked.GetAliasEntityId((uint)data.Alias);
                }

                // This static fallback applies only to the context's own quest; aliases of other
                // quests without a tracked instance resolve to 0. The copy keeps FormID at 0 so
                // the lookup reads alias definitions instead of echoing an id. For example,
                // Alias=3 and FormID=0 yield ref alias 3's forced reference if one is set.
                return ownerForm == quest.FormID && TryResolveObjectProperty(quest, new ESM.SubSignatures.VMADObjectData
                    {
                        Alias = data.Alias
                    }, out var aliasFormId)
                    ? aliasFormId
                    : 0u;
            }

            return data.FormID;
        }

        // Order matters here: Self's scripts are bound second and overwrite same-named quest
        // properties.
        if (quest?.Virtualmachineadapter?.Scripts is { } questScripts)
            BindMatchingScripts(context, questScripts, scriptName, ResolveObject);

        if (context.Self?.VirtualMachine?.Scripts is { } tesScripts)
            BindMatchingScripts(context, tesScripts, scriptName, ResolveObject);
    }

    private static void BindMatchingScripts(
        PapyrusExecutionContext context,
        IEnumerable<ScriptStruct> scripts,
        string scriptName,
        Func<ESM.SubSignatures.VMADObjectData, uint> resolve)
    {
        if (scripts is null)
            return;

        foreach (var script in scripts)
        {
            // A script whose source is InheritedFromParent is bound whatever name was requested,
            // so parent-script properties are always present.
            if (string.IsNullOrWhiteSpace(scriptName) ||
                ScriptMatches(script.Scriptname, scriptName) ||
                script.Source == ScriptSource.InheritedFromParent)
            {
                BindScriptProperties(context, script.Properties, resolve);
            }
        }
    }

    private static void BindScriptProperties(
        PapyrusExecutionContext context,
        IEnumerable<VmadPropertyStruct> properties,
        Func<ESM.SubSignatures.VMADObjectData, uint> resolve)
    {
        if (properties is null)
            return;

        foreach (var property in properties)
        {
            switch (property.Propertytype)
            {
                case ESM.SubSignatures.VMADType.Object:
                    {
                        // An Object property is stored even when it resolves to 0. Array items and
                        // struct members that resolve to 0 are dropped instead.
                        var formId = resolve(property.Data.ObjectData);
                        context.Properties[property.Propertyname] = formId;
                        break;
                    }
                case ESM.SubSignatures.VMADType.Int32:
                    context.Variables[property.Propertyname] = property.Data.Int32Data;
                    break;
                case ESM.SubSignatures.VMADType.Float:
                    context.Variables[property.Propertyname] = property.Data.FloatData;
                    break;
                case ESM.SubSignatures.VMADType.Bool:
                    context.Variables[property.Propertyname] = property.Data.BooleanData;
                    break;
                case ESM.SubSignatures.VMADType.String:
                    context.Variables[property.Propertyname] = property.Data.LenStringData;
                    break;
                case ESM.SubSignatures.VMADType.ObjectArray:
                    // Each array item is re-resolved through the same alias logic. Zero results
                    // are removed, and if nothing remains or the array is null, no variable is
                    // written, so any earlier value stays.
                    var forms = property.Data.ObjectDataArray?
                        .Select(item => resolve(new ESM.SubSignatures.VMADObjectData { Alias = item.Alias, FormID = item.FormID }))
                        .Where(form => form != 0)
                        .ToList();
                    if (forms?.Count > 0)
                        context.Variables[property.Propertyname] = forms;
                    break;
                case ESM.SubSignatures.VMADType.IntArray:
                    if (property.Data.Int32DataArray is not null)
                        context.Variables[property.Propertyname] = property.Data.Int32DataArray.Cast<object>().ToList();
                    break;
                case ESM.SubSignatures.VMADType.FloatArray:
                    if (property.Data.FloatDataArray is not null)
                        context.Variables[property.Propertyname] = property.Data.FloatDataArray.Cast<object>().ToList();
                    break;
                case ESM.SubSignatures.VMADType.BoolArray:
                    if (property.Data.BooleanDataArray is not null)
                        context.Variables[property.Propertyname] = property.Data.BooleanDataArray.Cast<object>().ToList();
                    break;
                case ESM.SubSignatures.VMADType.StringArray:
                    if (property.Data.LenStringDataArray is not null)
                        context.Variables[property.Propertyname] = property.Data.LenStringDataArray.Cast<object>().ToList();
                    break;
                // Both struct kinds become a nested, case-insensitive dictionary built from their
                // members.
                case ESM.SubSignatures.VMADType.Struct:
                case ESM.SubSignatures.VMADType.StructMember:
                    if (property.Data.Properties is not null)
                        context.Variables[property.Propertyname] = BindStruct(property.Data.Properties, resolve);
                    break;
                case ESM.SubSignatures.VMADType.StructArray:
                    if (property.Data.ScriptArray is not null)
                    {
                        // Each struct array element becomes its own dictionary; an element with
                        // null Properties yields an empty dictionary.
                        context.Variables[property.Propertyname] = property.Data.ScriptArray
                            .Select(item => (object)BindStruct(item.Properties, resolve))
                            .ToList();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Builds a name-to-value map for struct members, recursing into nested structs. Member types
    /// not handled in the switch, such as arrays, are left out of the map.
    /// </summary>
    private static Dictionary<string, object> BindStruct(List<VmadPropertyStruct> members, Func<ESM.SubSignatures.VMADObjectData, uint> resolve)
    {
        // Keys ignore case, so members whose names differ only in case collapse into one entry,
        // with the last one winning.
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (members is null)
            return result;

        foreach (var member in members)
        {
            switch (member.Propertytype)
            {
                case ESM.SubSignatures.VMADType.Object:
                    {
                        var formId = resolve(member.Data.ObjectData);
                        if (formId != 0)
                            result[member.Propertyname] = formId;
                        break;
                    }
                case ESM.SubSignatures.VMADType.Int32:
                    result[member.Propertyname] = member.Data.Int32Data;
                    break;
                case ESM.SubSignatures.VMADType.Float:
                    result[member.Propertyname] = member.Data.FloatData;
                    break;
                case ESM.SubSignatures.VMADType.Bool:
                    result[member.Propertyname] = member.Data.BooleanData;
                    break;
                case ESM.SubSignatures.VMADType.String:
                    result[member.Propertyname] = member.Data.LenStringData;
                    break;
                case ESM.SubSignatures.VMADType.Struct:
                case ESM.SubSignatures.VMADType.StructMember:
                    if (member.Data.Properties is not null)
                        result[member.Propertyname] = BindStruct(member.Data.Properties, resolve);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves a quest object reference statically in a fixed order: an explicit FormID, then the
    /// matching ref alias's forced reference, then its unique actor, then the matching location
    /// alias's specific location. It returns false with formId 0 when none applies.
    /// </summary>
    private static bool TryResolveObjectProperty(QUST quest, ESM.SubSignatures.VMADObjectData data, out uint formId)
    {
        formId = 0;
        if (data is null)
            return false;

        if (data.FormID != 0)
        {
            formId = data.FormID;
            return true;
        }

        if (data.Alias < 0)
            return false;

        // The first alias with a matching Id wins, so any later duplicates are ignored.
        var refAlias = quest.RefAliases.FirstOrDefault(item => item.Id == data.Alias);
        if (refAlias?.ForcedReference.HasValue == true)
        {
            formId = refAlias.ForcedReference.Value;
            return true;
        }

        if (refAlias?.UniqueActor.HasValue == true)
        {
            formId = refAlias.UniqueActor.Value;
            return true;
        }

        var locationAlias = quest.LocAliases.FirstOrDefault(item => item.Id == data.Alias);
        if (locationAlias?.SpecificLocation.HasValue == true)
        {
            formId = locationAlias.SpecificLocation.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Names are compared only after both pass through the repository's Normalize, and then
    /// ignoring case, so the stored name and the requested name can differ in form and still match.
    /// </summary>
    private static bool ScriptMatches(string left, string right)
    {
        var a = PapyrusSourceRepository.Normalize(left);
        var b = PapyrusSourceRepository.Normalize(right);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
