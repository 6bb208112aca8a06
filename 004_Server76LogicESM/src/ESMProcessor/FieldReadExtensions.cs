/*
 * Provides reusable decoders for common subrecord layouts, each reading its values in a fixed
 * order from the field's reader and returning a new object. Because each decoder reads straight
 * from the shared reader, it advances the field's position.
 */
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.ESM.Signatures;

namespace Server76.Logic.ESM.ESMProcessor
{
    public static class FieldReadExtensions
    {
        public static VMAD ReadVMAD(this FieldData field)
        {
            var data = new VMAD();
            data.Load(field.Reader, field.Signature, field.ParentSignature);
            return data;
        }
        public static string ReadDisplayString(this FieldData field)
        {
            // A 4-byte field is taken as a numeric string ID and looked up through
            // TESForm.StringHelper in the configured locale, giving an empty string when no helper
            // is set; any other length is read as inline null-terminated text.
            if (field.Length == 4)
                return TESForm.StringHelper?.GetString(field.Reader.ReadUInt32(), Server76.Logic.Common.Settings.Instance.Locale) ?? string.Empty;
            else
                return field.Reader.ReadNullTerminatedString();
        }

        public static ColorStruct ReadColor(this FieldData field)
        {
            return new ColorStruct
            {
                Red = field.Reader.ReadByte(),
                Green = field.Reader.ReadByte(),
                Blue = field.Reader.ReadByte(),
                Alpha = field.Reader.ReadByte()
            };
        }

        public static DestructibleobjectfactionsStruct ReadDestructibleObjectFactions(this FieldData field)
        {
            // Reads four bytes of faction then one byte of rank, which is cast to sbyte, so 0xFF
            // becomes -1.
            return new DestructibleobjectfactionsStruct
            {
                Faction = field.Reader.ReadUInt32(),
                Rank = (sbyte)field.Reader.ReadByte()
            };
        }

        public static ObjectboundsStruct ReadObjectBounds(this FieldData field)
        {
            // Six consecutive Int16 values, twelve bytes in all: three for position, then width,
            // depth and height.
            return new ObjectboundsStruct
            {
                PositionX = field.Reader.ReadInt16(),
                PositionY = field.Reader.ReadInt16(),
                PositionZ = field.Reader.ReadInt16(),
                Width = field.Reader.ReadInt16(),
                Depth = field.Reader.ReadInt16(),
                Height = field.Reader.ReadInt16()
            };
        }
    }
}
