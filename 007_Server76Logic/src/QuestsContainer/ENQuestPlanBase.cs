/*
 * Serves as the base for EN quests whose data comes from the quest definition record. Init maps
 * the subclass's FormId to a quest index enum, and start tries to fill every reference alias from
 * the plan. The typed helpers read VMAD script properties by case-insensitive name. When the
 * record holds no usable int or string value, they fall back to the variable initial values parsed
 * from the script's PEX file. Those values are cached per script name in a static dictionary
 * shared by all quests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Quest.Base;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Managers;
using static Server76.Logic.ESM.SubSignatures.VMAD;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.QuestsContainer
{
    /// <summary>
    /// Base for quests driven by pre-compiled quest plan data.  Resolves the quest
    /// index from the form id, fills the plan's aliases on start and reads script
    /// property values, falling back to the script's PEX variable defaults.
    /// </summary>
    public abstract class ENQuestPlanBase : StoryTellerQuestBase
    {
        /// <summary>
        /// This cache is shared across instances and threads and keyed case-insensitively; once a
        /// script is loaded, its entry is never reloaded, even if it is empty.
        /// </summary>
        static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, PexValue>> pexDefaults =
            new(StringComparer.OrdinalIgnoreCase);

        protected abstract uint FormId { get; }

        public override void Init(StoryManagerEventData eventData)
        {
            // The enum member name is "QUST_" plus eight uppercase hex digits, so 0x1234 must
            // match QUST_00001234; if it is missing, Init throws before base.Init runs.
            if (!Enum.TryParse($"QUST_{FormId:X8}", out FormIndexLists.Quests questIndex))
                throw new InvalidOperationException($"No quest index exists for EN QUST 0x{FormId:X8}.");
            // QuestIndex is assigned before base.Init is called.
            QuestIndex = questIndex;
            base.Init(eventData);
        }

        internal override void OnStoryStarted()
        {
            // The TryFill result is ignored, so an alias that cannot be filled does not stop the
            // quest from starting.
            foreach (var alias in Story.Definition.RefAliases)
                Story.TryFillAliasFromPlan(alias.Id);
        }

        protected ScriptStruct Script(string name) =>
            Story.Definition.Virtualmachineadapter?.Scripts?.FirstOrDefault(
                value => string.Equals(value.Scriptname, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null script yields null, so this can be chained directly onto Script.
        /// </summary>
        protected static VmadPropertyStruct Property(ScriptStruct script, string name) =>
            script?.Properties?.FirstOrDefault(
                value => string.Equals(value.Propertyname, name, StringComparison.OrdinalIgnoreCase));

        protected int ScriptInt(
            string scriptName,
            string propertyName,
            int fallback = 0)
        {
            var value = Property(Script(scriptName), propertyName);
            // A property that is missing or not Int32 falls back to the PEX default; an Int32
            // property with null data returns fallback without consulting the PEX file.
            if (value?.Propertytype == VMADType.Int32)
                return value.Data?.Int32Data ?? fallback;
            return PexDefault(scriptName, propertyName)?.IntVal ?? fallback;
        }

        protected string ScriptString(
            string scriptName,
            string propertyName,
            string fallback = null)
        {
            var value = Property(Script(scriptName), propertyName);
            // An empty or whitespace string in the record is treated as absent, and the PEX
            // default is used.
            if (value?.Propertytype == VMADType.String
                && !string.IsNullOrWhiteSpace(value.Data?.LenStringData))
                return value.Data.LenStringData;
            return PexDefault(scriptName, propertyName)?.StrVal ?? fallback;
        }

        /// <summary>
        /// Negative alias entries are dropped, and a missing property gives an empty list, never
        /// null.
        /// </summary>
        protected IReadOnlyList<uint> ScriptAliases(
            string scriptName,
            string propertyName) =>
            Property(Script(scriptName), propertyName)?.Data?.ObjectDataArray
                ?.Select(value => value.Alias)
                .Where(value => value >= 0)
                .Select(value => (uint)value)
                .ToList() ?? new List<uint>();

        protected uint ScriptAlias(string scriptName, string propertyName)
        {
            var alias = Property(Script(scriptName), propertyName)
                ?.Data?.ObjectData?.Alias;
            // A missing or negative alias returns uint.MaxValue, the same no-alias marker the
            // scene controller uses.
            return alias is >= 0 ? (uint)alias.Value : uint.MaxValue;
        }

        /// <summary>
        /// This is non-null only when the story runs as a shared instance.
        /// </summary>
        protected StoryTellerPublicEvent SharedStory =>
            Story?.SharedInstance == true
                ? Story.World.StoryTellers.GetPublicEvent(Story.QuestIndex)
                : null;

        protected void SetTextVariable(string variable, float value)
        {
            if (string.IsNullOrWhiteSpace(variable)) return;
            // The text variable index is the name's position in QTVR_Variables; with a list of "A"
            // and "B", the name "b" gives 1, and unknown names are ignored.
            var index = Story.Definition.QTVR_Variables.FindIndex(
                candidate => string.Equals(candidate, variable, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) Story.SetTextVariable((uint)index, value);
        }

        PexValue PexDefault(string scriptName, string propertyName)
        {
            // Blank names return null before the cache is touched, so no empty entry is stored.
            if (string.IsNullOrWhiteSpace(scriptName)
                || string.IsNullOrWhiteSpace(propertyName))
                return null;
            // ConcurrentDictionary.GetOrAdd may run LoadPexDefaults more than once under
            // contention, but only one result is kept.
            var defaults = pexDefaults.GetOrAdd(scriptName, LoadPexDefaults);
            return defaults.TryGetValue(propertyName, out var value) ? value : null;
        }

        IReadOnlyDictionary<string, PexValue> LoadPexDefaults(string scriptName)
        {
            var source = Story.World.ESM?.LoadScriptPex(scriptName);
            // A missing ESM or PEX source gives an empty dictionary, which is then cached.
            if (source == null)
                return new Dictionary<string, PexValue>(StringComparer.OrdinalIgnoreCase);
            // Colons are trimmed from both ends and "_var" is removed, so "::Count_var" becomes
            // "Count" to match the property name; variables without an initial value are skipped.
            return PexFile.Parse(source).Objects
                .SelectMany(value => value.Variables)
                .Where(value => value.Init != null && value.Name != null)
                .ToDictionary(
                    value => value.Name.Trim(':').Replace("_var", string.Empty),
                    value => value.Init,
                    StringComparer.OrdinalIgnoreCase);
        }
    }
}
