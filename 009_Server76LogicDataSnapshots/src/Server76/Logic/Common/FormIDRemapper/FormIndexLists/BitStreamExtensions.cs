using Server76.Common.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Common.FormIDRemapper.FormIndexLists
{
    /// <summary>
    /// Wrappers for processing enumerators that should only be received to the client if exist on same network instance
    /// </summary>
    public static class BitStreamExtensions
    {
        #region SoundDescriptor

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static SoundDescriptors ReadSoundDescriptor(this BitStream.BitStream bs) => bs.ReadEnum<SoundDescriptors>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundDescriptorFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteSoundDescriptor(this BitStream.BitStream bs, SoundDescriptors soundDescriptor) => bs.WriteEnum(soundDescriptor, Exponents.GetBitSizeForMaxValue(FormIndexFloats.SoundDescriptorFormIndex, 23));

        #region Race

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static RaceList ReadRace(this BitStream.BitStream bs) => bs.ReadEnum<RaceList>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.RaceFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteRace(this BitStream.BitStream bs, RaceList race) => bs.WriteEnum(race, Exponents.GetBitSizeForMaxValue(FormIndexFloats.RaceFormIndex, 23));

        #endregion

        #region Quest

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static Quests ReadQuest(this BitStream.BitStream bs) => bs.ReadEnum<Quests>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.QuestFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteQuest(this BitStream.BitStream bs, Quests quest) => bs.WriteEnum(quest, Exponents.GetBitSizeForMaxValue(FormIndexFloats.QuestFormIndex, 23));

        #endregion

        #region NPC

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static NPCs ReadNPC(this BitStream.BitStream bs) => bs.ReadEnum<NPCs>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.NonPlayerCharacterFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteNPC(this BitStream.BitStream bs, NPCs npc) => bs.WriteEnum(npc, Exponents.GetBitSizeForMaxValue(FormIndexFloats.NonPlayerCharacterFormIndex, 23));

        #endregion

        #region Message

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static MessagesForms ReadMessage(this BitStream.BitStream bs) => bs.ReadEnum<MessagesForms>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.MessageFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteMessage(this BitStream.BitStream bs, MessagesForms message) => bs.WriteEnum(message, Exponents.GetBitSizeForMaxValue(FormIndexFloats.MessageFormIndex, 23));

        #endregion

        #region Global

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static Globals ReadGlobal(this BitStream.BitStream bs) => bs.ReadEnum<Globals>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteGlobal(this BitStream.BitStream bs, Globals global) => bs.WriteEnum(global, Exponents.GetBitSizeForMaxValue(FormIndexFloats.GlobalFormIndex, 23));

        #endregion

        #region Currency

        /// <summary>
        /// Reads from server instance - may be invalid on client instance
        /// </summary>
        public static Currencies ReadCurrency(this BitStream.BitStream bs) => bs.ReadEnum<Currencies>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex, 23));

        /// <summary>
        /// Writes to endpoint instance
        /// </summary>
        public static void WriteCurrency(this BitStream.BitStream bs, Currencies currency) => bs.WriteEnum(currency, Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex, 23));

        #endregion

        #endregion
    }
}
