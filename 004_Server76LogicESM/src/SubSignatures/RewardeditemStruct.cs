/*
 * Serializable pair of an item form ID and its count.
 */
using System;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class RewardeditemStruct
	{
		public uint Item { get; set; }
		public uint Count { get; set; }

	}
}
