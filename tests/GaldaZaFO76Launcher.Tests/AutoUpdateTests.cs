using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GaldaZa.FO76Launcher.Tests;

/// <summary>AutoUpdate.Check reads the manifest named by DDFO76_UPDATE_URL; Stage extracts its zip.</summary>
public class AutoUpdateTests
{
    const string Sha = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    public AutoUpdateTests() => TestEnv.Init();

    static async Task<UpdateInfo?> CheckWith(string manifestUrl)
    {
        Environment.SetEnvironmentVariable("DDFO76_UPDATE_URL", manifestUrl);
        try { return await AutoUpdate.Check(); }
        finally { Environment.SetEnvironmentVariable("DDFO76_UPDATE_URL", null); }
    }

    static string Manifest(string json)
    {
        var path = Path.Combine(TestEnv.NewDir("feed"), "version.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public async Task NewerLocalManifestGivesTheUpdateWithItsZipBesideIt()
    {
        var path = Manifest($$"""{"version":"99.1.2+build7","zip":"pkg.zip","sha256":"{{Sha}}","size":123,"notes":"fixes"}""");
        var info = await CheckWith(path);
        Assert.NotNull(info);
        Assert.Equal(new Version(99, 1, 2), info!.Version);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(path)!, "pkg.zip"), info.ZipUrl);
        Assert.Equal(Sha.ToLowerInvariant(), info.Sha256);
        Assert.Equal(123, info.Size);
        Assert.Equal("fixes", info.Notes);
    }

    [Fact]
    public async Task ZipHoldingTheBuiltExeStagesBesideTheRunningCopy()
    {
        var zip = Path.Combine(TestEnv.NewDir("pkg"), "pkg.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("RENLAVO-FO76.exe"); // 002's AssemblyName
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        var info = (await CheckWith(Manifest($$"""{"version":"99.7.25","zip":"{{zip}}","sha256":"{{sha}}"}""")))!;
        var target = AutoUpdate.TargetDir(info); // beside the folder of the running process
        try
        {
            Assert.Equal(target, await AutoUpdate.Stage(info));
            Assert.True(File.Exists(Path.Combine(target, "RENLAVO-FO76.exe")));
            Assert.Equal(Updater.FolderPrefix + "99.7.25", Path.GetFileName(target)); // the name Updater.Current reads its version from
            Assert.Equal(target, PreviousInstall.FindPreviousDir()); // a later install beside it recovers from it
        }
        finally { if (Directory.Exists(target)) Directory.Delete(target, true); }
    }

    [Theory]
    [InlineData("""{"version":"0.0.1","zip":"pkg.zip","sha256":"SHA"}""")]     // not newer
    [InlineData("""{"version":"99.0.0","zip":"pkg.zip","sha256":"abc"}""")]     // hash not 64 hex chars
    [InlineData("""{"version":"99.0.0","sha256":"SHA"}""")]                     // no zip
    [InlineData("""{"version":"99.0.0","zip":"pkg.zip"}""")]                    // no hash: parse error
    public async Task UnusableManifestMeansNoUpdate(string json) =>
        Assert.Null(await CheckWith(Manifest(json.Replace("SHA", Sha))));

    [Fact]
    public async Task HttpFeedMustNameAnHttpsZip()
    {
        var port = TestEnv.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/launcher/");
        listener.Start();
        var zip = "pkg.zip";
        var queries = new List<string?>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                queries.Add(ctx.Request.QueryString["t"]);
                var body = Encoding.UTF8.GetBytes($$"""{"version":"99.0.0","zip":"{{zip}}","sha256":"{{Sha}}"}""");
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/launcher/version.json";

        Assert.Null(await CheckWith(url)); // resolves to http://127.0.0.1:port/launcher/pkg.zip
        zip = "https://127.0.0.1:1/pkg.zip";
        Assert.Null(await CheckWith(url)); // the manifest naming it and its hash came over plain HTTP
        Assert.All(queries, q => Assert.False(string.IsNullOrEmpty(q)));
    }
}
