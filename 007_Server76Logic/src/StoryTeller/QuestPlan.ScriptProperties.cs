using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.StoryTeller
{
    public sealed partial class QuestPlan
    {
        // Script property readers for the alias-script tables. Names match case-insensitively; a
        // property that is missing or of another type gives the fallback.
        static VMAD.VmadPropertyStruct GetScriptVmadProperty(VMAD.ScriptpropertiesStruct row, string name)
            => row?.Properties?.FirstOrDefault(p => string.Equals(p.Propertyname, name, System.StringComparison.OrdinalIgnoreCase));

        static List<VMAD.ScriptpropertiesStruct> GetVmadPropertyArray(VMAD.ScriptStruct script, string name, VMADType type)
            => script?.Properties?.FirstOrDefault(p => p.Propertytype == type
                && string.Equals(p.Propertyname, name, System.StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray;

        static int GetScriptIntProperty(VMAD.ScriptpropertiesStruct row, string name, int fallback = 0)
            => GetScriptVmadProperty(row, name) is { Propertytype: VMADType.Int } p ? p.Data?.Int32Data ?? fallback : fallback;

        static bool GetScriptBooleanProperty(VMAD.ScriptpropertiesStruct row, string name, bool fallback = false)
            => GetScriptVmadProperty(row, name) is { Propertytype: VMADType.Bool } p ? p.Data?.BooleanData ?? fallback : fallback;

        static uint GetScriptFormIDProperty(VMAD.ScriptpropertiesStruct row, string name)
            => GetScriptVmadProperty(row, name) is { Propertytype: VMADType.Object } p ? p.Data?.ObjectData?.FormID ?? 0 : 0;

        // -1 when the property names no alias.
        static int GetScriptAliasProperty(VMAD.ScriptpropertiesStruct row, string name)
            => GetScriptVmadProperty(row, name) is { Propertytype: VMADType.Object } p ? p.Data?.ObjectData?.Alias ?? -1 : -1;
    }
}
