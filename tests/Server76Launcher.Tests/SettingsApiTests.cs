using Server76.Launcher.Bridge;
using Server76.Logic.Common;
using Server76.Logic.Management;

namespace Server76Launcher.Tests;

public class SettingsApiTests
{
    [Fact]
    public void ChangedSettingsAreSavedAndReadBackAfterAReload()
    {
        HostingTestEnv.FreshSettings();
        var api = new SettingsApi();
        var dto = api.GetAll();
        Assert.NotEmpty(dto.Nodes);
        Assert.Equal(4, dto.Motd.Notifications.Count);

        dto.Server.HttpsPort = 4711;
        dto.Server.ManagementPort = 4712;
        dto.World.NukeTimer = "321";
        dto.World.HungerThirstRate = 25;
        dto.Motd.Notifications[0].HeaderText = "News";
        api.SaveAll(dto);

        Settings.LoadSettings(false);
        // Blank notification blocks are not kept; the editor pads them again to four.
        Assert.Single(Settings.Instance.MOTD.Notifications);
        var again = api.GetAll();
        Assert.Equal(4711, again.Server.HttpsPort);
        Assert.Equal("321", again.World.NukeTimer);
        Assert.Equal(10f, again.World.HungerThirstRate);
        Assert.Equal("News", again.Motd.Notifications[0].HeaderText);
    }

    [Fact]
    public void RejectedSaveWritesNothingAndCancelDiscardsTheChanges()
    {
        var file = HostingTestEnv.FreshSettings();
        // What Program.Main picks at start, after the load.
        (Settings.Instance.LocalHttpPort, Settings.Instance.ExternalIP) = (48159, "127.0.0.1");
        var api = new SettingsApi();
        var before = File.ReadAllText(file);
        var dto = api.GetAll();

        dto.Server.HttpsPort = 5000;
        dto.Server.ManagementPort = 5000;
        Assert.Throws<ArgumentException>(() => api.SaveAll(dto));
        Assert.Equal(before, File.ReadAllText(file));

        api.Cancel();
        Assert.NotEqual(5000, Settings.Instance.HttpsPort);
        Assert.Equal((48159, "127.0.0.1"), (Settings.Instance.LocalHttpPort, Settings.Instance.ExternalIP));

        // A game language that the game folder doesn't hold is refused before anything changes.
        dto = api.GetAll();
        dto.General.GameLanguage = "xx";
        dto.General.Difficulty = 3;
        Assert.Throws<ArgumentException>(() => api.SaveAll(dto));
        Assert.NotEqual(3, (int)Settings.Instance.Difficulty);
    }

    [Fact]
    public void SeasonRewardsAreNormalizedWhenSaved()
    {
        HostingTestEnv.FreshSettings();
        var api = new SettingsApi();
        var dto = api.GetAll();
        dto.Seasons.SeasonNumber = 7;
        dto.Seasons.Rewards =
        [
            new SeasonRewardDto { SeasonNumber = 5, Rank = 3, FormId = " 0x1a2b ", Quantity = 0 },
            new SeasonRewardDto { SeasonNumber = 1, Rank = 4, FormId = "f", Name = "Caps", Quantity = 50, IsCurrency = true },
            new SeasonRewardDto { SeasonNumber = 2, Rank = 5, FormId = "  " },
        ];
        api.SaveAll(dto);

        Assert.Equal(2, Settings.Instance.SeasonNumber);
        var rewards = Settings.Instance.SeasonRewards;
        Assert.Equal(2, rewards.Count);
        Assert.Equal(("00001A2B", "00001A2B", 0, 1, SeasonRewardType.Item),
            (rewards[0].FormId, rewards[0].Name, rewards[0].SeasonNumber, rewards[0].Quantity, rewards[0].Type));
        Assert.Equal(("0000000F", "Caps", 1, 50, SeasonRewardType.Currency),
            (rewards[1].FormId, rewards[1].Name, rewards[1].SeasonNumber, rewards[1].Quantity, rewards[1].Type));
    }

    [Fact]
    public void AccountsAreCreatedEditedAndDeletedFromThePanel()
    {
        HostingTestEnv.FreshSettings();
        var api = new SettingsApi();
        var name = "panel" + Guid.NewGuid().ToString("N")[..8];

        api.CreateAccount(name, "first-password", "Panel User", "player", false);
        var account = HostingTestEnv.Wire(api.GetAccounts()).EnumerateArray().Single(a => a.GetProperty("username").GetString() == name);
        var id = account.GetProperty("id").GetUInt32();
        Assert.False(account.GetProperty("online").GetBoolean());

        api.UpdateAccountFields(id, name, "Renamed User", "player", false);
        var info = HostingTestEnv.Wire(api.GetAccountInfo(id));
        Assert.True(info.GetProperty("found").GetBoolean());
        Assert.Equal("Renamed User", info.GetProperty("displayName").GetString());
        Assert.Throws<ArgumentException>(() => api.ResetPassword(id, ""));
        Assert.Throws<InvalidOperationException>(() => api.CreateAccount(name, "x", "Twin", "player", false));

        api.DeleteAccount(id);
        Assert.False(HostingTestEnv.Wire(api.GetAccountInfo(id)).GetProperty("found").GetBoolean());
    }

    [Fact]
    public void ManagementUrlFollowsTheSavedManagementSetting()
    {
        HostingTestEnv.FreshSettings();
        var api = new SettingsApi();
        using var management = new ManagementHost();
        Assert.Throws<InvalidOperationException>(() => api.GetManagementUrl());

        var port = HostingTestEnv.FreePort();
        var dto = api.GetAll();
        dto.Server.ManagementEnabled = true;
        dto.Server.ManagementPort = port;
        dto.Server.WebApiKey = api.GenerateApiKey();
        api.SaveAll(dto);
        Assert.Equal($"https://localhost:{port}/", api.GetManagementUrl());
        Settings.LoadSettings(false);
        Assert.Matches("^[0-9A-F]{64}$", Settings.Instance.WebAPIKey);

        dto.Server.ManagementEnabled = false;
        api.SaveAll(dto);
        Assert.Throws<InvalidOperationException>(() => api.GetManagementUrl());
    }

    [Fact]
    public void FormLookupWithoutLoadedGameData()
    {
        HostingTestEnv.FreshSettings();
        var api = new SettingsApi();

        // A FormID that no loaded source knows is still offered, marked unverified.
        var typed = HostingTestEnv.Wire(api.LookupForm("0x0000000F"));
        Assert.False(typed.GetProperty("found").GetBoolean());
        Assert.True(typed.GetProperty("unverified").GetBoolean());
        Assert.Equal("0000000F", typed.GetProperty("formIdHex").GetString());

        var word = HostingTestEnv.Wire(api.LookupForm("NotAnEditorId"));
        Assert.False(word.GetProperty("found").GetBoolean());
        Assert.False(word.GetProperty("unverified").GetBoolean());
    }
}
