/*
 * Declares a form with object bounds and a description. Its Load override reads no fields, so
 * after Load both properties keep whatever values they already had.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.IO;

namespace Server76.Logic.ESM.Signatures {
    public class SECH : TESForm {
        public ObjectboundsStruct Objectbounds { get; set; }
        public string Description { get; set; }

        public SECH() {
        }

        public SECH(string signature, BinaryReader reader, long baseOffset = 0) : base(signature, reader, baseOffset) {
        }

        public override void Load() {
        }
    }
}
