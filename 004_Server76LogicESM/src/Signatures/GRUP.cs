/*
 * Group form holding a list of child entries, each pairing a signature with a form ID.
 */
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
	public class GRUPChild
	{
		public string Signature { get; set; }
		public uint FormID { get; set; }
	}

    public class GRUP : TESForm
	{
		public List<GRUPChild> Children { get; set; } = new List<GRUPChild>();

        public GRUP() : base() {}

      }
}
