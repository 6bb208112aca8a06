/*
 * When OnRead fires for the book host, sets the actor value that the script property
 * W05_MQ00_CodeAV refers to, to 1 on the reading session's active actor.
 */
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts
{
    public class W05_MQR_Vault79CodeNoteScript : ScriptBase
    {
        public override void OnRead(AccountSession session, TesObject bookHost)
        {
            var codeAv = GetObjectProperty("W05_MQ00_CodeAV");
            var actor = session?.ActiveActor;
            // A null session or actor, or a zero property value, skips the write. No actor value
            // changes in that case.
            if (actor != null && codeAv != 0)
            {
                actor.SetActorValue(codeAv, 1.0f, true, 0f, 0f, 0f, 1);
            }
        }
        public override void Dispose()
        {
            
        }
        public W05_MQR_Vault79CodeNoteScript(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
        {
        }
    }
}
