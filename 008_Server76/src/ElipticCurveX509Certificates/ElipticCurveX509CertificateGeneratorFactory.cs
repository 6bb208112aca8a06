namespace ElipticCurveX509Certificates;

/// <summary>
/// Factory for ECDsa certificate generators on Linux/MacOS
/// </summary>
public sealed class ElipticCurveX509CertificateGeneratorFactory : IElipticCurveX509CertificateGeneratorFactory
{
    public IElipticCurveX509CertificateGenerator Create()
    {
        return new NonWindowsElipticCurveX509CertificateGenerator();
    }
}
