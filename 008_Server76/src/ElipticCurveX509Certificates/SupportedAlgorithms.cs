using System.Security.Cryptography.X509Certificates;

namespace ElipticCurveX509Certificates;

public enum SupportedAlgorithms
{
    ECDSA_P256,
    ECDSA_P384,
    ECDSA_P521,
    ECDH_256,
    ECDH_384,
    ECDH_521,
}

public interface IElipticCurveX509CertificateGenerator
{
    X509Certificate2 Create(SupportedAlgorithms algorithm, string cn, TimeSpan lifeSpan);
}

public interface IElipticCurveX509CertificateGeneratorFactory
{
    IElipticCurveX509CertificateGenerator Create();
}
