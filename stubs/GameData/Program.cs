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
/// takes the FormID that ESMService's exterior-cell lookup names (AppalachiaWorldspace), and the
/// placed NPC, which takes one the NPCs list names (NPC_0000021F): a placed NPC is keyed on that list.
/// </summary>
public static class Forms
{
    public const uint World = 0x0025DA15;
    public const uint Cell = 0x00F76001, LinkKeyword = 0x00F76002;
    public const uint Door = 0x00F76010, Container = 0x00F76011, Activator = 0x00F76012;
    public const uint Race = 0x00F76020, Npc = 0x00F76021, Ghoul = 0x00F76022, PlayerFaction = 0x00F76023, PlacedNpc = 0x0000021F;
    public const uint Weapon = 0x00F76030, Armor = 0x00F76031;
    public const uint GlobalFloat = 0x00F76040, GlobalShort = 0x00F76041, CampWorkbench = 0x00F76013;
    public const uint Quest = 0x00F76050, QuestNode = 0x00F76051, Message = 0x00F76052;
    /// <summary>Quests take their wire index from their place among the sorted quest FormIDs, so
    /// these follow the character-creation and first quests in this order: the scripted quest sits 4th, the place of its
    /// class's Quests value.</summary>
    public const uint PublicEventQuest = 0x00F76053, ScriptedQuest = 0x00F76055, IdleQuest = 0x00F76056, PublicEventNode = 0x00F76057;
    /// <summary>The battle-royale base maps' name keywords and the starting perk-card list.</summary>
    public const uint MorgantownMapName = 0x00F760F1, FlatwoodsMapName = 0x00F760F2, StartingPerkCards = 0x00F760F3;
    /// <summary>Filler NPCs: the code indexes the sorted NPC list by its NPCs values (Player is 128).</summary>
    public const uint FirstFillerNpc = 0x00F76200;
    public const uint DoorRef = 0x00F76080, ContainerRef = 0x00F76081, ActivatorRef = 0x00F76082, NpcRef = 0x00F76083;
    /// <summary>The cell's navmesh, which covers the whole cell.</summary>
    public const uint Navmesh = 0x00F76090;
    /// <summary>Parent of the quest node: the root StoryManager walks when a player connects.</summary>
    public const uint PlayerConnectRoot = 0x0010D8E3;
    /// <summary>Records the code names by FormID: the region manager's public-event branch, the
    /// region manager's global, and the camp plots public workshops are set up on.</summary>
    public const uint PublicEventsBranch = 0x005652F0, RegionManagerGlobal = 0x0005258C;
    /// <summary>The character-creation quest the code reads by FormID (its script's perk-card
    /// list); it sorts first among the quests, so the scripted quest below comes 4th.</summary>
    public const uint CharGenQuest = 0x002AF217;
    public static readonly uint[] CampPlots = [2833398, 2833406, 2833530, 2833791, 3761730, 3761740, 3761747, 3761752, 3761758, 3761763, 3761771, 3761776];
    /// <summary>First id of the strings tables (string ids are not FormIDs).</summary>
    public const uint FirstString = 0x00F76100;
}

public static class Program
{
    /// <summary>A quest class of 007 (QuestsContainer); the quest record carries its name as EditorId.</summary>
    public const string QuestClass = "SF06_RespectTheDead";
    /// <summary>A Papyrus script class of 007 (Papyrus/Scripts), attached to the activator.</summary>
    public const string ActivatorScript = "DefaultRefEnableLinkedRefOnActivate";
    /// <summary>A StoryTeller quest class of 007 (its Quests value is 4) and the source script its
    /// stage fragment names (shipped with the server under Papyrus/SourceScripts).</summary>
    public const string ScriptedQuestClass = "LC013_BigBendMisc";
    public const string SourceScript = "Fragments:Quests:QF_SourceScriptCheck";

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
        Add("NPC_", Forms.Npc, Npc("StubSettler", Name("Stub Settler"), 0));
        Add("NPC_", Forms.PlacedNpc, Npc("StubPlacedSettler", Name("Stub Settler"), 0));
        // The ghoul the console's spawn names (NPCs.NPC_A_Ghoul, found by EditorId); aggression 2.
        Add("NPC_", Forms.Ghoul, Npc("NPC_A_Ghoul", Name("Stub Ghoul"), 2));
        for (uint i = 0; i < 150; i++)
            Add("NPC_", Forms.FirstFillerNpc + i, Npc($"StubNpc{i:D3}", null, 0));
        Add("FACT", Forms.PlayerFaction, Fields(("EDID", Z("PlayerFaction"))));
        Add("WEAP", Forms.Weapon, Fields(("EDID", Z("StubRifle")), ("FULL", Name("Stub Rifle")), ("DNAM", new byte[148])));
        Add("ARMO", Forms.Armor, Fields(("EDID", Z("StubJacket")), ("FULL", Name("Stub Jacket"))));
        Add("DOOR", Forms.Door, Fields(("EDID", Z("StubDoor")), ("OBND", Bounds(-64, -8, 0, 64, 8, 128)), ("FULL", Name("Stub Door"))));
        Add("ACTI", Forms.CampWorkbench, Fields(("EDID", Z("StubCampWorkbench"))));
        Add("CONT", Forms.Container, [.. Fields(("EDID", Z("StubCrate")), ("FULL", Name("Stub Crate")), ("COCT", U32(2))),
            .. Fields(("CNTO", [.. U32(Forms.Weapon), .. U32(1)])), .. Fields(("CNTO", [.. U32(Forms.Armor), .. U32(1)]))]);
        // The switch disables the door it is linked to (ShouldEnable false).
        Add("ACTI", Forms.Activator, Fields(("EDID", Z("StubSwitch")), ("VMAD", WithBoolProperty(PluginWriter.BuildScriptVmad(ActivatorScript,
            new[] { new PluginWriter.VmadObjectProp { Name = "LinkKeyword", FormId = Forms.LinkKeyword } }), ActivatorScript, "ShouldEnable", false)),
            ("FULL", Name("Stub Switch"))));
        Add("GLOB", Forms.GlobalFloat, Global("StubGlobalFloat", 'f', 1f));
        Add("GLOB", Forms.GlobalShort, Global("StubGlobalShort", 's', 3f));
        Add("GLOB", Forms.RegionManagerGlobal, Global("StubRegionManagerGlobal", 'f', 600f));
        Add("QUST", Forms.Quest, PluginWriter.BuildQuestBody(QuestClass, null,
            new[] { 10, 20, 100 }.Select(i => new PluginWriter.QuestStage { Index = i }), null,
            new[] { new PluginWriter.QuestAlias { Id = 0, Name = "StubSettlerAlias", UniqueActor = Forms.PlacedNpc } }));
        // A public event (type 6) with no class of its own: it runs as a dynamic public event
        // rooted at the alias named EventCenter.
        Add("QUST", Forms.PublicEventQuest, PluginWriter.BuildQuestBody("StubPublicEvent", null,
            new[] { new PluginWriter.QuestStage { Index = 10, Flags = 0x02 }, new PluginWriter.QuestStage { Index = 100 } }, null,
            new[] { new PluginWriter.QuestAlias { Id = 0, Name = "EventCenter", ForcedRef = Forms.ContainerRef } }, questType: 6));
        Add("QUST", Forms.CharGenQuest, PluginWriter.BuildQuestBody("StubCharGen", null, null, null, null,
            PluginWriter.BuildQuestVmad("CharGenQuestScript", new[] { new PluginWriter.VmadObjectProp { Name = "BabylonStartingPerkCardsList", FormId = Forms.StartingPerkCards } })));
        Add("QUST", Forms.IdleQuest, PluginWriter.BuildQuestBody("StubIdleQuest", null, null, null, null));
        Add("FLST", Forms.StartingPerkCards, Fields(("EDID", Z("StubStartingPerkCards"))));
        Add("KYWD", Forms.MorgantownMapName, Fields(("EDID", Z("Babylon_Morgantown_MapName"))));
        Add("KYWD", Forms.FlatwoodsMapName, Fields(("EDID", Z("Babylon_Flatwoods_MapName"))));
        // A quest class of 007 whose stage 20 runs a fragment of the shipped source script.
        Add("QUST", Forms.ScriptedQuest, PluginWriter.BuildQuestBody(ScriptedQuestClass, null,
            new[] { new PluginWriter.QuestStage { Index = 10, Flags = 0x02 }, new PluginWriter.QuestStage { Index = 20 }, new PluginWriter.QuestStage { Index = 100 } },
            null, null, PluginWriter.BuildQuestVmad(SourceScript, new[] { new PluginWriter.VmadObjectProp { Name = "RewardItem", FormId = Forms.Armor } },
                SourceScript, new[] { new PluginWriter.VmadQuestFragment { Stage = 20, FunctionName = "Fragment_Stage_0020_Item_00" } })));
        // The settler's greeting: a topic of the quest whose alias is the settler.
        master.Topics.Add(new PluginWriter.DialogueTopic { EditorId = "StubSettlerGreeting", QuestFormId = Forms.Quest, SubtypeCode = "GREE", Lines = { new PluginWriter.DialogueLine() } });
        // One quest per node: DNAM flags 0 start every listed quest.
        Add("SMQN", Forms.QuestNode, Fields(("EDID", Z("StubPlayerConnectNode")), ("PNAM", U32(Forms.PlayerConnectRoot)), ("CITC", U32(0)),
            ("DNAM", new byte[4]), ("QNAM", U32(1)), ("NNAM", U32(Forms.Quest)), ("FNAM", U32(0)), ("RNAM", BitConverter.GetBytes(0f)), ("UNAM", U32(0))));
        Add("SMBN", Forms.PublicEventsBranch, Fields(("EDID", Z("StubRegionManagerPublicEvents")), ("PNAM", U32(0)), ("CITC", U32(0)), ("DNAM", new byte[4])));
        Add("SMQN", Forms.PublicEventNode, Fields(("EDID", Z("StubPublicEventNode")), ("PNAM", U32(Forms.PublicEventsBranch)), ("CITC", U32(0)),
            ("DNAM", new byte[4]), ("QNAM", U32(1)), ("NNAM", U32(Forms.PublicEventQuest)), ("FNAM", U32(0)), ("RNAM", BitConverter.GetBytes(0f)), ("UNAM", U32(0))));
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
        // The settler stands apart from the door and switch, in the cell's north-west corner.
        Place("ACHR", Forms.NpcRef, Forms.PlacedNpc, new Vector3(300, 3700, 0));
        for (int i = 0; i < Forms.CampPlots.Length; i++)
            Place("REFR", Forms.CampPlots[i], Forms.CampWorkbench, new Vector3(200 + 300 * i, 3000, 0));
        master.Overrides.Add(new PluginWriter.OverrideRef { Signature = "NAVM", FormId = Forms.Navmesh, Body = Fields(("NVNM", CellNavmesh())) });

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

    /// <summary>An NPC of the stub race with the data fields the server reads: DNAM (base health
    /// 100), AIDT (byte 0 the aggression), ACBS and PRPS (no properties).</summary>
    private static byte[] Npc(string editorId, byte[] name, byte aggression)
    {
        byte[] aidt = new byte[24];
        aidt[0] = aggression;
        byte[] dnam = new byte[8];
        BitConverter.GetBytes((ushort)100).CopyTo(dnam, 0);
        return name == null
            ? Fields(("EDID", Z(editorId)), ("ACBS", new byte[20]), ("AIDT", aidt), ("RNAM", U32(Forms.Race)), ("DNAM", dnam), ("PRPS", []))
            : Fields(("EDID", Z(editorId)), ("FULL", name), ("ACBS", new byte[20]), ("AIDT", aidt), ("RNAM", U32(Forms.Race)), ("DNAM", dnam), ("PRPS", []));
    }

    /// <summary>NVNM of a flat navmesh over the whole exterior cell 0,0 (4096 units a side): version,
    /// a skipped word, the worldspace and the grid (Y, then X), four corners, and two triangles
    /// (vertex and neighbour indices, -1 for none, then angle, a byte, flags, cover) that share
    /// their diagonal; no edge links.</summary>
    private static byte[] CellNavmesh()
    {
        var nvnm = new MemoryStream();
        var w = new BinaryWriter(nvnm);
        w.Write(15u); w.Write(0u); w.Write(Forms.World); w.Write((short)0); w.Write((short)0);
        w.Write(4u);
        foreach ((float x, float y) in new[] { (0f, 0f), (4096f, 0f), (4096f, 4096f), (0f, 4096f) })
        {
            w.Write(x); w.Write(y); w.Write(0f);
        }
        w.Write(2u);
        foreach (short[] triangle in new[] { new short[] { 0, 1, 2, -1, -1, 1 }, [0, 2, 3, 0, -1, -1] })
        {
            foreach (short value in triangle)
                w.Write(value);
            w.Write(0f); w.Write((byte)0); w.Write((ushort)0); w.Write((ushort)0);
        }
        w.Write(0u);
        return nvnm.ToArray();
    }

    /// <summary>Object bounds: two corners as six 16-bit values.</summary>
    private static byte[] Bounds(params short[] corners) => corners.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>Appends a bool property to the single script of a VMAD built by BuildScriptVmad
    /// (name, type 5, status 1, the value byte) and counts it.</summary>
    private static byte[] WithBoolProperty(byte[] vmad, string scriptName, string property, bool value)
    {
        int countAt = 6 + 2 + Encoding.UTF8.GetByteCount(scriptName) + 1;
        BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(vmad, countAt) + 1)).CopyTo(vmad, countAt);
        return [.. vmad, .. BitConverter.GetBytes((ushort)Encoding.UTF8.GetByteCount(property)), .. Encoding.UTF8.GetBytes(property), 5, 1, (byte)(value ? 1 : 0)];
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
