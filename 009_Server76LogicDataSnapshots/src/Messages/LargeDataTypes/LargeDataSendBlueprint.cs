/*
 * Reads and writes a blueprint record on a BitStream: a 64-bit id, two flag bits, a
 * length-prefixed name, a counted list of placed objects, a counted list of link endpoint pairs
 * and a trailing budget value. The reading constructor and WriteBytes walk these fields in the
 * same order. Each nested type reads and writes its own fields, so the outer loops only hand each
 * element the shared stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataSendBlueprint : LargeDataStreamBase
    {
        public ulong id { get; set; }
        public bool isCamp { get; set; }
        public bool isHidden { get; set; }
        public uint nameLength { get; set; }
        public string name { get; set; } = String.Empty;
        public uint BlueprintCount { get; set; }
        public List<BlueprintData> Blueprints { get; set; }
        public uint EndPointCount { get; set; }
        public List<LinkEndPoints> EndPoints { get; set; }
        public uint decorateBudgetCost { get; set; }
        public LargeDataSendBlueprint(BitStream reader)
        {
            id = reader.ReadUInt64();
            isCamp = reader.ReadBit();
            isHidden = reader.ReadBit();
            // The wire value is one less than the count passed to ReadString, so a stored 4
            // becomes ReadString(5); WriteBytes reverses this by writing name.Length - 1.
            nameLength = reader.ReadUInt32() + 1;
            name = reader.ReadString(nameLength);
                
            Blueprints = new List<BlueprintData>();
            // Each count is read just before its elements, and BlueprintCount and EndPointCount
            // keep those wire values, while WriteBytes takes the counts from the lists instead.
            BlueprintCount= reader.ReadUInt32();
            for (var i = 0; i < BlueprintCount; i ++)
            {
                Blueprints.Add(new BlueprintData(reader));
            }
  
            EndPointCount = reader.ReadUInt32();
            EndPoints = new List<LinkEndPoints>();
            for (var i = 0; i < EndPointCount; i++)
            {
                EndPoints.Add(new LinkEndPoints(reader));
            }
            // This value is read last, after both lists, so any change to the layout of a list
            // element shifts the position it is read from.
            decorateBudgetCost = reader.ReadUInt32();
        }
        public LargeDataSendBlueprint() : base()
        {
            Blueprints = new List<BlueprintData>();
            EndPoints = new List<LinkEndPoints>();
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt64(id);
            bs.WriteBit(isCamp);
            bs.WriteBit(isHidden);
            bs.WriteUInt32((uint)(name.Length - 1));
            bs.WriteString(name);
            bs.WriteUInt32((uint)Blueprints.Count);
            for (int i = 0; i < Blueprints.Count; i++)
            {
                Blueprints[i].WriteBytes(bs);
            }
            bs.WriteUInt32((uint)EndPoints.Count);
            for (int i = 0; i < EndPoints.Count; i++)
            {
                EndPoints[i].WriteBytes(bs);
            }
            bs.WriteUInt32(decorateBudgetCost);

        }

        public class BlueprintData : ObjectToStringBase
        {
            /// <summary>
            /// Id is neither read nor written by the stream code, so it keeps its default after
            /// reading; the DataAnnotations [Key] attribute marks it as the key member.
            /// </summary>
            [Key]
            public uint Id { get; set; }
            public uint ObjectFormID { get; set; }
            public Vector3 pos { get; set; }
            public float zRot { get; set; }
            public byte LOCK_LEVEL { get; set; }
            public uint AppliedModFormID { get; set; }
            public BlueprintData(BitStream reader)
            {
                ObjectFormID = reader.ReadUInt32();
                pos = reader.ReadVector3();
                zRot = reader.ReadFloat();
                // The lock level takes 4 bits on the wire, so it holds 0 to 15, and WriteBytes
                // passes the same width so that the following UInt32 stays aligned.
                LOCK_LEVEL = reader.ReadByte(4);
                AppliedModFormID = reader.ReadUInt32();
            }
            public BlueprintData() : base() { }
            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(ObjectFormID);
                bs.WriteVector3(pos);
                bs.WriteFloat(zRot);
                bs.WriteByte(LOCK_LEVEL, 4);
                bs.WriteUInt32(AppliedModFormID);
            }
        }

        public class LinkEndPoints : ObjectToStringBase
        {
            [Key]
            public uint Id { get; set; }
            public EndPoint firstEndPoint { get; set; }
            public EndPoint secondEndPoint { get; set; }
            public LinkEndPoints() : base() { }
            public LinkEndPoints(BitStream reader) 
            {
                // The two endpoints are read back to back, each as a 32-bit link type followed by
                // a Vector3, with no count or separator between them.
                firstEndPoint = new EndPoint(reader);
                secondEndPoint = new EndPoint(reader);
            }


            public void WriteBytes(BitStream bs)
            {
                firstEndPoint.WriteBytes(bs);
                secondEndPoint.WriteBytes(bs);
            }
        }

        public class EndPoint : ObjectToStringBase
        {
            [Key]
            public uint Id { get; set; }
            public uint LinkType { get; set; }
            public Vector3 Position { get; set; }

            public EndPoint() : base()
            {
            }
            public EndPoint(BitStream reader)
            {
                LinkType = reader.ReadUInt32();
                Position = reader.ReadVector3();
            }
            public void WriteBytes(BitStream bs)
            {
                bs.WriteUInt32(LinkType);
                bs.WriteVector3(Position);
            }
        }
    }
}
