// Stand-in for the game's data files (the master plugins and the localization archive), which
// can't be had here. This tool writes a small data folder with the project's own PluginWriter
// (part 004) and BA2 writer; every record below is invented here.
//   dotnet run --project stubs/GameData -- <output-folder>
// writes <output-folder>/Data/SeventySix.esm, NW.esm and "SeventySix - Localization.ba2".
using System.Numerics;
using System.Text;
using Server76.Logic.ESM.Raw;
using SharpBSABA2.BA2Util;

namespace GameDataStub;

/// <summary>
/// FormIDs of the records written. All lie in 0x00F76000-0x00F760FF, but for the worldspace, which
/// takes the FormID that ESMService's exterior-cell lookup names (AppalachiaWorldspace).
/// </summary>
public static class Forms
{
    public const uint World = 0x0025DA15;
    public const uint Cell = 0x00F76001, LinkKeyword = 0x00F76002;
    public const uint Door = 0x00F76010, Container = 0x00F76011, Activator = 0x00F76012;
    public const uint Race = 0x00F76020, Npc = 0x00F76021;
    public const uint Weapon = 0x00F76030, Armor = 0x00F76031;
    public const uint GlobalFloat = 0x00F76040, GlobalShort = 0x00F76041;
    public const uint Quest = 0x00F76050, QuestNode = 0x00F76051, Message = 0x00F76052;
    public const uint DoorRef = 0x00F76080, ContainerRef = 0x00F76081, ActivatorRef = 0x00F76082, NpcRef = 0x00F76083;
    /// <summary>Parent of the quest node: the root StoryManager walks when a player connects.</summary>
    public const uint PlayerConnectRoot = 0x0010D8E3;
    /// <summary>First id of the strings tables (string ids are not FormIDs).</summary>
    public const uint FirstString = 0x00F76100;
}

public static class Program
{
    /// <summary>A quest class of 007 (QuestsContainer); the quest record carries its name as EditorId.</summary>
    public const string QuestClass = "SF06_RespectTheDead";
    /// <summary>A Papyrus script class of 007 (Papyrus/Scripts), attached to the activator.</summary>
    public const string ActivatorScript = "DefaultRefEnableLinkedRefOnActivate";

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/GameData -- <output-folder>");
            return 1;
        }
        Console.WriteLine("Wrote " + Write(args[0]));
        return 0;
    }

    /// <summary>Writes the data folder under <paramref name="outputFolder"/> and returns its path.</summary>
    public static string Write(string outputFolder)
    {
        string data = Directory.CreateDirectory(Path.Combine(outputFolder, "Data")).FullName;
        var strings = new StringsTable(false);
        var dlStrings = new StringsTable(true);
        uint nextString = Forms.FirstString;
        byte[] Text(StringsTable table, string text)
        {
            table.Entries[nextString] = text;
            return U32(nextString++);
        }
        byte[] Name(string text) => Text(strings, text);

        var master = new PluginWriter { IsMasterFlag = true, Localized = true, Author = "GameData stand-in", Description = "Invented stand-in records" };
        void Add(string signature, uint formId, byte[] body) =>
            master.OverrideRecords.Add(new PluginWriter.OverrideRecord { Signature = signature, FormId = formId, Body = body });

        Add("KYWD", Forms.LinkKeyword, Fields(("EDID", Z("StubLinkKeyword"))));
        Add("RACE", Forms.Race, Fields(("EDID", Z("StubRace")), ("FULL", Name("Stub Race"))));
        Add("NPC_", Forms.Npc, Fields(("EDID", Z("StubSettler")), ("FULL", Name("Stub Settler")), ("RNAM", U32(Forms.Race))));
        Add("WEAP", Forms.Weapon, Fields(("EDID", Z("StubRifle")), ("FULL", Name("Stub Rifle")), ("DNAM", new byte[148])));
        Add("ARMO", Forms.Armor, Fields(("EDID", Z("StubJacket")), ("FULL", Name("Stub Jacket"))));
        Add("DOOR", Forms.Door, Fields(("EDID", Z("StubDoor")), ("FULL", Name("Stub Door"))));
        Add("CONT", Forms.Container, [.. Fields(("EDID", Z("StubCrate")), ("FULL", Name("Stub Crate")), ("COCT", U32(2))),
            .. Fields(("CNTO", [.. U32(Forms.Weapon), .. U32(1)])), .. Fields(("CNTO", [.. U32(Forms.Armor), .. U32(1)]))]);
        Add("ACTI", Forms.Activator, Fields(("EDID", Z("StubSwitch")), ("VMAD", PluginWriter.BuildScriptVmad(ActivatorScript,
            new[] { new PluginWriter.VmadObjectProp { Name = "LinkKeyword", FormId = Forms.LinkKeyword } })),
            ("FULL", Name("Stub Switch"))));
        Add("GLOB", Forms.GlobalFloat, Global("StubGlobalFloat", 'f', 1f));
        Add("GLOB", Forms.GlobalShort, Global("StubGlobalShort", 's', 3f));
        Add("QUST", Forms.Quest, PluginWriter.BuildQuestBody(QuestClass, null,
            new[] { 10, 20, 100 }.Select(i => new PluginWriter.QuestStage { Index = i }), null,
            new[] { new PluginWriter.QuestAlias { Id = 0, Name = "StubSettlerAlias", UniqueActor = Forms.Npc } }));
        // One quest per node: DNAM flags 0 start every listed quest.
        Add("SMQN", Forms.QuestNode, Fields(("EDID", Z("StubPlayerConnectNode")), ("PNAM", U32(Forms.PlayerConnectRoot)), ("CITC", U32(0)),
            ("DNAM", new byte[4]), ("QNAM", U32(1)), ("NNAM", U32(Forms.Quest)), ("FNAM", U32(0)), ("RNAM", BitConverter.GetBytes(0f)), ("UNAM", U32(0))));
        Add("MESG", Forms.Message, Fields(("EDID", Z("StubMessage")), ("DESC", Text(dlStrings, "The stand-in data folder is loaded.")),
            ("FULL", Name("Stub Notice")), ("DNAM", U32(0))));

        // An exterior cell at grid 0,0 of the worldspace, with its placed references.
        master.WorldFormId = Forms.World;
        master.WorldData = PluginWriter.PatchRecordFields(PluginWriter.BuildWorldspaceBody("StubWorld", null),
            new Dictionary<string, byte[]> { ["FULL"] = Name("Stub World") });
        master.CellFormId = Forms.Cell;
        master.CellData = Fields(("EDID", Z("StubCell")), ("FULL", Name("Stub Cell")), ("DATA", new byte[2]), ("XCLC", new byte[12]));
        void Place(string signature, uint formId, uint baseForm, Vector3 at, byte[] link = null) =>
            master.Overrides.Add(new PluginWriter.OverrideRef
            {
                Signature = signature, FormId = formId,
                Body = link == null ? Fields(("NAME", U32(baseForm)), ("DATA", Placement(at)))
                                    : Fields(("NAME", U32(baseForm)), ("XLKR", link), ("DATA", Placement(at))),
            });
        Place("REFR", Forms.DoorRef, Forms.Door, new Vector3(1024, 1024, 0));
        Place("REFR", Forms.ContainerRef, Forms.Container, new Vector3(1200, 1024, 0));
        // The switch's script enables or disables the door, its reference linked by the keyword.
        Place("REFR", Forms.ActivatorRef, Forms.Activator, new Vector3(1024, 1200, 0), [.. U32(Forms.LinkKeyword), .. U32(Forms.DoorRef)]);
        Place("ACHR", Forms.NpcRef, Forms.Npc, new Vector3(1100, 1100, 0));

        byte[] masterBytes = master.Build();
        File.WriteAllBytes(Path.Combine(data, "SeventySix.esm"), masterBytes);

        // The second master overrides one global, as a mode-specific plugin does.
        var nw = new PluginWriter { IsMasterFlag = true, Author = master.Author, Description = master.Description };
        nw.Masters.Add(("SeventySix.esm", (ulong)masterBytes.Length));
        nw.OverrideRecords.Add(new PluginWriter.OverrideRecord { Signature = "GLOB", FormId = Forms.GlobalFloat, Body = Global("StubGlobalFloat", 'f', 2f) });
        nw.Save(Path.Combine(data, "NW.esm"));

        BA2Writer.Write(Path.Combine(data, "SeventySix - Localization.ba2"), new[]
        {
            new BA2WriteEntry("Strings\\seventysix_en.strings", strings.Build()),
            new BA2WriteEntry("Strings\\seventysix_en.dlstrings", dlStrings.Build()),
        });
        return data;
    }

    /// <summary>A record body of one field per tag, in the order given.</summary>
    private static byte[] Fields(params (string Tag, byte[] Data)[] fields) =>
        PluginWriter.PatchRecordFields(null, fields.ToDictionary(f => f.Tag, f => f.Data));

    private static byte[] Global(string editorId, char type, float value) =>
        Fields(("EDID", Z(editorId)), ("FNAM", [(byte)type]), ("FLTV", BitConverter.GetBytes(value)));

    /// <summary>Reference DATA: position, then rotation (none).</summary>
    private static byte[] Placement(Vector3 at) =>
        [.. BitConverter.GetBytes(at.X), .. BitConverter.GetBytes(at.Y), .. BitConverter.GetBytes(at.Z), .. new byte[12]];

    private static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

    private static byte[] U32(uint v) => BitConverter.GetBytes(v);
}
