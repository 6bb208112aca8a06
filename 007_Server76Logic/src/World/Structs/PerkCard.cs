/*
 * Plain data holders for perk cards: a keyed PerkCard record with rank, foil, shared and state
 * values, and a smaller legendary card record holding a byte rank and a slot.
 */
using Server76.Logic.World.Structs;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.World.Structs
{
    public class PerkCard
    {
        /// <summary>
        /// FormID is the key attribute's property, kept apart from PerkCardIndex and
        /// PerkCardFormID.
        /// </summary>
        [Key]
        public uint FormID { get; set; }

        public uint PerkCardIndex { get; set; }
        public uint PerkCardFormID { get; set; }

        public PerkCardRank Rank { get; set; }
        public bool Foil { get; set; }
        public bool Shared { get; set; }

        public PerkCardState State { get; set; }
    }
    public class LegendaryPerkCard
    {
        public uint PerkCardFormID { get; set; }
        /// <summary>
        /// Unlike PerkCard, rank here is a plain byte rather than PerkCardRank.
        /// </summary>
        public byte Rank { get; set; }
        public byte Slot { get; set; }
    }
}
