using System.Text.Json;
using Server76.Common;
using Server76.Logic.Data.Models;
using Server76.Logic.Data.Models.DBModels.SaveStateModels;
using Server76.Logic.Management;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;

namespace Server76.Logic.Tests;

/// <summary>An account exported with its character's save and imported over /s76/accounts/import.</summary>
public sealed class CoreAccountTests : IDisposable
{
    readonly TestServer server = new(configure: s => s.CreateAccountOnNonExist = true);
    readonly HttpClient http = TestServer.Client();

    public void Dispose() => server.Dispose();

    async Task<JsonElement> Import(AccountImportRequest request)
    {
        var response = await http.PostAsync(server.Https("/s76/accounts/import"),
            new StringContent(Json.Serialize(request), System.Text.Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task AnExportedAccountImportsWithItsCharacterUnderAFreeName()
    {
        Assert.Equal("Created", server.Server.SendCommand("server account create source pw user"));
        var accounts = ServiceHost.GetService<AccountService>();
        var data = ServiceHost.GetService<PlayerDataService>();
        var saves = ServiceHost.GetService<SaveStateService>();
        uint accountId = accounts.GetAccountByUsername("source").Id;
        var player = new Player { AccountId = accountId, Name = "Vault Dweller", Level = 5, IsComplete = true };
        data.Add(player);
        saves.SavePlayerObject(new SaveStateActorModel { AccountId = accountId, PlayerId = player.Id, Name = "Vault Dweller", Level = 5 });

        var imported = await Import(AccountExport.Build(accountId, [player.Id], "moved", "pw2", null));
        Assert.True(imported.GetProperty("Ok").GetBoolean(), imported.ToString());
        Assert.Equal("Vault Dweller", imported.GetProperty("Characters")[0].GetProperty("Name").GetString());
        var moved = accounts.GetAccountByUsername("moved");
        Assert.Equal(["Vault Dweller"], saves.GetPlayerSaves(moved.Id).Select(s => s.Name));
        Assert.NotNull(accounts.Login("moved", "pw2"));

        // The name is now taken: nothing is installed and a free variant is offered.
        var again = await Import(AccountExport.Build(accountId, [player.Id], "Moved", "pw2", null));
        Assert.Equal(AccountImport.CodeNameTaken, again.GetProperty("Code").GetString());
        Assert.Equal("Moved2", again.GetProperty("Suggestion").GetString());
        Assert.Single(accounts.GetAccounts(), a => a.Username.Equals("moved", StringComparison.OrdinalIgnoreCase));
    }
}
