/*
 * Plain data holders for the outcome of reconstructing Papyrus scripts for one record: identifying
 * fields, status flags, a VMAD document, and lists of script source listings, quest stages and
 * quest objectives.
 */
using System.Collections.Generic;

namespace Server76.Logic.ESM.Raw;

public sealed class PapyrusReconstructionResult
{
    public uint FormId { get; set; }
    public string RecordType { get; set; }
    public string EditorId { get; set; }
    public uint ResourceId { get; set; }
    public bool HasVmad { get; set; }
    public bool IsPartial { get; set; }
    public string Message { get; set; }
    public VmadDocument Vmad { get; set; }
    /// <summary>
    /// Get-only and initialized empty, so the list is never null; callers fill it with Add rather
    /// than replacing it.
    /// </summary>
    public List<PapyrusSourceFile> Sources { get; } = new List<PapyrusSourceFile>();
    public List<QuestStageInfo> QuestStages { get; } = new List<QuestStageInfo>();
    public List<QuestObjectiveInfo> QuestObjectives { get; } = new List<QuestObjectiveInfo>();
}

public sealed class PapyrusSourceFile
{
    public string ScriptName { get; set; }
    public string FileName { get; set; }
    public string SourceKind { get; set; }
    public string SourceText { get; set; }
}

public sealed class QuestStageInfo
{
    public uint Stage { get; set; }
    public string Name { get; set; }
    public string Comment { get; set; }
}

public sealed class QuestObjectiveInfo
{
    /// <summary>
    /// Objective numbers are 16-bit here, while stage numbers are 32-bit.
    /// </summary>
    public ushort Objective { get; set; }
    public string Text { get; set; }
    public uint TextStringId { get; set; }
    public uint TimerGlobal { get; set; }
}
