using System;
using System.IO;

namespace Server76.Logic.Data.Snapshots.Utilities;

public sealed class ZeroRunLengthCompression : IDisposable
{
    private int zeroCount = 0;
    private int maximumSize;

    public int CompressedSize { get; private set; }
    public MemoryStream CompressedStream { get; private set; }

    public ZeroRunLengthCompression(MemoryStream incomingStream)
    {
        CompressedStream = incomingStream;
        CompressedSize = 0;
        this.maximumSize = 65535;
    }

    public ZeroRunLengthCompression(int maxSize)
    {
        CompressedStream = new MemoryStream();
        CompressedSize = 0;
        this.maximumSize = maxSize;
    }

    public void Dispose()
    {
        CompressedStream?.Dispose();
    }

    /// <summary>
    /// Reads the specified number of bytes into the provided destination array.
    /// If length is 0, defaults to destination.Length.
    /// </summary>
    /// <param name="destination">Array to receive the read data.</param>
    /// <param name="length">Number of bytes to read; 0 defaults to the array length.</param>
    public void ReadBytes(byte[] destination, uint length = 0)
    {
        if (length == 0)
        {
            length = (uint)destination.Length;
        }
        for (var i = 0; i < length; i++)
        {
            destination[i] = ReadByte();
        }
    }

    /// <summary>
    /// Writes the given number of bytes from src into the compressed output.
    /// </summary>
    public void WriteBytes(byte[] src, int count)
    {
        for (var i = 0; i < count; i++)
        {
            WriteByte(src[i]);
        }
    }

    /// <summary>
    /// Writes all bytes from src into the compressed output.
    /// </summary>
    public void WriteBytes(byte[] src)
    {
        for (var i = 0; i < src.Length; i++)
        {
            WriteByte(src[i]);
        }
    }

    /// <summary>
    /// Finalises compression and returns the compressed size, or -1 if the buffer
    /// was exhausted before all data could be written.
    /// </summary>
    public int End()
    {
        WriteRunLength();
        return (maximumSize == -1) ? -1 : CompressedSize;
    }

    private bool WriteRunLength()
    {
        if (zeroCount > 0)
        {
            if (CompressedSize + 2 > maximumSize)
            {
                maximumSize = -1;
                return false;
            }

            if (CompressedStream != null)
            {
                CompressedStream.WriteByte(0);
                CompressedStream.WriteByte((byte)zeroCount);
            }

            CompressedSize += 2;
            zeroCount = 0;
        }

        return true;
    }

    private bool WriteByte(byte value)
    {
        if (value == 0 && zeroCount < 255)
        {
            // Ignore
        }
        else
        {
            if (!WriteRunLength())
            {
                maximumSize = -1;
                return false;
            }
        }

        if (value != 0)
        {
            if (CompressedSize + 1 > maximumSize)
            {
                maximumSize = -1;
                return false;
            }

            CompressedStream.WriteByte(value);
            CompressedSize++;
        }
        else
        {
            zeroCount++;
        }

        return true;
    }

    private byte ReadByte()
    {
        if (zeroCount == 0)
        {
            int value = ReadInternal();
            if (value != 0)
            {
                return (byte)value;
            }

            zeroCount = ReadInternal();
        }

        zeroCount--;
        return 0;
    }

    private int ReadInternal()
    {
        CompressedSize++;
        return CompressedStream.ReadByte();
    }
}
