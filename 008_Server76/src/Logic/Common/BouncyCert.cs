using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace Server76.Logic.Common;

/// <summary>
/// A wrapper for a BouncyCastle certificate and keypair that is compatible with the .NET framework.
/// </summary>
public sealed class BouncyCert : IDisposable
{
    #region Fields
    private readonly byte[] _derBytes;
    private readonly AsymmetricCipherKeyPair _keyPair;
    private readonly X509Certificate2 _certificate;
    private readonly bool _keyPersisted;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
    #endregion

    #region Constructors
    
    /// <summary>
    /// Initializes a new instance of the <see cref="Server76.Logic.Common.BouncyCert"/> class.
    /// </summary>
    /// <param name="bouncyCert">The BouncyCastle certificate</param>
    /// <param name="keyPair">The certificate keypair</param>
    public BouncyCert(Org.BouncyCastle.X509.X509Certificate bouncyCert, AsymmetricCipherKeyPair keyPair)
    {
        _derBytes = bouncyCert.GetEncoded();
        _keyPair = keyPair;

        X509Certificate2 certWithoutKey = X509CertificateLoader.LoadCertificate(_derBytes);
        _certificate = AttachPrivateKey(certWithoutKey, keyPair.Private, out _keyPersisted);
    }
    #endregion

    /// <summary>
    /// Gets the raw des bytes.
    /// </summary>
    /// <value>The raw data.</value>
    public byte[] RawData => _derBytes;

    /// <summary>
    /// Gets the key pair.
    /// </summary>
    /// <value>The key pair.</value>
    public AsymmetricCipherKeyPair KeyPair => _keyPair;
    
    /// <summary>
    /// Gets the certificate.
    /// </summary>
    /// <value>The certificate.</value>
    public X509Certificate2 Certificate => _certificate;

    /// <summary>
    /// Gets the public key.
    /// </summary>
    /// <returns>The public key.</returns>
    public byte[] GetPublicKey()
    {
        return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_keyPair.Public).PublicKeyData.GetBytes();
    }

    public void Dispose()
    {
        if (_certificate == null)
        {
            return;
        }

        if (_keyPersisted && OperatingSystem.IsWindows())
        {
            try
            {
                using RSA rsa = _certificate.GetRSAPrivateKey();
                if (rsa is RSACng rsaCng)
                {
                    rsaCng.Key.Delete();
                }
            }
            catch
            {
            }
        }

        _certificate.Dispose();
    }

    private static X509Certificate2 AttachPrivateKey(
        X509Certificate2 cert,
        Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey,
        out bool keyPersisted)
    {
        keyPersisted = false;

        var rsaPriv = privateKey as RsaPrivateCrtKeyParameters;
        if (rsaPriv == null)
        {
            return cert;
        }

        RSA rsa = RSA.Create();
        rsa.ImportParameters(ToRsaParameters(rsaPriv));

        X509Certificate2 certWithKey = cert.CopyWithPrivateKey(rsa);

        // Only persist the key through a PFX round-trip on genuine Windows,
        // not on other systems or under Wine.
        if (IsGenuineWindows())
        {
            byte[] pfxBytes = certWithKey.Export(X509ContentType.Pfx);
            certWithKey.Dispose();
            certWithKey = X509CertificateLoader.LoadPkcs12(
                pfxBytes,
                password: null,
                keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            Array.Clear(pfxBytes, 0, pfxBytes.Length);
            keyPersisted = true;
        }

        return certWithKey;
    }

    private static bool IsGenuineWindows()
    {
        if (!OperatingSystem.IsWindows())  // not Windows at all (e.g. macOS, Linux)
            return false;
        try
        {
            IntPtr hMod = GetModuleHandle("ntdll.dll");
            // If wine_get_version is present, we are running under Wine compatibility layer.
            return hMod != IntPtr.Zero && GetProcAddress(hMod, "wine_get_version") == IntPtr.Zero;
        }
        catch
        {
            return false;
        }
    }

    private static RSAParameters ToRsaParameters(RsaPrivateCrtKeyParameters key)
    {
        int modLen = (key.Modulus.BitLength + 7) / 8;
        int halfLen = (modLen + 1) / 2;

        return new RSAParameters
        {
            Modulus  = ToFixed(key.Modulus, modLen),
            Exponent = key.PublicExponent.ToByteArrayUnsigned(),
            D        = ToFixed(key.Exponent, modLen),
            P        = ToFixed(key.P, halfLen),
            Q        = ToFixed(key.Q, halfLen),
            DP       = ToFixed(key.DP, halfLen),
            DQ       = ToFixed(key.DQ, halfLen),
            InverseQ = ToFixed(key.QInv, halfLen)
        };
    }

    private static byte[] ToFixed(Org.BouncyCastle.Math.BigInteger value, int length)
    {
        byte[] bytes = value.ToByteArrayUnsigned();
        if (bytes.Length == length) return bytes;
        var result = new byte[length];
        if (bytes.Length < length)
            Buffer.BlockCopy(bytes, 0, result, length - bytes.Length, bytes.Length);
        else
            Buffer.BlockCopy(bytes, bytes.Length - length, result, 0, length);
        return result;
    }
}
