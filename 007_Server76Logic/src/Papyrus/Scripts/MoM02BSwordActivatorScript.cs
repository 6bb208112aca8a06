/*
 * Controls per-player visibility of a sword object through script RMI messages. The client calls
 * OnClientRMI with RequestSwordVisibility, SwordVisibleFor works out the answer from the player's
 * quest story state, and SendVisibility sends it back as a SetSwordVisibility call. Both helpers
 * are internal static, so other code can compute or push visibility without an instance.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts
{
  public class MoM02BSwordActivatorScript : ScriptBase
  {
    public override void Init()
    {
    }

    // The client asks whether the sword should be visible for its player.
    public override bool OnClientRMI(AccountSession session, TesObject tesObject, string functionName)
    {
      // Returning false means the call was not handled: either the object or active actor is
      // missing, or the function name is not RequestSwordVisibility (compared case-insensitively).
      if (tesObject == null || session?.ActiveActor == null)
        return false;

      if (!string.Equals(functionName, "RequestSwordVisibility", StringComparison.OrdinalIgnoreCase))
        return false;

      // Only the requesting session gets the reply, and on this path justPickedUp is always false.
      SendVisibility(worldStateService, session, tesObject.EntityId,
                     SwordVisibleFor(worldStateService, session.ActiveActor), false);
      return true;
    }

    // Visible only while the quest's "Locate Targets" stage is the current one.
    internal static bool SwordVisibleFor(WorldStateService world, Actor player)
    {
      const uint E3 = 481u;
      // The constant is cast to a quest index and looked up for this player alone; if that player
      // has no story teller for it, the sword is not visible.
      var teller = world.StoryTellers?.Get(player.EntityId, (FormIDRemapper.FormIndexLists.Quests)E3);
      if (teller == null) return false;

      // A stage of 0 counts as no matching stage, so the sword stays hidden even when the current
      // stage is 0.
      ushort stage = teller.StageMentioning("Locate Targets");
      return stage != 0 && teller.CurrentStage == stage;
    }

    // Toggles the sword for one player.
    internal static void SendVisibility(WorldStateService world, AccountSession session,
                                        uint entityId, bool visible, bool justPickedUp)
    {
      if (session == null || entityId == 0)
        return;

      // The two parameters are sent in the order visible, justPickedUp, each tagged with the VMAD
      // Bool type; a null session or entity 0 returns earlier, so nothing is sent or logged.
      world.QueueService.Queue(session, MessageTransformer.New<ScriptRMIMsgToClient>(item =>
      {
        item.ScriptRMIMsg = new ScriptRMIMsg
        {
          m_scriptName   = nameof(MoM02BSwordActivatorScript),
          m_functionName = "SetSwordVisibility",
          m_entityId     = entityId,
          paramValues    = new List<Tuple<byte, object>>
          {
            new Tuple<byte, object>((byte)VMADType.Bool, visible),
            new Tuple<byte, object>((byte)VMADType.Bool, justPickedUp),
          },
        };
      }));

      Logging.Write(LogLevel.Information, "MoM02BSwordActivatorScript: {0:X8} -> visible={1} justPickedUp={2}",
                    entityId, visible, justPickedUp);
    }

    public override void Dispose()
    {
    }

    public MoM02BSwordActivatorScript(VMAD esmData, WorldStateService worldStateService)
      : base(esmData, worldStateService)
    {
    }
  }
}
