using System.Text.Json;
using GameDataStub;
using Server76.Launcher.Bridge;
using Server76.Logic.ESM.Raw;
using Server76.Logic.Common;
using static Server76Launcher.Tests.HostingTestEnv;

namespace Server76Launcher.Tests;

/// <summary>
/// The tool routes (esm, ck, preview, modmenu, weapdesigner, devtools) driven the way the page
/// drives them, on a data folder the stand-in data tool writes for each test.
/// </summary>
public class ToolApiTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tools").FullName;
    private readonly string data;

    public ToolApiTests()
    {
        Settings.ConfigureFile(Path.Combine(dir, "Server76Settings.json"), false);
        Settings.LoadSettings(false);
        data = GameDataStub.Program.Write(dir);
        Settings.Instance.DataDirectory = data;
        Settings.Instance.ServerDataPath = Path.Combine(dir, "ServerData");
    }

    public void Dispose() => Directory.Delete(dir, true);

    private static string Error(JsonElement reply) => Result(reply).GetProperty("error").GetString();

    /// <summary>The tree node id the browser gives a record, found by its FormID.</summary>
    private static int NodeOf(PageClient page, string formId)
    {
        var found = Result(page.Call("esm.navigateToFormId", new { formIdHex = formId }));
        Assert.True(found.GetProperty("found").GetBoolean(), found.ToString());
        return found.GetProperty("nodeIds").EnumerateArray().Last().GetInt32();
    }

    [Fact]
    public void BrowserFindsRecordsByFormIdAndByEditorId()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        var plugins = Result(page.Call("esm.load")).GetProperty("plugins");
        // NW.esm stays out unless the server's mode asks for it.
        Assert.Equal(["SeventySix.esm"], plugins.EnumerateArray().Select(p => p.GetProperty("name").GetString()));

        var found = Result(page.Call("esm.search", new { text = " 0x00f76021 " }));
        int npc = found.GetProperty("nodeIds").EnumerateArray().Last().GetInt32();
        var record = Result(page.Call("esm.select", new { id = npc }));
        Assert.Equal("NPC_", record.GetProperty("signature").GetString());
        Assert.Contains(record.GetProperty("fields").EnumerateArray(), f => f.GetProperty("tag").GetString() == "RNAM" && f.GetProperty("isPointer").GetBoolean());

        var rows = Result(page.Call("ck.records", new { signature = "WEAP", filter = "rifle" })).GetProperty("rows");
        Assert.Equal("00F76030", Assert.Single(rows.EnumerateArray()).GetProperty("formId").GetString());

        var unknown = Result(page.Call("esm.navigateToFormId", new { formIdHex = "00ABCDEF" }));
        Assert.False(unknown.GetProperty("found").GetBoolean());
        Assert.Equal("FormID 0x00ABCDEF not found in any loaded plugin.", unknown.GetProperty("status").GetString());
        Assert.Equal("Enter a FormID in hex, e.g. 0058912D.", Result(page.Call("esm.search", new { text = "StubRifle" })).GetProperty("status").GetString());
    }

    [Fact]
    public void CellEditorMovesAReferenceIntoANewPluginTheBrowserReadsBack()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        int CellNode() => Result(page.Call("ck.cells", new { filter = "StubCell" })).GetProperty("rows")[0].GetProperty("id").GetInt32();

        Result(page.Call("ck.beginCellEdit", new { cellNodeId = CellNode() }));
        Result(page.Call("ck.loadCellRefs"));
        Result(page.Call("ck.moveRef", new { formId = "00F76080", x = 10, y = 20, z = 30, rotX = 0, rotY = 0, rotZ = 90, scale = 2 }));
        Result(page.Call("ck.setActiveConfig", new { masters = new[] { "SeventySix.esm" }, activeFile = "ToolTest" }));
        var saved = Result(page.Call("ck.savePlugin", new { fileName = "ignored" }));
        Assert.Equal(Path.Combine(data, "ToolTest.esp"), saved.GetProperty("path").GetString());
        Assert.Equal(1, saved.GetProperty("moved").GetInt32());

        // Reloaded, the browser lists the override in the new plugin, and the later plugin's copy wins.
        Result(page.Call("esm.reload"));
        var copies = Result(page.Call("ck.records", new { signature = "REFR", filter = "00F76080" })).GetProperty("rows");
        Assert.Equal(["SeventySix.esm", "ToolTest.esp"], copies.EnumerateArray().Select(r => r.GetProperty("plugin").GetString()));
        Result(page.Call("ck.beginCellEdit", new { cellNodeId = CellNode() }));
        var refs = Result(page.Call("ck.loadCellRefs")).GetProperty("existingRefs");
        var door = refs.EnumerateArray().Single(r => r.GetProperty("formId").GetString() == "00F76080");
        Assert.Equal("10, 20, 30", door.GetProperty("position").GetString());
        Assert.Equal(2f, door.GetProperty("scale").GetSingle());

        // A new record reports the FormID the writer gave it.
        var layer = Result(page.Call("ck.newLayer", new { editorId = "StubLayer", colorHex = "#FF8800" }));
        Result(page.Call("esm.reload"));
        var layers = Result(page.Call("ck.layers")).GetProperty("rows");
        Assert.Equal(layer.GetProperty("formId").GetString(), Assert.Single(layers.EnumerateArray()).GetProperty("formId").GetString());
    }

    [Fact]
    public void NewObjectWritesItsNameIntoThePluginsStrings()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        Result(page.Call("ck.setActiveConfig", new { masters = new[] { "SeventySix.esm" }, activeFile = "ToolTest" }));
        Assert.True(Result(page.Call("ck.newObject", new { templateNodeId = NodeOf(page, "00F76030"), editorId = "NewRifle", edit = new { name = "New Rifle" } })).GetProperty("ok").GetBoolean());
        var strings = StringsTable.Read(Path.Combine(data, "Strings", "ToolTest_en.STRINGS"), false);
        Assert.Equal("New Rifle", Assert.Single(strings.Entries).Value);
    }

    [Fact]
    public void QuestFragmentsWithoutTheirOwnScriptNameBelongToTheQuestsFragmentScript()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        int quest = NodeOf(page, "00F76055");
        var script = Assert.Single(Result(page.Call("ck.questFragmentSources", new { questNodeId = quest })).GetProperty("scripts").EnumerateArray());
        Assert.Equal(GameDataStub.Program.SourceScript, script.GetProperty("scriptName").GetString());
        var document = script.GetProperty("document");
        var saved = Result(page.Call("ck.saveQuestFragmentSource", new { questNodeId = quest, scriptName = GameDataStub.Program.SourceScript,
            source = document.GetProperty("source").GetString(), version = document.GetProperty("version").GetString() }));
        Assert.Equal(document.GetProperty("version").GetString(), saved.GetProperty("document").GetProperty("version").GetString());
    }

    [Fact]
    public void SavingAFragmentScriptLeavesAShorterScriptItsNameEndsWith()
    {
        File.WriteAllText(Path.Combine(dir, "QF_Foo.psc"), "ScriptName QF_Foo\n");
        var saved = new PapyrusSourceDocuments([dir]).Save("Fragments:Quests:MyQF_Foo", "ScriptName Fragments:Quests:MyQF_Foo\n", "", []);
        Assert.NotEqual(Path.Combine(dir, "QF_Foo.psc"), saved.Path);
        Assert.Equal("ScriptName QF_Foo\n", File.ReadAllText(Path.Combine(dir, "QF_Foo.psc")));
    }

    [Fact]
    public void CellEditorRefusesWhatItCannotSafelyWrite()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        Assert.Equal("Begin a cell edit first.", Error(page.Call("ck.savePlugin", new { fileName = "X" })));
        Assert.Equal("Select a CELL record to edit.", Error(page.Call("ck.beginCellEdit", new { cellNodeId = NodeOf(page, "00F76021") })));

        Result(page.Call("ck.beginCellEdit", new { cellNodeId = NodeOf(page, "00F76001") }));
        Assert.Equal("Unknown ref. Load existing refs first.", Error(page.Call("ck.moveRef", new { formId = "00F76080", scale = 1 })));
        Assert.Equal("Place an object, move an existing one, or create a new cell before saving.", Error(page.Call("ck.savePlugin", new { fileName = "X" })));

        // A plugin the builder didn't write is never an active file, and the base master must be there.
        Assert.Contains("was not created by the Mod Builder", Error(page.Call("ck.setActiveConfig", new { masters = Array.Empty<string>(), activeFile = "NW.esm" })));
        File.Move(Path.Combine(data, "SeventySix.esm"), Path.Combine(dir, "SeventySix.esm"));
        Assert.Equal("Master 'SeventySix.esm' not found in the data directory.", Error(page.Call("ck.setActiveConfig", new { masters = Array.Empty<string>(), activeFile = "New" })));
    }

    /// <summary>Every string of a reply, the browser's record tree included.</summary>
    private static IEnumerable<string> Texts(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().SelectMany(p => Texts(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().SelectMany(Texts),
        JsonValueKind.String => [e.GetString()],
        _ => [],
    };

    [Fact]
    public void QuestEditorAuthorsAQuestWithDialogueAndASceneTheBrowserReadsBack()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        Result(page.Call("ck.setActiveConfig", new { masters = new[] { "SeventySix.esm" }, activeFile = "QuestTest" }));
        Result(page.Call("ck.newQuest", new { editorId = "StubJob" }));
        Result(page.Call("ck.addQuestStage", new { index = 10, logEntry = "Met the settler" }));
        Result(page.Call("ck.addQuestObjective", new { index = 10, text = "Talk to the settler" }));
        Result(page.Call("ck.addQuestAlias", new { id = 0, name = "Settler" }));
        Result(page.Call("ck.addQuestScene", new { editorId = "StubScene" }));
        Result(page.Call("ck.addDialogTopic", new { editorId = "StubTopic", subtypeCode = "GREE" }));
        Result(page.Call("ck.addDialogLine", new { topicIndex = 0, text = "Hello there.", emotion = 3 }));
        Assert.Equal("Unknown topic.", Error(page.Call("ck.addDialogLine", new { topicIndex = 1, text = "Bye." })));
        Result(page.Call("ck.addDialogCondition", new { topicIndex = 0, lineIndex = 0, function = 72, comparison = 1, param1 = "00F76021" }));
        string fuz = Path.Combine(dir, "hello.fuz");
        File.WriteAllBytes(fuz, [1, 2, 3]);
        Result(page.Call("ck.setResponseAudio", new { topicIndex = 0, lineIndex = 0, audioPath = fuz, voiceType = "MaleEvenToned" }));
        Result(page.Call("ck.addSceneAction", new { sceneIndex = 0, name = "Greet", actorAliasId = 0, topicIndex = 0 }));
        Assert.Equal(1, Result(page.Call("ck.saveQuest")).GetProperty("voiceCount").GetInt32());

        // The new plugin's ids in order: QUST, SCEN, DIAL, then the DIAL's INFO.
        Result(page.Call("esm.reload"));
        string Record(string formId) => string.Join("\n", Texts(Result(page.Call("esm.select", new { id = NodeOf(page, formId) }))));
        string quest = Record("01000800"), scene = Record("01000801"), topic = Record("01000802"), info = Record("01000803");
        Assert.Contains("Stage Index=10", quest);
        Assert.Contains("\"Met the settler\"", quest);
        Assert.Contains("\"Talk to the settler\"", quest);
        Assert.Contains("[Alias 0 \"Settler\"]", quest);
        Assert.Contains("\"StubScene\"", scene);
        Assert.Contains("0x01000802 (StubTopic)", scene);
        Assert.Contains("\"GREE\"", topic);
        Assert.Contains("0x01000800 (StubJob)", topic);
        Assert.Contains("0x01000802 (StubTopic)", info);
        Assert.Contains("\"Hello there.\"", info);
        Assert.Contains("Function=GetIsID", info);
        Assert.Contains("03 00 00 00 01", info);
    }

    [Fact]
    public void RemovingATopicKeepsSceneActionsOnTheTopicsTheyNamed()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        Result(page.Call("ck.setActiveConfig", new { masters = new[] { "SeventySix.esm" }, activeFile = "QuestTest" }));
        Result(page.Call("ck.newQuest", new { editorId = "StubJob" }));
        Result(page.Call("ck.addQuestScene", new { editorId = "StubScene" }));
        Result(page.Call("ck.addDialogTopic", new { editorId = "FirstTopic" }));
        Result(page.Call("ck.addDialogTopic", new { editorId = "SecondTopic" }));
        Result(page.Call("ck.addSceneAction", new { sceneIndex = 0, name = "Greet", actorAliasId = 0, topicIndex = 1 }));
        var quest = Result(page.Call("ck.removeDialogTopic", new { topicIndex = 0 }));
        Assert.Equal(0, quest.GetProperty("scenes")[0].GetProperty("actions")[0].GetProperty("topicIndex").GetInt32());
    }

    [Fact]
    public void PreviewResolvesAnNpcAndRebuildsScriptsWithoutAWindow()
    {
        using var page = new PageClient(() => new BridgeHost().Run());
        Result(page.Call("esm.load"));
        int npc = NodeOf(page, "00F76021");

        var view = Result(page.Call("preview.openNpc", new { nodeId = npc }));
        Assert.Contains("\"StubSettler\"", view.GetProperty("model").GetProperty("summary").GetString());
        Assert.Contains("Race: RACE 0x00F76020", view.GetProperty("model").GetProperty("summary").GetString());
        Assert.Equal("Model not loaded.", Error(page.Call("preview.npcNifDetails", new { path = "meshes\\none.nif" })));

        var vmad = Result(page.Call("preview.generateVmad", new { nodeId = NodeOf(page, "00F76012") })).GetProperty("result");
        var source = Assert.Single(vmad.GetProperty("sources").EnumerateArray());
        Assert.StartsWith("ScriptName DefaultRefEnableLinkedRefOnActivate", source.GetProperty("sourceText").GetString());
        Assert.Contains("Keyword Property LinkKeyword Auto", source.GetProperty("sourceText").GetString());

        Assert.Equal("Select a CELL record first.", Error(page.Call("preview.openCell", new { nodeId = npc })));
        Assert.Equal("Form has no VMAD field.", Error(page.Call("preview.generateVmad", new { nodeId = npc })));
    }

    [Fact]
    public void CellPreviewDrawsAnOverriddenReferenceOnceWhereTheLaterPluginPutsIt()
    {
        // A later plugin, written with the project's PluginWriter, moves the cell's door.
        var writer = new PluginWriter
        {
            WorldFormId = Forms.World, WorldData = PluginWriter.BuildWorldspaceBody("StubWorld", null), CellFormId = Forms.Cell,
            CellData = PluginWriter.PatchRecordFields(null, new Dictionary<string, byte[]> { ["DATA"] = new byte[2], ["XCLC"] = new byte[12] }),
        };
        writer.Masters.Add(("SeventySix.esm", (ulong)new FileInfo(Path.Combine(data, "SeventySix.esm")).Length));
        writer.Overrides.Add(new PluginWriter.OverrideRef
        {
            FormId = Forms.DoorRef,
            Body = PluginWriter.PatchRecordFields(null, new Dictionary<string, byte[]> { ["NAME"] = BitConverter.GetBytes(Forms.Door), ["DATA"] = [.. BitConverter.GetBytes(10f), .. new byte[20]] }),
        });
        writer.Save(Path.Combine(data, "Override.esp"));

        // The plan preview.openCell lists and draws (the route then opens the 3D window, which needs a display).
        var plan = CellVisualPlanBuilder.Build(Forms.Cell, data, null);
        Assert.Equal(16, plan.Objects.Count);
        Assert.Equal(10f, Assert.Single(plan.Objects, o => o.ReferenceFormId == Forms.DoorRef).Position.X);
    }
}
