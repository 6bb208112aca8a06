using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Server76.Common.Common;
using Server76.Common.Storage;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots.Utilities;
using Stream = Server76.Logic.Common.BitStream.BitStream;

namespace Server76.Tests;

public class BitStreamTests
{
    [Fact]
    public void WrittenFieldsReadBackInOrder()
    {
        var writer = new Stream();
        writer.WriteBool(true);
        writer.WriteUInt(5u, 3);
        writer.WriteInt32(-123456);
        writer.WriteFloat(1.5f);
        writer.WriteUInt(63u, 63f.GetBitSizeForMaxValue());

        var reader = new Stream(writer.GetBytes());
        Assert.True(reader.ReadBool());
        Assert.Equal(5u, reader.ReadUInt(3));
        Assert.Equal(-123456, reader.ReadInt32());
        Assert.Equal(1.5f, reader.ReadFloat());
        Assert.Equal(63u, reader.ReadUInt(6));
        Assert.False(reader.HasOverFlowed);
    }

    [Fact]
    public void ReadingPastTheEndFlagsOverflowAndBadWidthThrows()
    {
        var reader = new Stream(new byte[] { 0xFF });
        Assert.Equal(0u, reader.ReadUInt32());
        Assert.True(reader.HasOverFlowed);
        Assert.Throws<ArgumentOutOfRangeException>(() => reader.ReadUInt(33));
    }

    [Fact]
    public void CharsReadBackWithoutSwallowingTheNextFieldAndABoolPastTheEndIsFalse()
    {
        var writer = new Stream();
        writer.WriteChar('a');
        writer.WriteByte(7);

        var reader = new Stream(writer.GetBytes());
        Assert.Equal('a', reader.ReadChar());
        Assert.Equal(7, reader.ReadByte());
        Assert.False(reader.ReadBool());
    }

    [Fact]
    public void CStringsAtTheirLimitReadBackWithTheFieldAfterThem()
    {
        var writer = new Stream();
        writer.WriteCString(new string('x', 70), 64);
        writer.WriteCString("ab", 2);
        writer.WriteByte(7);

        var reader = new Stream(writer.GetBytes());
        Assert.Equal(new string('x', 64), reader.ReadCString());
        Assert.Equal("ab", reader.ReadCString(2));
        Assert.Equal(7, reader.ReadByte());
    }

    [Theory]
    [InlineData(0f, 1)]
    [InlineData(1f, 1)]
    [InlineData(3f, 2)]
    [InlineData(4f, 3)]
    [InlineData(63f, 6)]
    [InlineData(64f, 7)]
    [InlineData(30000f, 15)]
    public void BitSizeHoldsEveryValueUpToTheMaximum(float max, int bits)
    {
        Assert.Equal(bits, Exponents.GetBitSizeForMaxValue(max, 23));
    }
}

public class CompressionTests
{
    private static readonly byte[] Sample = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7 == 0 ? 0 : i % 13)).ToArray();

    [Fact]
    public void LzwRoundTrip()
    {
        byte[] packed = LightweightCompression.Compress(Sample);
        Assert.True(packed.Length < Sample.Length);

        var reader = new LightweightCompression();
        reader.Start(packed, packed.Length, false);
        byte[] unpacked = new byte[Sample.Length];
        Assert.Equal(Sample.Length, reader.ReadBytes(unpacked, Sample.Length));
        Assert.Equal(Sample, unpacked);
        Assert.Equal(-1, reader.ReadByte());
        Assert.True(reader.Overflowed);
    }

    [Fact]
    public void LzwRefusesInputThatOutgrowsTheOutputBuffer()
    {
        byte[] noise = new byte[40000];
        new Random(1).NextBytes(noise);
        Assert.Throws<InvalidOperationException>(() => LightweightCompression.Compress(noise));
    }

    [Fact]
    public void ZeroRunRoundTripIncludingRunsLongerThan255()
    {
        byte[] data = [1, 0, 0, 0, 2, .. new byte[600], 3];
        var writer = new ZeroRunLengthCompression(1000);
        writer.WriteBytes(data);
        int size = writer.End();
        Assert.True(size > 0 && size < data.Length);

        var reader = new ZeroRunLengthCompression(new MemoryStream(writer.CompressedStream.ToArray()));
        byte[] back = new byte[data.Length];
        reader.ReadBytes(back);
        Assert.Equal(data, back);
    }

    [Fact]
    public void ZeroRunReportsAFullBuffer()
    {
        var writer = new ZeroRunLengthCompression(2);
        writer.WriteBytes([1, 2, 3]);
        Assert.Equal(-1, writer.End());
    }
}

public class SqliteStoreTests : IDisposable
{
    public class Player
    {
        [PrimaryKey, AutoIncrement] public long Id { get; set; }
        [Index(true)] public string Name { get; set; }
        public int Level { get; set; }
        [Ignore] public string Scratch { get; set; }
    }

    private readonly string file = Path.Combine(Path.GetTempPath(), $"store-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(file);
    }

    [Fact]
    public void InsertSelectUpdateDelete()
    {
        using var store = new SqliteStore(file);
        store.CreateTableIfNotExists<Player>();
        store.Insert(new Player { Name = "a", Level = 1, Scratch = "x" });
        store.Insert(new Player { Name = "b", Level = 5 });

        Player high = store.Single<Player>(p => p.Level > 2);
        Assert.Equal("b", high.Name);
        Assert.Null(high.Scratch);

        high.Level = 9;
        store.Update(high);
        Assert.Equal(9, store.SingleById<Player>(high.Id).Level);

        Assert.Equal(1, store.DeleteWhere<Player>(p => p.Name == "a"));
        Assert.Equal(1, store.Count<Player>());
    }

    [Fact]
    public void CaseInsensitiveNameMatchesNonAsciiLetters()
    {
        using var store = new SqliteStore(file);
        store.CreateTableIfNotExists<Player>();
        store.Insert(new Player { Name = "Ärger" });
        string name = "ärger";
        Assert.Single(store.Select<Player>(p => p.Name.ToLower() == name.ToLower()));
        Assert.Single(store.Select<Player>(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
    }

    [Fact]
    public void UniqueIndexRefusesADuplicate()
    {
        using var store = new SqliteStore(file);
        store.CreateTableIfNotExists<Player>();
        store.Insert(new Player { Name = "a" });
        Assert.ThrowsAny<Exception>(() => store.Insert(new Player { Name = "a" }));
    }
}

public class ObjectToStringTests
{
    public class Node : ObjectToStringBase
    {
        public string Name { get; set; }
        public Node Parent { get; set; }
        public Node Child { get; set; }
        public List<Node> Children { get; set; }
    }

    [Fact]
    public void ChildrenPointingBackAtTheirParentEndTheDump()
    {
        var parent = new Node { Name = "parent" };
        parent.Child = new Node { Name = "child", Parent = parent };
        parent.Children = [parent.Child];
        string dump = null;
        // A small stack makes an endless dump fail at once rather than after minutes of growth.
        var thread = new Thread(() => dump = parent.ToString(), 256 * 1024);
        thread.Start();
        thread.Join();
        Assert.Contains("Name:child", dump);
        Assert.Contains("Node recursion", dump);
    }
}

// Settings loading sets the log verbosity, so it does not run beside the logging test.
[Collection("Logging")]
public class LoggingTests
{
    [Fact]
    public void LevelsAndTheirOtherSpellingsShareOneFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}");
        Logging.Init(Path.Combine(dir, "Log.txt"), LogLevel.Verbose);
        Logging.Write(LogLevel.Warning, "warned {0}", 1);
        Logging.Write(LogLevel.QuestLogging, "quest line");
        Logging.Write(LogLevel.Quest, "alias line");
        Logging.Write(LogLevel.Error, "bad {0}", "{x}");
        Logging.Stop();

        string main = File.ReadAllText(Path.Combine(dir, "Log.txt"));
        Assert.Contains("Informational: warned 1", main);
        Assert.Contains("Error: bad {x}", main);
        string quests = File.ReadAllText(Path.Combine(dir, "QuestLogging_Log.txt"));
        Assert.Contains("quest line", quests);
        Assert.Contains("alias line", quests);
        Assert.False(File.Exists(Path.Combine(dir, "Quest_Log.txt")));
    }

    [Fact]
    public void ASubscriberAddedWhileAMessageIsDispatchedLetsEverySubscriberHaveIt()
    {
        Logging.Init(Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}", "Log.txt"), LogLevel.Verbose);
        var entered = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var received = new CountdownEvent(64);
        var ids = Enumerable.Range(0, 64).Select(_ => Logging.AddSubscriber((level, message) =>
        {
            if (message != "dispatched") return;
            entered.Set();
            release.Wait(5000);
            received.Signal();
        })).ToList();

        Logging.Write(LogLevel.Warning, "dispatched");
        Assert.True(entered.Wait(5000));
        ids.Add(Logging.AddSubscriber((level, message) => { }));
        release.Set();

        bool all = received.Wait(5000);
        ids.ForEach(Logging.RemoveSubscriber);
        Logging.Stop();
        Assert.True(all);
    }
}

public class CertificateTests
{
    [Fact]
    public void BouncyCertCarriesTheKeyAndReadsBack()
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
        var pair = keys.GenerateKeyPair();
        var generator = new X509V3CertificateGenerator();
        var name = new X509Name("CN=test");
        generator.SetSerialNumber(BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(pair.Public);
        var bc = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

        using var cert = new BouncyCert(bc, pair);
        Assert.True(cert.Certificate.HasPrivateKey);
        Assert.Equal("CN=test", cert.Certificate.Subject);
        var back = new X509CertificateParser().ReadCertificate(cert.RawData);
        Assert.Equal(bc, back);
        Assert.Equal(((RsaKeyParameters)pair.Public).Modulus.ToByteArrayUnsigned(), cert.Certificate.GetRSAPublicKey().ExportParameters(false).Modulus);
    }
}

[Collection("Logging")]
public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackWithoutANodeOverlay()
    {
        string file = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}.json");
        Settings.ConfigureFile(file, false);
        Settings.LoadSettings(false);
        Assert.True(File.Exists(file));
        Settings.Instance.HttpsPort = 4433;
        Settings.Instance.Nodes = [new ServerNodeSettings { Id = "w2", UdpPort = 7700, WorldType = WorldTypes.Survival }];

        using (new RuntimeNodeProfile(Settings.Instance, "w2"))
        {
            Assert.Equal(7700, Settings.Instance.UdpPort);
            Settings.SaveSettings(false);
        }

        Settings.LoadSettings(false);
        Assert.Equal(4433, Settings.Instance.HttpsPort);
        Assert.Equal(7600, Settings.Instance.UdpPort);
        Assert.Equal(WorldTypes.Adventure, Settings.Instance.ServerMode);
        File.Delete(file);
    }

    [Fact]
    public void AFileThatDoesNotParseIsNotSavedOver()
    {
        string file = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, "{ \"LogLevel\": \"Debug\" }");
        Settings.ConfigureFile(file, false);
        Settings.LoadSettings(false);
        Settings.Instance.WebAPIKey = "new key";
        Settings.SaveSettings(false);
        Assert.Equal("{ \"LogLevel\": \"Debug\" }", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void ModesPrintWithTheirOwnNames()
    {
        WorldTypes[] modes = [WorldTypes.Adventure, WorldTypes.Survival, WorldTypes.NuclearWinter, WorldTypes.Private];
        Assert.Equal("Adventure Survival NuclearWinter Private", string.Join(" ", modes));
    }

    [Fact]
    public void NodeValidationNamesEachProblem()
    {
        var errors = ServerNodeConfiguration.Validate([
            new ServerNodeSettings { Id = "a", UdpPort = 7000 },
            new ServerNodeSettings { Id = "A", UdpPort = 7000 },
            new ServerNodeSettings { Id = "", UdpPort = 0, WorldType = WorldTypes.Invalid }]);
        Assert.Equal(5, errors.Count);
    }
}
