/*
 * Packs lip data and XWM audio into one buffer behind a 12-byte header: four marker bytes, then
 * version 1 and the lip length as little-endian 32-bit values, then the lip bytes followed by the
 * audio bytes. TryUnwrap reverses this by splitting at the stored lip length.
 */
using System;
using System.Collections.Generic;

namespace Server76.Logic.ESM.Raw;

/// <summary>Wraps lip data + XWM voice audio into a FUZ container and splits it back.</summary>
public static class FuzWriter
{
    private static readonly byte[] Magic = { (byte)'F', (byte)'U', (byte)'Z', (byte)'E' };
    private const uint Version = 1;

    public static byte[] Build(byte[] lip, byte[] xwmAudio)
    {
        var w = new List<byte>((lip?.Length ?? 0) + (xwmAudio?.Length ?? 0) + 12);
        w.AddRange(Magic);
        WriteU32(w, Version);
        // A null lip is written with length 0.
        WriteU32(w, (uint)(lip?.Length ?? 0));
        if (lip != null) w.AddRange(lip);
        if (xwmAudio != null) w.AddRange(xwmAudio);
        return w.ToArray();
    }

    /// <summary>Splits a FUZ back into (lip, xwm) — used to validate and re-wrap.</summary>
    public static bool TryUnwrap(byte[] fuz, out byte[] lip, out byte[] audio)
    {
        lip = audio = null;
        if (fuz == null || fuz.Length < 12) return false;
        if (fuz[0] != Magic[0] || fuz[1] != Magic[1] || fuz[2] != Magic[2] || fuz[3] != Magic[3]) return false;
        uint lipLen = BitConverter.ToUInt32(fuz, 8);
        // The 12L widens the sum so a huge stored length cannot wrap past the check. Example: a
        // 100-byte input with lip length 30 gives lip bytes 12 to 41 and 58 audio bytes.
        if (12L + lipLen > fuz.Length) return false;
        lip = new byte[lipLen];
        Array.Copy(fuz, 12, lip, 0, (int)lipLen);
        int audioLen = fuz.Length - 12 - (int)lipLen;
        audio = new byte[audioLen];
        Array.Copy(fuz, 12 + (int)lipLen, audio, 0, audioLen);
        return true;
    }

    private static void WriteU32(List<byte> b, uint v)
    {
        b.Add((byte)v); b.Add((byte)(v >> 8)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 24));
    }
}
