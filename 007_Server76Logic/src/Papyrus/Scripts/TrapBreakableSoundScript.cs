/*
 * Plays a trap's break sound to everyone in range and breaks the trap when an actor enters its
 * footprint. The sound comes from the breakSound property, turned into a SoundDescriptors enum
 * name and queued as a PlaySoundMsg from the trap's position; the break happens whether or not a
 * sound was found.
 */
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.World.Classes;
using System;
using Server76.Logic.Services.ServiceClasses;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common;
using static Server76.Common.TypeHelpers;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>Fallout76 Trap_BreakableSound.psc. Linked wood hazards play their
/// breakSound and break immediately when walked across.</summary>
public class TrapBreakableSoundScript : ScriptBase
{
    /// <summary>
    /// Radius passed to QueueAllInRange around the trap's position.
    /// </summary>
    private const float SoundRange = 4096f;

    public override TrapVolume ContactVolume => TrapVolume.Footprint;

    public override void OnTriggerEnter(Actor actor, TesObject tesObject)
    {
        // A deleted or null trap is left alone, with no sound and no break.
        if (tesObject == null || tesObject.Deleted) return;

        uint soundId = GetObjectProperty("breakSound");
        // The enum name is SNDR_ plus eight upper-case hex digits, so id 0x3F becomes
        // SNDR_0000003F; an id with no matching enum member fails TryParse and no sound is sent.
        if (soundId != 0 && Enum.TryParse($"SNDR_{soundId:X8}", out FormIndexLists.SoundDescriptors sound))
        {
            worldStateService.QueueAllInRange(
                tesObject.Position,
                SoundRange,
                MessageTransformer.New<PlaySoundMsg>(item =>
                    {
                        item.FormID = sound;
                        item.SourceEntityID = tesObject.EntityId;
                    }),
                requireEntityBase: tesObject.EntityId);
        }

        // Runs after the sound is queued and does not depend on whether a sound was found.
        TrapDamageHelper.BreakOnContact(worldStateService, tesObject);
        Logging.Write(LogLevel.Info,
            "TrapBreakableSoundScript: {0} broke under {1}",
            tesObject.EntityId.ToHex(),
            actor?.EntityId.ToHex());
    }

    public override void Dispose() { }

    public TrapBreakableSoundScript(ESM.SubSignatures.VMAD esmData, Services.ServiceClasses.WorldStateService worldStateService)
        : base(esmData, worldStateService)
    {
    }
}
