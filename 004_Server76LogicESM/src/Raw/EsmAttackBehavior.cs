using System.Text;

namespace Server76.Logic.ESM.Raw;

/// <summary>ATKD of one attack as stored: damage, chance, spell, flags, angles, stagger and timing.</summary>
public sealed class EsmAttackData
{
    public float DamageMult { get; set; } = 1f;
    public float AttackChance { get; set; } = 1f;
    public uint AttackSpellFormId { get; set; }
    public uint AttackFlags { get; set; }
    public float AttackAngle { get; set; }
    public float StrikeAngle { get; set; }
    public float Stagger { get; set; }
    public float Knockdown { get; set; }
    public float RecoveryTime { get; set; }
    public float ActionPointsMult { get; set; }
    public int StaggerOffset { get; set; }
    /// <summary>A float after the known fields, when the ATKD is longer.</summary>
    public float? Extra { get; set; }
}

/// <summary>The idle that plays an attack's event, and what it names.</summary>
public sealed class EsmAttackBinding
{
    public uint IdleFormId { get; set; }
    public string BehaviorGraph { get; set; }
    public HkxBehaviorGraphInfo BehaviorGraphInfo { get; set; }
    public string AnimationFile { get; set; }
    public string AnimationEvent { get; set; }
    public List<uint> ActionFormIds { get; } = new();
}

public sealed class EsmAttackBehavior
{
    public int Index { get; set; }
    public string Event { get; set; }
    public EsmAttackData Data { get; set; } = new();
    public uint WeaponSlotFormId { get; set; }
    public uint RequiredSlotFormId { get; set; }
    public string Description { get; set; }
    public int ConditionCount { get; set; }
    public EsmAttackBinding Binding { get; set; }
}

/// <summary>The attacks of a RACE or NPC_ record, and where they came from.</summary>
public sealed class EsmAttackBehaviorPlan
{
    public uint FormId { get; set; }
    public string Signature { get; set; }
    public string EditorId { get; set; }
    public uint SourceFormId { get; set; }
    public string SourceSignature { get; set; }
    public string SourceEditorId { get; set; }
    public List<EsmAttackBehavior> Attacks { get; } = new();
}

public static class EsmAttackBehaviorResolver
{
    /// <summary>
    /// Reads the ATKD entries (with their ATKE, ATKW, ATKS, ATKT and CTDA fields) of the form, or
    /// of its race (RNAM) when the form has none, and binds each event to the IDLE whose ENAM
    /// plays it.
    /// </summary>
    public static EsmAttackBehaviorPlan Build(TESForm form, EsmIndex index)
    {
        var plan = new EsmAttackBehaviorPlan { FormId = form.FormId, Signature = form.Signature, EditorId = form.EditorId };
        var source = form;
        if (!form.HasField("ATKD") && form.GetFormId("RNAM") is uint race && index?.GetForm(race) is { } raceForm)
            source = raceForm;
        plan.SourceFormId = source.FormId;
        plan.SourceSignature = source.Signature;
        plan.SourceEditorId = source.EditorId;

        EsmAttackBehavior current = null;
        foreach (var f in source.Fields())
        {
            switch (f.Tag)
            {
                case "ATKD":
                    current = new EsmAttackBehavior { Index = plan.Attacks.Count, Data = ReadData(f.Data) };
                    plan.Attacks.Add(current);
                    break;
                case "ATKE" when current != null: current.Event = Text(f.Data); break;
                case "ATKW" when current != null && f.Data.Length >= 4: current.WeaponSlotFormId = BitConverter.ToUInt32(f.Data, 0); break;
                case "ATKS" when current != null && f.Data.Length >= 4: current.RequiredSlotFormId = BitConverter.ToUInt32(f.Data, 0); break;
                case "ATKT" when current != null: current.Description = Text(f.Data); break;
                case "CTDA" when current != null: current.ConditionCount++; break;
            }
        }

        if (index != null)
        {
            Dictionary<string, TESForm> idles = null;
            foreach (var attack in plan.Attacks.Where(a => !string.IsNullOrEmpty(a.Event)))
                attack.Binding = Bind(attack.Event, idles ??= IdlesByEvent(index), index);
        }
        return plan;
    }

    /// <summary>Each IDLE by the event its ENAM plays, in any case; the first one where several play it.</summary>
    private static Dictionary<string, TESForm> IdlesByEvent(EsmIndex index)
    {
        var idles = new Dictionary<string, TESForm>(StringComparer.OrdinalIgnoreCase);
        foreach (var idle in index.GetForms("IDLE"))
            if (idle.GetString("ENAM") is { Length: > 0 } name)
                idles.TryAdd(name, idle);
        return idles;
    }

    /// <summary>Loads the behavior graph each binding names, from loose files or the archives.</summary>
    public static void AttachBehaviorGraphs(EsmAttackBehaviorPlan plan, string dataDirectory, BA2Importer ba2)
    {
        if (plan == null) return;
        var graphs = new Dictionary<string, HkxBehaviorGraphInfo>();
        foreach (var binding in plan.Attacks.Select(a => a.Binding).Where(b => !string.IsNullOrEmpty(b?.BehaviorGraph)))
        {
            if (!graphs.TryGetValue(binding.BehaviorGraph, out var info))
                graphs[binding.BehaviorGraph] = info = HkxBehaviorGraphLoader.LoadAndAnalyze(binding.BehaviorGraph, dataDirectory, ba2);
            binding.BehaviorGraphInfo = info;
        }
    }

    private static EsmAttackBinding Bind(string attackEvent, Dictionary<string, TESForm> idles, EsmIndex index)
    {
        if (!idles.TryGetValue(attackEvent, out var idle)) return null;
        var binding = new EsmAttackBinding
        {
            IdleFormId = idle.FormId,
            AnimationEvent = idle.GetString("ENAM"),
            BehaviorGraph = idle.GetString("DNAM"),
            AnimationFile = idle.GetString("GNAM"),
        };
        // An action is named by the first parameter of one of the idle's conditions.
        foreach (var condition in idle.AllFields("CTDA").Where(d => d.Length >= 16))
        {
            uint id = BitConverter.ToUInt32(condition, 12);
            if (index.ByFormId(id) is { } node && node.Tag == "AACT" && !binding.ActionFormIds.Contains(id))
                binding.ActionFormIds.Add(id);
        }
        return binding;
    }

    private static EsmAttackData ReadData(byte[] d)
    {
        var data = new EsmAttackData();
        if (d.Length < 28) return data;
        data.DamageMult = BitConverter.ToSingle(d, 0);
        data.AttackChance = BitConverter.ToSingle(d, 4);
        data.AttackSpellFormId = BitConverter.ToUInt32(d, 8);
        data.AttackFlags = BitConverter.ToUInt32(d, 12);
        data.AttackAngle = BitConverter.ToSingle(d, 16);
        data.StrikeAngle = BitConverter.ToSingle(d, 20);
        data.Stagger = BitConverter.ToSingle(d, 24);
        if (d.Length >= 32) data.Knockdown = BitConverter.ToSingle(d, 28);
        if (d.Length >= 36) data.RecoveryTime = BitConverter.ToSingle(d, 32);
        if (d.Length >= 40) data.ActionPointsMult = BitConverter.ToSingle(d, 36);
        if (d.Length >= 44) data.StaggerOffset = BitConverter.ToInt32(d, 40);
        if (d.Length >= 48) data.Extra = BitConverter.ToSingle(d, 44);
        return data;
    }

    private static string Text(byte[] d)
    {
        int end = Array.IndexOf(d, (byte)0);
        return Encoding.UTF8.GetString(d, 0, end < 0 ? d.Length : end);
    }
}
