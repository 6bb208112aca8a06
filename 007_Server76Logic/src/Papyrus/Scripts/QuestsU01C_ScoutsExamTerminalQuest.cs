/*
 * Script type with no behaviour beyond its base: it passes its constructor arguments on and has
 * nothing to dispose.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Papyrus.Scripts;

public class QuestsU01C_ScoutsExamTerminalQuest : ScriptBase
{
    public override void Dispose()
    {


    }
    public QuestsU01C_ScoutsExamTerminalQuest(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }

}
