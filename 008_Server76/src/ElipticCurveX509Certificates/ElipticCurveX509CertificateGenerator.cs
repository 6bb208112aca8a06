/*
 * Base for generators of self-signed elliptic-curve X.509 certificates. Subclasses implement
 * Create, and CreateCertificateRequest builds the shared SHA-256 request: the key may be used for
 * digital signature and data encipherment, and the certificate is marked as not a CA. Both
 * extensions are non-critical.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElipticCurveX509Certificates;

public abstract class ElipticCurveX509CertificateGenerator : IElipticCurveX509CertificateGenerator
{
    public abstract X509Certificate2 Create(
        SupportedAlgorithms algorithm, 
        string cn, 
        TimeSpan lifeSpan);

    protected CertificateRequest CreateCertificateRequest(
        ECDsa ecdsaKey,
        string cn)
    {
        var request = new CertificateRequest(
            cn,
            ecdsaKey,
            HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.DataEncipherment,
                    false),
                new X509BasicConstraintsExtension(false, false, 0, false)
            }
        };

        return request;
    }
}
