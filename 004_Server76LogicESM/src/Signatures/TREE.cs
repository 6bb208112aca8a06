/*
 * Consumes a TREE form without storing anything from its subrecords: every signature, EDID
 * included, lands in the default case, is reported to ESMImporter as missing, and has its bytes
 * read past. Only TreeFlags, a cast of the inherited FormFlags, is exposed.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.ESM.Signatures
{
    public class TREE : TESForm
    {
        public ACTI_STAT_SCOL_TREEFlags TreeFlags => (ACTI_STAT_SCOL_TREEFlags)(uint)FormFlags;

        public TREE() { }
        public TREE(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            foreach (var field in GetFields())
            {
                switch (field.Signature)
                {
                    default:
                    {
                        ESMImporter.ReportMissingField(field.Signature, Signature);
                        field.Reader.ReadBytes(field.Length);
                        break;
                    }
                }

                field.Check();
            }
        }
    }
}
