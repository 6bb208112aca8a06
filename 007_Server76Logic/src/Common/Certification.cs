using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElipticCurveX509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Server76.Logic.Common
{
    /// <summary>
    /// The server's keys: the RSA certificate the TLS listeners present and tokens are signed
    /// with, the EC certificate of the DTLS listener (Certificates/Server.pem, read by UDPNode) and
    /// the pre-shared key of the UDP sessions. All are made once and kept in
    /// ServerDataPath/Certificates, so restarts (and pinned fingerprints) keep them.
    /// </summary>
    public static class Certification
    {
        private static readonly object sync = new();

        public static BouncyCert RSACertificate { get; private set; }

        /// <summary>Pre-shared key of the DTLS sessions.</summary>
        public static byte[] PSK { get; private set; }

        /// <summary>The pre-shared key as lowercase hex, as the matchmaking answer carries it.</summary>
        public static string PSK_KEY => PSK == null ? null : Convert.ToHexString(PSK).ToLowerInvariant();

        /// <summary>Base64 of the certificate's RSA public key.</summary>
        public static string PublicKey => RSACertificate == null ? null : Convert.ToBase64String(RSACertificate.GetPublicKey());

        private static string Folder => FolderUnder(Settings.Instance.ServerDataPath);
        private static string CertificatePath => Path.Combine(Folder, "Https.pem");
        private static string DtlsCertificatePath => Path.Combine(Folder, "Server.pem");
        private static string PskPath => PskPathUnder(Settings.Instance.ServerDataPath);

        private static string FolderUnder(string serverDataPath) => Path.Combine(serverDataPath, "Certificates");

        /// <summary>Where the pre-shared key is kept under a server data folder (a node's too).</summary>
        public static string PskPathUnder(string serverDataPath) => Path.Combine(FolderUnder(serverDataPath), "Psk.bin");

        public static void Initialize()
        {
            lock (sync)
            {
                Directory.CreateDirectory(Folder);
                RSACertificate?.Dispose();
                RSACertificate = LoadOrCreateCertificate();
                if (!File.Exists(DtlsCertificatePath))
                {
                    using var dtls = new ElipticCurveX509CertificateGeneratorFactory().Create()
                        .Create(SupportedAlgorithms.ECDSA_P256, "CN=localhost", TimeSpan.FromDays(3650));
                    using var key = dtls.GetECDsaPrivateKey();
                    File.WriteAllText(DtlsCertificatePath, dtls.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");
                }
                if (File.Exists(PskPath) && new FileInfo(PskPath).Length == 32)
                    PSK = File.ReadAllBytes(PskPath);
                else
                {
                    PSK = RandomNumberGenerator.GetBytes(32);
                    File.WriteAllBytes(PskPath, PSK);
                }
            }
        }

        public static void Release()
        {
            lock (sync)
            {
                RSACertificate?.Dispose();
                RSACertificate = null;
            }
        }

        /// <summary>A new random key of 64 hex characters (the web API key).</summary>
        public static string CreateKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        /// <summary>Signs the payload as an RS256 JSON web token with the certificate's key.</summary>
        public static string SignJWT(Dictionary<string, object> payload, Dictionary<string, object> headers)
        {
            if (RSACertificate == null)
                Initialize();
            using var rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)RSACertificate.KeyPair.Private));
            return Jose.JWT.Encode(payload, rsa, Jose.JwsAlgorithm.RS256, headers);
        }

        private static BouncyCert LoadOrCreateCertificate()
        {
            if (File.Exists(CertificatePath))
            {
                try
                {
                    using var reader = new StreamReader(CertificatePath);
                    var pem = new PemReader(reader);
                    var certificate = (Org.BouncyCastle.X509.X509Certificate)pem.ReadObject();
                    var keyPair = (AsymmetricCipherKeyPair)pem.ReadObject();
                    if (certificate.NotAfter > DateTime.UtcNow)
                        return new BouncyCert(certificate, keyPair);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning, "Certificate file {0} is unreadable, making a new one: {1}", CertificatePath, ex.Message);
                }
            }

            var random = new SecureRandom();
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            var pair = generator.GenerateKeyPair();

            var name = new X509Name("CN=localhost");
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
            builder.SetPublicKey(pair.Public);
            builder.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectAlternativeName, false, new GeneralNames(new[]
            {
                new GeneralName(GeneralName.DnsName, "localhost"),
                new GeneralName(GeneralName.IPAddress, "127.0.0.1")
            }));
            var created = builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private, random));

            using (var writer = new StreamWriter(CertificatePath))
            {
                var pem = new PemWriter(writer);
                pem.WriteObject(created);
                pem.WriteObject(pair.Private);
            }
            Logging.Write(LogLevel.Info, "Created server certificate {0}", CertificatePath);
            return new BouncyCert(created, pair);
        }
    }
}
