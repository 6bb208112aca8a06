/*
 * Holds a script remote call made of an entity id, a script name, a function name and a list of
 * tagged parameter values. The reader constructor decodes these in that order, and GetBytes writes
 * them back in the same order. Each parameter is a type tag byte followed by a value whose
 * encoding the tag selects: 0 byte, 1 unsigned int, 2 C string, 3 signed int, 4 float, 5 bool.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Messages
{
    public class ScriptRMIMsg
    {
        public uint m_entityId { get; set; }

        public uint paramSize { get; set; }

        public string m_scriptName { get; set; } = string.Empty;

        public string m_functionName { get; set; } = string.Empty;

        public List<Tuple<byte, object>> paramValues { get; set; } = new List<Tuple<byte, object>>();

        /// <summary>
        /// Set only when the received count exceeds 127; otherwise it stays 0.
        /// </summary>
        public uint originalParamSize;

        public ScriptRMIMsg(BitStream reader)
        {
            this.m_entityId = reader.ReadUInt32();
            this.m_scriptName = reader.ReadBitMsgString();
            this.m_functionName = reader.ReadBitMsgString();
            this.paramSize = reader.ReadUInt32();
            // Caps parsing at 127 parameters: a received count of 200 leaves originalParamSize at
            // 200 and paramSize at 127, so 127 entries are read.
            if (this.paramSize > 127U)
            {
                this.originalParamSize = this.paramSize;
                this.paramSize = 127U;
            }
            for (int index = 0; index < this.paramSize; ++index)
            {
                byte tag = reader.ReadByte();
                // A tag outside 0 to 5 adds no entry and reads no value bytes, so paramValues can
                // end up shorter than paramSize.
                switch (tag)
                {
                    case 0:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadByte()));
                        break;
                    case 1:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadUInt32()));
                        break;
                    case 2:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadCString()));
                        break;
                    case 3:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadInt32()));
                        break;
                    case 4:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadFloat()));
                        break;
                    case 5:
                        this.paramValues.Add(new Tuple<byte, object>(tag, reader.ReadBool()));
                        break;
                }
            }
        }

        public ScriptRMIMsg()
        {
        }

        public void GetBytes(BitStream bs)
        {
            bs.WriteUInt32(this.m_entityId);
            bs.WriteBitMsgStringAligned(this.m_scriptName);
            bs.WriteBitMsgStringAligned(this.m_functionName);
            // The count written is the number of stored parameters, which can differ from
            // paramSize.
            bs.WriteUInt32((uint)this.paramValues.Count);
            foreach (Tuple<byte, object> paramValue in this.paramValues)
            {
                bs.WriteByte(paramValue.Item1);
                switch (paramValue.Item1)
                {
                    case 0:
                        // The dynamic casts unbox Item2 at run time, so each stored value must
                        // convert to the type its tag selects.
                        bs.WriteByte((byte)(dynamic)paramValue.Item2);
                        break;
                    case 1:
                        bs.WriteUInt32((uint)(dynamic)paramValue.Item2);
                        break;
                    case 2:
                        bs.WriteCString((dynamic)paramValue.Item2);
                        break;
                    case 3:
                        bs.WriteInt32((int)(dynamic)paramValue.Item2);
                        break;
                    case 4:
                        bs.WriteFloat((float)(dynamic)paramValue.Item2);
                        break;
                    case 5:
                        // Tag 5 is written as a single bit rather than a full byte.
                        bs.WriteBit((Bit)(bool)(dynamic)paramValue.Item2);
                        break;
                }
            }
        }

        public override string ToString() => ObjectToString.ToString(this);
    }
}
