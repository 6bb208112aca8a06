/*
 * Reports currency changes as a 32-bit count followed by that many Currency records. Each record
 * reads and writes its own fields through its reader constructor and WriteBytes, so the outer
 * message handles only the count and the record order. The count written comes from the list size,
 * while numUpdates keeps the value that was read.
 */
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.PlayerCurrencyUpdateNotificationMsg)]
public class PlayerCurrencyUpdateNotificationMsg : BaseGameNetworkMessage
{
    public uint numUpdates { get; set; }
    public List<Currency> Currencies { get; set; } = [];

    public PlayerCurrencyUpdateNotificationMsg(Logic.Common.BitStream.BitStream reader) : base(reader)
    {
        numUpdates = reader.ReadUInt32();

        // The int counter is compared against the uint count. A count of zero reads no records and
        // leaves the list empty.
        for (int i = 0; i < numUpdates; i++)
            Currencies.Add(new Currency(reader));
    }

    public PlayerCurrencyUpdateNotificationMsg()
    {
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();
        writer.WriteUInt32((uint)Currencies.Count);

        foreach (var currency in Currencies)
            currency.WriteBytes(writer);

        return writer.GetBytes();
    }

    /// <summary>
    /// One currency change: which currency, the amount added, the previous amount, a reason code
    /// with extra data, and a flag for silent updates.
    /// </summary>
    public class Currency : ObjectToStringBase
    {
        public Currencies CurrencyId { get; set; }
        public int iCurrencyAdded { get; set; }
        public int iOldCurrencyAmount { get; set; }
        public int iReason { get; set; }
        public uint uiReasonData { get; set; }
        public bool bSilent { get; set; }

        public Currency(Logic.Common.BitStream.BitStream reader)
        {
            // The currency id is packed into a width derived from
            // FormIndexFloats.CurrencyFormIndex. WriteBytes uses the same call, so the two must
            // change together.
            CurrencyId = reader.ReadEnum<Currencies>(Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex, 23));
            iCurrencyAdded = reader.ReadInt32();
            iOldCurrencyAmount = reader.ReadInt32();
            iReason = reader.ReadInt32();
            uiReasonData = reader.ReadUInt32();
            bSilent = reader.ReadBit();
        }

        public Currency()
        {
        }

        /// <summary>
        /// Builds a record from values in memory, for sending rather than parsing. Each argument
        /// maps to the property of the same name.
        /// </summary>
        public Currency(Currencies index, int icurrencyAdded, int ioldCurrencyAmount, int ireason, uint uireasonData, bool bsilent)
        {
            CurrencyId = index;
            iCurrencyAdded = icurrencyAdded;
            iOldCurrencyAmount = ioldCurrencyAmount;
            iReason = ireason;
            uiReasonData = uireasonData;
            bSilent = bsilent;
        }

        public void WriteBytes(Logic.Common.BitStream.BitStream bs)
        {
            bs.WriteEnum(CurrencyId, Exponents.GetBitSizeForMaxValue(FormIndexFloats.CurrencyFormIndex, 23));
            bs.WriteInt32(iCurrencyAdded);
            bs.WriteInt32(iOldCurrencyAmount);
            bs.WriteInt32(iReason);
            bs.WriteUInt32(uiReasonData);
            // The silent flag is the only single-bit field in the record and comes after the four
            // 32-bit fields, matching the reader constructor.
            bs.WriteBit(bSilent);
        }
    }
}
