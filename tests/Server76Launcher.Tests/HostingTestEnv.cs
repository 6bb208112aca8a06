using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Server76;
using Server76.Logic.Common;

namespace Server76Launcher.Tests;

internal static class HostingTestEnv
{
    private static readonly string Root = Directory.CreateTempSubdirectory("s76-launcher-tests-").FullName;

    /// <summary>
    /// A fresh settings file with the defaults. The server data folder stays the same for every
    /// test, as the services keep their database open.
    /// </summary>
    public static string FreshSettings()
    {
        var file = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json");
        Settings.ConfigureFile(file, false);
        Settings.LoadSettings(false);
        Settings.Instance.ServerDataPath = Path.Combine(Root, "ServerData");
        Directory.CreateDirectory(Settings.Instance.ServerDataPath);
        Program.Localization ??= new LocalizationHandler();
        return file;
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("s76-launcher-folder-").FullName;

    private static readonly Lazy<string> gameDirectory =
        new(() => Path.GetDirectoryName(GameDataStub.Program.Write(Path.Combine(Root, "game")))!);

    /// <summary>
    /// Fresh settings for a server on this machine: the stand-in game folder, written once per
    /// run, and free loopback ports.
    /// </summary>
    public static void ServerSettings()
    {
        // Logging starts afresh, as at the launcher's start (a closed window stops it).
        Logging.Init(Path.Combine(NewFolder(), "Log.txt"));
        FreshSettings();
        var s = Settings.Instance;
        s.GameDirectory = gameDirectory.Value;
        s.OverrideIP = s.ExternalIP = "127.0.0.1";
        s.HttpsPort = FreePort();
        s.UdpPort = FreePort();
        s.ManagementPort = FreePort();
        s.LocalHttpPort = FreePort();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A result as the page receives it: serialized the way BridgeHost answers.</summary>
    public static JsonElement Wire(object result) =>
        JsonSerializer.SerializeToElement(result, new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true });

    /// <summary>The result of a bridge reply, which must say ok.</summary>
    public static JsonElement Result(JsonElement reply)
    {
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("result");
    }
}

/// <summary>
/// A loopback HTTP or HTTPS (self-signed) server for one test: each request's method, path and
/// body go to the handler, which gives the status and body.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2? certificate;
    private readonly Func<string, string, string, (int Status, string Body)> handler;

    public LoopbackServer(bool tls, Func<string, string, string, (int Status, string Body)> handler)
    {
        this.handler = handler;
        if (tls)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }
        listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public ushort Port => (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
    public string Url => $"http://127.0.0.1:{Port}/";

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (certificate != null)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls13, false);
                    stream = ssl;
                }
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
                var requestLine = (await reader.ReadLineAsync())!.Split(' ');
                var length = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                var body = new char[length];
                for (var read = 0; read < length;)
                    read += await reader.ReadAsync(body, read, length - read);
                var (status, answer) = handler(requestLine[0], requestLine[1], new string(body));
                var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                var head = $"HTTP/1.1 {status} X\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        listener.Stop();
        certificate?.Dispose();
    }
}
