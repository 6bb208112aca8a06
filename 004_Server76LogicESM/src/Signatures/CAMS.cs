/*
 * Parses a camera shot record into its DATA block, an image space modifier, a model group and a
 * list of conditions. Load visits the fields by index so that condition parsing can move the
 * shared index past fields it consumes. DATA has a fixed 44-byte part followed by trailing values
 * that are read only while bytes remain in the field. Unrecognized signatures are reported and
 * their bytes are read past before each field is checked.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;

#endregion

namespace Server76.Logic.ESM.Signatures;

/// <summary>
///     A Camera Shot form type (CAMS).
/// </summary>
public class CAMS : ESMProcessor.TESForm
{
    /// <summary>
    /// Null until a DATA field is read. Each DATA field replaces it with a new instance.
    /// </summary>
    public CamsDataStruct Data { get; set; }

    public uint Imagespacemodifier { get; set; }

    public MODL Modelgroup { get; set; } = new();

    /// <summary>
    /// Conditions in field order, one for each successful TryParseOneCondition call.
    /// </summary>
    public List<CTDA.ConditionsStruct> Conditions { get; set; } = [];

    public CAMS()
    {
    }

    public CAMS(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    #region IRecord Members

    public override void Load()
    {
        var fieldData = GetFields();
        // An index loop is used instead of foreach because c is passed by ref to condition
        // parsing, which can move it forward.
        for (var c = 0; c < fieldData.Count; c++)
        {
            var field = fieldData[c];
            if (field.Signature is "EDID")
            {
                EditorId = field.Reader.ReadNullTerminatedString();
            }
            else if (MODL.Tags.Contains(field.Signature))
            {
                Modelgroup.Load(field.Reader, field.Signature, this);
            }
            else
            {
                switch (field.Signature)
                {
                    case "CTDA":
                        // Gets the whole field list and the index, so it can consume following
                        // fields that belong to the same condition; when it returns false nothing
                        // is added. Check below still runs on the CTDA field captured before the
                        // call.
                        if (CTDA.TryParseOneCondition(fieldData, ref c, out var condition))
                        {
                            Conditions.Add(condition);
                        }

                        break;
                    case "DATA":
                        // Fixed part: three ints, one uint, three time multipliers and four
                        // floats, 44 bytes in all.
                        Data = new CamsDataStruct();
                        Data.Action = field.Reader.ReadInt32();
                        Data.Location = field.Reader.ReadInt32();
                        Data.Target = field.Reader.ReadInt32();
                        Data.Flags = field.Reader.ReadUInt32();
                        Data.Timemultipliers = new TimemultipliersStruct();
                        Data.Timemultipliers.Player = field.Reader.ReadSingle();
                        Data.Timemultipliers.Target = field.Reader.ReadSingle();
                        Data.Timemultipliers.Global = field.Reader.ReadSingle();
                        Data.Maxtime = field.Reader.ReadSingle();
                        Data.Mintime = field.Reader.ReadSingle();
                        Data.Targetpercentbetweenactors = field.Reader.ReadSingle();
                        Data.Neartargetdistance = field.Reader.ReadSingle();
                        // Trailing values are read only while the stream position is below the
                        // field length. A 52-byte DATA fills both springs and leaves
                        // Rotationoffset null. A 64-byte DATA also fills the three rotation
                        // floats.
                        if (field.Reader.BaseStream.Position < field.Length)
                        {
                            Data.Locationspring = field.Reader.ReadSingle();
                        }

                        if (field.Reader.BaseStream.Position < field.Length)
                        {
                            Data.Targetspring = field.Reader.ReadSingle();
                        }

                        if (field.Reader.BaseStream.Position < field.Length)
                        {
                            Data.Rotationoffset =
                                new[]
                                {
                                    field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle()
                                };
                        }

                        break;
                    case "MNAM":
                        Imagespacemodifier = field.Reader.ReadUInt32();
                        break;
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }
            }

            field.Check();
        }
    }

    #endregion

    #region Nested type: CamsDataStruct

    /// <summary>
    /// FormID is a DataAnnotations key that Load never assigns. Locationspring and Targetspring
    /// stay 0 when the DATA field is too short to hold them.
    /// </summary>
    public class CamsDataStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }

        public int Action { get; set; }

        public int Location { get; set; }

        public int Target { get; set; }

        public uint Flags { get; set; }

        public TimemultipliersStruct Timemultipliers { get; set; }

        public float Maxtime { get; set; }

        public float Mintime { get; set; }

        public float Targetpercentbetweenactors { get; set; }

        public float Neartargetdistance { get; set; }

        public float Locationspring { get; set; }

        public float Targetspring { get; set; }

        public float[] Rotationoffset { get; set; }
    }

    #endregion

    #region Nested type: TimemultipliersStruct

    public class TimemultipliersStruct
    {
        [System.ComponentModel.DataAnnotations.Key]
        public uint FormID { get; set; }

        public float Player { get; set; }

        public float Target { get; set; }

        public float Global { get; set; }
    }

    #endregion
}
