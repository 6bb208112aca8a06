/*
 * An object reference read from script data. ProcessProperty sets FormID and Alias but never Id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class VMADObjectData
	{
		[Key]
		public uint Id { get; set; }
		public uint FormID { get; set; }
		public short Alias { get; set; }
	}
}
