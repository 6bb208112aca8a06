/*
 * Reports recipe condition results for one workshop: the workshop id, a status bit, then groups of
 * conditions keyed by a form-type byte. Each group passes its form-type byte to every
 * RecipeConditionsData it reads, because ReadFormIndexByType decodes each form index according to
 * that type. Each condition is that index followed by six flag bits. WriteBytes retraces the same
 * layout.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Models;

namespace Server76.Logic.Data.Snapshots.Messages.LargeDataTypes
{
    public class LargeDataRecipeConditions : LargeDataStreamBase
    {
        public uint WorkshopID { get; set; }
        public bool Status { get; set; }
        public byte numFormTypes { get; set; }
        public List<RecipeConditions> RecipeConditionsList { get; set; }
        public LargeDataRecipeConditions(BitStream reader)
        {
            WorkshopID = reader.ReadUInt32(); // ID of the workshop object
            Status = reader.ReadBit();
            // The one-byte count allows at most 255 groups, and WriteBytes casts
            // RecipeConditionsList.Count to byte to match.
            numFormTypes = reader.ReadByte(); // ( 1 byte ) // Number of RecipeConditions sent
            RecipeConditionsList = new List<RecipeConditions>();
            for (var i = 0; i < numFormTypes; i++)
                RecipeConditionsList.Add(new RecipeConditions(reader));
        }

        /// <summary>
        /// The parameterless constructor does not create RecipeConditionsList, so it must be
        /// assigned before WriteBytes.
        /// </summary>
        public LargeDataRecipeConditions() : base()
        {
        }

        public override void WriteBytes(BitStream bs)
        {
            bs.WriteUInt32(WorkshopID);
            bs.WriteBit(Status);
            bs.WriteByte((byte)RecipeConditionsList.Count);
            for (int i = 0; i < RecipeConditionsList.Count; i++)
            {
                RecipeConditionsList[i].WriteBytes(bs);
            }
        }

        public class RecipeConditions : ObjectToStringBase
        {
            public byte ENUM_FORM_ID { get; set; }
            public ushort count { get; set; }
            public List<RecipeConditionsData> RecipeConditionsDataList { get; set; }
            public RecipeConditions(BitStream reader)
            {
                ENUM_FORM_ID = reader.ReadByte(); // ( 1 byte )
                count = reader.ReadUInt16();
                RecipeConditionsDataList = new List<RecipeConditionsData>();
                for (var i = 0; i < count; i++)
                    RecipeConditionsDataList.Add(new RecipeConditionsData(reader, ENUM_FORM_ID));
            }
            public RecipeConditions() : base() { }
            /// <summary>
            /// Each entry writes its index using its own FormType, not this ENUM_FORM_ID. The
            /// reader decodes every entry with the group byte, so entries built by hand must carry
            /// the group's type or the stream will be parsed differently.
            /// </summary>
            public void WriteBytes(BitStream bs)
            {
                bs.WriteByte(ENUM_FORM_ID);
                bs.WriteUInt16((ushort)RecipeConditionsDataList.Count);
                for (int i = 0; i < RecipeConditionsDataList.Count; i++)
                {
                    RecipeConditionsDataList[i].WriteBytes(bs);
                }
            }
        }
        public class RecipeConditionsData : ObjectToStringBase
        {
            public uint FormIndex { get; set; }
            public bool IsEnabled { get; set; }
            public bool IsTrue { get; set; }
            public bool isTrueForAllButHasPerkAndHasRecipeLearned { get; set; }
            public bool isTrueForLearnedRecipe { get; set; }
            public bool isTrueForEntitlement { get; set; }
            public bool shouldBeVisibleInMenu { get; set; }
            public byte FormType { get; set; }
            public RecipeConditionsData(BitStream reader, byte formType)
            {
                // The stream does not repeat the type for each entry, so it is kept here for
                // WriteBytes.
                FormType = formType;
                FormIndex = reader.ReadFormIndexByType(formType);
                // The six flags follow as single bits in this fixed order, and WriteBytes must use
                // the same order.
                IsEnabled = reader.ReadBit();
                IsTrue = reader.ReadBit();
                isTrueForAllButHasPerkAndHasRecipeLearned = reader.ReadBit();
                isTrueForLearnedRecipe = reader.ReadBit();
                isTrueForEntitlement = reader.ReadBit();
                shouldBeVisibleInMenu = reader.ReadBit();
            }

            /// <summary>
            /// The parameterless constructor leaves FormType at 0, so set it to the group's type
            /// before WriteBytes.
            /// </summary>
            public RecipeConditionsData() : base()
            {
            }

            public void WriteBytes(BitStream bs)
            {
                bs.WriteFormIndexByType(FormIndex, FormType);
                bs.WriteBit(IsEnabled);
                bs.WriteBit(IsTrue);
                bs.WriteBit(isTrueForAllButHasPerkAndHasRecipeLearned);
                bs.WriteBit(isTrueForLearnedRecipe);
                bs.WriteBit(isTrueForEntitlement);
                bs.WriteBit(shouldBeVisibleInMenu);
            }
        }
    }
}
