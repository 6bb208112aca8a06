/*
 * Holds a character's appearance settings and moves them to and from a BitStream in one fixed
 * field order. The stream constructor reads the sex bit, the hair color and head-part IDs, three
 * body-type weights, and then four lists that each start with a count. It hands the reader to each
 * element type's own constructor. WriteBytes emits the same sequence, with each element writing
 * its own payload. The parameterless constructor builds a stock look instead: a few fields come
 * from MersenneRandom and the rest from hard-coded lists. Because reader and writer mirror each
 * other, any change to a field's width, order or presence condition must be made in both, and in
 * the element types too.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.Data.Snapshots.Models
{
    /// <summary>
    /// A record read with the stream constructor and written back with WriteBytes yields the same
    /// field sequence, as long as each list holds at most 255 entries and every element type
    /// round-trips its own fields.
    /// </summary>
    public class CharacterCustomizationNetworkData : ObjectToStringBase
    {
        /// <summary>
        /// The Key attribute marks Id as the entity key for tools that read data annotations, such
        /// as Entity Framework. Id is never read from or written to the BitStream, so it only sits
        /// alongside the network fields.
        /// </summary>
        [Key]
        public uint Id { get; set; }
        /// <summary>
        /// Shapes the stream layout. When true, the facial hair field is absent in both reading and
        /// writing, and the parameterless constructor sets that field to 0.
        /// </summary>
        public bool IsFemale { get; set; }
        /// <summary>
        /// Sent in 5 bits, so only values 0 to 31 can be carried.
        /// </summary>
        public uint uiHairColorID { get; set; }
        /// <summary>
        /// Its bit width comes from Exponents.GetBitSizeForMaxValue(63.0f, 23), the same call used
        /// for the facial hair ID.
        /// </summary>
        public uint uiHeadPartHairID { get; set; }
        /// <summary>
        /// Serialized only when IsFemale is false. After a female record is read from a stream, it
        /// keeps its default of 0.
        /// </summary>
        public uint uiHeadPartFacialHairID { get; set; }
        /// <summary>
        /// Its bit width comes from Exponents.GetBitSizeForMaxValue(31.0f, 23), both on read and on
        /// write.
        /// </summary>
        public uint uiHeadPartEyeID { get; set; }
        /// <summary>
        /// Its bit width comes from Exponents.GetBitSizeForMaxValue(3.0f, 23). The parameterless
        /// constructor always leaves it at 0.
        /// </summary>
        public uint uiHeadPartTeethID { get; set; }
        /// <summary>
        /// Must hold at least three entries, because both the stream constructor and WriteBytes use
        /// indexes 0 to 2, and WriteBytes throws IndexOutOfRangeException on a shorter array. Each
        /// entry travels as a 7-bit integer, so a fractional part is lost on write; for example,
        /// 57.9f goes out as 57.
        /// </summary>
        public float[] BodyTypeWeights { get; set; } // 3
        /// <summary>
        /// Only the stream constructor sets this, from the count byte it reads. WriteBytes sends
        /// TintEntries.Count instead, so after the list is edited, the list's own count is what
        /// goes out.
        /// </summary>
        public byte ucnumTintEntries { get; set; }
        /// <summary>
        /// Order matters: WriteBytes sends entries in list order, and the stream constructor
        /// appends them in stream order, so the order is kept across a round trip.
        /// </summary>
        public List<Tint> TintEntries { get; set; }
        /// <summary>
        /// Only the stream constructor sets this. WriteBytes sends TintPalettes.Count instead.
        /// </summary>
        public byte ucnumTintPalettes { get; set; }
        public List<TintPalette> TintPalettes { get; set; }
        /// <summary>
        /// Only the stream constructor sets this. WriteBytes sends MorphSliderValues.Count instead.
        /// </summary>
        public byte ucnumMorphSliderValues { get; set; }
        public List<MorphSliderValue> MorphSliderValues { get; set; }
        /// <summary>
        /// Only the stream constructor sets this. WriteBytes sends FacialBoneRegionSliders.Count
        /// instead.
        /// </summary>
        public byte ucnumFacialBoneRegionSliderValues { get; set; }
        public List<FacialBoneRegionSliderValue> FacialBoneRegionSliders { get; set; }
        /// <summary>
        /// Consumes fields from the reader in exactly the order WriteBytes produces them. The
        /// reader must sit at the start of this block, and it is left just past the last facial
        /// bone slider. No value is range-checked here, and the ucnum fields end up equal to the
        /// list counts.
        /// </summary>
        public CharacterCustomizationNetworkData(BitStream reader)
        {
            // The lists are created before any read, so they exist and are empty when a count of
            // zero is read.
            TintEntries = [];
            TintPalettes = [];
            MorphSliderValues = [];
            FacialBoneRegionSliders = [];
            // The sex bit comes first because it decides whether a facial hair field follows.
            IsFemale = reader.ReadBit();
            // Reads exactly 5 bits, matching WriteUInt(uiHairColorID, 5) in WriteBytes.
            uiHairColorID = reader.ReadUInt(5);
            // The width is computed on each call, with the same arguments WriteBytes passes, so
            // both sides agree on how many bits to take.
            uiHeadPartHairID = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(63.0f, 23));
            // Female records carry no facial hair field. Skipping the read here keeps the eye ID
            // aligned with what the writer produced.
            if (!IsFemale)
            {
                uiHeadPartFacialHairID = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(63.0f, 23));
            }
            // The eye and teeth widths differ from the hair widths only in the max-value argument.
            uiHeadPartEyeID = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(31.0f, 23));
            uiHeadPartTeethID = reader.ReadUInt(Exponents.GetBitSizeForMaxValue(3.0f, 23));
            // Three 7-bit reads in a fixed order, each widened to float; for example, 7 bits
            // holding 57 become 57.0f.
            BodyTypeWeights = [reader.ReadByte(7), reader.ReadByte(7), reader.ReadByte(7)];
            // Each count is a full byte, so a list can hold 0 to 255 entries, and a zero count
            // skips its loop entirely.
            ucnumTintEntries = reader.ReadByte();
            for (int i = 0; i < ucnumTintEntries; i++)
            {
                // Tint reads its own fields from the same reader and advances it. If a Tint
                // consumes more or fewer bits than Tint.WriteBytes emits, every later field
                // shifts.
                TintEntries.Add(new Tint(reader));
            }
            ucnumTintPalettes = reader.ReadByte();
            for (int i = 0; i < ucnumTintPalettes; i++)
            {
                // TintPalette reads its fields from the shared reader in turn, so its read and
                // write must also match.
                TintPalettes.Add(new TintPalette(reader));
            }
            ucnumMorphSliderValues = reader.ReadByte();
            for (int i = 0; i < ucnumMorphSliderValues; i++)
            {
                // Each MorphSliderValue advances the same reader before the facial bone count is
                // read.
                MorphSliderValues.Add(new MorphSliderValue(reader));
            }
            ucnumFacialBoneRegionSliderValues = reader.ReadByte();
            for (int i = 0; i < ucnumFacialBoneRegionSliderValues; i++)
            {
                // FacialBoneRegionSliderValue reads its own nested data. This is the last read of
                // the record.
                FacialBoneRegionSliders.Add(new FacialBoneRegionSliderValue(reader));
            }
        }
        /// <summary>
        /// Builds a stock appearance without a stream. Sex, hair color, hair, facial hair and eye
        /// IDs, and the first palette's color index come from MersenneRandom; everything else is
        /// fixed. The ucnum fields stay at 0, which is harmless because WriteBytes uses the list
        /// counts. Each call creates fresh list instances.
        /// </summary>
        public CharacterCustomizationNetworkData()
        {
            // Only a draw equal to 1 yields a female. The local is reused below to decide the
            // facial hair ID.
            bool isFemale = MersenneRandom.Random(0, 2) == 1;
            IsFemale = isFemale;
            // The result has to fit the 5-bit field WriteBytes uses, which holds 0 to 31.
            uiHairColorID = (uint)MersenneRandom.Random(0, 32);
            uiHeadPartHairID = (uint)MersenneRandom.Random(0, 30);
            // Females get 0, which matches the stream constructor, since it never reads this field
            // for them. Males draw a random ID.
            uiHeadPartFacialHairID = (uint)(isFemale ? 0 : MersenneRandom.Random(0, 20));
            uiHeadPartEyeID = (uint)MersenneRandom.Random(0, 16);
            // Teeth are fixed at 0 in the stock look.
            uiHeadPartTeethID = 0;
            // Seven fixed tint entries, each an ID with a byte value, written out in this order.
            TintEntries =
            [
                new() { uiID = 17, ucValue = 100 },
                new() { uiID = 31, ucValue = 0 },
                new() { uiID = 53, ucValue = 37 },
                new() { uiID = 67, ucValue = 7 },
                new() { uiID = 81, ucValue = 9 },
                new() { uiID = 88, ucValue = 33 },
                new() { uiID = 95, ucValue = 19 }
            ];
            // A single palette. Its ucColorIndex of 4 is overwritten with a random value further
            // down.
            TintPalettes =
            [
                new() { uiID = 0, ucValue = 100, ucColorIndex = 4 },
            ];
            // Twelve fixed morph slider pairs of ID and byte value. They are sent in this listed
            // order, which is not sorted by ID; for example, 129 comes before 0.
            MorphSliderValues =
            [
                new() { uiID = 129, ucValue = 176 },
                new() { uiID = 0, ucValue = 152 },
                new() { uiID = 29, ucValue = 158 },
                new() { uiID = 140, ucValue = 169 },
                new() { uiID = 127, ucValue = 117 },
                new() { uiID = 21, ucValue = 180 },
                new() { uiID = 128, ucValue = 109 },
                new() { uiID = 126, ucValue = 90 },
                new() { uiID = 135, ucValue = 171 },
                new() { uiID = 131, ucValue = 194 },
                new() { uiID = 130, ucValue = 183 },
                new() { uiID = 93, ucValue = 161 },
            ];
            // Thirty fixed facial bone region sliders, keyed 0 to 31 except 14 and 15, with no two
            // sharing a Key. They are listed, and therefore written, in unsorted order. Each one
            // carries nine First/Second pairs.
            FacialBoneRegionSliders =
            [
                new()
                {
                    // In this entry the first four pairs have First set, and the remaining five do
                    // not.
                    Key = 0,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 142 },
                        new() { First = true, Second = 104 },
                        new() { First = true, Second = 155 },
                        new() { First = true, Second = 178 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 29,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 178 },
                        new() { First = true, Second = 85 },
                        new() { First = true, Second = 98 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 129 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 18,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 134 },
                        new() { First = true, Second = 33 },
                        new() { First = true, Second = 37 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 49 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 31,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 141 },
                        new() { First = true, Second = 144 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 84 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 9,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 98 },
                        new() { First = true, Second = 124 },
                        new() { First = true, Second = 101 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 72 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 2,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 29 },
                        new() { First = true, Second = 113 },
                        new() { First = true, Second = 52 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 16,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 73 },
                        new() { First = true, Second = 59 },
                        new() { First = true, Second = 72 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 20,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 96 },
                        new() { First = true, Second = 119 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 11,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 30 },
                        new() { First = true, Second = 114 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 116 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 4,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 110 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 159 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 6,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 93 },
                        new() { First = true, Second = 60 },
                        new() { First = true, Second = 88 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 13,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 37 },
                        new() { First = true, Second = 53 },
                        new() { First = true, Second = 72 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 22,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 10,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 72 },
                        new() { First = true, Second = 144 },
                        new() { First = true, Second = 107 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 69 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 1,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 123 },
                        new() { First = true, Second = 36 },
                        new() { First = true, Second = 42 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 28,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 123 },
                        new() { First = true, Second = 36 },
                        new() { First = true, Second = 42 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 30,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 158 },
                        new() { First = true, Second = 141 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 59 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 19,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 116 },
                        new() { First = true, Second = 12 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 3,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 120 },
                        new() { First = true, Second = 151 },
                        new() { First = true, Second = 170 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 35 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 8,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 85 },
                        new() { First = true, Second = 59 },
                        new() { First = true, Second = 31 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 88 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 24,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 90 },
                        new() { First = true, Second = 159 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 21,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 126 },
                        new() { First = true, Second = 60 },
                        new() { First = true, Second = 73 },
                        new() { First = true, Second = 44 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 68 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 5,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 93 },
                        new() { First = true, Second = 123 },
                        new() { First = true, Second = 139 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 98 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 85 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 17,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 122 },
                        new() { First = true, Second = 41 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 7,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 62 },
                        new() { First = true, Second = 154 },
                        new() { First = true, Second = 80 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 23,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 126 },
                        new() { First = true, Second = 52 },
                        new() { First = true, Second = 117 },
                        new() { First = true, Second = 117 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 129 },
                        new() { First = true, Second = 109 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 12,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 96 },
                        new() { First = true, Second = 26 },
                        new() { First = true, Second = 129 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 27,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 96 },
                        new() { First = true, Second = 154 },
                        new() { First = true, Second = 66 },
                        new() { First = true, Second = 200 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 99 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 26,
                    FacialBoneRegions =
                    [
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 86 },
                        new() { First = true, Second = 62 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 170 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                },
                new()
                {
                    Key = 25,
                    FacialBoneRegions =
                    [
                        new() { First = true, Second = 99 },
                        new() { First = true, Second = 115 },
                        new() { First = true, Second = 39 },
                        new() { First = true, Second = 111 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 },
                        new() { First = true, Second = 65 },
                        new() { First = false, Second = 0 },
                        new() { First = false, Second = 0 }
                    ]
                }
            ];
            // The weights 57, 41 and 0 have no fractional part and are below 128, so they pass
            // through the byte cast and the 7-bit field in WriteBytes unchanged.
            BodyTypeWeights = [57.0f, 41.0f, 0.0f];
            // Guards the index access below. With the list built above, it holds exactly one
            // palette.
            if (TintPalettes.Count > 0)
            {

                // Only the color index is randomized. The palette's uiID of 0 and ucValue of 100
                // stay fixed.
                TintPalettes[0].ucColorIndex = (byte)MersenneRandom.Random(0, 16);
            }
        }
        /// <summary>
        /// Mirrors the stream constructor field for field, so its output can be fed straight back
        /// into that constructor. Counts come from the lists, not from the ucnum fields, and each
        /// element writes its own payload after its count. It reads this object without changing
        /// it, and it needs the lists and BodyTypeWeights to be non-null.
        /// </summary>
        public void WriteBytes(BitStream bs)
        {
            // Written first, so the reader knows whether to expect the facial hair field.
            bs.WriteBit(IsFemale);
            // Uses the same 5-bit width as the reader. The stock constructor's value must fall in
            // 0 to 31 to fit.
            bs.WriteUInt(uiHairColorID, 5);
            // The bit widths must equal the ones in the stream constructor. The same Exponents
            // calls with the same arguments appear in both places.
            bs.WriteUInt(uiHeadPartHairID, Exponents.GetBitSizeForMaxValue(63.0f, 23));
            // Must use the same condition as the reader. Writing this field for a female would
            // shift every later field by its width.
            if (!IsFemale)
            {
                // Uses the same width as the hair ID.
                bs.WriteUInt(uiHeadPartFacialHairID, Exponents.GetBitSizeForMaxValue(63.0f, 23));
            }
            // The eye and teeth widths must match the stream constructor's reads exactly.
            bs.WriteUInt(uiHeadPartEyeID, Exponents.GetBitSizeForMaxValue(31.0f, 23));
            bs.WriteUInt(uiHeadPartTeethID, Exponents.GetBitSizeForMaxValue(3.0f, 23));
            // The cast truncates toward zero, so 41.7f goes out as 41. Reading it back gives
            // 41.0f, not the original value.
            bs.WriteByte((byte)BodyTypeWeights[0], 7);
            bs.WriteByte((byte)BodyTypeWeights[1], 7);
            bs.WriteByte((byte)BodyTypeWeights[2], 7);
            // Each list count goes out as one byte, so every list must stay at 255 entries or
            // fewer for the count to match the entries that follow. For example, a list of 256
            // would be sent with a count of 0.
            bs.WriteByte((byte)TintEntries.Count);
            foreach (var tint in TintEntries)
            {
                // Each element appends its own fields, in list order, matching the read loop in
                // the stream constructor.
                tint.WriteBytes(bs);
            }
            // The palette count and entries follow the tints, in the same order as the reads.
            bs.WriteByte((byte)TintPalettes.Count);
            foreach (var tp in TintPalettes)
            {
                tp.WriteBytes(bs);
            }
            // The morph slider block comes third, after the palettes.
            bs.WriteByte((byte)MorphSliderValues.Count);
            foreach (var msv in MorphSliderValues)
            {
                msv.WriteBytes(bs);
            }
            // The facial bone region sliders are written last, as the final part of this record.
            bs.WriteByte((byte)FacialBoneRegionSliders.Count);
            foreach (var fbrs in FacialBoneRegionSliders)
            {
                // Nothing follows this block, and no terminator or length prefix is added.
                // Whatever the caller writes to bs next comes right after the last slider.
                fbrs.WriteBytes(bs);
            }
        }
    }
}
