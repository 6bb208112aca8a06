using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Server76.Logic.World;

namespace Server76.Logic.Common._3rdParty.DTLS
{
    /// <summary>
    /// The game's UDP transport: DTLS 1.2 on one socket, on BouncyCastle's DTLS. A new client is
    /// admitted after the HelloVerifyRequest cookie round trip, then shakes hands with a pre-shared
    /// key (its identity is the world id, its key comes from ValidatePSK or PSKIdentities) or, once
    /// a certificate is loaded, with that certificate. Every decrypted datagram goes to
    /// UDPNode.HandlePacket; a session that ends on the client's side raises ClientDisconnect.
    /// </summary>
    public sealed class DtlsServer : IDisposable
    {
        /// <summary>The largest UDP payload; DTLS records carry at most 16 KiB of it.</summary>
        private const int MaxDatagram = 65507;

        private readonly IPEndPoint endPoint;
        private readonly UDPNode node;
        private readonly BcTlsCrypto crypto = new BcTlsCrypto(new SecureRandom());
        private readonly DtlsVerifier verifier;
        private readonly ConcurrentDictionary<EndPoint, Session> sessions = new ConcurrentDictionary<EndPoint, Session>();
        private Socket socket;
        private volatile bool disposed;
        private Certificate certificate;
        private AsymmetricKeyParameter privateKey;

        public DtlsServer(IPEndPoint endPoint, UDPNode node)
        {
            this.endPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            this.node = node;
            verifier = new DtlsVerifier(crypto);
        }

        /// <summary>Keys by PSK identity, used when no ValidatePSK handler is attached.</summary>
        public PSKIdentityStore PSKIdentities { get; } = new PSKIdentityStore();

        /// <summary>Asks certificate-suite clients for a certificate and refuses those without one.</summary>
        public bool RequireClientCertificate { get; set; }

        /// <summary>A client's session ended: close_notify, a fatal alert, or a broken record layer.</summary>
        public event Action<EndPoint> ClientDisconnect;

        /// <summary>Maps a PSK identity to its key; null refuses the client.</summary>
        public event Func<byte[], byte[]> ValidatePSK;

        /// <summary>The server certificate and its private key (RSA or EC), as PEM blocks in one file.</summary>
        public void LoadCertificateFromPem(string path)
        {
            var chain = new List<TlsCertificate>();
            AsymmetricKeyParameter key = null;
            using (StreamReader text = File.OpenText(path))
            {
                var pem = new PemReader(text);
                object item;
                while ((item = pem.ReadObject()) != null)
                {
                    switch (item)
                    {
                        case Org.BouncyCastle.X509.X509Certificate x509:
                            chain.Add(crypto.CreateCertificate(x509.GetEncoded()));
                            break;
                        case AsymmetricCipherKeyPair pair:
                            key = pair.Private;
                            break;
                        case AsymmetricKeyParameter { IsPrivate: true } single:
                            key = single;
                            break;
                    }
                }
            }
            if (chain.Count == 0 || key == null)
                throw new InvalidDataException($"{path} must hold a certificate and its private key.");
            certificate = new Certificate(chain.ToArray());
            privateKey = key;
        }

        public void Start()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(DtlsServer));
            socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(endPoint);
            new Thread(ReceiveLoop) { IsBackground = true, Name = "DtlsReceive" }.Start();
        }

        /// <summary>Sends one datagram on the client's session; a client without one gets nothing, as UDP would.</summary>
        public void Send(EndPoint client, byte[] data)
        {
            if (client == null || !sessions.TryGetValue(client, out Session session))
                return;
            try
            {
                session.SendApplicationData(data);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Logging.Write(LogLevel.DEBUG, "DTLS send to {0} failed: {1}", client, e.Message);
            }
        }

        /// <summary>Closes the client's session from this side, without raising ClientDisconnect.</summary>
        public void RemoveSession(EndPoint client)
        {
            if (client != null && sessions.TryRemove(client, out Session session))
                session.Close(true);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            foreach (Session session in sessions.Values)
                session.Close(true);
            sessions.Clear();
            socket?.Dispose();
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[MaxDatagram];
            while (!disposed)
            {
                EndPoint remote = new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref remote);
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    // A reset from an earlier send to a closed port is not fatal; a closed socket is.
                    if (disposed || e is ObjectDisposedException)
                        break;
                    continue;
                }

                byte[] datagram = buffer.AsSpan(0, length).ToArray();
                if (sessions.TryGetValue(remote, out Session session))
                {
                    session.Deliver(datagram);
                    continue;
                }

                // Only a ClientHello that returns our cookie opens a session; the verifier answers
                // the first one with a HelloVerifyRequest.
                DtlsRequest request;
                var opened = new Session(this, remote);
                try
                {
                    request = verifier.VerifyRequest(Encoding.ASCII.GetBytes(remote.ToString()), datagram, 0, length, opened);
                }
                catch (Exception e)
                {
                    Logging.Write(LogLevel.DEBUG, "DTLS datagram from {0} dropped: {1}", remote, e.Message);
                    continue;
                }
                if (request == null)
                    continue;
                if (sessions.TryAdd(remote, opened))
                    new Thread(() => Run(opened, request)) { IsBackground = true, Name = "Dtls " + remote }.Start();
            }
        }

        private void Run(Session session, DtlsRequest request)
        {
            bool established = false;
            try
            {
                session.Open(new DtlsServerProtocol().Accept(new GameTlsServer(this), session, request));
                established = true;
                Logging.Write(LogLevel.DEBUG, "DTLS session established with {0}", session.Remote);
                byte[] buffer = new byte[MaxDatagram];
                while (!session.Closed && !disposed)
                {
                    int length = session.ReadApplicationData(buffer);
                    if (length > 0)
                        node.HandlePacket(session.Remote, buffer.AsSpan(0, length).ToArray());
                }
            }
            catch (Exception e)
            {
                if (!session.Closed && !disposed)
                    Logging.Write(LogLevel.INFO, "DTLS session with {0} ended: {1}", session.Remote, e.Message);
            }
            finally
            {
                bool removedHere = sessions.TryRemove(new KeyValuePair<EndPoint, Session>(session.Remote, session));
                session.Close(false);
                if (removedHere && established && !disposed)
                    ClientDisconnect?.Invoke(session.Remote);
            }
        }

        private byte[] KeyFor(byte[] identity)
        {
            Func<byte[], byte[]> validate = ValidatePSK;
            // A copy: the PSK key exchange clears the key it is given once it has used it.
            return (validate != null ? validate(identity) : PSKIdentities.GetKey(identity))?.ToArray();
        }

        /// <summary>One client: the datagram transport the DTLS layer reads and writes, and its DTLS session once open.</summary>
        private sealed class Session : DatagramTransport
        {
            private readonly DtlsServer server;
            private readonly BlockingCollection<byte[]> inbound = new BlockingCollection<byte[]>(256);
            private readonly object sendGate = new object();
            private DtlsTransport transport;

            public Session(DtlsServer server, EndPoint remote)
            {
                this.server = server;
                Remote = remote;
            }

            private volatile bool closed;

            public EndPoint Remote { get; }
            public bool Closed => closed;

            public void Open(DtlsTransport dtls) => transport = dtls;

            public void Deliver(byte[] datagram)
            {
                try
                {
                    // A full queue drops the datagram, as a busy socket would.
                    inbound.TryAdd(datagram);
                }
                catch (InvalidOperationException)
                {
                }
            }

            /// <summary>Waits up to a second for application data; 0 when none came.</summary>
            public int ReadApplicationData(byte[] buffer)
            {
                int length = transport.Receive(buffer, 0, buffer.Length, 1000);
                if (length < 0 && inbound.IsAddingCompleted)
                    throw new IOException("DTLS session closed.");
                return Math.Max(length, 0);
            }

            public void SendApplicationData(byte[] data)
            {
                DtlsTransport open = transport ?? throw new InvalidOperationException("DTLS handshake not finished.");
                lock (sendGate)
                    open.Send(data, 0, data.Length);
            }

            /// <summary>notify: send close_notify to the client first.</summary>
            public void Close(bool notify)
            {
                if (closed)
                    return;
                closed = true;
                if (notify && transport != null)
                {
                    try
                    {
                        lock (sendGate)
                            transport.Close();
                    }
                    catch (Exception)
                    {
                        // The client may already be gone; the session closes either way.
                    }
                }
                inbound.CompleteAdding();
            }

            public int GetReceiveLimit() => MaxDatagram;

            public int GetSendLimit() => MaxDatagram;

            public int Receive(byte[] buf, int off, int len, int waitMillis) => Receive(buf.AsSpan(off, len), waitMillis);

            public int Receive(Span<byte> buffer, int waitMillis)
            {
                if (!inbound.TryTake(out byte[] datagram, waitMillis))
                {
                    if (inbound.IsCompleted)
                        throw new IOException("DTLS session closed.");
                    return -1;
                }
                int length = Math.Min(buffer.Length, datagram.Length);
                datagram.AsSpan(0, length).CopyTo(buffer);
                return length;
            }

            public void Send(byte[] buf, int off, int len) => Send(buf.AsSpan(off, len));

            public void Send(ReadOnlySpan<byte> buffer)
            {
                try
                {
                    server.socket.SendTo(buffer, SocketFlags.None, Remote);
                }
                catch (SocketException e)
                {
                    throw new IOException(e.Message, e);
                }
            }

            void TlsCloseable.Close() => Close(false);
        }

        /// <summary>The server side of one handshake.</summary>
        private sealed class GameTlsServer : PskTlsServer
        {
            private static readonly int[] EcdsaSuites =
            {
                CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384,
                CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256, CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256,
            };

            private static readonly int[] RsaSuites =
            {
                CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384,
                CipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256, CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256,
            };

            private readonly DtlsServer owner;

            public GameTlsServer(DtlsServer owner) : base(owner.crypto, new PskIdentities(owner))
            {
                this.owner = owner;
            }

            private bool IsEcKey => owner.privateKey is ECPrivateKeyParameters;

            public override int GetHandshakeTimeoutMillis() => 30000;

            protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.DTLSv12.Only();

            protected override int[] GetSupportedCipherSuites()
            {
                int[] psk = base.GetSupportedCipherSuites();
                if (owner.certificate == null)
                    return psk;
                return TlsUtilities.GetSupportedCipherSuites(Crypto, IsEcKey ? EcdsaSuites : RsaSuites).Concat(psk).ToArray();
            }

            public override TlsCredentials GetCredentials()
            {
                int keyExchange = m_context.SecurityParameters.KeyExchangeAlgorithm;
                if (keyExchange != KeyExchangeAlgorithm.ECDHE_ECDSA && keyExchange != KeyExchangeAlgorithm.ECDHE_RSA)
                    return base.GetCredentials();
                var signature = new SignatureAndHashAlgorithm(HashAlgorithm.sha256, IsEcKey ? SignatureAlgorithm.ecdsa : SignatureAlgorithm.rsa);
                return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), owner.crypto, owner.privateKey, owner.certificate, signature);
            }

            public override CertificateRequest GetCertificateRequest()
            {
                int keyExchange = m_context.SecurityParameters.KeyExchangeAlgorithm;
                if (!owner.RequireClientCertificate || (keyExchange != KeyExchangeAlgorithm.ECDHE_ECDSA && keyExchange != KeyExchangeAlgorithm.ECDHE_RSA))
                    return null;
                return new CertificateRequest(new[] { ClientCertificateType.ecdsa_sign, ClientCertificateType.rsa_sign },
                    TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context), null);
            }

            public override void NotifyClientCertificate(Certificate clientCertificate)
            {
                if (owner.RequireClientCertificate && (clientCertificate == null || clientCertificate.IsEmpty))
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }

        private sealed class PskIdentities : TlsPskIdentityManager
        {
            private readonly DtlsServer owner;

            public PskIdentities(DtlsServer owner) => this.owner = owner;

            public byte[] GetHint() => null;

            public byte[] GetPsk(byte[] identity) => owner.KeyFor(identity);
        }
    }

    /// <summary>Pre-shared keys by identity; identities are ASCII.</summary>
    public sealed class PSKIdentityStore
    {
        private readonly ConcurrentDictionary<string, byte[]> keys = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        public byte[] GetKey(byte[] identity) =>
            identity != null && keys.TryGetValue(Encoding.ASCII.GetString(identity), out byte[] key) ? key : null;

        public void AddIdentity(string identity, byte[] key) => keys[identity] = key;
    }
}
