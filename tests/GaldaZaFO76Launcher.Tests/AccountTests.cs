using System.Text.Json.Nodes;

namespace GaldaZa.FO76Launcher.Tests;

/// <summary>The sign-up invite code and the join password storage.</summary>
public class AccountTests
{
    public AccountTests() => TestEnv.Init();

    [Fact]
    public void InviteCodeIsTrimmedUppercasedAndSpacesDropped()
    {
        Assert.True(InviteCode.TryNormalize(" ab-1 c ", out var code));
        Assert.Equal("AB-1C", code);
    }

    [Theory]
    [InlineData("a b")]                                // 2 characters once normalised
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456")]  // 33 characters
    [InlineData("AB--CD")]                             // hyphens must separate groups
    public void InviteCodeOutsideTheRulesIsRejected(string raw) => Assert.False(InviteCode.IsValidFormat(raw));

    [Fact]
    public void JoinPasswordIsStoredProtectedAndWinsOverLauncherJson()
    {
        var st = new JsonObject();
        PreviousInstall.SaveProtected(st, "hunter2");
        var stored = st[PreviousInstall.ProtectedKey]!.GetValue<string>();
        Assert.DoesNotContain("hunter2", stored);
        Assert.Contains(PreviousInstall.ProtectedKey, File.ReadAllText(Path.Combine(Core.StateDir, "state.json")));
        Assert.Equal("hunter2", PreviousInstall.LoadProtected(st));

        var cfg = new Config { serverJoinPassword = "plain" };
        Assert.Equal("hunter2", ServerJoinAuth.ResolveJoinPassword(cfg, st));
        Assert.Equal("plain", ServerJoinAuth.ResolveJoinPassword(cfg, new JsonObject()));
        Environment.SetEnvironmentVariable("DDFO76_SERVER_JOIN_PASSWORD", "from-env");
        try { Assert.Equal("from-env", ServerJoinAuth.ResolveJoinPassword(cfg, st)); }
        finally { Environment.SetEnvironmentVariable("DDFO76_SERVER_JOIN_PASSWORD", null); }

        PreviousInstall.SaveProtected(st, "");
        Assert.False(st.ContainsKey(PreviousInstall.ProtectedKey));
    }

    [Fact]
    public void TamperedProtectedPasswordReadsAsNone()
    {
        var st = new JsonObject();
        PreviousInstall.SaveProtected(st, "secret");
        var bytes = Convert.FromBase64String(st[PreviousInstall.ProtectedKey]!.GetValue<string>());
        bytes[^1] ^= 1;
        st[PreviousInstall.ProtectedKey] = Convert.ToBase64String(bytes);
        Assert.Null(PreviousInstall.LoadProtected(st));
    }
}
