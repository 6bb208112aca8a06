/*
 * Fills a silo-state terminal's text. For each entry in the script's StateData property, it picks
 * one of four message forms and supplies the remaining cooldown as hours and minutes. GetStateData
 * reads the entries from the attached script data, and TryResolveSiloStateGlobal maps each entry's
 * token to a silo global by name. TryGetTerminalTokens combines these with global values from the
 * world state and fills the caller's two lists. Token keys come from DangerRoomManager.TokenKey,
 * numbers are passed as the raw bits of a float, and nothing is stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Papyrus.Scripts;

public class EN07_SiloStateTerminalScript : ScriptBase
{
    /// <summary>
    /// Holds one StateData array entry; a field stays null or default when the entry lacks that
    /// property.
    /// </summary>
    private sealed class StateDatum
    {
        public string StateToken { get; set; }
        public string HoursToken { get; set; }
        public string MinutesToken { get; set; }
        public FormIndexLists.Globals LaunchPrepGlobal { get; set; }
    }

    /// <summary>
    /// Keys are matched as case-insensitive substrings of a StateToken, not as whole tokens.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FormIndexLists.Globals> siloStateGlobals = new Dictionary<string, FormIndexLists.Globals>(StringComparer.OrdinalIgnoreCase)
    {
        ["Alpha"] = FormIndexLists.Globals.EN07_SiloState_Alpha,
        ["Bravo"] = FormIndexLists.Globals.EN07_SiloState_Bravo,
        ["Charlie"] = FormIndexLists.Globals.EN07_SiloState_Charlie
    };

    public override bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
    {
        // A null terminal reports failure; otherwise the method returns true even when no entry
        // adds a token.
        if (terminalRef == null)
        {
            return false;
        }

        var idleReady = GetObjectProperty("EN07_SiloState_01_OpenNeedsLaunchControl");
        var taskForceReady = GetObjectProperty("EN07_SiloState_02_ReadyToLaunch");
        var cooldown = GetObjectProperty("EN07_SiloState_04_Reconstructing");
        var blocked = GetObjectProperty("EN07_SiloState_05_ERROR");
        var incrementMinutesGlobal = GetObjectProperty("EN07_SiloCooldownTimeIncrementLength_Minutes");
        // A zero property means no increment, so cooldowns are shown unrounded. Otherwise the form
        // id is mapped to its global index, and that global's current value is the step in
        // minutes.
        var incrementMinutes = incrementMinutesGlobal == 0 ? 0f : worldStateService.GlobalValues.GetValue((FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(incrementMinutesGlobal));
        foreach (var state in GetStateData())
        {
            // An entry with no token, or with no Alpha, Bravo or Charlie in its token, adds
            // nothing to either list.
            if (string.IsNullOrEmpty(state.StateToken) || !TryResolveSiloStateGlobal(state.StateToken, out var global))
            {
                continue;
            }

            var remainingMinutes = (float)EN07_MQ_FleeBlast.GetSiloCooldownRemainingMinutes(worldStateService, global);

            // The silo's own state global marks it as blocked when it is above zero.
            var isBlocked = worldStateService.GlobalValues.GetValue(global) > 0f;
            // The checks run in order: a running cooldown wins over a block, a block wins over a
            // set launch-prep global, and the ready-to-launch message is the fallback.
            var textForm = remainingMinutes > 0f ? cooldown :
                isBlocked ? blocked :
                worldStateService.GlobalValues.GetValue(state.LaunchPrepGlobal) > 0f ? idleReady :
                taskForceReady;
            // A zero form means the script lacks that message property, so no text token is added.
            if (textForm != 0)
            {
                textForms.Add(Tuple.Create(DangerRoomManager.TokenKey(state.StateToken), textForm));
            }

            // Rounds the remaining time up to whole increments: 47 minutes with a 15-minute step
            // gives ceil(3.13) = 4 steps, so 60 minutes.
            var cooldownMinutes = remainingMinutes <= 0 ? 0f :
                incrementMinutes > 0 ? MathF.Ceiling(remainingMinutes / incrementMinutes) * incrementMinutes :
                remainingMinutes;
            if (!string.IsNullOrEmpty(state.HoursToken))
            {
                // Whole hours: 60 minutes gives 1, and the minutes token below gets 60 % 60 = 0.
                // With no increment, 47.5 minutes gives 0 hours and 47.5 minutes.
                textValues.Add(Tuple.Create(DangerRoomManager.TokenKey(state.HoursToken), BitConverter.SingleToUInt32Bits(MathF.Floor(cooldownMinutes / 60f))));
            }

            if (!string.IsNullOrEmpty(state.MinutesToken))
            {
                textValues.Add(Tuple.Create(DangerRoomManager.TokenKey(state.MinutesToken), BitConverter.SingleToUInt32Bits(cooldownMinutes % 60f)));
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the first key found inside the token, so "SiloBravo" resolves to the Bravo global.
    /// If nothing matches, it leaves the default value and returns false.
    /// </summary>
    private static bool TryResolveSiloStateGlobal(string token, out FormIndexLists.Globals stateGlobal)
    {
        foreach (var pair in siloStateGlobals)
        {
            if (token.Contains(pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                stateGlobal = pair.Value;
                return true;
            }
        }

        stateGlobal = default;
        return false;
    }

    private IEnumerable<StateDatum> GetStateData()
    {
        // Missing script data yields no entries. Every attached script with a StateData property
        // contributes all of its array entries, in order.
        foreach (var scriptStructure in ESMData?.Scripts ?? new List<VMAD.ScriptStruct>())
        {
            // The array property's name is matched case-insensitively, but the field names in the
            // switch below are case-sensitive, and unknown fields are ignored.
            var stateData = scriptStructure.Properties?.FirstOrDefault(item => string.Equals(item.Propertyname, "StateData", StringComparison.OrdinalIgnoreCase));
            foreach (var entry in stateData?.Data?.ScriptArray ?? new List<VMAD.ScriptpropertiesStruct>())
            {
                var datum = new StateDatum();
                foreach (var property in entry.Properties ?? new List<VMAD.VmadPropertyStruct>())
                {
                    switch (property.Propertyname)
                    {
                        case "StateToken":
                            datum.StateToken = property.Data?.LenStringData;
                            break;
                        case "HoursToken":
                            datum.HoursToken = property.Data?.LenStringData;
                            break;
                        case "MinutesToken":
                            datum.MinutesToken = property.Data?.LenStringData;
                            break;
                        case "LaunchPrepGlobal":
                            datum.LaunchPrepGlobal = (FormIndexLists.Globals)worldStateService.DataService.GetGLOBIndex(property.Data?.ObjectData?.FormID ?? 0);
                            break;
                    }
                }
                // Entries are yielded lazily, so each enumeration reads the data again and repeats
                // the GLOB index lookups.
                yield return datum;
            }
        }
    }

    public override void Dispose()
    {
        
    }
    public EN07_SiloStateTerminalScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
