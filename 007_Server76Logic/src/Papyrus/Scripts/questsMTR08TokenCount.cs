/*
 * Fills a terminal's text values with how many claim tokens the interacting actor carries, finding
 * the token's form from a script property; disposal does nothing.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;
using System.Collections.Generic;
using Server76.Logic.Common;

namespace Server76.Logic.Papyrus.Scripts
{
    public class questsMTR08TokenCount : ScriptBase
    {
        public questsMTR08TokenCount(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }

        public override bool TryGetTerminalTokens(TesObject terminalRef, List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
        {
            uint tokenBase = GetObjectProperty("MTR08_ClaimToken");
            // A zero form ID leaves both lists untouched and reports failure.
            if (tokenBase == 0)
            {
                return false;
            }

            // A missing terminal, actor or item yields zero.
            uint tokens = terminalRef?.InteractingActor?.Inventory.GetItem(tokenBase)?.Count ?? 0;
            // The count goes in as float bits: 3 tokens becomes 3.0f, stored as 0x40400000.
            textValues.Add(Tuple.Create(DangerRoomManager.TokenKey("NumTokens"), BitConverter.SingleToUInt32Bits(tokens)));
            return true;
        }

        public override void Dispose()
        {
        }
    }
}
