/*
 * Keeps a player's 45 private quest slots and serializes them as a fixed run of quest records with
 * no length prefix. Each Quest reads and writes its quest index, instance id and two flags through
 * a shared BitStream. SetQuest replaces a slot by zero-based index. UpdateQuestTracking takes a
 * one-based slot and changes the flags of the existing quest according to a client action.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Components
{
  [ComponentTypeId(ComponentType.PlayerPrivateQuestComponent, 0u)]
  public class PlayerPrivateQuestComponent : Component
  {
    public PlayerPrivateQuestComponent(ComponentHeader header, BitStream reader) : base(header)
    {
      PrivateQuests = new Quest[45];
      for (int i = 0; i < 45; i++)
      {
        PrivateQuests[i] = new Quest(reader);
      }
    }

    public PlayerPrivateQuestComponent(ComponentActions action, uint entity, uint resource)
    {
      // Fills all 45 slots with empty quests, so later indexing and GetBytes find no nulls.
      Header.SetValues(action, entity, 80U, resource, this);
      PrivateQuests = new Quest[45];
      for (int i = 0; i < 45; i++)
      {
        PrivateQuests[i] = new Quest();
      }
    }

    public override byte[] GetBytes()
    {
      BitStream writer = new BitStream(false);
      for (int i = 0; i < 45; i++)
      {
        // A null slot is written as an empty Quest, so the stream always carries exactly 45
        // records.
        if (PrivateQuests[i] == null) PrivateQuests[i] = new Quest();
        PrivateQuests[i].WriteBytes(writer);
      }
      return writer.GetBytes();
    }


    public Quest[] PrivateQuests { get; set; }

    /// <summary>
    /// The slot is used directly as an array index, so it is zero-based here. A non-zero existing
    /// instance id marks the slot as occupied, and the overwrite is logged before a new Quest
    /// object replaces the old one.
    /// </summary>
    public void SetQuest(int slot, FormIndexLists.Quests questIndex, uint instance, bool active, bool always)
    {
      if (PrivateQuests[slot] != null && PrivateQuests[slot].QuestInstanceID != 0)
      {
        Logging.Write(LogLevel.Debug, "Private Quest slot {0} overwritten from {1}, {2}, {3} -to- set to index {4} with instance {5}, active: {6}"
          , slot, PrivateQuests[slot].QuestIndex.ToString(), PrivateQuests[slot].QuestInstanceID.ToString(), PrivateQuests[slot].Active
          , questIndex.ToString(), instance.ToString(), active
          );
      }
      else
      {
        Logging.Write(LogLevel.Debug, "Private Quest slot {0} set to index {1} with instance {2}, active: {3}", slot, questIndex.ToString(), instance.ToString(), active);
      }
      // A new object is stored rather than the old one being changed, so any reference kept to the
      // previous Quest no longer reflects the slot.
      PrivateQuests[slot] = new Quest
      {
        QuestIndex = questIndex,
        QuestInstanceID = instance,
        Active = active,
        AlwaysTracked = always
      };
      
    }

    public void UpdateQuestTracking(uint slot, ClientQuestAction actionType)
    {
      // The slot is one-based here: slot 1 maps to index 0 and slot 45 to index 44. A slot of 0, a
      // slot past the array length or a null entry is logged and ignored.
      if (slot == 0 || PrivateQuests == null || slot > PrivateQuests.Length || PrivateQuests[slot - 1] == null)
      {
        Logging.Write(LogLevel.Error, "Invalid quest slot {0} for {1}", slot, TypeHelpers.ToHex(Header.EntityId));
        return;
      }
      switch (actionType)
      {
        case ClientQuestAction.Start:
          {
            Logging.Write(LogLevel.Debug, "Confirming quest for slot {0} for {1}", slot, TypeHelpers.ToHex(Header.EntityId));
            // Start toggles Active and AlwaysTracked together: an active quest becomes inactive
            // and untracked, and any other quest becomes active and tracked.
            if (PrivateQuests[slot - 1].Active == true)
            {
              PrivateQuests[slot - 1].Active = false;
              PrivateQuests[slot - 1].AlwaysTracked = false;
            }
            else
            {
              PrivateQuests[slot - 1].Active = true;
              PrivateQuests[slot - 1].AlwaysTracked = true;
            }
            break;
          }
        case ClientQuestAction.Reject:
          {
            Logging.Write(LogLevel.Debug, "Rejecting quest for slot {0} for {1}", slot, TypeHelpers.ToHex(Header.EntityId));
            // Reject clears Active but leaves AlwaysTracked as it was.
            PrivateQuests[slot - 1].Active = false;
            break;
          }
        case ClientQuestAction.Track:
          {
            Logging.Write(LogLevel.Debug, "Tracking quest for slot {0} for {1}", slot, TypeHelpers.ToHex(Header.EntityId));
            // Track flips only AlwaysTracked, regardless of Active.
            if (PrivateQuests[slot - 1].AlwaysTracked == true)
            {
              PrivateQuests[slot - 1].AlwaysTracked = false;
            }
            else
            {
              PrivateQuests[slot - 1].AlwaysTracked = true;
            }
            break;
          }
        default:
          {
            Logging.Write(LogLevel.Debug, "Unknown update quest for slot {0} for {1}", slot, TypeHelpers.ToHex(Header.EntityId));
            break;
          }
      }
    }

    public class Quest : ObjectToStringBase
    {
      public FormIndexLists.Quests QuestIndex { get; set; }
      public uint QuestInstanceID { get; set; }
      public bool Active { get; set; }
      public bool AlwaysTracked { get; set; }
      public Quest() { }
      public Quest(BitStream reader)
      {
        QuestIndex = FormIndexLists.BitStreamExtensions.ReadQuest(reader);
        QuestInstanceID = reader.ReadUInt32();
        Active = reader.ReadBit();
        AlwaysTracked = reader.ReadBit();
      }

      public void WriteBytes(BitStream writer)
      {
        FormIndexLists.BitStreamExtensions.WriteQuest(writer, QuestIndex);
        writer.WriteUInt32(QuestInstanceID);
        writer.WriteBit(Active);
        writer.WriteBit(AlwaysTracked);
      }
    }
  }
}
