/*
 * Applies effects to a player from VMAD script properties through the static Fire method. The
 * instance overrides are empty, so Fire is the only member that changes anything. Fire returns
 * true if at least one item removal or actor-value write happened.
 */
using System;
using System.Linq;
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.StoryTeller;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class W05_MQ_003P_RemoveItemTopicInfo : ScriptBase
{
    private const string ScriptName = "W05_MQ_003P_RemoveItemTopicInfo";

    public static bool Fire(WorldStateService world, VMAD vmad, Actor player)
    {
        // A missing world, script list or player returns false without changing any state.
        if (world == null || vmad?.Scripts == null || player == null) return false;
        bool any = false;
        // Every entry whose name matches, ignoring case, is processed, so two matching entries can
        // remove two items.
        foreach (var script in vmad.Scripts.Where(s =>
                     string.Equals(s.Scriptname, ScriptName, StringComparison.OrdinalIgnoreCase)))
        {
            uint itemToRemove = Object(script, "ItemToRemove");
            if (itemToRemove != 0 && world.Inventories.GetQuantity(player.EntityId, itemToRemove) > 0)
            {
                // Exactly one unit is removed, and the quantity check skips players who hold none.
                world.Inventories.RemoveSome(player.EntityId, itemToRemove, 1);
                any = true;
            }

            uint gaveSol = Object(script, "W05_MQ_003P_Muscle_PlayerGaveSolItem");
            if (gaveSol != 0)
            {
                player.SetActorValue(gaveSol, 1f);
                any = true;
            }
        }

        return any;
    }

    private static uint Object(VMAD.ScriptStruct script, string name)
    {
        // Returns the FormID of the first property whose name matches, ignoring case, or 0 if any
        // step in the chain is null. Fire treats 0 as unset.
        return script.Properties?.FirstOrDefault(p =>
            string.Equals(p.Propertyname, name, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
    }

    public override void Init()
    {
        
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
        
    }

    public override void Run(TesObject tesObject)
    {
        
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        
    }

    public override void Dispose()
    {
        
    }

    public W05_MQ_003P_RemoveItemTopicInfo(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
