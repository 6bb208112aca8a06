/*
 * Serializable container for a radio receiver's form ID, sound model, frequency, volume and two
 * flags.
 */
using System;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class RadioreceiverStruct
	{
		public uint FormID { get; set; }
		public uint Soundmodel { get; set; }
		public float Frequency { get; set; }
		public float Volume { get; set; }
		public bool Startsactive { get; set; }
		public bool Nosignalstatic { get; set; }
	}
}
