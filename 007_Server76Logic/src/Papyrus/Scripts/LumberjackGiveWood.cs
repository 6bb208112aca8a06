/*
 * Gives a player the wood scrap that a lumberjack speaker has gathered. The work is done in a
 * static call that takes the INFO record and the VMAD script struct directly, instead of using
 * this instance's properties. TryGive reads both form ids from the struct and floors the speaker's
 * displayed amount. It then adds that many items to the player and sets the speaker's value back
 * to 0, returning true only when something was given. The instance entry points do nothing.
 */
using System;
using Server76.Common;
using System.Linq;
using Server76.Logic.Common;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Data.Snapshots.Messages.ExtraData;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Gives the player the wood a lumberjack has gathered and resets the tracked ActorValue to zero.
/// </summary>
public class LumberjackGiveWood : ScriptBase
{
    public static bool TryGive(WorldStateService world, INFO info, VMAD.ScriptStruct script, Actor? speaker, Actor? player)
    {
        if (world is null || speaker is null || player is null) return false;
        uint avifId = Object(script, "LumberjackWoodAmount"), woodId = Object(script, "c_Wood_scrap");
        // Unset properties, or a speaker with no displayed value, give nothing.
        if (avifId == 0 || woodId == 0 || !speaker.TryGetDisplayValue(avifId, out float amount)) return false;
        // Fractions are dropped and negatives become 0. For example, 3.7 gives 3, while 0.9 and -2
        // both give 0, so nothing is added and nothing is reset.
        int whole = Math.Max(0, (int)Math.Floor(amount));
        if (whole == 0) return false;

        world.Inventories.AddItem(player, woodId, whole, -2, false, ItemTransferReason.ForceDrop, false, false, null, false, true, true, false, false, false);
        // The value is reset to 0 rather than reduced by the amount given, so the fraction left
        // over is lost, for example 0.7 of 3.7.
        speaker.SetActorValue(avifId, 0, false, 0, 0, 0, 0);
        Logging.Write(LogLevel.Trace, "LumberjackGiveWood: INFO 0x{0:X8} gave {1}x {2} from {3} to {4}.", info.FormID, whole, woodId.ToHex(), speaker.EntityId.ToHex(), player.EntityId.ToHex());
        return true;
    }

    private static uint Object(VMAD.ScriptStruct script, string property)
        => script.Properties?.FirstOrDefault(value => string.Equals(value.Propertyname, property, StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;

    public override void Run(AccountSession session, TesObject? tesObject)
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

    public LumberjackGiveWood(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
