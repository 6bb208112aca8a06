/*
 * Gives any actor spawned under this script the veil and equips it, and runs a quest hook when a
 * player searches the object. The three Run overloads each find an acting actor and pass it to
 * Fire. Fire takes the quest from the VMAD property or a default, reads the start keyword and
 * grave item from that quest's record, and stops if the player already completed or holds the
 * quest. Otherwise it raises a story-manager event, puts the grave item in the searched object and
 * gives the player the equipped veil.
 */
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.Common;
using System;
using System.Linq;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.ESM.Signatures;
using Server76.Common;
using Server76.Logic.World.Managers;
using FormIDRemapper = Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Papyrus.Scripts
{
  public class MoM00CorpseScript : ScriptBase
  {
    /// <summary>
    /// Defaults used when the VMAD property or the quest record supplies no value.
    /// </summary>
    private const uint MoM00Quest = 3431760;
    private const uint MoM00Keyword = 3431776;
    private const uint MoMWornVeil = 3431779;

    public override void Init()
    {
    }

    public override void OnObjectSpawn(TesObject tesObject)
    {
      if (tesObject is Actor a)
      {
        // The veil gets a default item instance and is added before Equip is called on it.
        worldStateService.Inventories.AddItem(a.EntityId, MoMWornVeil, 1, -2, true, ItemTransferReason.Unknown10, true, false,
                                              worldStateService.Inventories.BuildDefaultItemInstance(MoMWornVeil, 0), true, true, false, false, false, false);
        worldStateService.Inventories.Equip(a.EntityId, true, MoMWornVeil, false, false);
      }
    }

    public override void Run(AccountSession session, TesObject tesObject)
    {
      // A null session or one without an active actor does nothing.
      if (session?.ActiveActor == null)
        return;
      this.Fire(session.ActiveActor, tesObject);
    }

    public override void Run(TesObject tesObject)
    {
      if (tesObject?.InteractingActor == null)
        return;
      this.Fire(tesObject.InteractingActor, tesObject);
    }

    public override void Run(Actor actor, TesObject tesObject) => this.Fire(actor, tesObject);

    // For a player who has not taken the quest: fire the quest's start event, drop the
    // grave item into the searched object, and give the player the veil (worn).
    private void Fire(Actor actor, TesObject tesObject)
    {
      // Null and AI actors are skipped, so only player actors can start the quest.
      if (actor == null || actor.IsAI) return;

      // Quest: property default, overridden by whatever the VMAD carries.
      uint quest = MoM00Quest;
      // With no VMAD data the default quest stays; scripts match by class name ignoring case, and
      // the last MoM00 property with a nonzero FormID wins.
      if (ESMData?.Scripts != null)
        foreach (var s in ESMData.Scripts)
          if (string.Equals(s.Scriptname, nameof(MoM00CorpseScript), StringComparison.OrdinalIgnoreCase))
            foreach (var p in s.Properties)
              if (p.Propertyname == "MoM00" && p.Data?.ObjectData?.FormID is > 0 and var f)
                quest = f;

      // Keyword from the quest's QSSK_StartKeyword, else the default.
      var qust = worldStateService.DataService.Get<QUST>(quest);
      // A missing quest record or a StartKeyword of 0 falls back to MoM00Keyword.
      uint keyword = qust?.QSSK_StartKeyword is > 0 and var fk ? fk : MoM00Keyword;

      // One index is checked against both the completed list and the live quest instances.
      uint questIndex = worldStateService.DataService.GetQUSTIndex(quest);

      // "did not take the quest"
      if (actor.completedQuestIndexes.Contains(questIndex) ||
          actor.QuestInstances.ContainsKey((FormIDRemapper.FormIndexLists.Quests)questIndex))
        return;

      Logging.Write(LogLevel.Debug,
        "MoM00CorpseScript: corpse {0} searched by {1} — firing SCPT event keyword 0x{2:X8}",
        tesObject?.EntityId.ToHex(), actor.EntityId.ToHex(), keyword);

      // With no searched object, objectRefID1 is uint.MaxValue.
      worldStateService.StoryManager.InvokeScriptEvent(new StoryManagerEventData { actor = actor, keywordID = keyword, objectRefID1 = tesObject?.EntityId ?? uint.MaxValue }, keyword);

      // Grave item: first quest RefAlias with a CreateObject, else the default.
      uint grave = qust?.RefAliases?.FirstOrDefault(a => a.CreateObject.GetValueOrDefault() != 0)
                      is { CreateObject: uint g } ? g : 0x4E60E3u;
      // Without a searched object the grave item goes into the actor's inventory; unlike the veil
      // it gets no item instance.
      worldStateService.Inventories.AddItem(tesObject?.EntityId ?? actor.EntityId, grave, 1, -2, true,
                                            ItemTransferReason.Unknown10, false, false,
                                            null, false, true, false, false, false, false);

      // Give the player the veil and equip it.
      worldStateService.Inventories.AddItem(actor.EntityId, MoMWornVeil, 1, -2, true,
                                            ItemTransferReason.Unknown10, true, false,
                                            worldStateService.Inventories.BuildDefaultItemInstance(MoMWornVeil, 0), true, true, false, false, false, false);
      worldStateService.Inventories.Equip(actor.EntityId, true, MoMWornVeil, false, false);
    }

    public override void Dispose()
    {
    }

    public MoM00CorpseScript(VMAD esmData, WorldStateService worldStateService)
      : base(esmData, worldStateService)
    {
    }
  }
}
