using System.Collections.Concurrent;
using System.Numerics;
using System.Reflection;
using GameDataStub;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Papyrus.Enums;
using Server76.Logic.QuestsContainer;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Babylon;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using static Server76.Logic.ESM.SubSignatures.CTDA;

namespace Server76.Logic.Tests;

/// <summary>An event quest's index, wrong-password delays, a bot perk condition, levelled items and a spawn without base data.</summary>
[Collection("World")]
public class LogicFindsTests(WorldFixture fixture)
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public void UraniumFeverTakesTheIndexOfItsOwnQuest()
    {
        // The stand-in data has no such quest: its form is given an index for this case.
        var index = (List<uint>)typeof(ESMDataService).GetProperty("QUSTIndex", Any).GetValue(fixture.World.DataService);
        index.Add(0x000364D0);
        try
        {
            var quest = new MTNS06_Uranium();
            quest.Init();
            Assert.Equal((Quests)fixture.World.DataService.GetQUSTIndex(0x000364D0), quest.questIndex);
        }
        finally
        {
            index.Remove(0x000364D0);
        }
    }

    [Fact]
    public void WrongPasswordDelayStaysBoundedAfterManyAttempts()
    {
        var accounts = ServiceHost.GetService<AccountService>(false);
        accounts.CreateAccount("delayed", "right", "Delayed");
        uint id = accounts.GetAccountByUsername("delayed").Id;
        // The delay an account reaches after about two dozen wrong passwords.
        accounts.InvalidLoginDelay[id] = 1 << 22;
        var login = Task.Run(() => accounts.Login("delayed", "wrong"));
        Assert.False(login.Wait(300));
        Assert.InRange(accounts.InvalidLoginDelay[id], 1, 8);
    }

    [Fact]
    public void EssentialConditionReadsTheEssentialFlagOfALivingActor()
    {
        var actor = fixture.World.ActorManager.GetActor(Forms.NpcRef);
        var essential = typeof(Actor).GetProperty("Essential");
        essential.SetValue(actor, true);
        try
        {
            var condition = new ConditionsStruct { Function = (int)PapyrusFunctionIndex.IsEssential, Comparisonvalue = 1 };
            Assert.True((bool)typeof(BabylonBotPerks).GetMethod("Conditions", Any)
                .Invoke(new BabylonBotPerks(actor), [new[] { condition }, null]));
        }
        finally
        {
            essential.SetValue(actor, false);
        }
    }

    /// <summary>What the decider gives from a list of one entry with this reference and base data.</summary>
    uint FromOneEntryList(uint reference, LvliDataStruct basedata)
    {
        const uint list = 0x00F76FF0;
        var cache = (ConcurrentDictionary<uint, TESForm>)typeof(ESMService).GetField("rawTypedCache", Any).GetValue(fixture.World.ESM);
        var lvli = new LVLI { Signature = "LVLI", FormID = list };
        var entry = new LeveleditemlistentriesStruct { Basedata = basedata };
        typeof(LeveleditemlistentriesStruct).GetProperty("Reference").SetValue(entry, reference);
        lvli.Leveleditemlistentries.Add(entry);
        cache[list] = lvli;
        try
        {
            return fixture.World.LVLIDecider.GetObject(null, list);
        }
        finally
        {
            cache.TryRemove(list, out _);
        }
    }

    [Fact]
    public void LevelledListEntryNamingAnItemGivesTheItem() =>
        Assert.Equal(Forms.Weapon, FromOneEntryList(Forms.Weapon, new LvliDataStruct { Reference = Forms.Weapon, Count = 1 }));

    [Fact]
    public void LevelledListEntryWithoutReferenceOrBaseDataGivesNothing() =>
        Assert.Equal(0u, FromOneEntryList(0, null));

    [Fact]
    public void LevelledListEntryNamingAFormOutsideTheDataGivesThatForm() =>
        Assert.Equal(0x00F76FF1u, FromOneEntryList(0x00F76FF1, null));

    [Fact]
    public void NpcWithoutBaseDataStillSpawns()
    {
        var world = fixture.World;
        var actor = world.CreateSpawn(world.PoolService.GetFreeID(PoolTypes.NPC), 0, false, new Vector3(-30000, -30000, 0), "No Record", NPCs.NPC_000000D7_Protectron_Garvey);
        Assert.NotNull(actor);
        world.DespawnActor(actor);
    }
}

/// <summary>A server whose data holds levelled item lists nesting other lists, added by a mod.</summary>
public class NestedLevelledListTests
{
    [Fact]
    public void NestedListGivesItsItemAndAListThatFailsToLoadGivesNothing()
    {
        // LVLO entries of the usual twelve bytes: level, reference, count. The mod's records take
        // the plugin's slot 01; the last list's COED before any entry fails its parse.
        const string lists = """
            { "Records": [
              { "Signature": "LVLI", "FormId": "000801", "Fields": [ { "Sig": "LVLO", "Hex": "0100 0000 02080001 0100 0000" } ] },
              { "Signature": "LVLI", "FormId": "000802", "Fields": [ { "Sig": "LVLO", "Hex": "0100 0000 3060F700 0100 0000" } ] },
              { "Signature": "LVLI", "FormId": "000803", "Fields": [ { "Sig": "LVLO", "Hex": "0100 0000 04080001 0100 0000" } ] },
              { "Signature": "LVLI", "FormId": "000804", "Fields": [ { "Sig": "COED", "Hex": "000000000000000000000000" } ] } ] }
            """;
        string mods = Path.Combine(TestServer.NewDir("serverdata"), "Mods");
        ModFileTests.AddMod(mods, "Lists", new { ModName = "Lists", EsmDefinitions = new[] { "esm.json" } }, ("esm.json", System.Text.Encoding.UTF8.GetBytes(lists)));
        ModFileTests.Enable(mods, "Lists");
        using var server = new TestServer(Path.GetDirectoryName(mods));
        var world = ServiceHost.GetService<WorldStateService>(false);

        Assert.Equal(Forms.Weapon, world.LVLIDecider.GetObject(null, 0x01000801));
        Assert.Equal(0u, world.LVLIDecider.GetObject(null, 0x01000803));
    }
}
