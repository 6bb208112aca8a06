/*
 * Reads a snap template form: preview transform, parent reference, a node description from ENAM, a
 * list of parent node ids from ONAM and the next node id from INAM. Each subrecord is handled on
 * its own in a single foreach pass; ONAM is the only one that accumulates, appending to
 * Parentnodes, while the other fields keep the last value read.
 */
namespace Server76.Logic.ESM.Signatures
{
    using Common;
    using ESM;
    using Newtonsoft.Json;
    using Server76.Logic.ESM;
    using Services.ServiceClasses;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection.Metadata;
    using Server76.Common;
    using static Signatures.STAT;
    using static Signatures.STMP;

    /// <summary>
    /// Snap Template
    /// </summary>
    public class STMP : ESMProcessor.TESForm
    {
        public STMP()
        {
        }

        public STMP(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
        {
        }

        /// <summary>
        /// Built from ENAM; FormID is not set by Load, and the last three fields stay 0 for form
        /// versions below 187.
        /// </summary>
        public class NodesStruct
        {
            [Key]
            public uint FormID { get; set; }

            public uint Nodeid {get; set;}
            public uint Node {get; set;}
            public List<float> Unknownfloats {get; set;}
            public float Unknownfloatone {get; set;}
            public float Unknownfloattwo {get; set;}
            public uint Unknownint {get; set;}
        }

        public uint Previewtransform {get; set;}

        public uint Parent {get; set;}

        public NodesStruct Nodes {get; set;}

        public uint Nextnodeid {get; set;}

        public class ParentnodesStruct
        {
            [Key]
            public uint NodeId { get; set; }
        }

        /// <summary>
        /// Holds the node most recently appended from ONAM, the same object as the last entry of
        /// Parentnodes.
        /// </summary>
        private ParentnodesStruct parent;

        /// <summary>
        /// Starts empty, so a form with no ONAM yields an empty list rather than null.
        /// </summary>
        public List<ParentnodesStruct> Parentnodes { get; set; } = [];

        public override void Load()
        {
            var subrecords = GetFields();
            foreach (var subrecord in subrecords)
            {
                switch (subrecord.Signature)
                {
                    case "EDID":
                    {
                        EditorId = subrecord.Reader.ReadNullTerminatedString(0);
                        break;
                    }
                    case "PTRN":
                    {
                        Previewtransform = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    case "PNAM":
                    {
                        Parent = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    // Layout: node id and node (4 bytes each), four floats, then two floats and a
                    // uint only from form version 187; the subrecord is 24 bytes before that
                    // version and 36 bytes from it on.
                    case "ENAM":
                    {
                        Nodes = new NodesStruct
                        {
                            Nodeid = subrecord.Reader.ReadUInt32(),
                            Node = subrecord.Reader.ReadUInt32(),
                            Unknownfloats = []
                        };


                        // Always exactly four floats; the loop does not depend on the subrecord
                        // length.
                        for (var i = 0; i < 4; i++)
                        {
                            var a = subrecord.Reader.ReadSingle();
                            Nodes.Unknownfloats.Add(a);
                        }

                        if (FormVersion >= 187)
                        {
                            Nodes.Unknownfloatone = subrecord.Reader.ReadSingle();
                        }

                        if (FormVersion >= 187)
                        {
                            Nodes.Unknownfloattwo = subrecord.Reader.ReadSingle();
                        }

                        if (FormVersion >= 187)
                        {
                            Nodes.Unknownint = subrecord.Reader.ReadUInt32();
                        }

                        break;
                    }
                    case "ONAM":
                        {
                        // Each ONAM carries one 4-byte node id and adds one entry.
                        parent = new ParentnodesStruct();
                        parent.NodeId = subrecord.Reader.ReadUInt32();
                        Parentnodes.Add(parent);
                        break;
                    }
                    case "TNAM":
                    {
                        // TNAM content is read past without being kept.
                        subrecord.Reader.ReadBytes(subrecord.Length);
                        break;
                    }
                    case "INAM":
                    {
                        Nextnodeid = subrecord.Reader.ReadUInt32();
                        break;
                    }
                    default:
                    {
                        // Other signatures are reported and skipped by Length bytes.
                        ESMImporter.ReportMissingField(subrecord.Signature, Signature);
                        subrecord.Reader.ReadBytes(subrecord.Length);
                        break;
                    }
                }
                subrecord.Check();
            }
        }
    }
}
