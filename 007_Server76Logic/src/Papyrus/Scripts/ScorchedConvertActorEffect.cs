/*
 * When an effect starts, adds or removes the keyword whose form id is in the ScorchedConvert
 * property on the target actor. The ShouldAddKeyword flag chooses which.
 */
using System.Text.Json.Serialization;

namespace Server76.Logic.Papyrus.Scripts
{
    public class ScorchedConvertActorEffect(Server76.Logic.ESM.SubSignatures.VMAD esmData,
        Server76.Logic.Services.ServiceClasses.WorldStateService worldStateService) : ScriptBase(esmData, worldStateService)
    {
        public override void OnEffectStart(Server76.Logic.World.Classes.Actor target, Server76.Logic.World.Classes.TesObject? effectHost, Server76.Logic.World.Classes.Actor? caster, float magnitude, uint duration)
        {
            uint kywd = GetObjectProperty("ScorchedConvert");
            // A null target or a form id of 0 ends the call. Host, caster, magnitude and duration
            // are not used.
            if (target is null || kywd == 0)
                return;

            // The flag defaults to true, so the keyword is added unless the property says
            // otherwise. The id is passed as text, for example form 0x1F2A becomes "0x00001F2A".
            if (GetBooleanProperty("ShouldAddKeyword", true))
                target.SetKeyword($"0x{kywd:X8}");
            else
                target.DeleteKeyword($"0x{kywd:X8}");
        }

        public override void Dispose()
        {
        }
    }
}
