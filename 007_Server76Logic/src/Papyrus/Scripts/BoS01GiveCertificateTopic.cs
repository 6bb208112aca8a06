/*
 * Gives a player the soldier certificate named by the pBoS02SoldierCertificate property of this
 * script's entry in a VMAD record. Fire is static, so it works from the raw record without a
 * script instance; the Run overrides do nothing.
 */
using System;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class BoS01GiveCertificateTopic : ScriptBase {
    private const string ScriptName = "BoS01GiveCertificateTopic";

    public static bool Fire(WorldStateService world, VMAD vmad, Actor player) {
        // Script and property names are matched case-insensitively, and any missing link in the
        // chain yields form 0.
        uint certificateForm = vmad?.Scripts?
            .FirstOrDefault(s => string.Equals(s.Scriptname, ScriptName, StringComparison.OrdinalIgnoreCase))?
            .Properties?.FirstOrDefault(p => string.Equals(p.Propertyname,
                "pBoS02SoldierCertificate", StringComparison.OrdinalIgnoreCase))?.Data?.ObjectData?.FormID ?? 0;
        // Returns false and gives nothing when the world or session is missing, no form is found,
        // or the player already holds the certificate, so repeated calls add at most one copy.
        if (world == null || player?.Session == null || certificateForm == 0
            || world.Inventories.ContainerHasItem(player.EntityId, certificateForm))
            return false;
        world.Inventories.AddItem(player, certificateForm, 1, -2, false,
            Server76.Logic.Data.Snapshots.Structs.ItemTransferReason.ITEM_ADDED_BY_SCRIPT);
        Logging.Write(LogLevel.TRACE, "BoS01GiveCertificateTopic: gave soldier certificate to {0:X8}", player.EntityId);
        return true;
    }

    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }

    public override void Dispose() { }

    public BoS01GiveCertificateTopic(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService) { }
}
