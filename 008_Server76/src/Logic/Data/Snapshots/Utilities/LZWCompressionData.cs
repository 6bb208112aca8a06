/*
 * Holds the LZW coder's shared state: a 4096-entry dictionary, where each code stores its last
 * byte (K) and prefix code (W), plus bit-packing buffers.
 */
namespace Server76.Logic.Data.Snapshots.Utilities;

// LZW
class LZWCompressionData
{
    public const int LZW_DICT_BITS = 12;
    public const int LZW_DICT_SIZE = 1 << LZW_DICT_BITS;

    public int nextCode;
    public int codeBits;
    public int codeWord;
    public ulong tempValue;
    public int tempBits;
    public int bytesWritten;
    public byte[] dictionaryK = new byte[LZW_DICT_SIZE];
    public ushort[] dictionaryW = new ushort[LZW_DICT_SIZE];
}
