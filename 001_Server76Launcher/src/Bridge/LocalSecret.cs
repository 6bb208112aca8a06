using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Server76.Launcher.Bridge;

/// <summary>
/// Wraps a secret (a saved server password) so it can be stored in the player database and read
/// back only by the same user on the same machine. On Windows this is DPAPI; where DPAPI is absent,
/// AES-GCM with a random per-user key kept in a file only that user can read takes its place.
/// </summary>
public static class LocalSecret
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob dataIn, string? description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Unprotect must pass the same entropy that Protect used; changing it makes every stored
    /// secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Server76 launcher secret");

    /// <summary>The secret wrapped and base64 encoded, or null when it could not be wrapped.</summary>
    public static string? Protect(string secret)
    {
        if (secret == null) return null;
        var output = Run(Encoding.UTF8.GetBytes(secret), protect: true);
        return output != null ? Convert.ToBase64String(output) : null;
    }

    /// <summary>
    /// False for null, empty or malformed text and for data wrapped by another user or machine or
    /// changed since.
    /// </summary>
    public static bool TryUnprotect(string? wrapped, out string? secret)
    {
        secret = null;
        if (string.IsNullOrEmpty(wrapped)) return false;
        try
        {
            var output = Run(Convert.FromBase64String(wrapped), protect: false);
            if (output == null) return false;
            secret = Encoding.UTF8.GetString(output);
            return true;
        }
        catch (FormatException) { return false; }
    }

    private static byte[]? Run(byte[] data, bool protect)
    {
        if (!OperatingSystem.IsWindows()) return RunWithUserKey(data, protect);
        var input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var entropy = new Blob { Size = Entropy.Length, Data = Marshal.AllocHGlobal(Entropy.Length) };
        var output = new Blob();
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            Marshal.Copy(Entropy, 0, entropy.Data, Entropy.Length);
            // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN: the call fails rather than showing a prompt.
            var ok = protect
                ? CryptProtectData(ref input, "Server76", ref entropy, IntPtr.Zero, IntPtr.Zero, 1, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, 1, ref output);
            if (!ok) return null;
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            Marshal.FreeHGlobal(entropy.Data);
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// Output is nonce (12) + tag (16) + ciphertext, with the entropy as associated data. Unprotect
    /// without a key file, or of data that fails authentication, gives null.
    /// </summary>
    private static byte[]? RunWithUserKey(byte[] data, bool protect)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Server76");
        var keyFile = Path.Combine(dir, "launcher-secret.key");
        if (!File.Exists(keyFile))
        {
            if (!protect) return null;
            Directory.CreateDirectory(dir);
            try
            {
                using var fs = new FileStream(keyFile, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
                fs.Write(RandomNumberGenerator.GetBytes(32));
            }
            // Another caller created the key at the same moment: use theirs.
            catch (IOException) when (File.Exists(keyFile)) { }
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
}
