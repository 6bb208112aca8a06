/*
 * Serializes three UInt32 ids (message form, quest form, quest instance), followed by four
 * length-prefixed lists in fixed order: text tags, substitute args, replacement form ids and
 * button bytes. Each list is a UInt16 count followed by its entries. The constructor reads the
 * count and entries for each list in turn, and GetBytes writes them in the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common.BitStream;
using Server76.Common.Common;
using Server76.Common;
using System.Numerics;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Common.FormIDRemapper;

namespace Server76.Logic.Data.Snapshots.Messages
{
    [MessageTypeId(MessageType.RequestDisplayMessageBoxOnClient)]
    public class RequestDisplayMessageBoxOnClient : BaseGameNetworkMessage {
        public uint MessageFormID { get; set; }
        public uint QuestFormID { get; set; }
        public uint QuestInstanceID { get; set; }
        /// <summary>
        /// These counts are set only by the reading constructor; GetBytes ignores them and uses the
        /// list sizes, so they can go stale if the lists are edited.
        /// </summary>
        public ushort TextTagCount { get; set; }
        public ushort SubstituteCount { get; set; }
        public ushort ReplacementFormCount { get; set; }
        public ushort MessageBoxCount { get; set; }

        /// <summary>
        /// Initialized empty, so a message built with the parameterless constructor writes four
        /// zero counts for the lists.
        /// </summary>
        public List<uint> TextTags { get; set; } = new List<uint>();
        public List<uint> SubstituteArgs { get; set; } = new List<uint>();
        public List<uint> ReplacementFormIDArgs { get; set; } = new List<uint>();
        public List<byte> MessageBoxButtons { get; set; } = new List<byte>();

        public RequestDisplayMessageBoxOnClient(BitStream reader) : base(reader) {
            MessageFormID = reader.ReadUInt32();
            QuestFormID = reader.ReadUInt32();
            QuestInstanceID = reader.ReadUInt32();

            // Each list must be fully consumed before the next count is read, since nothing marks
            // where one list ends.
            TextTagCount = reader.ReadUInt16();
            for (int i = 0; i < TextTagCount; i++) {
                TextTags.Add(reader.ReadUInt32());
            }

            SubstituteCount = reader.ReadUInt16();
            for (int i = 0; i < SubstituteCount; i++) {
                SubstituteArgs.Add(reader.ReadUInt32());
            }

            ReplacementFormCount = reader.ReadUInt16();
            for (int i = 0; i < ReplacementFormCount; i++) {
                ReplacementFormIDArgs.Add(reader.ReadUInt32());
            }

            MessageBoxCount = reader.ReadUInt16();
            for (int i = 0; i < MessageBoxCount; i++) {
                MessageBoxButtons.Add(reader.ReadByte());
            }
        }

        public RequestDisplayMessageBoxOnClient() {
        }

        public override byte[] GetBytes() {
            BitStream w = CreateStream();

            w.WriteUInt32(MessageFormID);
            w.WriteUInt32(QuestFormID);
            w.WriteUInt32(QuestInstanceID);

            // Example: TextTags holding two ids is written as count 2 followed by both UInt32
            // values; the ushort cast keeps only the low 16 bits of a larger Count.
            w.WriteUInt16((ushort)TextTags.Count);
            foreach (uint item in TextTags) {
                w.WriteUInt32(item);
            }

            w.WriteUInt16((ushort)SubstituteArgs.Count);
            foreach (uint item in SubstituteArgs) {
                w.WriteUInt32(item);
            }

            w.WriteUInt16((ushort)ReplacementFormIDArgs.Count);
            foreach (uint item in ReplacementFormIDArgs) {
                w.WriteUInt32(item);
            }

            w.WriteUInt16((ushort)MessageBoxButtons.Count);
            foreach (byte item in MessageBoxButtons) {
                w.WriteByte(item);
            }

            return w.GetBytes();
        }
    }
}
