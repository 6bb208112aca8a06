/*
 * Creates a self-signed certificate on a NIST curve picked from the algorithm value. Each ECDSA
 * and ECDH value of the same size maps to the same curve, and any other value throws. The
 * certificate is valid from the current UTC time for lifeSpan. It is exported to PFX and reloaded,
 * so the returned certificate holds its own exportable private key after the ECDsa object is
 * disposed.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElipticCurveX509Certificates;

internal class NonWindowsElipticCurveX509CertificateGenerator : ElipticCurveX509CertificateGenerator
{
    public override X509Certificate2 Create(
        SupportedAlgorithms algorithm, 
        string cn,
        TimeSpan lifeSpan)
    {
        ECDsa ecdsa = algorithm switch
        {
            SupportedAlgorithms.ECDSA_P256 or SupportedAlgorithms.ECDH_256 => ECDsa.Create(ECCurve.NamedCurves.nistP256),
            SupportedAlgorithms.ECDSA_P384 or SupportedAlgorithms.ECDH_384 => ECDsa.Create(ECCurve.NamedCurves.nistP384),
            SupportedAlgorithms.ECDSA_P521 or SupportedAlgorithms.ECDH_521 => ECDsa.Create(ECCurve.NamedCurves.nistP521),
            _ => throw new ArgumentOutOfRangeException(nameof(SupportedAlgorithms))
        };

        using (ecdsa)
        {
            CertificateRequest request = CreateCertificateRequest(ecdsa, cn);

            DateTimeOffset createdDate = DateTimeOffset.UtcNow;

            // The PFX is exported without a password, so it is reloaded with an empty one into the
            // user key set.
            X509Certificate2 result = new(
                request
                    .CreateSelfSigned(createdDate, createdDate.Add(lifeSpan))
                    .Export(X509ContentType.Pfx),
                string.Empty,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable
            );

            return result;
        }
    }
}
