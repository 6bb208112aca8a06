using GameDataStub;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;

namespace GameData.Tests;

/// <summary>The data folder the stand-in writes, read back through part 004's readers.</summary>
public class DataFolderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gamedata").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WrittenFolderReadsBackThroughLoadOrderIndexAndArchive()
    {
        string data = Program.Write(_dir);

        var plugins = EsmLoadOrder.Discover(data, includeNuclearWinter: true);
        Assert.Equal(new[] { "SeventySix.esm", "NW.esm" }, plugins.Select(p => p.Name));
        Assert.True(plugins[0].Header.IsMaster && plugins[0].Header.Localized);
        Assert.Empty(plugins[0].Header.Masters);
        Assert.Equal("SeventySix.esm", Assert.Single(plugins[1].Header.Masters));

        var index = new EsmIndex(new EsmReader(plugins[0].Path));
        Assert.Equal(Program.QuestClass, index.ByFormId(Forms.Quest).EditorId);
        Assert.Equal(new[] { Forms.DoorRef, Forms.ContainerRef, Forms.ActivatorRef, Forms.NpcRef }.Concat(Forms.CampPlots).Append(Forms.Navmesh),
            index.CellChildren(Forms.Cell).Select(n => n.FormId));
        Assert.Equal(Forms.Activator, index.BaseObjectOf(index.ByFormId(Forms.ActivatorRef)));
        var vmad = VmadParser.Parse("ACTI", TESForm.Wrap(index.ByFormId(Forms.Activator)).Field("VMAD"));
        Assert.Equal(Program.ActivatorScript, Assert.Single(vmad.Scripts).Name);
        Assert.Equal(2, vmad.Scripts[0].Properties.Count);

        // Names are string ids that resolve through the tables inside the localization archive.
        var strings = new BA2StringHelper(new BA2Importer().Start(data));
        uint name = BitConverter.ToUInt32(TESForm.Wrap(index.ByFormId(Forms.Npc)).Field("FULL"));
        Assert.Equal("Stub Settler", strings.GetString(name));
    }

    [Fact]
    public void ChosenLoadOrderNeedsTheMasterFirst()
    {
        string data = Program.Write(_dir);
        Assert.Throws<InvalidDataException>(() => EsmLoadOrder.Discover(data, false, selectedFiles: new[] { "NW.esm", "SeventySix.esm" }));
        Assert.Equal(2, EsmLoadOrder.Discover(data, false, selectedFiles: new[] { "SeventySix.esm", "NW.esm" }).Count);
    }
}
