using System.Text;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;

namespace Server76LogicESM.Tests;

/// <summary>Typed records loaded from small hand-made bodies, fields in file order.</summary>
public class RecordTests
{
    private static byte[] F(string tag, params byte[][] d)
    {
        byte[] data = [.. d.SelectMany(x => x)];
        return [.. Encoding.ASCII.GetBytes(tag), .. BitConverter.GetBytes((ushort)data.Length), .. data];
    }

    private static byte[] U(uint v) => BitConverter.GetBytes(v);

    private static byte[] Z(string s) => Encoding.ASCII.GetBytes(s + "\0");

    private static T Load<T>(string sig, params byte[][] fields) where T : TESForm, new()
    {
        byte[] body = [.. fields.SelectMany(x => x)];
        var form = new T { Signature = sig, ByteData = body, Length = (uint)body.Length };
        form.Load();
        return form;
    }

    [Fact]
    public void WorldspaceCenterCellKeepsXBeforeY()
    {
        var wrld = Load<WRLD>("WRLD", F("WCTR", BitConverter.GetBytes((short)3), BitConverter.GetBytes((short)-5)));
        Assert.Equal((3, -5), ((int)wrld.FixeddimensionscentercellX, (int)wrld.FixeddimensionscentercellY));
    }

    [Fact]
    public void ObjectTemplatePropertiesReadFloatAndBoolByTheirType()
    {
        static byte[] Prop(byte type, byte[] v1, byte[] v2) => [type, 0, 0, 0, 0, 0, 0, 0, 9, 0, 0, 0, .. v1, .. v2, .. new byte[4]];
        using var br = new BinaryReader(new MemoryStream([.. U(0), .. U(2), .. new byte[10],
            .. Prop(1, BitConverter.GetBytes(2.5f), BitConverter.GetBytes(0.5f)), .. Prop(2, U(1), U(0))]));
        var obte = new OBTE();
        obte.Load(br, "OBTS", new GLOB());
        Assert.Equal(new[] { 2.5, 1 }, obte.Objectmodtemplateitem.Properties.Select(p => p.Value));
    }

    [Fact]
    public void LeveledListOwnerDataKeepsTheGlobalOrRank()
    {
        byte[][] fields = [F("LVLO", new byte[12]), F("COED", U(0x14), U(7), BitConverter.GetBytes(1f), U(0), U(0))];
        var npc = Load<LVLN>("LVLN", fields).Levelednpclistentries[0].Extradata;
        var item = Load<LVLI>("LVLI", fields).Leveleditemlistentries[0].Extradata;
        Assert.Equal((7u, 7, 7u, 7), (npc.Globalvariable, npc.Requiredrank, item.Globalvariable, item.Requiredrank));
    }

    [Fact]
    public void HeadPartKeepsEveryPartPair()
    {
        var hdpt = Load<HDPT>("HDPT", F("NAM0", U(1)), F("NAM1", Z("a.tri")), F("NAM0", U(2)), F("NAM1", Z("b.tri")));
        Assert.Equal(new[] { (1, "a.tri"), (2, "b.tri") }, hdpt.Parts.Select(p => (p.Parttype, p.Filename)));
    }

    [Fact]
    public void MessageKeepsEachButtonWithItsOwnConditions()
    {
        static byte[] Ctda(short function) => [.. new byte[8], .. BitConverter.GetBytes(function), .. new byte[22]];
        var mesg = Load<MESG>("MESG", F("ITXT", Z("Ok")), F("CTDA", Ctda(7)), F("ITXT", Z("Later")), F("CTDA", Ctda(9)));
        Assert.Equal(new[] { ("Ok", 7), ("Later", 9) },
            mesg.Menubuttons.Select(b => (b.Buttontext, (int)Assert.Single(b.Conditions).Function)));
    }

    [Fact]
    public void SoundMappingKeepsEveryKeywordAndReverbClassEntry()
    {
        var kssm = Load<KSSM>("KSSM", F("KNAM", U(5)), F("RNAM", U(1), U(0x10)), F("KNAM", U(6)), F("RNAM", U(2), U(0x20)));
        Assert.Equal(new[] { (1, 0x10u), (2, 0x20u) }, kssm.Sounds.Select(s => (s.Reverbclass, s.Descriptor)));
        Assert.Equal(new[] { 5u, 6u }, kssm.Keywords);
    }

    [Fact]
    public void ContainerKeepsEveryItemEntry()
    {
        var cont = Load<CONT>("CONT", F("CNTO", U(0xA), U(1)), F("CNTO", U(0xB), U(3)), F("COED", U(7), U(0), BitConverter.GetBytes(1f), U(0), U(0)));
        Assert.Equal(new[] { (0xAu, 1u, 0u), (0xBu, 3u, 7u) }, cont.Items.Select(e => (e.Item.Item, e.Item.Count, e.Extradata?.Owner ?? 0)));
    }

    [Fact]
    public void FactionKeepsEveryRankWithItsTitles()
    {
        var fact = Load<FACT>("FACT", F("RNAM", U(0)), F("MNAM", Z("Recruit")), F("RNAM", U(1)), F("MNAM", Z("Officer")));
        Assert.Equal(new[] { (0u, "Recruit"), (1u, "Officer") }, fact.Ranks.Select(r => (r.Ranknum, r.Maletitle)));
    }

    [Fact]
    public void RaceSeverableDebrisScaleReadsAsAFloat()
    {
        var race = Load<RACE>("RACE", F("DATA", new byte[106], BitConverter.GetBytes(1.5f), new byte[32]));
        Assert.Equal(1.5, (double)race.Data.Severabledebrisscale);
    }
}
