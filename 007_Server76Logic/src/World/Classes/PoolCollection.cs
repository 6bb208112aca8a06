/*
 * Hands out numeric ids from a fixed block that begins at StartAddress, keeping one bit per slot
 * to mark it taken. GetFreePoolId scans round-robin from a cursor placed just past the last slot
 * it granted, and MarkAvailable returns an id by clearing its bit. Both methods, and PeekNext,
 * take the same lock around the bit array and cursor.
 */
using Server76.Logic.Common;
using System.Collections;


namespace Server76.Logic.World.Classes;

public class PoolCollection
{
    /// <summary>
    /// Bit i is set while id StartAddress + i is handed out; sized once to maxEntities in the
    /// constructor.
    /// </summary>
    private BitArray poolCollection;
    private readonly string name;
    private readonly uint maxEntities;
    private uint inUse;
    /// <summary>
    /// Slot where the next search begins, so freed low slots are not reused at once while later
    /// ones are free.
    /// </summary>
    private uint cursor;

    public uint StartAddress { get; private set; }
    private readonly object sync = new();

    public PoolCollection(string name, uint address, uint maxEntities)
    {
        this.name = name;
        this.maxEntities = maxEntities;
        StartAddress = address;
        poolCollection = new BitArray((int)maxEntities);
        Logging.Write(LogLevel.Debug, "Pool {0} has been created with {1} available slots", name, maxEntities);
    }

    public void Dispose() =>
        poolCollection = null;

    public uint GetFreePoolId()
    {
        lock (sync)
        {
            for (uint i = 0; i < maxEntities; i++)
            {
                // Wraps the scan past the end, e.g. maxEntities 4 and cursor 3 checks slots 3, 0,
                // 1, 2; if slot 0 is the first free one, the call returns StartAddress + 0 and
                // moves cursor to 1.
                uint idx = (cursor + i) % maxEntities;
                if (!poolCollection[(int)idx])
                {
                    poolCollection[(int)idx] = true;
                    inUse++;
                    cursor = (idx + 1) % maxEntities;
                    return StartAddress + idx;
                }
            }
            // uint.MaxValue means every slot is taken.
            return uint.MaxValue;
        }
    }

    public uint InUseCount() => inUse;

    public uint Available() => maxEntities - inUse;

    public void MarkAvailable(uint poolId)
    {
        // Unsigned subtraction wraps ids below StartAddress to huge values, so the bounds check
        // below ignores them as well as ids past the block.
        poolId -= StartAddress;
        lock (sync)
        {
            if (poolId < maxEntities)
            {
                poolCollection[(int)poolId] = false;
                inUse--;
            }
        }
    }

    /// <summary>
    /// Returns the zero-based slot offset, not StartAddress + offset, and leaves both the cursor
    /// and the bit unchanged; -1 when full.
    /// </summary>
    public int PeekNext()
    {
        lock (sync)
        {
            for (uint i = 0; i < maxEntities; i++)
            {
                uint idx = (cursor + i) % maxEntities;
                if (!poolCollection[(int)idx])
                    return (int)idx;
            }
            return -1;
        }
    }
}
