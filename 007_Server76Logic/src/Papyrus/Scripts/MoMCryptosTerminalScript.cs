/*
 * Turns this script's VMAD properties into terminal text tokens: each label in
 * CryptosUserIDTokenLabels is mapped to an object property on the first CryptosUserIDs entry, and
 * that FormID is added to textForms under DangerRoomManager.TokenKey(label).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using Vmad = Server76.Logic.ESM.SubSignatures.VMAD;

namespace Server76.Logic.Papyrus.Scripts;

public class MoMCryptosTerminalScript : ScriptBase
{
    public override bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
    {
        // Only the first CryptosUserIDs element is read; a null anywhere in the chain gives null.
        var player = ESMData?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "MoMCryptosTerminalScript", StringComparison.OrdinalIgnoreCase))
            ?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "CryptosUserIDs", StringComparison.OrdinalIgnoreCase))?.Data?.ScriptArray?.FirstOrDefault();

        // Yields 0 when the named property or its object data is absent.
        uint Form(string property) =>
            player?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, property, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

        var labels = ESMData?.Scripts?.FirstOrDefault(value => string.Equals(value.Scriptname, "MoMCryptosTerminalScript", StringComparison.OrdinalIgnoreCase))?.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, "CryptosUserIDTokenLabels", StringComparison.OrdinalIgnoreCase))?.Data?.LenStringDataArray;
        if (player?.Properties is null || labels is null)
            return false;

        foreach (var label in labels)
        {
            // Example: "UserIDBar" reads UserIDWithBar; an unlisted label such as "UserID" falls
            // back to UserIDWithoutBar.
            var form = Form(label switch
            {
                "UserIDBar" => "UserIDWithBar",
                "UserIDNoSpaces" => "UserIDNoSpaces",
                _ => "UserIDWithoutBar"
            });
            // Skips labels whose property was missing.
            if (form != 0)
                textForms.Add(Tuple.Create(DangerRoomManager.TokenKey(label), form));
        }
        // Counts entries the caller added earlier too, so a non-empty input list returns true even
        // if no label matched.
        return textForms.Count > 0;
    }

    public override void Dispose()
    { }

    public MoMCryptosTerminalScript(Vmad esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    { }
}
