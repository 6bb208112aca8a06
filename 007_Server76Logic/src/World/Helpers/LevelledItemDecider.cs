using System;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.NetworkHandling;
using WorldSpaceSignature = Server76.Common.Common.WorldSpaceSignature;

namespace Server76.Logic.World.Helpers;

public class LevelledItemDecider
{
    private readonly WorldStateService worldState;

    public LevelledItemDecider(WorldStateService worldState)
    {
        this.worldState = worldState;
    }

    // Goes through all of the random item deciders by FormID until it finds an item, and then returns an item
    public uint GetObject(AccountSession session, uint LVLIFormID)
    {
        // 0 is returned whenever no item is reached, including when the list is not found.
        uint instantiatedIcon = 0;
        uint reference = 0;
        var formInt = worldState.DataService.Get<LVLI>(LVLIFormID);

        if (formInt != null)
        {
            LeveleditemlistentriesStruct listEntry = TypeHelpers.Random<LeveleditemlistentriesStruct>(formInt.Leveleditemlistentries);
            if (listEntry != null)
            {
                // When a Reference and Basedata are both present, the entry's own Reference is
                // used.
                if (listEntry.Reference != 0x0 && listEntry.Basedata != null)
                {
                    if (listEntry.Reference != 0)                   // The first reference to check is in the Reference section
                        reference = listEntry.Reference;
                    else if (listEntry.Basedata.Reference != 0)     // But, if this isn't set, the second one is in Basedata
                        reference = listEntry.Basedata.Reference;
                }
                else
                {
                    // Reached when Reference is 0 or Basedata is null. The Basedata fallback is
                    // read only when Reference is 0.
                    uint lvli = 0;

                    if (listEntry.Reference != 0)                   // The first reference to check is in the Reference section
                        lvli = listEntry.Reference;
                    else if ((listEntry.Basedata?.Reference ?? 0) != 0) // But, if this isn't set, the second one is in Basedata
                        lvli = listEntry.Basedata.Reference;

                    if (lvli != 0)
                    {
                        // A nested levelled list is resolved here by picking one of its entries,
                        // and anything else is returned as the item itself.
                        if (worldState.DataService.GetSignatureByFormID(lvli)?.Signature == WorldSpaceSignature.LVLI)
                        {
                            var baseObject = worldState.DataService.Get<LVLI>(lvli);
                            listEntry = TypeHelpers.Random<LeveleditemlistentriesStruct>(baseObject?.Leveleditemlistentries ?? []);
                            reference = listEntry == null ? 0 : listEntry.Reference != 0 ? listEntry.Reference : listEntry.Basedata?.Reference ?? 0;
                        }
                        else
                        {
                            // The reference is an item, not another levelled list
                            return lvli;
                        }
                    }
                    else
                    {
                        // Neither reference is set
                        return 0;
                    }
                }
                // Recursion continues only while the chosen reference loads as a levelled list.
                // Otherwise the reference is the item itself.
                var form = worldState.DataService.Get<LVLI>(reference);

                if (form != null)
                    instantiatedIcon = GetObject(session, form.FormID);
                else
                    instantiatedIcon = reference;
            }
        }

        return instantiatedIcon;
    }
}
