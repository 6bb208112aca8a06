using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.EventQuestsContainer;

/// <summary>
/// Resolves a quest's RefAliases / LocAliases / TextVariables against the *actual* workshop a player is looking
/// at, instead of the (possibly zeroed) FormIDs the quest data carries.
/// </summary>
internal static class WorkshopQuestBindings
{
    // The workshop "center" object (SWARM_CenterMarker).
    internal const uint CenterKeyword = 232459; // SWARM_CenterMarker

    /// <summary>
    /// Build AliasSpecs for a quest. workshop / location / center / player / owner are the real FormIDs to bind;
    /// any alias the quest names but that isn't one of those falls back to its authored (ForcedReference /
    /// SpecificLocation / DisplayName) value, so non-workshop quests are unaffected.
    /// </summary>
    internal static List<Alias> BuildAliases(QUST quest, uint workshop, uint location, uint center, uint player,
                                             uint owner, uint attacker = 0)
    {
        var aliases = new List<Alias>();

        foreach (var reference in quest.RefAliases)
        {
            // Names match case-insensitively. A null name matches no case and falls back to
            // ForcedReference.
            uint formId = (reference.Name?.ToLowerInvariant()) switch
            {
                "workshop" or "workshopfound" or "workshopfromevent" => workshop,
                "swarmcentermarker" or "centermarker" => center,
                "player" => player,
                "owner" => owner,
                "attackername" => attacker,
                _ => reference.ForcedReference ?? 0
            };

            // A zero FormID means nothing to bind, so the alias is left out rather than sent as
            // zero. With the default attacker of 0, "attackername" is always dropped.
            if (formId == 0)
                continue;

            aliases.Add(new Alias
            {
                AliasId = reference.Id,
                FormID = formId,
                EntityId = formId,
                RefDisplayMessageFormID = reference.DisplayName ?? 0,
            });
        }

        foreach (var locAlias in quest.LocAliases)
        {
            var name = locAlias.Name?.ToLowerInvariant();
            // A null name also falls back, here to SpecificLocation.
            uint formId = name is "attacklocation" or "workshoplocation" ? location : locAlias.SpecificLocation ?? 0;

            if (formId == 0)
                continue;

            // Location aliases always get EntityId 0xFFFFFFFF, while reference aliases reuse the
            // FormID as EntityId.
            aliases.Add(new Alias
            {
                AliasId = locAlias.Id,
                FormID = formId,
                EntityId = 0xFFFFFFFF
            });
        }

        return aliases;
    }

    /// <summary>
    /// Builds one value per quest text variable: "wavecount" and "currentwave" get the given wave numbers,
    /// every other variable is set to 0.
    /// </summary>
    internal static List<TextVarVal> BuildTextVariables(QUST quest, int waveCount = 0, int currentWave = 0)
    {
        var list = new List<TextVarVal>();
        for (uint i = 0; i < quest.QTVR_Variables.Count; i++)
        {
            // Id is the variable's position in QTVR_Variables, so output order follows the quest's
            // variable list one-to-one.
            var variable = new TextVarVal { Id = i };

            int value = quest.QTVR_Variables[(int)i].ToLowerInvariant() switch
            {
                "wavecount" => waveCount,
                "currentwave" => currentWave,
                _ => 0
            };

            variable.Value = value;
            list.Add(variable);
        }

        return list;
    }
}
