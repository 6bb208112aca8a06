/*
 * Activation script that reuses AuthoredMessageOnActivateScriptBase unchanged and only names the
 * property that holds its message, TestButtonTag; the base class does all the work.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus.Scripts;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;

namespace Server76.Logic.Papyrus.Scripts;

public sealed class TestHelpMessage : AuthoredMessageOnActivateScriptBase
{
    protected override string MessageProperty => "TestButtonTag";
    public TestHelpMessage(VMAD data, WorldStateService world) : base(data, world)
    {
    }
}
