using System.IO.Hashing;
using System.Net.Sockets;
using System.Text;

namespace GaldaZa.FO76Launcher.Tests;

/// <summary>LocalRelay (plain loopback HTTP → upstream TLS) against a loopback TLS server.</summary>
public class LocalRelayTests
{
    public LocalRelayTests() => TestEnv.Init();

    static string Send(int port, string request)
    {
        using var c = new TcpClient("127.0.0.1", port);
        var s = c.GetStream();
        s.Write(Encoding.ASCII.GetBytes(request));
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    [Fact]
    public void RequestIsForwardedOverTlsStampedWithTheSessionAndAnswered()
    {
        using var server = new TlsHttpServer((method, path, body) => (200, method + " " + path + " " + body));
        var logs = new List<string>();
        using var relay = new LocalRelay("127.0.0.1", server.Port, (ushort)TestEnv.FreePort(), "sess-1", 1, "localhost");
        Assert.True(relay.Connect(logs.Add));
        Assert.Equal($"Relay listening on localhost:{relay.LocalPort}, forwarding to 127.0.0.1:{server.Port}", Assert.Single(logs));

        var reply = Send(relay.LocalPort, "POST /s76/auth/required HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\n\r\nhello");
        Assert.StartsWith("HTTP/1.1 200", reply);
        Assert.EndsWith("POST /s76/auth/required hello", reply);
        var seen = server.Requests.Single(r => r.StartsWith("POST"));
        Assert.StartsWith("POST /s76/auth/required HTTP/1.1\r\nX-S76-Launcher: sess-1\r\nx-s76-world-id: 1\r\nHost: x\r\n", seen);
    }

    [Fact]
    public void UpstreamWithAnUntrustedCertificateIsRefused()
    {
        using var server = new TlsHttpServer((_, _, _) => (200, ""), TestEnv.Untrusted);
        var logs = new List<string>();
        using var relay = new LocalRelay("127.0.0.1", server.Port, (ushort)TestEnv.FreePort(), null, 1, "localhost");
        Assert.False(relay.Connect(logs.Add));
        Assert.False(relay.Connected);
        Assert.NotNull(relay.LastTlsError);
        Assert.StartsWith("Relay could not reach 127.0.0.1:", Assert.Single(logs));
    }
}

/// <summary>ClientSync against the server's /Mods/List and /Mods/Get wire format.</summary>
public class ClientSyncTests
{
    static readonly byte[] Plugin = Encoding.ASCII.GetBytes("TES4 plugin bytes");
    static readonly byte[] Ini = Encoding.ASCII.GetBytes("[General]\nx=1\n");

    public ClientSyncTests() => TestEnv.Init();

    static string ModList(uint pluginCrc) => $$"""
        [{"ModName":"M1","SyncedFiles":[
          {"CRC":{{pluginCrc}},"FileName":"m1.esp","SyncWithClient":true},
          {"CRC":{{Crc32.HashToUInt32(Ini)}},"FileName":"m1.ini","SyncWithClient":true,"TargetDir":"Config"},
          {"CRC":1,"FileName":"server-only.js","SyncWithClient":false},
          {"CRC":1,"FileName":"../../outside.txt","SyncWithClient":true}]}]
        """;

    static TlsHttpServer Server(uint pluginCrc, byte[] pluginBytes) => new((method, path, body) =>
        method == "GET" && path.StartsWith("/Mods/List?") ? (200, ModList(pluginCrc))
        : method == "POST" && path == "/Mods/Get" ? (200, Convert.ToBase64String(body == "M1,m1.esp" ? pluginBytes : body == "M1,m1.ini" ? Ini : []))
        : (404, ""));

    [Fact]
    public void SyncedFilesAreFetchedIntoTheClientOnceAndNothingElse()
    {
        var client = TestEnv.NewDir("client");
        using var server = Server(Crc32.HashToUInt32(Plugin), Plugin);
        var logs = new List<string>();
        double lastPct = -1;
        ClientSync.Sync(client, "127.0.0.1", server.Port, logs.Add, (pct, _, _, _) => lastPct = pct);

        Assert.Equal(Plugin, File.ReadAllBytes(Path.Combine(client, "Data", "m1.esp")));
        Assert.Equal(Ini, File.ReadAllBytes(Path.Combine(client, "Config", "m1.ini")));
        Assert.Equal(new[] { "Config", "Data" }, Directory.GetDirectories(client).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(client, "..", "..", "outside.txt")));
        Assert.Equal(1, lastPct);
        Assert.Contains(logs, l => l.Contains("refusing ../../outside.txt"));

        var posts = server.Requests.Count(r => r.StartsWith("POST"));
        ClientSync.Sync(client, "127.0.0.1", server.Port, logs.Add, null);
        Assert.Equal(posts, server.Requests.Count(r => r.StartsWith("POST")));
    }

    [Fact]
    public void DownloadWithTheWrongChecksumThrowsAndKeepsTheFileOnDisk()
    {
        var client = TestEnv.NewDir("client");
        Directory.CreateDirectory(Path.Combine(client, "Data"));
        File.WriteAllText(Path.Combine(client, "Data", "m1.esp"), "old");
        using var server = Server(Crc32.HashToUInt32(Plugin), Encoding.ASCII.GetBytes("tampered"));
        Assert.Throws<InvalidDataException>(() => ClientSync.Sync(client, "127.0.0.1", server.Port, _ => { }, null));
        Assert.Equal("old", File.ReadAllText(Path.Combine(client, "Data", "m1.esp")));
    }

    [Fact]
    public void UnreachableServerSyncsNothingWithoutFailingPlay()
    {
        var logs = new List<string>();
        ClientSync.Sync(TestEnv.NewDir("client"), "127.0.0.1", TestEnv.FreePort(), logs.Add, null);
        Assert.StartsWith("SyncedFiles: mod list unavailable", Assert.Single(logs));
    }

    [Fact]
    public void CleanClientNeedsExeAndMasterAndNoServerFiles()
    {
        var dir = TestEnv.NewDir("client");
        File.WriteAllText(Path.Combine(dir, "Fallout76.exe"), "");
        Assert.False(ClientSync.LooksLikeCleanClient(dir));
        Directory.CreateDirectory(Path.Combine(dir, "Data"));
        File.WriteAllText(Path.Combine(dir, "Data", "SeventySix.esm"), "");
        Assert.True(ClientSync.LooksLikeCleanClient(dir));
        Directory.CreateDirectory(Path.Combine(dir, "ServerData"));
        Assert.False(ClientSync.LooksLikeCleanClient(dir));
    }
}
