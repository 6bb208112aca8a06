/*
 * Reacts to an actor in an authored trigger by showing a message and then sending a story event.
 * The session overload forwards to the actor overload through the session's active actor. Init and
 * the object-only Run each write one debug line, guarded by static flags that all instances share.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;

namespace Server76.Logic.Papyrus.Scripts;

public class MineEntranceClosed : AuthoredTriggerScriptBase
{
    static bool _stubLoggedInit = false;
    static bool _stubLoggedRun2 = false;
    static bool _stubLoggedRun3 = false;
    public override void Init()
    {
        if (!_stubLoggedInit)
        {
            _stubLoggedInit = true;
            Logging.Write(LogLevel.Debug, "Init called but method is not yet present.");
        }
    }
    public override void Run(AccountSession session, TesObject tesObject)
    {
        // A null session becomes a null actor, which is forwarded unchanged to the actor overload.
        Run(session?.ActiveActor, tesObject);
    }
    public override void Run(TesObject tesObject)
    {
        if (!_stubLoggedRun2)
        {
            _stubLoggedRun2 = true;
            Logging.Write(LogLevel.Debug, "Attempted to call {0} for object {1} but method is yet present.", ESMData.Scripts[0].Scriptname.ToString(), tesObject.EntityId.ToHex());
        }
    }

    public override void Run(Actor actor, TesObject tesObject)
    {
        // Both strings are property keys handed to base-class helpers, and the message goes out
        // before the story event.
        ShowMessage(actor, "CB_MineClosed_TempMsg");
        SendStoryEvent(actor, tesObject, "SendStoryEventKeyword");
    }
    public override void Dispose()
    {

    }
public MineEntranceClosed(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {

    }
}
