/*
 * Reads and writes a networked quest's state: its root object, current stage, completed stages,
 * late-join and instancing flags, player count, server time and a list of display widgets. The
 * reading constructor and GetBytes keep the same field order, but GetBytes takes the counts from
 * the list sizes rather than from the stored count fields. Each Widget carries a type tag that
 * chooses which WidgetData subclass reads and writes the rest of its payload.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Components.BaseComponentTypes;

public class NetworkQuestComponent
{
    public uint RootTESObjectId { get; set; }
    public bool ShouldWaitingForRootEntityOnNetwork { get; set; }
    public ushort CurrentStage { get; set; }
    public ushort StagesDoneCount { get; set; }
    public List<ushort> StagesDone { get; set; }
    public bool LateJoinDisabled { get; set; }
    public bool InstancedCopy { get; set; }
    public uint NumActivePlayers { get; set; }
    public uint serverTimeMS { get; set; }
    public uint WidgetCount { get; set; }
    public List<Widget> Widgets { get; set; }

    public NetworkQuestComponent(BitStream reader)
    {
        RootTESObjectId = reader.ReadUInt32();
        ShouldWaitingForRootEntityOnNetwork = reader.ReadBit();
        CurrentStage = reader.ReadUInt16();
        StagesDoneCount = reader.ReadUInt16();
        // StagesDoneCount is 16 bits, so at most 65535 stage ids follow.
        StagesDone = new List<ushort>(StagesDoneCount);
        for (int i = 0; i < StagesDoneCount; i++)
        {
            StagesDone.Add(reader.ReadUInt16());
        }

        LateJoinDisabled = reader.ReadBit();
        InstancedCopy = reader.ReadBit();
        NumActivePlayers = reader.ReadUInt32();
        serverTimeMS = reader.ReadUInt32();
        WidgetCount = reader.ReadUInt32();
        // A count above 1000 is logged and treated as zero, so no widgets are read and the widget
        // bytes that follow stay unconsumed.
        if (WidgetCount > 1000)
        {
            Logging.Write(LogLevel.Error, "Failed to populate NetworkQuestComponent Widgets - amount req: {0}", WidgetCount);
            WidgetCount = 0;
        }
        Widgets = new List<Widget>((int)WidgetCount);
        // Once the reader has overflowed, the remaining iterations add nothing, so Widgets can end
        // up shorter than WidgetCount.
        for (int i = 0; i < WidgetCount; ++i)
        {
            if (!reader.HasOverFlowed)
            {
                Widgets.Add(new Widget(reader));
            }
        }
    }

    public NetworkQuestComponent()
    {
        Widgets = new List<Widget>();
        StagesDone = new List<ushort>();
    }

    public void GetBytes(BitStream writer)
    {
        writer.WriteUInt32(RootTESObjectId);
        writer.WriteBit(ShouldWaitingForRootEntityOnNetwork);
        writer.WriteUInt16(CurrentStage);
        // Counts are taken from the lists, so the output stays self-consistent even if
        // StagesDoneCount or WidgetCount hold different numbers.
        writer.WriteUInt16((ushort)StagesDone.Count);
        foreach (var s in StagesDone)
        {
            writer.WriteUInt16(s);
        }
        writer.WriteBit(LateJoinDisabled);
        writer.WriteBit(InstancedCopy);
        writer.WriteUInt32(NumActivePlayers);
        writer.WriteUInt32(serverTimeMS);
        writer.WriteUInt32((uint)Widgets.Count);
        foreach (var w in Widgets)
        {
            w.ToBytes(writer);
        }
    }

    public override string ToString()
    {
        return ObjectToString.ToString(this);
    }

    /// <summary>
    /// One quest widget: a form id, a type tag, and data that depends on the tag.
    /// </summary>
    public class Widget
    {
        public uint HeaderFormID {  get; set; }
        public int EventQuestWidgetType {  get; set; }

        public WidgetData EventQuestWidgetData { get; set; }

        public Widget(BitStream reader)
        {
            HeaderFormID = reader.ReadUInt32();
            // The tag width comes from Exponents.GetBitSizeForMaxValue(5, 23), and ToBytes makes
            // the same call so both sides agree.
            EventQuestWidgetType = (int)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(5, 23));
            // Tags 0 to 3 select a payload; any other tag reads no payload and leaves
            // EventQuestWidgetData null.
            switch (EventQuestWidgetType)
            {
                case 0:
                    EventQuestWidgetData = new WidgetBodyTextData(reader);
                    break;
                case 1:
                    EventQuestWidgetData = new WidgetQuestInfoData(reader);
                    break;
                case 2:
                    EventQuestWidgetData = new WidgetLabelAndImageData(reader);
                    break;
                case 3:
                    EventQuestWidgetData  = new WidgetLabelAndValueData(reader);
                    break;
            }
        }

        public Widget()
        {

        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }

        public void ToBytes(BitStream writer)
        {
            writer.WriteUInt32(HeaderFormID);
            writer.WriteUInt((uint)EventQuestWidgetType, Exponents.GetBitSizeForMaxValue(5, 23));
            // The payload is written straight after the tag with no length prefix, so a reader
            // relies on the tag alone to know its layout.
            EventQuestWidgetData.GetBytes(writer);
        }

        /// <summary>
        /// Base for the per-type payloads; each subclass writes the fields its reading constructor
        /// reads, in the same order.
        /// </summary>
        public abstract class WidgetData
        {
            public abstract void GetBytes(BitStream bs);
            public override string ToString()
            {
                return ObjectToString.ToString(this);
            }
        }

        public class WidgetBodyTextData : WidgetData
        {
            public uint BodyTextFormID { get; set; }

            public WidgetBodyTextData(BitStream reader)
            {
                BodyTextFormID = reader.ReadUInt32();
            }

            public WidgetBodyTextData()
            {

            }

            public override void GetBytes(BitStream bs)
            {
                bs.WriteUInt32(BodyTextFormID);
            }
        }

        public class WidgetQuestInfoData : WidgetData
        {
            public uint LeftTextFormID { get; set; }
            public uint RightTextFormID { get; set; }
            public uint CurrentValue { get; set; }
            public uint MaxValue { get; set; }
            public uint QuestObjectiveProgressBarType {  get; set; }

            public WidgetQuestInfoData(BitStream reader)
            {
                LeftTextFormID = reader.ReadUInt32();
                RightTextFormID = reader.ReadUInt32();
                CurrentValue = reader.ReadUInt32();
                MaxValue = reader.ReadUInt32();
                // The progress-bar type uses its own computed width, which GetBytes repeats.
                QuestObjectiveProgressBarType = (uint)reader.ReadInt(Exponents.GetBitSizeForMaxValue(2, 23));
            }

            public WidgetQuestInfoData()
            {

            }

            public override void GetBytes(BitStream bs)
            {
                bs.WriteUInt32(LeftTextFormID);
                bs.WriteUInt32(RightTextFormID);
                bs.WriteUInt32(CurrentValue);
                bs.WriteUInt32(MaxValue);
                bs.WriteInt((int)QuestObjectiveProgressBarType, Exponents.GetBitSizeForMaxValue(2, 23));
            }
        }

        public class WidgetLabelAndValueData : WidgetData
        {
            public Dictionary<uint, uint> LabelAndValueFormID { get; set; }

            public WidgetLabelAndValueData(BitStream reader)
            {
                LabelAndValueFormID = new Dictionary<uint, uint>();
                uint count = reader.ReadUInt32();
                // Stops at the stored count or as soon as the reader overflows, whichever comes
                // first.
                for (uint i =  0; i < count && !reader.HasOverFlowed; ++i)
                {
                    uint label = reader.ReadUInt32();
                    uint value = reader.ReadUInt32();
                    // Both halves are read before the overflow check, so a pair cut off by the end
                    // of the data is dropped rather than added half-read; a repeated label throws
                    // from Dictionary.Add.
                    if (reader.HasOverFlowed)
                    {
                        break;
                    }
                    LabelAndValueFormID.Add(label, value);
                }
            }

            public WidgetLabelAndValueData()
            {

            }

            public override void GetBytes(BitStream bs)
            {
                // Writes the pair count, then the pairs in dictionary enumeration order.
                bs.WriteUInt32((uint)LabelAndValueFormID.Count);
                foreach (var item in LabelAndValueFormID)
                {
                    bs.WriteUInt32(item.Key);
                    bs.WriteUInt32(item.Value);
                }
            }
        }

        public class WidgetLabelAndImageData : WidgetData
        {
            public Dictionary<uint, uint> LabelAndImageFormID { get; set; }
            public WidgetLabelAndImageData(BitStream reader)
            {
                LabelAndImageFormID = new Dictionary<uint, uint>();
                uint count = reader.ReadUInt32();
                // Uses the same bounded loop as the label-and-value payload: it stops at the count
                // or on overflow, and a pair cut short by the end of the data is not added.
                for (uint i = 0; i < count && !reader.HasOverFlowed; ++i)
                {
                    uint label = reader.ReadUInt32();
                    uint image = reader.ReadUInt32();
                    if (reader.HasOverFlowed)
                    {
                        break;
                    }
                    LabelAndImageFormID.Add(label, image);
                }
            }

            public WidgetLabelAndImageData()
            {

            }

            public override void GetBytes(BitStream bs)
            {
                bs.WriteUInt32((uint)LabelAndImageFormID.Count);
                foreach (var item in LabelAndImageFormID)
                {
                    bs.WriteUInt32(item.Key);
                    bs.WriteUInt32(item.Value);
                }
            }
        }
    }
}
