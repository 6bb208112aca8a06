/*
 * Sends a quest-marker update as two sections in order. The first is a 16-bit count of TargetList
 * groups, each holding a 16-bit count of Target entries. The second is a 16-bit count of
 * RemovedTarget entries, which name targets to drop by quest key and instance id. Each Target
 * nests its own 16-bit count of TargetRef records, and each record holds tracking ids, 2D fallback
 * coordinates, a flag byte and a single bit. A field read at one position in a reading constructor
 * must be written at the same position in the matching WriteBytes.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Models;
using Server76.Logic.Data.Snapshots.Utilities;
using System;
using System.Numerics;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public  class LargeDataQuestTargetUpdate : LargeDataStreamBase
    {
        /// <summary>
        /// targetArraySize and RemovedTargetsSize record what was read. WriteBytes uses the lists'
        /// Count values instead.
        /// </summary>
        public ushort targetArraySize { get; set; }
        public List<TargetList> TargetLists { get; set; }
        public ushort RemovedTargetsSize { get; set; }
        public List<RemovedTarget> RemovedTargets { get; set; }
        // Names callers give to Target.cFlags and TargetRef.Flags; the values are those every other
        // quest target of the server sends in those fields (cFlags 0x80, TargetRef.Flags 0x10).
        public enum CFlags : ushort { OnlyAliasPlayers = 0x80 }
        public enum TargetflagsMask : ushort { FLAG_LOCAL = 0x80 }
        public enum TargetRefFlags : byte { Visible = 0x10 }
        public enum TargetRefFlagsMask : byte { QuestItemLocalTrackingTarget = 0x10 }
        public LargeDataQuestTargetUpdate(BitStream reader)
        {
            targetArraySize = reader.ReadUInt16();
            TargetLists = new List<TargetList>();
            for (var i = 0; i < targetArraySize; i++)
                TargetLists.Add(new TargetList(reader));

            // The removed-target section starts right after the last TargetList, so a misread
            // inside the nested lists also shifts this count.
            RemovedTargetsSize = reader.ReadUInt16();
            RemovedTargets = new List<RemovedTarget>();
            for (var i = 0; i < RemovedTargetsSize; i++)
                RemovedTargets.Add(new RemovedTarget(reader));
        }
        /// <summary>
        /// The parameterless constructor creates neither list, so both must be assigned before
        /// WriteBytes.
        /// </summary>
        public LargeDataQuestTargetUpdate() : base()
        {
        }

        public override void WriteBytes(BitStream bs)
        {
            // Every count in this message is a 16-bit field, so each list can hold at most 65535
            // entries.
            bs.WriteUInt16((ushort)TargetLists.Count);
            for (int i = 0; i < TargetLists.Count; i++)
            {
                TargetLists[i].WriteBytes(bs);
            }
            bs.WriteUInt16((ushort)RemovedTargets.Count);
            for (int i = 0; i < RemovedTargets.Count; i++)
            {
                RemovedTargets[i].WriteBytes(bs);
            }
        }

        public class RemovedTarget : ObjectToStringBase
        {
            /// <summary>
            /// A removed target is identified by the same pair a Target carries: quest key plus
            /// instance id.
            /// </summary>
            public QuestKey _QuestKey { get; set; }
            public ushort TargetInstanceID { get; set; }
            public RemovedTarget(BitStream reader)
            {
                _QuestKey = new QuestKey(reader);
                TargetInstanceID = reader.ReadUInt16();
            }
            public RemovedTarget() : base() { }
            public void WriteBytes(BitStream bs)
            {
                _QuestKey.WriteBytes(bs);
                bs.WriteUInt16(TargetInstanceID);
            }
        }

        public class TargetList : ObjectToStringBase
        {
            public ushort size { get; set; }
            public List<Target> Targets { get; set; }
            public TargetList(BitStream reader)
            {
                size = reader.ReadUInt16();
                Targets = new List<Target>();
                for (var i = 0; i < size; ++i)
                    Targets.Add(new Target(reader));
            }
            public TargetList() : base() 
            { 
            }
            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt16((ushort)Targets.Count);
                for (int i = 0; i < Targets.Count; i++)
                {
                    Targets[i].WriteBytes(bs);
                }
            }
        }
        public class Target : ObjectToStringBase
        {
            public QuestKey _QuestKey { get; set; }
            public ushort TargetInstanceID { get; set; }
            public ushort TargetRefsSize { get; set; }
            public List<TargetRef> TargetRefs { get; set; }
            public ushort cFlags { get; set; }
            public uint _Radius { get; set; }
            public Target(BitStream reader)
            {
                _QuestKey = new QuestKey(reader);
                TargetInstanceID = reader.ReadUInt16();
                // The TargetRefs sit between the instance id and cFlags, so cFlags and _Radius can
                // only be read after all refs are consumed.
                TargetRefsSize = reader.ReadUInt16();
                TargetRefs = new List<TargetRef>();
                for (var i = 0; i < TargetRefsSize; ++i)
                    TargetRefs.Add(new TargetRef(reader));
                // cFlags holds values such as CFlags.OnlyAliasPlayers. _Radius is a 32-bit value
                // that is read and written as is.
                cFlags = reader.ReadUInt16();
                _Radius = reader.ReadUInt32();
            }
            public Target() : base() { }
            public void WriteBytes(BitStream bs)
            {
                _QuestKey.WriteBytes(bs);
                bs.WriteUInt16(TargetInstanceID);
                bs.WriteUInt16((ushort)TargetRefs.Count);
                for (int i = 0; i < TargetRefs.Count; i++)
                {
                    TargetRefs[i].WriteBytes(bs);
                }
                bs.WriteUInt16(cFlags);
                bs.WriteUInt32(_Radius);
            }
        }
        public class TargetRef : ObjectToStringBase
        {
            public uint Target { get; set; }
            public uint LocalTrackingTarget { get; set; }
            public uint WorldTrackingTarget { get; set; }
            public Vector2 FallbackCoords { get; set; }
            public byte Flags { get; set; }
            public bool QuestItem { get; set; }
            public TargetRef(BitStream reader)
            {
                Target = reader.ReadUInt32();

                LocalTrackingTarget = reader.ReadUInt32();
                WorldTrackingTarget = reader.ReadUInt32();
                FallbackCoords = reader.ReadVector2();
                Flags = reader.ReadByte();
                // QuestItem comes after the Flags byte as a single bit rather than a byte, and
                // WriteBytes writes it in the same final position.
                QuestItem = reader.ReadBit();
            }
            public TargetRef() : base() { }
            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(Target);
                bs.WriteUInt32(LocalTrackingTarget);
                bs.WriteUInt32(WorldTrackingTarget);
                bs.WriteVector2(FallbackCoords);
                bs.WriteByte(Flags);
                bs.WriteBit(QuestItem);
            }
        }
    }
}
