using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GaldaZa.FO76Launcher;

/// <summary>
/// Windows DPAPI wrapper: encrypts/decrypts a string so it can be stored on disk
/// (e.g. the account token) such that only the SAME Windows user on the SAME
/// machine can read it back. No plaintext secret ever hits the disk.
/// Where DPAPI is absent (not Windows), AES-GCM with a random per-user key kept in a file only
/// that user can read takes its place.
/// </summary>
public static class Dpapi
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref BLOB pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    [StructLayout(LayoutKind.Sequential)]
    private struct BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Unprotect must pass the same entropy that Protect used. Changing this string makes every
    /// stored token unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYNOVEX launcher");

    private static byte[]? Run(byte[] data, bool protect)
    {
        if (!OperatingSystem.IsWindows()) return RunWithUserKey(data, protect);
        var inBlob = new BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        var entropyBlob = new BLOB { cbData = Entropy.Length, pbData = Marshal.AllocHGlobal(Entropy.Length) };
        var outBlob = new BLOB();
        try
        {
            Marshal.Copy(data, 0, inBlob.pbData, data.Length);
            Marshal.Copy(Entropy, 0, entropyBlob.pbData, Entropy.Length);
            // The API takes the entropy as a pointer to a BLOB, so the struct is marshalled into
            // its own unmanaged block.
            var entPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BLOB>());
            Marshal.StructureToPtr(entropyBlob, entPtr, false);
            try
            {
                // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN: the call fails rather than showing a
                // prompt.
                var ok = protect
                    ? CryptProtectData(ref inBlob, "CYNOVEX", entPtr, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, entPtr, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob);
                // On failure outBlob.pbData stays zero, so the finally block skips LocalFree.
                if (!ok) return null;
                var output = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
                return output;
            }
            finally { Marshal.FreeHGlobal(entPtr); }
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            Marshal.FreeHGlobal(entropyBlob.pbData);
            // The output buffer is allocated by crypt32 and is released with LocalFree, separately
            // from the two HGlobal input blocks.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }

    /// <summary>
    /// Output is nonce (12) + tag (16) + ciphertext, with the entropy as associated data. Unprotect
    /// without a key file, or of data that fails authentication, gives null.
    /// </summary>
    private static byte[]? RunWithUserKey(byte[] data, bool protect)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaZaFO76");
        var keyFile = Path.Combine(dir, "dpapi.key");
        if (!File.Exists(keyFile))
        {
            if (!protect) return null;
            Directory.CreateDirectory(dir);
            using var fs = new FileStream(keyFile, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            fs.Write(RandomNumberGenerator.GetBytes(32));
        }
        using var aes = new AesGcm(File.ReadAllBytes(keyFile), 16);
        if (protect)
        {
            var output = new byte[28 + data.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, 12));
            aes.Encrypt(output.AsSpan(0, 12), data, output.AsSpan(28), output.AsSpan(12, 16), Entropy);
            return output;
        }
        if (data.Length < 28) return null;
        var plain = new byte[data.Length - 28];
        try { aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain, Entropy); }
        catch (CryptographicException) { return null; }
        return plain;
    }

    /// <summary>Encrypt → base64, or null on failure.</summary>
    public static string? Protect(string s)
    {
        var output = Run(Encoding.UTF8.GetBytes(s), protect: true);
        return output != null ? Convert.ToBase64String(output) : null;
    }

    /// <summary>Decrypt base64 → string, or null if it can't be decrypted (wrong user/machine/tampered).</summary>
    public static string? Unprotect(string b64)
    {
        try
        {
            // Null, empty or badly formed base64 all give null, the same result as a wrong user or
            // machine.
            if (string.IsNullOrEmpty(b64)) return null;
            var output = Run(Convert.FromBase64String(b64), protect: false);
            return output == null ? null : Encoding.UTF8.GetString(output);
        }
        catch { return null; }
    }
}
