using System.Security.Cryptography;
using Server76.Logic.Common;
using Server76.Logic.MultiNode;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>
/// A secondary node registers with the master through the /s76/nodes routes (the
/// x-s76-node-key header) as SecondaryNodeConnection does at a node's start, shows in the master's
/// node registry, and leaves it when it stops.
/// </summary>
public sealed class NodeTests : IDisposable
{
    const string SharedKey = "shared-node-key";
    readonly TestServer server = new(configure: s =>
    {
        s.NodeRegistrationKey = SharedKey;
        s.Nodes = [new ServerNodeSettings { Id = "master", UdpPort = s.UdpPort }, new ServerNodeSettings { Id = "node-c", UdpPort = TestServer.FreePort(), ServerKey = "node-c-key" }];
    });

    static NodeRegistry Registry => ServiceHost.GetService<NodeRegistryService>(false, true).Registry;

    public void Dispose() => server.Dispose();

    SecondaryNodeConnection Connect(string nodeId, string key) => new(new SettingsContainer
    {
        OverrideIP = "127.0.0.1",
        UdpPort = TestServer.FreePort(),
        SecondaryNode = new SecondaryNodeSettings
        {
            NodeId = nodeId,
            MasterUrl = $"https://127.0.0.1:{server.HttpsPort}/",
            Key = key,
            CertificateSha256 = Convert.ToHexString(SHA256.HashData(Certification.RSACertificate.RawData)),
        },
    }, () => 0);

    [Fact]
    public void SecondaryRegistersShowsInTheNodeListAndUnregistersOnStop()
    {
        var node = Connect("node-b", SharedKey);
        Assert.Equal(2, node.StartAsync().Result);
        Assert.True(Registry.HasLease("node-b", node.InstanceId));
        Assert.Contains(Registry.GetHealth(), h => h.ToString().Contains("id = node-b"));

        node.Dispose();
        Assert.False(Registry.HasLease("node-b", node.InstanceId));
    }

    [Fact]
    public void NodeKeyMustBeTheSharedOneOrTheNodesOwn()
    {
        var wrong = Connect("node-b", "not-the-key");
        var error = Assert.Throws<AggregateException>(() => wrong.StartAsync().Result).InnerException;
        Assert.Contains("Node authentication failed", error?.Message);
        Assert.Empty(Registry.GetHealth());

        // A node's own profile key is good for that node id only.
        Assert.ThrowsAny<Exception>(() => Connect("node-b", "node-c-key").StartAsync().Result);
        var own = Connect("node-c", "node-c-key");
        Assert.Equal(2, own.StartAsync().Result);
        own.Dispose();
    }
}

/// <summary>The master's lease rules, on a clock the test moves.</summary>
public class NodeLeaseTests
{
    sealed class Clock : TimeProvider
    {
        public long Now;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
    }

    [Fact]
    public void LeaseExpiresWithoutHeartbeatAndAWorldIdIsNeverReused()
    {
        var clock = new Clock();
        var registry = new NodeRegistry(clock);
        var node = new NodeAdvertisement { NodeId = "node-b", InstanceId = Guid.NewGuid(), GameHost = "127.0.0.1", UdpPort = 40001, WorldType = WorldTypes.Adventure, Capacity = 60, Ready = true };
        Assert.Equal(2, registry.Register(node).WorldId);

        clock.Now += TimeSpan.FromSeconds(34).Ticks;
        Assert.True(registry.Heartbeat(node).Ok);
        clock.Now += TimeSpan.FromSeconds(34).Ticks;
        Assert.Single(registry.GetAvailableWorlds());

        clock.Now += TimeSpan.FromSeconds(1).Ticks;
        Assert.Empty(registry.GetAvailableWorlds());
        Assert.False(registry.Heartbeat(node).Ok);
        Assert.Equal(3, registry.Register(node).WorldId);

        // While a lease is live, another process cannot take its node id.
        Assert.False(registry.Register(node with { InstanceId = Guid.NewGuid() }).Ok);
    }
}
