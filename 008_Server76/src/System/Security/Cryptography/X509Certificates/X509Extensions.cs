/*
 * Turns an ECC certificate's private key into an ECDiffieHellman object after checking the key
 * type and that a private key is present. A CNG key is wrapped directly, and any other key is
 * rebuilt from its exported private parameters.
 */
using System;
using System.Security.Cryptography;

namespace System.Security.Cryptography.X509Certificates;

public static class X509Extensions
{
    public static ECDiffieHellman GenerateECDiffieHellman(this X509Certificate2 x509Certificate)
    {
        if (x509Certificate.PublicKey.Oid.FriendlyName
            != Oid.FromFriendlyName("ECC", OidGroup.All).FriendlyName)
        {
            throw new ArgumentException("Certificate must be of type ECC", nameof(x509Certificate));
        }

        if (!x509Certificate.HasPrivateKey)
        {
            throw new ArgumentException("Certificate does not contain a private key", nameof(x509Certificate));
        }

        ECDsa? key = ECDsaCertificateExtensions.GetECDsaPrivateKey(x509Certificate);

        if (key == null)
        {
            throw new InvalidOperationException("Failed to get ECDSa key");
        }

        // A CNG key can only be wrapped when it belongs to the ECDH algorithm group.
        if (key is ECDsaCng)
        {
            ECDsaCng? dsaCng = key as ECDsaCng;

            if (dsaCng.Key.AlgorithmGroup != CngAlgorithmGroup.ECDiffieHellman)
            {
                throw new InvalidOperationException(
                    $"AlgorithmGroup must be {CngAlgorithmGroup.ECDiffieHellman}");
            }

            return new ECDiffieHellmanCng(dsaCng.Key);
        }

        return ECDiffieHellman.Create(key.ExportParameters(true));
    }
}
