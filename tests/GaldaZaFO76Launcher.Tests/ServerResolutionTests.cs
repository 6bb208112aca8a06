using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace GaldaZa.FO76Launcher.Tests;

/// <summary>With no launcher.json beside the exe, the config comes from the shipped default.</summary>
public class StartupConfigTests
{
    [Fact]
    public void ShippedDefaultConfigLoadsWithItsDepotList()
    {
        var cfg = Core.LoadConfig();
        Assert.Equal(new[] { "1151342", "1151343", "1151344", "1151345" }, cfg.depots.Select(d => d.depot));
        Assert.Equal(2102, cfg.httpsPort);
    }
}

/// <summary>Core.ResolveServer tries env, LAN probe, configured host, WAN DNS, cached IP, WAN name.</summary>
public class ServerResolutionTests
{
    public ServerResolutionTests() => TestEnv.Init();

    [Fact]
    public void EnvironmentHostWinsOverEverything()
    {
        Environment.SetEnvironmentVariable("CYNOVEX_SERVER_HOST", " 127.0.0.1 ");
        try
        {
            var cfg = new Config { serverHostLan = "", serverHostWan = "fo76.invalid" };
            Assert.Equal(("127.0.0.1", "env CYNOVEX_SERVER_HOST"), Core.ResolveServer(cfg, new JsonObject()));
        }
        finally { Environment.SetEnvironmentVariable("CYNOVEX_SERVER_HOST", null); }
    }

    [Fact]
    public void AnsweringLanHostIsChosen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var cfg = new Config { serverHostLan = "127.0.0.1", httpsPort = ((IPEndPoint)listener.LocalEndpoint).Port, serverHostWan = "fo76.invalid" };
            var (host, flag) = Core.ResolveServer(cfg, new JsonObject());
            Assert.Equal("127.0.0.1", host);
            Assert.StartsWith("LAN probe", flag);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void SilentLanAndLoopbackOverrideFallToWanWhichIsRememberedAsLastGood()
    {
        var cfg = new Config { serverHostLan = "127.0.0.1", httpsPort = TestEnv.FreePort(), serverHost = "localhost", serverHostWan = "127.0.0.1" };
        var st = new JsonObject();
        Assert.Equal(("127.0.0.1", "WAN DNS 127.0.0.1"), Core.ResolveServer(cfg, st));
        Assert.Equal("127.0.0.1", Core.LoadState()["lastGoodIp"]!.GetValue<string>());

        var offline = new Config { serverHostLan = "", serverHostWan = "fo76.invalid" };
        Assert.Equal(("127.0.0.1", "last-good (WAN DNS failed)"), Core.ResolveServer(offline, st));
        Assert.Equal(("fo76.invalid", "WAN hostname (unresolved)"), Core.ResolveServer(offline, new JsonObject()));
    }
}
