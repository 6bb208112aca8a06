namespace Server76.Logic.Common;

public static class Crc32
{
    /// <summary>
    /// A CRC-32 computed most-significant bit first (not reflected) with the polynomial in its
    /// normal form, from initial, with no final complement (callers complement it themselves).
    /// </summary>
    public static uint Compute(uint polynomial, uint initial, byte[] data)
    {
        uint crc = initial;
        foreach (byte value in data)
        {
            crc ^= (uint)value << 24;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x80000000u) != 0 ? (crc << 1) ^ polynomial : crc << 1;
        }

        return crc;
    }
}
