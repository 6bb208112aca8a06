using System.Text;
using Server76.Logic.ESM;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.SubSignatures;
using SharpBSABA2.BA2Util;

namespace Server76LogicESM.Tests;

/// <summary>Script data, strings tables and archives, written and read back.</summary>
public class DataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("esmdata").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] QuestVmad() => PluginWriter.BuildQuestVmad("MyQuestScript",
        new[] { new PluginWriter.VmadObjectProp { Name = "Target", FormId = 0x0100ABCD, Alias = 3 } },
        "Fragments:Quests:QF_MyQuest", new[] { new PluginWriter.VmadQuestFragment { Stage = 10, FunctionName = "Fragment_Stage_0010" } });

    [Fact]
    public void QuestVmadReadsBackThroughBothParsers()
    {
        byte[] data = QuestVmad();
        var doc = VmadParser.Parse("QUST", data);
        Assert.False(doc.IsPartial);
        // The fragment block's own script entry follows the quest's script.
        Assert.Equal(new[] { "MyQuestScript", "Fragments:Quests:QF_MyQuest" }, doc.Scripts.Select(s => s.Name));
        var target = Assert.IsType<VmadObject>(Assert.Single(doc.Scripts[0].Properties).Value.Value);
        Assert.Equal((0x0100ABCDu, (short)3), (target.FormId, target.Alias));
        var fragment = Assert.Single(doc.Fragments);
        Assert.Equal((10u, "Fragment_Stage_0010"), (fragment.Stage, fragment.FunctionName));

        var vmad = new FieldData("VMAD", data.Length, data, "QUST").ReadVMAD();
        var typed = Assert.Single(vmad.Scripts[0].Properties);
        Assert.Equal(VMADType.Object, typed.Propertytype);
        Assert.Equal(0x0100ABCDu, typed.Data.ObjectData.FormID);
    }

    [Fact]
    public void ObjectScriptVmadReadsBackThroughTheParser()
    {
        byte[] data = PluginWriter.BuildScriptVmad("MySwitchScript",
            new[] { new PluginWriter.VmadObjectProp { Name = "LinkKeyword", FormId = 0x0100ABCD } });
        var doc = VmadParser.Parse("ACTI", data);
        Assert.False(doc.IsPartial);
        var script = Assert.Single(doc.Scripts);
        Assert.Equal("MySwitchScript", script.Name);
        var target = Assert.IsType<VmadObject>(Assert.Single(script.Properties).Value.Value);
        Assert.Equal((0x0100ABCDu, (short)-1), (target.FormId, target.Alias));
    }

    [Fact]
    public void VmadWithUnknownValueTypeIsMarkedPartial()
    {
        byte[] data = QuestVmad();
        int typeAt = 2 + 2 + 2 + 2 + "MyQuestScript".Length + 1 + 2 + 2 + "Target".Length;
        data[typeAt] = 9;
        Assert.True(VmadParser.Parse("QUST", data).IsPartial);
    }

    [Fact]
    public void QuestScriptNamedByItsFragmentsGetsTheStageFunctions()
    {
        byte[] vmad = PluginWriter.BuildQuestVmad("MyQuestScript", null, "MyQuestScript",
            new[] { new PluginWriter.VmadQuestFragment { Stage = 20, FunctionName = "Fragment_Stage_0020_Item_00" } });
        var w = PluginTests.Writer(("QUST", PluginWriter.BuildQuestBody("MyQuest", null, new[] { new PluginWriter.QuestStage { Index = 20 } }, null, null, vmad), 0));
        string path = Path.Combine(_dir, "Quest.esp");
        w.Save(path);
        var form = new EsmIndex(new EsmReader(File.ReadAllBytes(path), path)).GetForm(w.NewRecords[0].AssignedFormId);
        var source = Assert.Single(PapyrusReconstructor.Reconstruct(form).Sources);
        Assert.Contains("Function Fragment_Stage_0020_Item_00()", source.SourceText);
    }

    [Fact]
    public void PluginStringsWriteTablesThatReadBack()
    {
        var strings = new PluginStrings(_dir, "Test.esp");
        uint name = strings.Add(PluginStrings.Strings, "Vault Door");
        uint desc = strings.Add(PluginStrings.DlStrings, "A heavy door.");
        Assert.Equal(3, strings.Flush().Count);
        Assert.Equal("Vault Door", StringsTable.Read(Path.Combine(_dir, "Strings", "Test_en.STRINGS"), false).Entries[name]);
        Assert.Equal("A heavy door.", StringsTable.Read(Path.Combine(_dir, "Strings", "Test_en.DLSTRINGS"), true).Entries[desc]);
        // A second instance hands out ids after the ones already written.
        Assert.True(new PluginStrings(_dir, "Test.esp").Add(PluginStrings.Strings, "x") > desc);
    }

    [Fact]
    public void ArchiveWrittenByWriterServesFilesAndStrings()
    {
        var table = new StringsTable(false);
        table.Entries[0x42] = "Nuka-Cola";
        byte[] mesh = Encoding.ASCII.GetBytes("mesh bytes");
        BA2Writer.Write(Path.Combine(_dir, "Test - Main.ba2"), new[]
        {
            new BA2WriteEntry("Strings\\seventysix_en.strings", table.Build()),
            new BA2WriteEntry("Meshes\\Props\\crate.nif", mesh),
        });

        var importer = new BA2Importer();
        var strings = importer.Start(_dir);
        Assert.Equal("Nuka-Cola", new BA2StringHelper(strings).GetString(0x42));
        Assert.Equal("", new BA2StringHelper(strings).GetString(0x43));
        Assert.Equal(mesh, importer.GetFile("meshes/props/CRATE.nif"));
        Assert.Empty(importer.GetFile("missing.nif"));
        var hashes = importer.StartHashReads(importer);
        Assert.Equal(2, hashes.Count);
        var entry = importer.GetFileInfo(hashes.Values.Single(x => x.Filename.EndsWith(".nif")), importer);
        Assert.Equal("Meshes\\Props\\crate.nif", entry.FullPath);
    }
}
