/*
 * Reads a record without decoding any of its fields: each one falls to the default branch, is
 * reported to the importer as unhandled and has its bytes consumed before Check runs.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.IO;
using System.Numerics;


namespace Server76.Logic.ESM.Signatures
{
    public class NOCM : TESForm
    {
        public NOCM() { }

        public NOCM(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    default:
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                }

                field.Check();
            }
        }
    }
}
