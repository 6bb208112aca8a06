/*
 * Turns a quest's attached script data (VMAD) into placement and encounter rules that the rest of
 * QuestPlan reads. Each Index method picks scripts by name, matches their properties by
 * case-insensitive name, and fills one rule object from the values found. The shared state is
 * checkpointStages, encounterWaves, configuredEncounterWaves, respawnRules and mapMarkerAliases,
 * which are appended to, plus single-rule properties that are assigned only when the rule's
 * required fields are valid. IndexObjectMinePlacement also reads the quest definition's ref
 * aliases through def. WaveById searches only the waves that carry an encounter-type keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;

namespace Server76.Logic.StoryTeller;

public sealed partial class QuestPlan
{
    /// <summary>
    /// Skips scripts whose Source is ExtendsFragments. A non-zero CheckpointAV object property sets
    /// CheckpointAvif, and the last one seen wins. Each CheckpointStages struct becomes a (value,
    /// stage) pair. Pairs are appended without removing duplicates, so indexing the same VMAD twice
    /// doubles them.
    /// </summary>
    private void IndexCheckpoint(VMAD vmad)
    {
        if (vmad?.Scripts == null) return;

        foreach (var script in vmad.Scripts)
        {
            if (script.Source == VMAD.ScriptSource.ExtendsFragments || script.Properties == null)
                continue;

            foreach (var p in script.Properties)
            {
                // The pattern "is { } avifId and not 0" rejects both a null and a zero form ID.
                // Such a property falls through to the next check, which then skips it because its
                // name differs.
                if (p.Propertytype == VMADType.Object &&
                    string.Equals(p.Propertyname, "CheckpointAV", StringComparison.OrdinalIgnoreCase) &&
                    p.Data?.ObjectData?.FormID is { } avifId and not 0)
                {
                    CheckpointAvif = avifId;
                    continue;
                }

                if (p.Propertytype != VMADType.ArrayOfStruct ||
                    !string.Equals(p.Propertyname, "CheckpointStages", StringComparison.OrdinalIgnoreCase) ||
                    p.Data?.ScriptArray == null)
                {
                    continue;
                }

                foreach (var checkpoint in p.Data.ScriptArray)
                {
                    if (checkpoint?.Properties == null) continue;
                    // A missing checkpointValue defaults to -1 and a missing StageToSet to 0, and
                    // the check below drops either case. For example, value 0 with StageToSet 20
                    // gives (0, 20), while a negative value or stage 0 gives nothing.
                    int checkpointValue = checkpoint.Properties
                        .FirstOrDefault(rp => rp.Propertytype == VMADType.Int32 &&
                                              string.Equals(rp.Propertyname, "checkpointValue", StringComparison.OrdinalIgnoreCase))
                        ?.Data?.Int32Data ?? -1;
                    int stageToSet = checkpoint.Properties
                        .FirstOrDefault(rp => rp.Propertytype == VMADType.Int32 &&
                                              string.Equals(rp.Propertyname, "StageToSet", StringComparison.OrdinalIgnoreCase))
                        ?.Data?.Int32Data ?? 0;

                    if (checkpointValue >= 0 && stageToSet > 0)
                    {
                        checkpointStages.Add((checkpointValue, (ushort)stageToSet));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first wave whose Id matches ignoring case, or null for a blank id. Keyword-less
    /// waves are only in configuredEncounterWaves, so they are never found here.
    /// </summary>
    public QuestWave WaveById(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return encounterWaves.FirstOrDefault(w => string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads every script whose name contains "encounterwave" anywhere. Each struct in its
    /// EncounterWaves array becomes one QuestWave. Waves with a keyword get their number from
    /// waveCount, a local that restarts at zero on each call and counts only keyworded waves.
    /// </summary>
    private void IndexEncounterWaves(VMAD vmad)
    {
        if (vmad?.Scripts == null) return;
        int waveCount = 0;

        foreach (var script in vmad.Scripts)
        {
            if (script.Scriptname?.Contains("encounterwave", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            var prop = script.Properties?.FirstOrDefault(p =>
                p.Propertytype == VMADType.ArrayOfStruct &&
                string.Equals(p.Propertyname, "EncounterWaves", StringComparison.OrdinalIgnoreCase));

            if (prop?.Data?.ScriptArray == null) continue;

            foreach (var s in prop.Data.ScriptArray)
            {
                if (s?.Properties == null) continue;

                var wave = new QuestWave();
                foreach (var p in s.Properties)
                {
                    // Property names that aren't listed are ignored. A null name makes the switch
                    // match nothing. If a name repeats, the later value overwrites the earlier
                    // one.
                    switch (p.Propertyname?.ToLowerInvariant())
                    {
                        case "idstring": wave.Id = p.Data?.LenStringData; break;
                        case "spawnarea": wave.SpawnAreaAlias = p.Data?.ObjectData?.Alias ?? -1; break;
                        case "waverefcollection": wave.WaveRefCollectionAlias = p.Data?.ObjectData?.Alias ?? -1; break;
                        case "bossrefcollection": wave.BossRefCollectionAlias = p.Data?.ObjectData?.Alias ?? -1; break;
                        case "encountertypekeyword": wave.EncounterTypeKeyword = p.Data?.ObjectData?.FormID ?? 0; break;
                        case "waveduration": wave.WaveDuration = p.Data?.Int32Data ?? 0; break;
                        // The default of 1 applies only when the property exists but has no data.
                        // If the property is absent, the wave keeps its own initial value.
                        case "difficulty": wave.Difficulty = p.Data?.Int32Data ?? 1; break;
                        case "maxwaveactorsoverride": wave.MaxWaveActorsOverride = Math.Max(0, p.Data?.Int32Data ?? 0); break;
                        case "actorskew": wave.ActorSkew = p.Data?.Int32Data ?? 0; break;
                        case "wavetype": wave.WaveType = p.Data?.Int32Data ?? 0; break;
                        // Accepts either a Float-typed or an Int32-typed property, so a
                        // whole-number time given as an int is still read.
                        case "wavetimeseconds": wave.WaveTimeSeconds = p.Propertytype == VMADType.Float ? p.Data?.FloatData ?? 0 : p.Data?.Int32Data ?? 0; break;
                        case "xattackersremaining": wave.AttackersRemainingThreshold = Math.Max(0, p.Data?.Int32Data ?? 0); break;
                        // Values are clamped to 0 before the ushort cast, so a negative stage
                        // becomes 0 instead of wrapping to a large number.
                        case "stagetosetonxattackersremaining": wave.StageToSetOnThreshold = (ushort)Math.Max(0, p.Data?.Int32Data ?? 0); break;
                        case "stagetosetonlastwavespawn": wave.StageToSetOnLastSpawn = (ushort)Math.Max(0, p.Data?.Int32Data ?? 0); break;
                        case "stagetosetatend": wave.StageToSetAtEnd = (ushort)Math.Max(0, p.Data?.Int32Data ?? 0); break;
                        case "bosswave": wave.BossWave = p.Data?.BooleanData ?? false; break;
                    }
                }

                // Every parsed wave is recorded here, keyworded or not. The same object is shared
                // with encounterWaves, so the Id assigned below shows in both lists.
                configuredEncounterWaves.Add(wave);

                // Example: struct A has no keyword and no id, B has a keyword and no id, C has a
                // keyword and id "Boss". They are named "Configured Wave 1", "Wave 1" and "Boss".
                // Only ??= applies here, so a whitespace id is kept as is.
                if (wave.EncounterTypeKeyword == 0)
                {
                    wave.Id ??= $"Configured Wave {configuredEncounterWaves.Count}";
                    continue;
                }

                waveCount++;
                if (string.IsNullOrWhiteSpace(wave.Id))
                {
                    wave.Id = $"Wave {waveCount}";
                }

                encounterWaves.Add(wave);
            }
        }
    }

    /// <summary>
    /// Each script named DefaultSimpleRespawnScript yields its own rule, so several such scripts
    /// give several rules. A rule is kept only if it has a spawn area alias and at least one actor
    /// base.
    /// </summary>
    private void IndexRespawnRules(VMAD vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "DefaultSimpleRespawnScript", StringComparison.OrdinalIgnoreCase))
                continue;

            var rule = new QuestRespawnRule();
            foreach (var p in script.Properties ?? Enumerable.Empty<VMAD.VmadPropertyStruct>())
            {
                switch (p.Propertyname?.ToLowerInvariant())
                {
                    case "spawnarea": rule.SpawnAreaAlias = p.Data?.ObjectData?.Alias ?? -1; break;
                    case "respawncollection": rule.CollectionAlias = p.Data?.ObjectData?.Alias ?? -1; break;
                    case "spawnactorsstage": rule.SpawnStage = (ushort)Math.Max(0, p.Data?.Int32Data ?? 0); break;
                    // Count is at least 1, so 0 or -3 becomes 1.
                    case "numactorstospawn": rule.Count = Math.Max(1, p.Data?.Int32Data ?? 1); break;
                    case "spawnareamin": rule.RadiusMin = Math.Max(0f, p.Data?.FloatData ?? 0f); break;
                    case "spawnareamax": rule.RadiusMax = Math.Max(0f, p.Data?.FloatData ?? 0f); break;
                    case "actorstospawn":
                        // Only the array-of-object form is read. Null entries and zero form IDs
                        // are dropped, and a single-object property adds nothing.
                        if (p.Propertytype == VMADType.ArrayOfObject)
                        {
                            rule.ActorBases.AddRange(p.Data?.ObjectDataArray?
                                .Where(value => value != null && value.FormID != 0)
                                .Select(value => value.FormID)
                                ?? Enumerable.Empty<uint>());
                        }

                        break;
                }
            }

            if (rule.SpawnAreaAlias >= 0 && rule.ActorBases.Count > 0)
            {
                respawnRules.Add(rule);
            }
        }
    }

    /// <summary>
    /// Only the first script with this name is used. Alias and float are read for every property
    /// whatever its type, and the case picks the one it needs.
    /// </summary>
    private void IndexCrashedSatellitePlacement(VMAD vmad)
    {
        var script = vmad?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "RE_CrashedSatellitePlacementScript", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null) return;

        var rule = new QuestCrashedSatellitePlacementRule();
        foreach (var property in script.Properties)
        {
            int alias = property.Data?.ObjectData?.Alias ?? -1;
            float value = property.Data?.FloatData ?? 0;
            switch (property.Propertyname?.ToLowerInvariant())
            {
                case "alias_satellite": rule.SatelliteAlias = alias; break;
                case "alias_decals": rule.DecalsAlias = alias; break;
                // The offset and rotation bounds are taken only when positive, leaving the rule's
                // defaults otherwise. ZOffset accepts zero and negatives.
                case "maxoffset" when value > 0: rule.MaxOffset = value; break;
                case "zoffset": rule.ZOffset = value; break;
                case "xminrotation" when value > 0: rule.XMinRotation = value; break;
                case "xmaxrotation" when value > 0: rule.XMaxRotation = value; break;
                case "yminrotation" when value > 0: rule.YMinRotation = value; break;
                case "ymaxrotation" when value > 0: rule.YMaxRotation = value; break;
            }
        }

        // Without a satellite alias the property is left unchanged rather than cleared.
        if (rule.SatelliteAlias >= 0)
            CrashedSatellitePlacement = rule;
    }

    /// <summary>
    /// Uses the first RE_CreatePlayerInstancesScript. The flags are read only from Bool-typed
    /// properties, and a Bool with no data counts as true. The rule is published only with a target
    /// alias and a non-zero story manager keyword.
    /// </summary>
    private void IndexPlayerInstanceContainer(VMAD vmad)
    {
        var script = vmad?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "RE_CreatePlayerInstancesScript", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null) return;

        var rule = new QuestPlayerInstanceContainerRule();
        foreach (var property in script.Properties)
        {
            switch (property.Propertyname?.ToLowerInvariant())
            {
                case "alias_target": rule.TargetAlias = property.Data?.ObjectData?.Alias ?? -1; break;
                case "storymanagerkeyword": rule.StoryManagerKeyword = property.Data?.ObjectData?.FormID ?? 0; break;
                case "containerisinstanced" when property.Propertytype == VMADType.Bool: rule.ContainerIsInstanced = property.Data?.BooleanData ?? true; break;
                case "sendactiveplayer" when property.Propertytype == VMADType.Bool: rule.SendActivePlayer = property.Data?.BooleanData ?? true; break;
            }
        }

        if (rule.TargetAlias >= 0 && rule.StoryManagerKeyword != 0)
            PlayerInstanceContainer = rule;
    }

    /// <summary>
    /// Uses the first RE_ObjectOB01Script. The rule is published only when the center marker, the
    /// container alias, the crate type, the mine types and at least one scene marker are all
    /// present.
    /// </summary>
    private void IndexObjectMinePlacement(VMAD vmad)
    {
        VMAD.ScriptStruct script = vmad?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "RE_ObjectOB01Script", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null) return;

        var rule = new QuestObjectMinePlacementRule();
        foreach (var property in script.Properties)
        {
            switch (property.Propertyname?.ToLowerInvariant())
            {
                case "centermarker": rule.CenterMarkerAlias = property.Data?.ObjectData?.Alias ?? -1; break;
                case "cratetype": rule.CrateType = property.Data?.ObjectData?.FormID ?? 0; break;
                case "minetypes": rule.MineTypes = property.Data?.ObjectData?.FormID ?? 0; break;
                case "minecountmin": rule.MineCountMin = Math.Max(0, property.Data?.Int32Data ?? 0); break;
                case "minecountmax": rule.MineCountMax = Math.Max(0, property.Data?.Int32Data ?? 0); break;
                case "mindistancepercent": rule.MinDistancePercent = Math.Max(0f, property.Data?.FloatData ?? 0f); break;
                case "maxdistancepercent": rule.MaxDistancePercent = Math.Max(0f, property.Data?.FloatData ?? 0f); break;
                case "scenemarkers":
                    // Aliases are cast to int and negative ones are filtered out, so an unset
                    // marker slot is skipped.
                    if (property.Propertytype == VMADType.ArrayOfObject)
                        rule.SceneMarkerAliases.AddRange((property.Data?.ObjectDataArray?.Select(value => (int)value.Alias) ?? Enumerable.Empty<int>()).Where(alias => alias >= 0));
                    break;
            }
        }

        // The container is the first ref alias named "Container" whose CreateObject equals the
        // crate form. Because of that, the crate property must be read before this lookup. With no
        // match the alias is -1 and the rule is not published.
        RefAlias containerAlias = def?.RefAliases?.FirstOrDefault(alias =>
            string.Equals(alias.Name, "Container", StringComparison.OrdinalIgnoreCase) &&
            alias.CreateObject == rule.CrateType);
        rule.ContainerAlias = containerAlias == null ? -1 : (int)containerAlias.Id;

        if (rule.CenterMarkerAlias >= 0 && rule.ContainerAlias >= 0 && rule.CrateType != 0 && rule.MineTypes != 0 && rule.SceneMarkerAliases.Count > 0)
            ObjectMinePlacement = rule;
    }

    /// <summary>
    /// Uses the first DefaultQuestDynamicPlacementScript. CenterMarker is matched by name alone,
    /// whatever its property type. Each struct in the Objects array becomes an entry.
    /// </summary>
    private void IndexDynamicPlacement(VMAD vmad)
    {
        VMAD.ScriptStruct script = vmad?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "DefaultQuestDynamicPlacementScript", StringComparison.OrdinalIgnoreCase));
        if (script?.Properties == null) return;

        var rule = new QuestDynamicPlacementRule();
        foreach (var property in script.Properties)
        {
            if (string.Equals(property.Propertyname, "CenterMarker", StringComparison.OrdinalIgnoreCase))
            {
                rule.CenterMarkerAlias = property.Data?.ObjectData?.Alias ?? -1;
                continue;
            }

            if (property.Propertytype != VMADType.ArrayOfStruct ||
                !string.Equals(property.Propertyname, "Objects", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var entries = property.Data?.ScriptArray;
            foreach (var entryProperties in entries ?? Enumerable.Empty<VMAD.ScriptpropertiesStruct>())
            {
                var entry = new QuestDynamicPlacementEntry();
                var valuesList = entryProperties.Properties;
                foreach (var value in valuesList ?? Enumerable.Empty<VMAD.VmadPropertyStruct>())
                {
                    switch (value.Propertyname?.ToLowerInvariant())
                    {
                        case "object": entry.ObjectAlias = value.Data?.ObjectData?.Alias ?? -1; break;
                        case "baseobject": entry.BaseObject = value.Data?.ObjectData?.FormID ?? 0; break;
                        case "xposoffset": entry.XPosOffset = value.Data?.FloatData ?? 0f; break;
                        case "yposoffset": entry.YPosOffset = value.Data?.FloatData ?? 0f; break;
                        case "zposoffset": entry.ZPosOffset = value.Data?.FloatData ?? 0f; break;
                        case "xrotoffset": entry.XRotOffset = value.Data?.FloatData ?? 0f; break;
                        case "yrotoffset": entry.YRotOffset = value.Data?.FloatData ?? 0f; break;
                        case "zrotoffset": entry.ZRotOffset = value.Data?.FloatData ?? 0f; break;
                        case "bislocaloffset": entry.IsLocalOffset = value.Data?.BooleanData ?? false; break;
                        case "bisrandomoffset": entry.IsRandomOffset = value.Data?.BooleanData ?? false; break;
                        case "bbaseobjectcreatetemp": entry.CreateTemporaryBaseObject = value.Data?.BooleanData ?? false; break;
                    }
                }

                // An entry needs either an existing object alias or a base object to create.
                // Entries with neither are dropped.
                if (entry.ObjectAlias >= 0 || entry.BaseObject != 0)
                {
                    rule.Entries.Add(entry);
                }
            }
        }

        // Requires a center marker and at least one entry. Otherwise DynamicPlacement keeps its
        // previous value.
        if (rule.CenterMarkerAlias >= 0 && rule.Entries.Count > 0)
            DynamicPlacement = rule;
    }

    /// <summary>
    /// Gathers Alias_MapMarker aliases from every REAddMapMarkerQuestScript. Negative aliases are
    /// skipped before the uint cast, and Contains keeps each alias only once across scripts and
    /// repeated calls.
    /// </summary>
    private void IndexMapMarkerAliases(VMAD vmad)
    {
        foreach (var script in vmad?.Scripts ?? Enumerable.Empty<VMAD.ScriptStruct>())
        {
            if (!string.Equals(script.Scriptname, "REAddMapMarkerQuestScript", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var property in script.Properties ?? Enumerable.Empty<VMAD.VmadPropertyStruct>())
            {
                if (!string.Equals(property.Propertyname, "Alias_MapMarker", StringComparison.OrdinalIgnoreCase))
                    continue;

                int markerAlias = property.Data?.ObjectData?.Alias ?? -1;
                if (markerAlias >= 0 && !mapMarkerAliases.Contains((uint)markerAlias))
                    mapMarkerAliases.Add((uint)markerAlias);
            }
        }
    }
}
