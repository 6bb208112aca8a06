/*
 * DetermineSize reads an Int32 at offset 4 of the runtime type handle of obj's type. GetBytesUsed
 * counts the bytes a uint needs: 0x1234 gives 2, and 0 gives 0.
 */
using System.Runtime.InteropServices;

namespace Server76.Logic.Common;

public static class ObjectSize
{
    public static int DetermineSize<T>(T obj)
    {
        return Marshal.ReadInt32(obj.GetType().TypeHandle.Value, 4);
    }

    public static byte GetBytesUsed(uint value)
    {
        byte result = 0;
        while (value != 0)
        {
            value >>= 8;
            result += 1;
        }
        return result;
    }

}
