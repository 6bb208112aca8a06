/*
 * Serializable container for one reward entry: its conditions, global and item references, amounts
 * and rank settings. Only Conditions starts non-null, as an empty list; Rewardeditem stays null
 * until assigned.
 */
using System;
using System.Collections.Generic;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class RewardsStruct
	{
		public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
		public uint Xpamountglobal { get; set; }
		public uint Currencyamountglobal { get; set; }
		public uint Questrewardcurrencyobj { get; set; }
		public uint Unkownglobal { get; set; }
		public uint Legendaryrwardlist { get; set; }
		public uint Scorerewardamount { get; set; }
		public float Xpamount { get; set; }
		public uint Legendaryrewardrank { get; set; }
		public bool Legendaryitemrankrandom { get; set; }
		public RewardeditemStruct Rewardeditem { get; set; }
		public uint Entitlement { get; set; }
		public uint Rewardrecord { get; set; }
	}
}
