/*
 * Shows the MessageToShow form as a quest-alias message box. Show passes the target's entity id as
 * the only argument and hands the chosen button index to onChoice. The Papyrus entry points are
 * empty, so the box only appears when Show is called directly.
 */
using Server76.Logic.ESM;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using System;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Shows quest-alias message boxes. Quest consumers receive the chosen button index.
/// </summary>
public class DefaultShowMessageOnActivateAlias : ScriptBase
{
    public DefaultShowMessageOnActivateAlias(VMAD esmData, WorldStateService worldStateService)
        : base(esmData, worldStateService) { }

    /// <summary>
    /// Read from the VMAD properties on every access rather than cached.
    /// </summary>
    public uint Message => GetObjectProperty("MessageToShow");

    /// <summary>
    /// The defaults give four buttons and a fixed substitute argument. A null target returns before
    /// anything is shown, so onChoice is never handed to MessageBoxes.
    /// </summary>
    public void Show(Actor player, TesObject target, Action<Actor, int> onChoice, uint questFormId = 0, uint questInstanceId = 0, int buttons = 4, uint substituteArg = 0x00572333u)
    {
        if (target == null) return;
        MessageBoxes.Show(worldStateService, player, Message, buttons, onChoice, [target.EntityId], questFormId, questInstanceId, true, substituteArg);
    }

    public override void Init() { }
    public override void Run(AccountSession session, TesObject tesObject) { }
    public override void Run(TesObject tesObject) { }
    public override void Run(Actor actor, TesObject tesObject) { }
    public override void Dispose() { }
}
