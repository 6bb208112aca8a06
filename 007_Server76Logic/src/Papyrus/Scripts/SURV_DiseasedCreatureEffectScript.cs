/*
 * Gathers a creature's keyword form IDs and drops creatures that are excluded or below the level
 * limit. It then finds the chance global for the creature's actor type in the script's
 * DiseasedCreatureData rows and rolls against it. On success the actor is tagged and given a
 * diseased name through text-display extra data. The actor's DiseaseEffectRolled flag stops the
 * roll from happening again.
 */
using System.Linq.Expressions;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using static Server76.Common.Extensions;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Rolls a creature's diseased-creature chance once. On a success, the creature gets the
/// 0x003E7F6E keyword and a diseased display name.
/// </summary>
public sealed class SURV_DiseasedCreatureEffectScript(Server76.Logic.ESM.SubSignatures.VMAD esmData, WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
{
    private const string DiseasedNameMessageEditorId = "SURV_DiseasedCreature_Name";

    public override void Run(Actor actor, TesObject tesObject)
    {
        if (actor == null || actor.IsSessionBound || actor.IsDead || actor.DiseaseEffectRolled)
        {
            return;
        }

        // The flag is set before any exclusion check or roll, so a creature that fails the level
        // check or the chance roll is never rolled again.
        actor.DiseaseEffectRolled = true;

        var actorKeywords = ActorKeywords(actor, worldStateService);
        if (actorKeywords.Overlaps([0x59FFD1u, 0x5C9B20u]) || IsBelowMinimumLevel(actor, actorKeywords))
        {
            return;
        }

        var chanceGlobal = MatchingChanceGlobal(actorKeywords);
        if (chanceGlobal == 0 || !RollChance(chanceGlobal))
        {
            return;
        }

        actor.SetKeyword("0x003E7F6E");
        ApplyDiseasedName(actor);
    }

    /// <summary>
    /// Returns true only when all of these hold: the minimum is positive (it defaults to 10), the
    /// actor has no keyword from the FLST named by SURV_DiseaseIgnoreMinCreatureLevelKeywords, and
    /// its CombatLevel is below the minimum. For example, a minimum of 10 and a CombatLevel of 7
    /// gives true, so Run stops.
    /// </summary>
    private bool IsBelowMinimumLevel(Actor actor, System.Collections.Generic.ISet<uint> actorKeywords)
    {
        var minLevel = GetIntProperty("MinCreatureLevelForDisease", 10);
        if (minLevel <= 0)
        {
            return false;
        }

        var ignoreKeywords = GetObjectProperty("SURV_DiseaseIgnoreMinCreatureLevelKeywords");
        if (ignoreKeywords != 0
            && worldStateService.DataService.Get<FLST>(ignoreKeywords)?.Formids?.Any(actorKeywords.Contains) == true)
        {
            return false;
        }

        return actor.CombatLevel < minLevel;
    }

    /// <summary>
    /// Combines the raw keywords of the NPC base (when its form ID is not 0), the race, and the
    /// leveled-creature keyword NPC (when present), plus the actor's own keyword strings.
    /// </summary>
    internal static System.Collections.Generic.HashSet<uint> ActorKeywords(Actor actor, WorldStateService worldStateService)
    {
        var keywords = new System.Collections.Generic.HashSet<uint>();

        var npcFormId = actor.baseNPCType.GetFormID<NPCs>();
        if (npcFormId != 0)
        {
            keywords.UnionWith(worldStateService.DataService.GetRawKeywords(npcFormId));
        }

        keywords.UnionWith(worldStateService.DataService.GetRawKeywords(actor.Race.GetFormID<RaceList>()));

        var extraLeveled = actor.GetComponent<Server76.Logic.Data.Snapshots.Components.ActorCoreSnapshotComponent>()?.ExtraData_LeveledCreatures;
        if (extraLeveled != null)
        {
            keywords.UnionWith(worldStateService.DataService.GetRawKeywords(extraLeveled.KeywordsCreature.GetFormID<NPCs>()));
        }

        // Only strings of "0x" followed by hex digits are kept; for example "0x003E7F6E" parses to
        // 0x3E7F6E, and any other string is skipped.
        foreach (var keyword in actor.KeywordCollection)
        {
            if (keyword.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(keyword.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out var formId))
            {
                keywords.Add(formId);
            }
        }

        return keywords;
    }

    /// <summary>
    /// Accepts the script entry under either name, because SURV_DiseasedCreatureScript passes its
    /// own VMAD data to this class. It returns the DiseasedCreatureChance of the first
    /// DiseasedCreatureData row whose ActorTypeKeyword the actor has. A return of 0 means there was
    /// no data or no match.
    /// </summary>
    private uint MatchingChanceGlobal(System.Collections.Generic.ISet<uint> actorKeywords)
    {
        var rows = ESMData?.Scripts?
            .FirstOrDefault(script =>
                string.Equals(script.Scriptname, "SURV_DiseasedCreatureEffectScript", StringComparison.OrdinalIgnoreCase)
                || string.Equals(script.Scriptname, "SURV_DiseasedCreatureScript", StringComparison.OrdinalIgnoreCase))?
            .Properties?.FirstOrDefault(property => property.Propertytype == VMADType.StructList
                && string.Equals(property.Propertyname, "DiseasedCreatureData", StringComparison.OrdinalIgnoreCase))?
            .Data?.ScriptArray;
        if (rows == null)
        {
            return 0;
        }

        foreach (var row in rows)
        {
            var actorTypeKeyword = RowForm(row, "ActorTypeKeyword");
            if (actorTypeKeyword != 0 && actorKeywords.Contains(actorTypeKeyword))
            {
                return RowForm(row, "DiseasedCreatureChance");
            }
        }

        return 0;
    }

    /// <summary>
    /// Fltv acts as a percentage: a draw between 0 and 100 that falls below it succeeds, so 25
    /// passes about a quarter of the time. A missing global, or a value of zero or less, never
    /// passes.
    /// </summary>
    private bool RollChance(uint chanceGlobal)
    {
        var global = worldStateService.DataService.Get<GLOB>(chanceGlobal);
        if (global == null)
        {
            return false;
        }

        return global.Fltv > 0
               && MersenneRandom.Random(0f, 100f) < global.Fltv;
    }

    private void ApplyDiseasedName(Actor actor)
    {
        // Enabling before reading makes sure the component exists. If the actor already has a
        // text-display entry, nothing is written, so the existing name is kept.
        actor.EnableComponent<ExtraDataCoreSnapshotComponent>();
        var extra = actor.GetComponent<ExtraDataCoreSnapshotComponent>();
        if (extra?.DataObjectList == null
            || extra.DataObjectList.ContainsKey(ExtraData.EDID_TextDisplayDataAsFormId))
        {
            return;
        }

        var message = worldStateService.DataService.QueryOne<MESG>(item => string.Equals(item.EditorId, DiseasedNameMessageEditorId, StringComparison.OrdinalIgnoreCase))?.FormID ?? 0;
        if (message == 0)
        {
            return;
        }

        extra.DataObjectList[ExtraData.EDID_TextDisplayDataAsFormId] = new ExtraDataTextDisplayData
        {
            MessageFormIndex1 = worldStateService.DataService.GetMESGIndex(message),
            EntityID = actor.EntityId,
            StreamingDataSequenceNumber = 0,
            QuestFormIndex = 0,
            MessageFormIndex2 = 0,
            QuestInstanceId = 0,
            ResetOverrideName = false,
            ServerHandle = uint.MaxValue,
            ItemName = string.Empty,
            ExtraDataType = ExtraData.EDID_TextDisplayDataAsFormId,
            CustomID = 0
        };
        // The full set of extra data values, including the new entry, is passed to AddExtraDatas
        // inside UpdateComponent.
        actor.UpdateComponent<ExtraDataCoreSnapshotComponent>(item =>
        {
            item.AddExtraDatas(extra.DataObjectList.Values.ToList());
        });
    }

    /// <summary>
    /// Returns the form ID of the Object-typed property with the given name in one struct row,
    /// comparing names case-insensitively; returns 0 when the row, property or form is missing.
    /// </summary>
    private static uint RowForm(VMAD.ScriptpropertiesStruct row, string propertyName)
    {
        return row?.Properties?.FirstOrDefault(
            property => property.Propertytype == VMADType.Object && string.Equals(property.Propertyname, propertyName, StringComparison.OrdinalIgnoreCase))?
            .Data?.ObjectData?.FormID ?? 0;
    }

    public override void Dispose() { }
}
