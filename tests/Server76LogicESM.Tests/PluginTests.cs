using System.IO.Compression;
using System.Text;
using Server76.Logic.ESM.Raw;
using Server76.Logic.ESM.Signatures;

namespace Server76LogicESM.Tests;

/// <summary>Plugins made with the project's own PluginWriter, read back through every reader.</summary>
public class PluginTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("esm").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    internal static byte[] Z(string s) => Encoding.ASCII.GetBytes(s + "\0");

    internal static byte[] Fields(params (string Tag, byte[] Data)[] fields)
        => PluginWriter.PatchRecordFields(null, fields.ToDictionary(f => f.Tag, f => f.Data));

    /// <summary>A record body as stored with the compression flag: its size, then the zlib stream.</summary>
    internal static byte[] Pack(byte[] body)
    {
        using var ms = new MemoryStream();
        ms.Write(BitConverter.GetBytes(body.Length));
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(body);
        return ms.ToArray();
    }

    internal static PluginWriter Writer(params (string Sig, byte[] Body, uint Flags)[] records)
    {
        var w = new PluginWriter();
        w.Masters.Add(("SeventySix.esm", 0));
        foreach (var r in records) w.NewRecords.Add(new PluginWriter.NewRecord { Signature = r.Sig, Body = r.Body, Flags = r.Flags });
        return w;
    }

    [Fact]
    public void AttackEventsBindToTheFirstIdlePlayingThemWhateverTheCase()
    {
        static byte[] F(string tag, byte[] d) => [.. Encoding.ASCII.GetBytes(tag), .. BitConverter.GetBytes((ushort)d.Length), .. d];
        var w = Writer(("IDLE", Fields(("EDID", Z("IdleA")), ("ENAM", Z("attackRight")), ("DNAM", Z("Graph.hkx"))), 0),
                       ("IDLE", Fields(("EDID", Z("IdleB")), ("ENAM", Z("AttackRight"))), 0),
                       ("RACE", [.. F("EDID", Z("R")), .. F("ATKD", new byte[28]), .. F("ATKE", Z("AttackRight")),
                                 .. F("ATKD", new byte[28]), .. F("ATKE", Z("ATTACKRIGHT")), .. F("ATKD", new byte[28]), .. F("ATKE", Z("Bash"))], 0));
        string path = Path.Combine(_dir, "Attacks.esp");
        w.Save(path);
        var index = new EsmIndex(new EsmReader(File.ReadAllBytes(path), path));

        var plan = index.GetForm(w.NewRecords[2].AssignedFormId).GetAttackBehavior(index);

        Assert.Equal(3, plan.Attacks.Count);
        Assert.All(plan.Attacks.Take(2), a => Assert.Equal(w.NewRecords[0].AssignedFormId, a.Binding.IdleFormId));
        Assert.Equal("Graph.hkx", plan.Attacks[1].Binding.BehaviorGraph);
        Assert.Null(plan.Attacks[2].Binding);
    }

    [Fact]
    public void WrittenPluginReadsBackThroughReaderIndexCacheAndLoadOrder()
    {
        var w = Writer(("GLOB", Fields(("EDID", Z("TestGlobal")), ("FLTV", BitConverter.GetBytes(2.5f))), 0),
                       ("KYWD", Pack(Fields(("EDID", Z("HandPacked")))), EsmSig.RecordFlagCompressed));
        string path = Path.Combine(_dir, "Test.esp");
        w.Save(path);
        uint glob = w.NewRecords[0].AssignedFormId, kywd = w.NewRecords[1].AssignedFormId;

        var reader = new EsmReader(File.ReadAllBytes(path), path);
        var index = new EsmIndex(reader);
        Assert.Equal("SeventySix.esm", Assert.Single(reader.Header.Masters));
        Assert.Equal(0x01000800u, glob);
        Assert.Equal("TestGlobal", index.GetForm(glob).EditorId);
        Assert.Equal(2.5f, index.GetForm(glob).GetFloat("FLTV"));
        var packed = index.ByFormId(kywd);
        Assert.True(packed.Compressed);
        Assert.Equal("HandPacked", index.GetForm(kywd).GetString("EDID"));

        var cache = new EsmCache(1 << 20);
        Assert.Same(cache.GetOrLoad(path).Roots, cache.GetOrLoad(path).Roots);
        Assert.Equal("TestGlobal", cache.GetIndex(path).GetForm(glob).EditorId);

        var plugin = Assert.Single(EsmLoadOrder.Discover(_dir, false));
        Assert.Equal("Test.esp", plugin.Name);
        Assert.False(plugin.IsMaster);
        Assert.Equal(2u, plugin.Header.NumRecords);
    }

    [Fact]
    public void MergedPluginsKeepBothRecordsAndRenumberingRewritesReferences()
    {
        var a = Writer(("GLOB", Fields(("EDID", Z("First"))), 0));
        var b = Writer(("GLOB", Fields(("EDID", Z("Second"))), 0));
        b.FirstObjectId = 0x900;
        byte[] merged = PluginMerger.Merge(a.Build(), b.Build());
        uint first = a.NewRecords[0].AssignedFormId, second = b.NewRecords[0].AssignedFormId;
        var index = new EsmIndex(new EsmReader(merged));
        Assert.Equal("First", index.GetForm(first).EditorId);
        Assert.Equal("Second", index.GetForm(second).EditorId);

        // References inside fields are rewritten, also in a compressed record, which is then
        // written uncompressed; record headers keep their own ids.
        var c = Writer(("GLOB", Fields(("EDID", Z("Other"))), 0),
                       ("FLST", Pack(Fields(("LNAM", BitConverter.GetBytes(0x0000ABCDu).Concat(BitConverter.GetBytes(1u)).ToArray()))), EsmSig.RecordFlagCompressed));
        Assert.Null(PluginFormIdReplacer.Replace(c.Build(), 0x0000ABCDu, 0x0000DCBAu, true).Output);
        var result = PluginFormIdReplacer.Replace(c.Build(), 0x0000ABCDu, 0x0000DCBAu, false);
        Assert.Equal((1, 1), (result.RecordsAffected, result.Occurrences));
        var list = new EsmIndex(new EsmReader(result.Output)).GetForm(c.NewRecords[1].AssignedFormId);
        Assert.False(list.IsCompressed);
        var ids = list.Field("LNAM");
        Assert.Equal((0x0000DCBAu, 1u), (BitConverter.ToUInt32(ids, 0), BitConverter.ToUInt32(ids, 4)));
    }

    [Fact]
    public void PluginWithoutMasterIsRefusedUnlessItIsAMaster()
    {
        var w = new PluginWriter();
        w.NewRecords.Add(new PluginWriter.NewRecord { Signature = "GLOB", Body = Fields(("EDID", Z("X"))) });
        Assert.Throws<InvalidOperationException>(() => w.Build());

        // A base master declares none; its own records take master index 0.
        w.IsMasterFlag = true;
        var reader = new EsmReader(w.Build());
        Assert.Empty(reader.Header.Masters);
        Assert.Equal(0x00000800u, w.NewRecords[0].AssignedFormId);
        Assert.Equal("X", new EsmIndex(reader).GetForm(0x00000800u).EditorId);
    }

    [Fact]
    public void ExplicitLoadOrderNeedsTheDataFolder()
    {
        Assert.Empty(EsmLoadOrder.Discover(Path.Combine(_dir, "missing"), false));
        Assert.Throws<DirectoryNotFoundException>(() => EsmLoadOrder.Discover(Path.Combine(_dir, "missing"), false, selectedFiles: new[] { "Test.esp" }));
    }

    [Fact]
    public void TypedRecordLoadsFromPatchedBody()
    {
        byte[] body = PluginWriter.PatchRecordFields(Fields(("EDID", Z("Old")), ("FLTV", BitConverter.GetBytes(1f))),
            new Dictionary<string, byte[]> { ["EDID"] = Z("Patched"), ["NTWK"] = Array.Empty<byte>() });
        // The same steps the server takes from a raw record to its typed form.
        var glob = new GLOB { Signature = "GLOB", ByteData = body, Length = (uint)body.Length };
        glob.Load();
        Assert.Equal("Patched", glob.EditorId);
        Assert.Equal(1f, glob.Fltv);
        Assert.True(glob.Networkmarker);
    }

    [Fact]
    public void TypedRecordReadsCompressedRecordFromItsHeader()
    {
        var w = Writer(("GLOB", Pack(Fields(("EDID", Z("Packed")), ("FLTV", BitConverter.GetBytes(4f)))), EsmSig.RecordFlagCompressed));
        var node = new EsmIndex(new EsmReader(w.Build())).ByFormId(0x01000800u);
        using var reader = new BinaryReader(new MemoryStream(w.Build()));
        reader.BaseStream.Position = node.DataOffset - 20;
        var glob = new GLOB("GLOB", reader, 0);
        glob.Load();
        Assert.Equal("Packed", glob.EditorId);
        Assert.Equal(4f, glob.Fltv);
    }

    [Fact]
    public void QuestSceneWithEachActionTypeReadsBackThroughTheSceneReader()
    {
        // As the quest builder saves: the quest, then its scene, one action of each type.
        var w = Writer(("QUST", PluginWriter.BuildQuestBody("MyQuest", "My Quest", new PluginWriter.QuestStage[0],
            new PluginWriter.QuestObjective[0], new PluginWriter.QuestAlias[0]), 0));
        var actions = new[]
        {
            PluginWriter.SceneAction.Dialogue(0, 0, 0, 0x01000900u, 0),
            PluginWriter.SceneAction.Package(0, 0, 1, 0x0000ABCDu),
            PluginWriter.SceneAction.Timer(-1, 1, 1, 2f, 5f, 20),
            PluginWriter.SceneAction.PlayerDialogue(0, 1, 2, new[] { (2u, 1), (1u, -1) }, 3),
            PluginWriter.SceneAction.Radio(0, 2, 2, @"Sound\Radio\Song.wav"),
        };
        for (int i = 0; i < actions.Length; i++) actions[i].Name = "Action" + i;
        w.NewRecords.Add(new PluginWriter.NewRecord { Signature = "SCEN",
            Body = PluginWriter.BuildSceneBody("MyScene", 0x01000800u, 3, new[] { "A", "B", "C" }, new[] { 0u }, actions) });
        var index = new EsmIndex(new EsmReader(w.Build()));
        byte[] body = index.ByFormId(w.NewRecords[1].AssignedFormId).GetData();
        var scene = new SCEN { Signature = "SCEN", ByteData = body, Length = (uint)body.Length };
        scene.Load();

        Assert.Equal("MyQuest", index.GetForm(scene.Parentquest).EditorId);
        Assert.Equal(3, scene.PhaseList.Count);
        Assert.Equal(new[] { "Action0", "Action1", "Action2", "Action3", "Action4" }, scene.Actions.Select(a => a.Name));
        Assert.Equal(new uint[] { 0, 1, 2, 3, 4 }, scene.Actions.Select(a => a.Index));
        Assert.Equal(0x01000900u, scene.Actions[0].DialogueActionPayload.Topic);
        Assert.Equal(0x0002_8000u, (uint)scene.Actions[0].Flags);
        Assert.Equal(0x0000ABCDu, Assert.Single(scene.Actions[1].PackageActionPayload.Packages));
        var timer = scene.Actions[2];
        Assert.Equal((-1, 1u, 1u), (timer.ActorId, timer.StartPhase, timer.EndPhase));
        Assert.Equal((2f, 5f, (short)20), (timer.TimerActionPayload.MinSeconds, timer.TimerActionPayload.MaxSeconds, timer.TimerActionPayload.ParentQuestStage));
        var player = scene.Actions[3].PlayerDialogueActionPayload;
        Assert.Equal(3, player.DialogueTargetActor);
        Assert.Equal(new[] { (2u, 1u), (1u, uint.MaxValue) }, player.Choices.Select(c => (c.Exit, c.Choice)));
        var radio = scene.Actions[4];
        Assert.Equal((2u, 2u), (radio.StartPhase, radio.EndPhase));
        Assert.Equal(@"Sound\Radio\Song.wav", radio.RadioActionPayload.AudioModelPath);
    }

    [Fact]
    public void GroupSkipsARecordOfAnUnhandledSignature()
    {
        // A top-level group holding a record of a signature no case handles, then a GLOB.
        byte[] body = Fields(("EDID", Z("Ab")));
        byte[] Rec(string sig, uint id) => [.. Encoding.ASCII.GetBytes(sig), .. BitConverter.GetBytes(body.Length), .. new byte[4], .. BitConverter.GetBytes(id), .. new byte[8], .. body];
        byte[] data = [.. Rec("ZZZZ", 1), .. Rec("GLOB", 2)];
        using var reader = new BinaryReader(new MemoryStream([.. BitConverter.GetBytes(24 + data.Length), .. Encoding.ASCII.GetBytes("GLOB"), .. new byte[12], .. data]));
        var forms = new Dictionary<uint, Server76.Logic.ESM.ESMProcessor.TESForm>();
        new Server76.Logic.ESM.ESMProcessor.RecordGroup("GRUP", reader).ProcessGrupRecords(forms, new List<uint>());
        Assert.IsType<GLOB>(forms[2]);
    }

    [Fact]
    public void InteriorCellIsWrittenInsideItsBlockAndSubBlock()
    {
        var w = Writer();
        w.CreateNewCell = true;
        var cell = new EsmReader(w.Build()).BuildTree().Single(n => n.IsGroup);
        var block = Assert.Single(cell.Children);
        var subBlock = Assert.Single(block.Children);
        Assert.Equal((2u, 3u), (block.GroupType, subBlock.GroupType));
        Assert.Equal(w.AssignedCellFormId, subBlock.Children[0].FormId);
    }

    [Fact]
    public void FieldReaderStopsAtTheEndOfItsField()
    {
        byte[] body = Fields(("EDID", Z("A")), ("FLTV", new byte[] { 1, 2 }));
        var glob = new GLOB { Signature = "GLOB", ByteData = body, Length = (uint)body.Length };
        Assert.Throws<EndOfStreamException>(() => glob.Load());
    }
}
