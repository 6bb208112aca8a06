/*
 * Reads and writes a script object's snapshot component as a bit stream in this order: a
 * default-data bit, a counted list of synced state values, three 16-bit counters, ten 32-bit
 * broadcast slots, and a counted list of typed script variables. The reading constructor and
 * GetBytes walk the fields in the same order, so a parsed component is written back in the same
 * field layout. Each Variable is a 32-bit type tag followed by a payload whose form the tag
 * chooses. The nested VarType classes read their payload in a constructor and write it in
 * WriteBytes. The second constructor builds an empty component for sending, with its header filled
 * through Header.SetValues.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots.Components;

[ComponentTypeId(ComponentType.ScriptObjectSnapshotComponent)]
public class ScriptObjectSnapshotComponent : Component
{
    /// <summary>
    /// One script variable: a type tag plus a payload object picked by that tag.
    /// </summary>
    public class Variable : ObjectToStringBase
    {
        public abstract class VarType : ObjectToStringBase
        {
            /// <summary>
            /// Writes only the payload; the type tag before it is written by Variable.GetBytes.
            /// </summary>
            public abstract void WriteBytes(BitStream writer);
        }
        public class VarTypeObject : VarType
        {
            public uint EntityId { get; set; }
            public bool IsObjectREFR { get; set; }

            /// <summary>
            /// Reads a 32-bit entity id and then one flag bit, the same order WriteBytes uses.
            /// </summary>
            public VarTypeObject(BitStream reader)
            {
                EntityId = reader.ReadUInt32();
                IsObjectREFR = reader.ReadBit();
            }

            public VarTypeObject()
            {

            }

            public override void WriteBytes(BitStream writer)
            {
                writer.WriteUInt32(EntityId);
                writer.WriteBit(IsObjectREFR);
            }
        }
        public class VarTypeString : VarType
        {
            public string Buffer { get; set; }

            public VarTypeString(BitStream reader)
            {
                // Strings start on a byte boundary, so any leftover bits of the current byte are
                // skipped; WriteBytes aligns the same way so both sides agree on the padding.
                reader.ByteAlign();
                Buffer = reader.ReadBitMsgString(21);
            }

            public VarTypeString()
            {
            }

            public override void WriteBytes(BitStream writer)
            {
                writer.ByteAlign();
                // Text longer than 21 characters is cut to its first 21 before writing; for
                // example, a 30-character buffer sends only characters 0 through 20.
                writer.WriteString(Buffer.Length > 21 ? Buffer[..21] : Buffer);
            }

        }

        public class VarTypeInt : VarType
        {
            public int Value { get; set; }

            public VarTypeInt(BitStream reader)
            {
                Value = reader.ReadInt32();
            }

            public VarTypeInt()
            {
            }

            public override void WriteBytes(BitStream writer)
            {
                writer.WriteInt32(Value);
            }
        }
        public class VarTypeFloat : VarType
        {
            public float Value { get; set; }

            public VarTypeFloat(BitStream reader)
            {
                Value = reader.ReadFloat();
            }

            public VarTypeFloat()
            {
            }

            public override void WriteBytes(BitStream writer)
            {
                writer.WriteFloat(Value);
            }
        }
        public class VarTypeBool : VarType
        {
            public bool Value { get; set; }

            public VarTypeBool(BitStream reader)
            {
                // A bool payload takes a single bit, not a byte.
                Value = reader.ReadBit();
            }

            public VarTypeBool()
            {
            }

            public override void WriteBytes(BitStream writer)
            {
                writer.WriteBit(Value);
            }
        }

        public ScriptVarTypes VariableType { get; set; }
        public VarType VariableValue { get; set; }

        public Variable(BitStream reader)
        {
            // The tag is read as a full 32-bit value, and GetBytes writes it at the same width.
            VariableType = reader.ReadEnum<ScriptVarTypes>(32);
            switch (VariableType)
            {
                case ScriptVarTypes.Object:
                    VariableValue = new VarTypeObject(reader);
                    break;
                case ScriptVarTypes.String:
                    VariableValue = new VarTypeString(reader);
                    break;
                case ScriptVarTypes.Int:
                    VariableValue = new VarTypeInt(reader);
                    break;
                case ScriptVarTypes.Float:
                    VariableValue = new VarTypeFloat(reader);
                    break;
                case ScriptVarTypes.Bool:
                    VariableValue = new VarTypeBool(reader);
                    break;
                // An unknown tag leaves VariableValue null and reads no payload, so the next
                // variable is read straight after this tag.
                default:
                    break;
            }
        }

        public Variable()
        {
        }

        public void GetBytes(BitStream writer)
        {
            writer.WriteEnum<ScriptVarTypes>(VariableType, 32);
            // When VariableValue is null (an unhandled tag), only the tag is written, matching the
            // reader.
            VariableValue?.WriteBytes(writer);
        }
    }
    public bool DefaultData { get; set; }
    public ushort CurrentSyncedStatesCount { get; set; }
    public List<uint> CurrentSyncedStates { get; set; }
    public ushort ResetCounter { get; set; }
    public ushort NumTotalBroadcasts { get; set; }
    public ushort NextClientBroadcastIndex { get; set; }
    public uint[] ClientBroadcasts { get; set; }
    public ushort VariableCount { get; set; }
    public List<Variable> Variables { get; set; }

    public ScriptObjectSnapshotComponent(ComponentHeader header, BitStream reader) : base(header)
    {
        DefaultData = reader.ReadBit();
        CurrentSyncedStatesCount = reader.ReadUInt16();
        // The list is sized from the count just read; a count of zero yields an empty list and no
        // reads.
        CurrentSyncedStates = new List<uint>(CurrentSyncedStatesCount);
        for (int i = 0; i < CurrentSyncedStatesCount; i++)
            CurrentSyncedStates.Add(reader.ReadUInt32());
        ResetCounter = reader.ReadUInt16();
        NumTotalBroadcasts = reader.ReadUInt16();
        NextClientBroadcastIndex = reader.ReadUInt16();
        // Exactly ten slots are always read, whatever NumTotalBroadcasts or
        // NextClientBroadcastIndex hold.
        ClientBroadcasts = new uint[10];
        for (int i = 0; i < 10; i++)
            ClientBroadcasts[i] = reader.ReadUInt32();
        VariableCount = reader.ReadUInt16();
        Variables = new List<Variable>(VariableCount);
        for (int i = 0; i < VariableCount; i++)
        {
            Variables.Add(new Variable(reader));
        }
    }

    public ScriptObjectSnapshotComponent(ComponentActions action, uint entity, uint resource)
    {
        // The header is set from the action, entity and resource, and the collections are then
        // created empty so GetBytes can serialize them at once.
        Header.SetValues(action, entity, 3, resource, this);
        CurrentSyncedStates = new List<uint>();
        // GetBytes writes ten broadcast slots, so this array is created with ten entries, matching
        // the reading constructor.
        ClientBroadcasts = new uint[10];
        Variables = new List<Variable>();
    }

    public override byte[] GetBytes()
    {
        var writer = new BitStream(false);
        writer.WriteBit(DefaultData);
        // The count comes from the list itself, not from CurrentSyncedStatesCount, so entries
        // added or removed after parsing are counted; the cast keeps only the low 16 bits.
        writer.WriteUInt16((ushort)CurrentSyncedStates.Count);
        foreach (var val in CurrentSyncedStates)
            writer.WriteUInt32(val);
        writer.WriteUInt16(ResetCounter);
        writer.WriteUInt16(NumTotalBroadcasts);
        writer.WriteUInt16(NextClientBroadcastIndex);
        for (int i = 0; i < 10; i++)
            writer.WriteUInt32(ClientBroadcasts[i]);
        // As with the synced states, the variable count is taken from the list rather than from
        // VariableCount.
        writer.WriteUInt16((ushort)Variables.Count);
        foreach (var val in Variables)
            val.GetBytes(writer);
        return writer.GetBytes();
    }
}
