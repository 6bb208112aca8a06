/*
 * Parses a quest record by walking its subrecord fields in order and filling typed properties.
 * Load dispatches on each field's signature. Simple fields are read in place. Stage (INDX),
 * objective (QOBJ), alias (ALST, ALLS, ALCS) and condition (CTDA, NEXT) fields open blocks that
 * helper methods consume from the shared field list through a ref index. Each helper hands back an
 * index, and Load's own increment continues from the field after it. Numeric reads go through FR,
 * which reads a value only when enough bytes remain in the field, so a short field leaves its
 * property unset.
 */
using Server76.Common;
using Server76.Common.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.Math;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Load does all the parsing; the constructors only pass the raw source to the base class.
    /// </summary>
    public sealed class QUST : TESForm
    {
        /// <summary>
        /// Leaves every property at its default; the lists start empty.
        /// </summary>
        public QUST() { }
        /// <summary>
        /// Hands the signature, reader and base offset to TESForm; no field is interpreted until
        /// Load runs.
        /// </summary>
        public QUST(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        // ------------------------------------------------------------
        // Fields parsed / stored
        // ------------------------------------------------------------

        public string? FullName { get; set; }
        public string? Description { get; set; }

        // From DATA or DNAM
        public QuestGeneral? General { get; set; }

        /// <summary>
        /// These single FormID-sized values are nullable, so a missing field, or one shorter than 4
        /// bytes, stays null instead of reading as zero.
        /// </summary>
        public uint? ENAM_Event { get; set; }
        public uint? LNAM_Location { get; set; }

        public uint? XNAM_CompletionXP_GLOB { get; set; }
        public uint? QTLM_TimerLengthMax_GLOB { get; set; }
        public uint? QETL_ExpireTimerLength_GLOB { get; set; }

        /// <summary>
        /// Filled from KWDA, which holds a run of 4-byte values: every whole value is appended and
        /// any 1 to 3 trailing bytes are ignored. The property is get-only, so callers add to this
        /// instance rather than replace it.
        /// </summary>
        public List<uint> Keywords { get; } = new();

        public uint? QSSK_StartKeyword { get; set; }
        public uint? QSLC_StartLocation { get; set; }
        public uint? QECV_EnableKeyword { get; set; }
        public uint? QUCF_Faction { get; set; }

        /// <summary>
        /// Set by a plain cast of the first byte of a QETE field, so values without an enum name
        /// are kept as they are.
        /// </summary>
        public QuestEventType? QETE_EventType { get; set; }

        public uint? ANAM_NextAliasId { get; set; }

        /// <summary>
        /// Each QTGL field adds one entry, so repeated QTGL fields build the list in file order.
        /// </summary>
        public List<uint> QTGL_TextDisplayGlobals { get; set; } = new();
        public List<string> QTVR_Variables { get; set; } = new();

        /// <summary>
        /// Filled by CTDA fields met at top level in Load, that is, ones not swallowed by a NEXT
        /// run or by a stage, objective or alias block.
        /// </summary>
        public List<CTDA.ConditionsStruct> DialogueConditions { get; set; } = new();
        /// <summary>
        /// Filled only through ParseMoreConditions, from the CTDA fields that follow a NEXT field.
        /// </summary>
        public List<CTDA.ConditionsStruct> Conditions { get; set; } = new();

        // Quest stages (INDX blocks with QSDTs inside)
        public List<QuestStage> Stages { get; set; } = new();
        public List<QuestObjective> Objectives { get; set; } = new();
        /// <summary>
        /// Each alias block adds one entry to the list matching its marker: ALST to RefAliases,
        /// ALLS to LocAliases and ALCS to RefCollectionAliases.
        /// </summary>
        public List<RefAlias> RefAliases { get; set; } = new();
        public List<LocationAlias> LocAliases { get; set; } = new();
        public List<RefCollectionAlias> RefCollectionAliases { get; set; } = new();

        /// <summary>
        /// NNAM, SNAM and SCCM land here only when no stage or objective block is open. Inside an
        /// objective these signatures are read as objective fields, and inside a stage they are
        /// skipped.
        /// </summary>
        public string? NNAM_Description { get; set; }
        public uint? GNAM_QuestGroup { get; set; }
        public string? SNAM_SWFFile { get; set; }
        public string? SCCM_Comments { get; set; }
        public string? QRWT_RewardText { get; set; }

        /// <summary>
        /// Set from the VMAD field by FieldData.ReadVMAD; a second VMAD field replaces the first.
        /// </summary>
        public SubSignatures.VMAD? Virtualmachineadapter { get; set; }

        // ------------------------------------------------------------
        // Load
        // ------------------------------------------------------------
        public override void Load()
        {
            // The fields come back in file order. The loop index i is shared with the block
            // parsers below, which move it forward by ref.
            var fields = GetFields();

            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];

                // Fields whose signatures are not listed here fall through the switch and are
                // skipped. Repeated single-value fields overwrite earlier ones.
                switch (f.Signature)
                {
                    case "EDID":
                        EditorId = f.Reader.ReadNullTerminatedString();
                        break;

                    case "FULL":
                        FullName = f.Reader.ReadNullTerminatedString();
                        break;

                    case "DESC":
                        Description = f.Reader.ReadNullTerminatedString();
                        break;

                    // DATA and DNAM are two layouts of the same general block; whichever appears
                    // last wins.
                    case "DATA":
                        General = ParseGeneral(f);
                        break;
                    case "DNAM":
                        General = ParseGeneral(f);
                        break;

                    case "ENAM":
                        // TryU32 leaves ENAM_Event null when the field holds fewer than 4 bytes;
                        // the same pattern holds for the other single FormID fields below.
                        if (FR.TryU32(f, out var enam)) ENAM_Event = enam;
                        break;

                    case "LNAM":
                        if (FR.TryU32(f, out var lnam)) LNAM_Location = lnam;
                        break;

                    case "XNAM":
                        if (FR.TryU32(f, out var xnam)) XNAM_CompletionXP_GLOB = xnam;
                        break;

                    case "QTLM":
                        if (FR.TryU32(f, out var qtlm)) QTLM_TimerLengthMax_GLOB = qtlm;
                        break;

                    case "QETL":
                        if (FR.TryU32(f, out var qetl)) QETL_ExpireTimerLength_GLOB = qetl;
                        break;

                    case "KWDA":
                        while (FR.TryU32(f, out var kw)) Keywords.Add(kw);
                        break;

                    case "QSSK":
                        if (FR.TryU32(f, out var qssk)) QSSK_StartKeyword = qssk;
                        break;

                    case "QSLC":
                        if (FR.TryU32(f, out var qslc)) QSLC_StartLocation = qslc;
                        break;

                    case "QECV":
                        if (FR.TryU32(f, out var qecv)) QECV_EnableKeyword = qecv;
                        break;

                    case "QUCF":
                        if (FR.TryU32(f, out var qucf)) QUCF_Faction = qucf;
                        break;

                    case "QETE":
                        // Only the first byte is read, even if the field is longer.
                        if (FR.Remaining(f) >= 1)
                            QETE_EventType = (QuestEventType)f.Reader.ReadByte();
                        break;

                    case "QTGL":
                        if (FR.TryU32(f, out var qtgl)) QTGL_TextDisplayGlobals.Add(qtgl);
                        break;

                    case "QTVR":
                        // Each QTVR field adds one variable name, kept in file order.
                        QTVR_Variables.Add(f.Reader.ReadNullTerminatedString());
                        break;

                    case "VMAD":
                        Virtualmachineadapter = f.ReadVMAD();
                        break;

                    // Stages
                    case "INDX":
                        {
                            // k is a working copy that ParseStages moves. ParseStages consumes
                            // every consecutive INDX block, not just this one, and returns the
                            // index of the last field it used.
                            int k = i;
                            var stagesBlock = ParseStages(fields, ref k);
                            Stages.AddRange(stagesBlock);
                            i = k; // IMPORTANT: continue after consumed stage block
                            break;
                        }


                    // Objectives
                    case "QOBJ":
                        {
                            // ParseObjective reads one QOBJ block and returns k at its last field.
                            // The next QOBJ, INDX or alias marker is therefore met on the
                            // following pass.
                            int k = i;
                            var obj = ParseObjective(fields, ref k);
                            Objectives.Add(obj);
                            i = k;
                            break;
                        }

                    // Alias aggregation
                    case "ANAM":
                        // ANAM is one of the markers that close a stage or objective block, so it
                        // reaches this case rather than being taken by those parsers.
                        if (FR.TryU32(f, out var anam)) ANAM_NextAliasId = anam;
                        break;

                    // Ref alias
                    case "ALST":
                    case "ALLS":
                    case "ALCS":
                        {
                            int k = i;
                            // ParseAlias fills only the tuple slot for the marker's kind and
                            // returns the other two as null, so at most one list grows per block.
                            var aliasBlock = ParseAlias(fields, ref k);

                            if (aliasBlock.refAlias != null)
                                RefAliases.Add(aliasBlock.refAlias);

                            if (aliasBlock.locAlias != null)
                                LocAliases.Add(aliasBlock.locAlias);

                            if (aliasBlock.refCollectionAlias != null)
                                RefCollectionAliases.Add(aliasBlock.refCollectionAlias);

                            i = k; // IMPORTANT: continue parsing after the alias block
                            break;
                        }

                    case "NNAM":
                        NNAM_Description = f.Reader.ReadNullTerminatedString();
                        break;

                    case "GNAM":
                        if (FR.TryU32(f, out var gnam)) GNAM_QuestGroup = gnam;
                        break;

                    case "SNAM":
                        SNAM_SWFFile = f.Reader.ReadNullTerminatedString();
                        break;

                    case "SCCM":
                        SCCM_Comments = f.Reader.ReadNullTerminatedString();
                        break;

                    case "QRWT":
                        QRWT_RewardText = f.Reader.ReadNullTerminatedString();
                        break;
                    case "CTDA":
                        {
                            // TryParseOneCondition may move j, and i takes whatever index it hands
                            // back, so Load continues after the fields the condition used.
                            int j = i;
                            if (TryParseOneCondition(fields, ref j, out var c))
                                DialogueConditions.Add(c);
                            i = j;
                            break;
                        }
                    case "NEXT":
                        {
                            // i is passed directly. ParseMoreConditions sets it to the field
                            // before the first signature that is neither CTDA nor NEXT, so later
                            // NEXT fields within the run join the same list.
                            var more = ParseMoreConditions(fields, ref i);
                            if (more.Count > 0)
                                Conditions.AddRange(more);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Builds one QuestGeneral from either a DATA or a DNAM field. Each read is guarded, so a
        /// short field leaves the later properties at their defaults instead of throwing.
        /// </summary>
        private QuestGeneral ParseGeneral(FieldData f)
        {
            var g = new QuestGeneral();

            if (f.Signature == "DATA")
            {
                g.IsDATA = true;

                // From form version 202 on, the flags take 8 bytes; before that they take 4 bytes,
                // widened into the same Flags64 property. The full DATA layout is 8+1+3+4+1+3 = 20
                // bytes, or 16 bytes with 32-bit flags.
                if (FormVersion >= 202)
                {
                    if (FR.TryU64(f, out var flags64))
                        g.Flags64 = (QuestFlags64)flags64;
                }
                else if (FR.TryU32(f, out var flags32))
                    g.Flags64 = (QuestFlags64)flags32;

                if (FR.TryU8(f, out var prio)) g.Priority = prio;

                // 3 bytes unknown
                f.Reader.BaseStream.Position += Math.Min(3, FR.Remaining(f));

                // The Math.Min skips above never move past the end of the stream, so a truncated
                // field still reaches these guarded reads, which then simply fail.
                if (FR.TryF32(f, out var delay)) g.DelayTime = delay;

                if (FR.Remaining(f) >= 1)
                    g.QuestType = (QuestType)f.Reader.ReadByte();

                // remaining 3 bytes padding
                f.Reader.BaseStream.Position += Math.Min(3, FR.Remaining(f));
            }
            else
            {
                // DNAM layout: 2-byte flags, a priority byte, one skipped byte, a 4-byte delay, a
                // type byte and 3 padding bytes, 12 bytes in all.
                g.IsDATA = false;
                if (FR.TryU16(f, out var flagsQ)) g.Flags16 = (QuestFlags16)flagsQ;
                if (FR.TryU8(f, out var prio)) g.Priority = prio;

                // 1 byte unknown
                f.Reader.BaseStream.Position += Math.Min(1, FR.Remaining(f));

                if (FR.TryF32(f, out var delay)) g.DelayTime = delay;

                if (FR.Remaining(f) >= 1)
                    g.QuestType = (QuestType)f.Reader.ReadByte();

                // last 3 bytes padding
                f.Reader.BaseStream.Position += Math.Min(3, FR.Remaining(f));
            }

            return g;
        }

        /// <summary>
        /// Reads a run of consecutive INDX blocks starting at fields[i]. Each INDX starts a
        /// QuestStage. The fields after it, up to the next INDX, QOBJ, ALST, ALLS, ALCS or ANAM,
        /// belong to that stage, and signatures not handled below are skipped without being stored.
        /// </summary>
        private List<QuestStage> ParseStages(IReadOnlyList<FieldData> fields, ref int i)
        {
            var stages = new List<QuestStage>();

            // k walks the shared list. The inner loop leaves it on the last stage field, and the
            // outer k++ moves it onto the next marker, which continues the run only if it is
            // another INDX.
            int k = i;

            // Expected: INDX/00 < QSDT/1 < CTDA/2 >
            for (; k < fields.Count && fields[k].Signature == "INDX"; k++)
            {
                var indx = fields[k];
                // The INDX marker itself holds the stage number, a flag byte and one further byte,
                // each read only if present.
                var st = new QuestStage();

                // INDX: Stage index (u16)
                if (FR.TryU16(indx, out var stageIndex))
                    st.StageIndex = stageIndex;

                // INDX: flags (u8)
                if (FR.Remaining(indx) >= 1)
                    st.Flags = (Server76.Common.Common.StageIndexFlags)indx.Reader.ReadByte();

                // INDX: unknown (u8)
                if (FR.Remaining(indx) >= 1)
                    st.Unknown = indx.Reader.ReadByte();

                k++; // move to first field after INDX

                // current is the reward row opened by the latest NAM7. QSDT clears it, so reward
                // values after a new QSDT and before any NAM7 go only to the log entry itself.
                QuestLogEntry? current = null;

                // read fields until next marker
                for (; k < fields.Count; k++)
                {
                    var f = fields[k];

                    if (f.Signature == "INDX" || f.Signature == "QOBJ" || f.Signature == "ALST" || f.Signature == "ALLS" || f.Signature == "ALCS" || f.Signature == "ANAM")
                    {
                        k--; // let the outer loop handle next marker
                        break;
                    }

                    if (f.Signature == "QSDT")
                    {
                        // QSDT starts a new log entry; later child fields attach to
                        // st.LogEntries[^1], the newest one.
                        current = null;
                        var entry = new QuestLogEntry();
                        if (FR.Remaining(f) >= 1)
                            entry.StageFlags = (QuestLogEntryFlags)f.Reader.ReadByte();
                        st.LogEntries.Add(entry);
                        continue;
                    }

                    // Only CTDA starts a condition here. The condition goes to the newest log
                    // entry and also to the open NAM7 row, if there is one.
                    if (IsCondSig(f.Signature) && f.Signature == "CTDA")
                    {
                        // Child fields that come before any QSDT get an empty log entry created on
                        // demand. The same check is repeated in each case below, so such fields
                        // are kept rather than dropped.
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        int j = k;
                        if (TryParseOneCondition(fields, ref j, out var c))
                        {
                            st.LogEntries[^1].Conditions.Add(c);
                            if (current != null) current.Conditions.Add(c);
                        }
                        k = j; // IMPORTANT: advance outer stage iterator
                        continue;
                    }

                    // QSDT children
                    if (f.Signature == "NAM2")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        st.LogEntries[^1].Note = f.Reader.ReadNullTerminatedString();
                        continue;
                    }
                    if (f.Signature == "SCFC")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        st.LogEntries[^1].Comments = f.Reader.ReadNullTerminatedString();
                        continue;
                    }
                    if (f.Signature == "CNAM")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        st.LogEntries[^1].LogEntry = f.Reader.ReadNullTerminatedString();
                        continue;
                    }
                    if (f.Signature == "NAM0")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        if (FR.TryU32(f, out var nextq)) st.LogEntries[^1].NextQuest = nextq;
                        continue;
                    }
                    if (f.Signature == "QRWD")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        if (FR.TryU32(f, out var rwdform)) st.LogEntries[^1].RewardForm = rwdform;
                        continue;
                    }
                    if (f.Signature == "NAM7")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        // NAM7 opens a new reward row under the newest log entry. The log entry
                        // keeps only the first value through ??=, while each row keeps its own.
                        // Example: NAM7 A, NAM8 X, NAM7 B, NAM8 Y gives the entry A and X, and the
                        // rows {A, X} and {B, Y}.
                        current = new QuestLogEntry();
                        st.LogEntries[^1].RewardRows.Add(current);

                        if (FR.TryU32(f, out var xpg))
                        {
                            var baseLog = st.LogEntries[^1];
                            baseLog.XpAmountGlobal ??= xpg;
                            current.XpAmountGlobal = xpg;
                        }
                        continue;
                    }
                    if (f.Signature == "NAM8")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        if (FR.TryU32(f, out var curg))
                        {
                            var baseLog = st.LogEntries[^1];
                            baseLog.CurrencyAmountGlobal ??= curg;
                            // With no row open, current?. skips the row, and only the log entry's
                            // first-value slot can be filled.
                            current?.CurrencyAmountGlobal = curg;
                        }

                        continue;
                    }
                    if (f.Signature == "QRCO")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        if (FR.TryU32(f, out var curf))
                        {
                            var baseLog = st.LogEntries[^1];
                            baseLog.RewardCurrency ??= curf;
                            current?.RewardCurrency = curf;
                        }
                        continue;
                    }
                    if (f.Signature == "ESRE")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        if (FR.TryF32(f, out var esre))
                        {
                            var baseLog = st.LogEntries[^1];
                            baseLog.XpAmount ??= esre;
                            current?.XpAmount = esre;
                        }

                        continue;
                    }
                    if (f.Signature == "QRLI" || f.Signature == "QRLR" || f.Signature == "QRRI")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        // Legendary reward fields go to the open row when there is one, and
                        // otherwise to the newest log entry. Unlike NAM8 and the others, they are
                        // not written to both.
                        var target = current ?? st.LogEntries[^1];

                        // An empty QRRI field counts as true; otherwise the first byte decides,
                        // with any non-zero value meaning true.
                        if (f.Signature == "QRLI" && FR.TryU32(f, out var li)) target.LegendaryRewardList = li;
                        else if (f.Signature == "QRLR" && FR.TryU32(f, out var lr)) target.LegendaryRewardRank = lr;
                        else if (f.Signature == "QRRI") target.LegendaryRankRandom = FR.Remaining(f) == 0 || f.Reader.ReadByte() != 0;

                        continue;
                    }
                    if (f.Signature == "QSRD")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());

                        // QSRD needs 8 bytes, item then count. With only 4 to 7 bytes the item is
                        // read but no reward is added. A reward that is read goes to the entry
                        // and, if a row is open, to the row as well.
                        if (FR.TryU32(f, out var item) && FR.TryU32(f, out var count))
                        {
                            var ri = new RewardeditemStruct { Item = item, Count = count };
                            st.LogEntries[^1].RewardedItems.Add(ri);
                            if (current != null) current.RewardedItems.Add(ri);
                        }

                        continue;
                    }

                    if (f.Signature == "QUIM")
                    {
                        if (st.LogEntries.Count == 0) st.LogEntries.Add(new QuestLogEntry());
                        // QUIM, like NAM2, SCFC, CNAM, NAM0 and QRWD, applies only to the newest
                        // log entry and ignores any open reward row.
                        if (FR.TryU32(f, out var msg)) st.LogEntries[^1].MessageForm = msg;
                        continue;
                    }
                }

                stages.Add(st);
            }

            // Example: INDX, QSDT, CNAM, QOBJ at 0 to 3. The inner loop stops on QOBJ with k back
            // at 2, the outer k++ makes it 3, and i becomes 2, so Load's i++ lands on QOBJ. If the
            // list ends inside a stage, k ends past the end and Load's loop stops.
            i = k - 1; // step back so QUST.Load's loop moves forward correctly
            return stages;
        }





        /// <summary>
        /// Reads one QOBJ block: the 2-byte objective index from the marker, then child fields
        /// until the next marker, leaving i on the last field used. It stops at a following QOBJ,
        /// so Load calls it once per objective.
        /// </summary>
        private QuestObjective ParseObjective(IReadOnlyList<FieldData> fields, ref int i)
        {
            var o = new QuestObjective();

            var start = fields[i]; // QOBJ/00
            if (FR.TryU16(start, out var sidx)) o.Index = sidx;

            // Example: QOBJ, FNAM, NNAM, INDX at 0 to 3. k visits 1 and 2, meets INDX at 3 and
            // steps back to 2, and i becomes 2, so Load's next pass reads INDX.
            int k = i + 1;
            for (; k < fields.Count; k++)
            {
                var f = fields[k];

                // Objectives stop at the same markers as stages do. SNAM, NNAM and SCCM here
                // are read as objective fields, so none of these reach Load while an objective
                // block is open.
                if (f.Signature == "QOBJ" || f.Signature == "INDX" || f.Signature == "ALST" || f.Signature == "ALLS" || f.Signature == "ALCS" || f.Signature == "ANAM")
                {
                    k--;
                    break;
                }

                if (f.Signature == "FNAM")
                {
                    // Objective flags are read as 4 bytes only, unlike the alias FNAM below, which
                    // may be 8 bytes.
                    if (FR.TryU32(f, out var flags)) o.Flags = (QuestObjectiveFlags)flags;
                    continue;
                }

                if (f.Signature == "QOTM")
                {
                    if (FR.TryU32(f, out var q)) o.QOTM_Glob = q;
                    continue;
                }

                if (f.Signature == "SNAM")
                {
                    // Inside an objective, SNAM is a 2-byte stage number, not the string that
                    // Load's SNAM case reads.
                    if (FR.TryU16(f, out var stage)) o.StageToSet = stage;
                    continue;
                }

                if (f.Signature == "NAM1")
                {
                    o.Notes = f.Reader.ReadNullTerminatedString();
                    continue;
                }
                if (f.Signature == "SCCM")
                {
                    o.Comments = f.Reader.ReadNullTerminatedString();
                    continue;
                }
                if (f.Signature == "PBLT")
                {
                    o.PBLT = f.Reader.ReadNullTerminatedString();
                    continue;
                }
                if (f.Signature == "PBRT")
                {
                    o.PBRT = f.Reader.ReadNullTerminatedString();
                    continue;
                }
                if (f.Signature == "NNAM")
                {
                    o.DisplayText = f.Reader.ReadNullTerminatedString();
                    continue;
                }

                // QSTA starts a new target. Each part is read only if enough bytes remain, so a
                // short QSTA keeps the defaults for its trailing parts.
                if (f.Signature == "QSTA")
                {
                    // int32 alias, byte target flags, byte area flags, FormID keyword, 4 area bytes, then conditions
                    var tgt = new QuestObjectiveTarget();

                    if (FR.TryI32(f, out var alias)) tgt.Alias = alias;

                    if (FR.Remaining(f) >= 1) tgt.TargetFlags158 = f.Reader.ReadByte();
                    if (FR.Remaining(f) >= 1) tgt.AreaFlags158 = f.Reader.ReadByte();
                    if (FR.Remaining(f) >= 4) tgt.Keyword = f.Reader.ReadUInt32(); // FormID keyword
                    if (FR.Remaining(f) >= 4) tgt.AreaBytes4 = f.Reader.ReadBytes(4);

                    // Important: capture conditions that belong to THIS QSTA (CTDA follows it)
                    int j = k + 1;
                    // j scans the CTDA fields right after QSTA and stops at the first other
                    // signature. The k = j - 1 below then makes the outer k++ resume at that
                    // field. Example, with each condition in one field: QSTA at 5, CTDA at 6 and
                    // 7, NNAM at 8; both conditions join this target and the next pass reads NNAM.
                    for (; j < fields.Count; j++)
                    {
                        var c = fields[j];
                        if (!IsCondSig(c.Signature) || c.Signature != "CTDA") break;

                        int m = j;
                        if (TryParseOneCondition(fields, ref m, out var cs))
                            tgt.Conditions.Add(cs);
                        j = m;
                    }
                    o.Targets.Add(tgt);
                    k = j - 1;
                    continue;
                }
            }

            // i is the last field used: the field before a marker, or fields.Count when the list
            // ran out, which ends Load's loop.
            i = k;
            return o;
        }

        /// <summary>
        /// Reads one alias block for the marker at fields[i] and returns it in the tuple slot for
        /// its kind, with the others null. The marker itself carries the 4-byte alias id.
        /// </summary>
        private (RefAlias? refAlias, LocationAlias? locAlias, RefCollectionAlias? refCollectionAlias) ParseAlias(
            IReadOnlyList<FieldData> fields, ref int i)
        {
            var marker = fields[i];

            if (marker.Signature == "ALST")
            {
                var a = new RefAlias();
                if (FR.TryU32(marker, out var id)) a.Id = id;

                int k = i + 1;
                (RefAlias? refAlias, LocationAlias? locAlias, RefCollectionAlias? refCollectionAlias) res = (a, null, null);

                // Only ALED ends a reference alias. Stage, objective and other alias markers are
                // not checked here, and unlisted signatures are skipped.
                for (; k < fields.Count; k++)
                {
                    var f = fields[k];

                    // End of alias
                    if (f.Signature == "ALED")
                    {
                        i = k; // let caller continue after ALED
                        return (a, null, null);
                    }

                    if (f.Signature == "ALID")
                    {
                        a.Name = f.Reader.ReadNullTerminatedString();
                        continue;
                    }

                    // With 8 or more bytes the flags are read as 64 bits, with 4 to 7 bytes as 32
                    // bits, and with fewer they stay unset.
                    if (f.Signature == "FNAM")
                    {
                        // Alias flags are either 4 or 8 bytes.
                        if (FR.Remaining(f) >= 8)
                            a.Flags = (RefAliasFlags)f.Reader.ReadUInt64();
                        else if (FR.TryU32(f, out var flags))
                            a.Flags = (RefAliasFlags)flags;
                        continue;
                    }

                    if (f.Signature == "ALFI") { if (FR.TryI32(f, out var v)) a.ForceIntoAliasWhenFilled = v; continue; }
                    if (f.Signature == "ALFR") { if (FR.TryU32(f, out var v)) a.ForcedReference = v; continue; }
                    if (f.Signature == "ALUA") { if (FR.TryU32(f, out var v)) a.UniqueActor = v; continue; }
                    if (f.Signature == "ALFA") { if (FR.TryI32(f, out var v)) a.AliasReference = v; continue; }

                    if (f.Signature == "ALRT") { if (FR.TryU32(f, out var v)) a.AliasLocationRefType = v; continue; }
                    if (f.Signature == "ALDN") { if (FR.TryU32(f, out var v)) a.DisplayName = v; continue; }

                    if (f.Signature == "ALCC") { if (FR.TryI32(f, out var v)) a.ClosestToAlias = v; continue; }
                    if (f.Signature == "ALPC") { if (FR.TryU32(f, out var v)) a.Packages.Add(v); continue; }

                    // ALFE and ALFD are read as a short text code through ReadFourCC rather than
                    // as a number.
                    if (f.Signature == "ALFE") { a.FromEvent = ReadFourCC(f); continue; }
                    if (f.Signature == "ALFD") { a.FromEventData = ReadFourCC(f); continue; }

                    if (f.Signature == "ALNA") { if (FR.TryI32(f, out var v)) a.NearAlias = v; continue; }
                    if (f.Signature == "ALNT") { if (FR.TryU32(f, out var v)) a.NearType = v; continue; }

                    if (f.Signature == "ALCO") { if (FR.TryU32(f, out var v)) a.CreateObject = v; continue; }
                    if (f.Signature == "ALCA") { if (FR.TryU32(f, out var v)) a.CreateAtAlias = v; continue; }
                    if (f.Signature == "ALCL") { if (FR.TryU32(f, out var v)) a.CreateLevel = v; continue; }

                    if (f.Signature == "ECOR") { if (FR.TryU32(f, out var v)) a.ExternalContainerRef = v; continue; }

                    // CNTO: [FormID][count]
                    if (f.Signature == "CNTO")
                    {
                        // A CNTO shorter than 8 bytes is ignored entirely, and an entry whose item
                        // is 0 is dropped.
                        if (FR.Remaining(f) >= 8)
                        {
                            var item = f.Reader.ReadUInt32();
                            var cnt = f.Reader.ReadInt32();
                            if (item != 0) a.ContainerItems.Add((item, cnt));
                        }
                        continue;
                    }


                    if (f.Signature == "ALFC") { if (FR.TryU32(f, out var v)) a.Factions.Add(v); continue; }
                    // Like the record-level KWDA, this reads every whole 4-byte value and ignores
                    // trailing bytes.
                    if (f.Signature == "KWDA") { while (FR.TryU32(f, out var kw)) a.Keywords.Add(kw); continue; }

                    // Conditions met before ALED belong to this alias; j follows whatever index
                    // TryParseOneCondition hands back.
                    if (f.Signature == "CTDA")
                    {
                        int j = k;
                        if (TryParseOneCondition(fields, ref j, out var c))
                            a.Conditions.Add(c);
                        k = j;
                        continue;
                    }
                }

                i = Min(fields.Count - 1, i);
                return res;
            }

            // A location alias also runs until ALED, but only ALID, ALFI, ALFL and CTDA are
            // stored.
            if (marker.Signature == "ALLS")
            {
                var a = new LocationAlias();
                if (FR.TryU32(marker, out var id)) a.Id = id;

                int k = i + 1;
                for (; k < fields.Count; k++)
                {
                    var f = fields[k];

                    if (f.Signature == "ALED")
                    {
                        i = k;
                        return (null, a, null);
                    }

                    if (f.Signature == "ALID") { a.Name = f.Reader.ReadNullTerminatedString(); continue; }
                    if (f.Signature == "ALFI") { if (FR.TryI32(f, out var v)) a.ForceIntoAliasWhenFilled = v; continue; }
                    if (f.Signature == "ALFL") { if (FR.TryU32(f, out var v)) a.SpecificLocation = v; continue; }

                    if (f.Signature == "CTDA")
                    {
                        int j = k;
                        if (TryParseOneCondition(fields, ref j, out var c))
                            a.Conditions.Add(c);
                        k = j;
                        continue;
                    }
                }

                i = Min(fields.Count - 1, i);
                return (null, a, null);
            }

            if (marker.Signature == "ALCS")
            {
                var a = new RefCollectionAlias();
                if (FR.TryU32(marker, out var id)) a.Id = id;

                // optional ALMI right after marker
                int k = i + 1;
                // A ref collection alias reads at most the single ALMI field right after its
                // marker. i moves onto ALMI only when it was used, and every field after that is
                // handled again by Load's own switch.
                if (k < fields.Count && fields[k].Signature == "ALMI" && FR.Remaining(fields[k]) >= 1)
                {
                    var f = fields[k];
                    a.MaxInitialFillCount = f.Reader.ReadByte();
                    i = k;
                    return (null, null, a);
                }

                return (null, null, a);
            }

            // Any other marker builds nothing and leaves i unchanged.
            return (null, null, null);
        }

        /// <summary>
        /// Reads up to four bytes and decodes them as ASCII, cutting at the first zero byte. For
        /// bytes A, B, 0, C the result is "AB", and an empty field gives an empty string.
        /// </summary>
        private static string ReadFourCC(FieldData f)
        {
            if (FR.Remaining(f) < 1) return string.Empty;

            // read up to 4 bytes
            var bytes = f.Reader.ReadBytes(Min(4, FR.Remaining(f)));

            // trim at first null
            int n = 0;
            while (n < bytes.Length && bytes[n] != 0) n++;

            return System.Text.Encoding.ASCII.GetString(bytes, 0, n);
        }

        // ------------------------------------------------------------
        // CTDA / conditions parsing
        // ------------------------------------------------------------
        private List<CTDA.ConditionsStruct> ParseMoreConditions(IReadOnlyList<FieldData> fields, ref int i)
        {
            // Collects the run of CTDA fields after the NEXT at fields[i]. Further NEXT fields
            // inside the run are stepped over, and the first other signature ends it.
            var list = new List<CTDA.ConditionsStruct>();

            // NEXT is a marker; following fields are CTDA
            int k = i + 1;
            for (; k < fields.Count; k++)
            {
                var f = fields[k];
                if (f.Signature == "NEXT")
                {
                    i = k;
                    continue;
                }

                if (!IsCondSig(f.Signature) || f.Signature != "CTDA")
                    break;

                int j = k;
                if (TryParseOneCondition(fields, ref j, out var c))
                    list.Add(c);
                k = j;
            }

            // Example: NEXT, CTDA, CTDA, QOBJ at 0 to 3. Both conditions are read, the loop stops
            // at 3 and i becomes 2, so Load's i++ reaches QOBJ. This assignment replaces any i = k
            // made on inner NEXT fields.
            i = k - 1;
            return list;
        }

        /// <summary>
        /// Passes i through by ref to CTDA.TryParseOneCondition, so callers see whatever index it
        /// hands back.
        /// </summary>
        private bool TryParseOneCondition(IReadOnlyList<FieldData> fields, ref int i, out CTDA.ConditionsStruct cond)
        {
            return CTDA.TryParseOneCondition(fields, ref i, out cond);
        }

        /// <summary>
        /// True for CTDA, CIS1 to CIS4 and CITC. Every caller here also requires the signature to
        /// be CTDA, so only CTDA opens or continues a condition.
        /// </summary>
        private static bool IsCondSig(string s)
            => s is "CTDA" or "CIS1" or "CIS2" or "CIS3" or "CIS4" or "CITC";

        // -------------------- local binary-safe readers --------------------
        private static class FR
        {
            /// <summary>
            /// Bytes left from the reader's current position to the end of its stream, cast to int;
            /// every guarded read below compares against it.
            /// </summary>
            public static int Remaining(FieldData f) => (int)(f.Reader.BaseStream.Length - f.Reader.BaseStream.Position);

            /// <summary>
            /// Each Try method sets v to 0 and reads nothing when too few bytes remain. The stream
            /// position moves only on success, so a failed read leaves the next one starting at the
            /// same place.
            /// </summary>
            public static bool TryU32(FieldData f, out uint v)
            {
                v = 0;
                if (Remaining(f) < 4) return false;
                v = f.Reader.ReadUInt32();
                return true;
            }
            public static bool TryI32(FieldData f, out int v)
            {
                v = 0;
                if (Remaining(f) < 4) return false;
                v = f.Reader.ReadInt32();
                return true;
            }
            public static bool TryU16(FieldData f, out ushort v)
            {
                v = 0;
                if (Remaining(f) < 2) return false;
                v = f.Reader.ReadUInt16();
                return true;
            }
            public static bool TryU8(FieldData f, out byte v)
            {
                v = 0;
                if (Remaining(f) < 1) return false;
                v = f.Reader.ReadByte();
                return true;
            }
            public static bool TryF32(FieldData f, out float v)
            {
                v = 0;
                if (Remaining(f) < 4) return false;
                v = f.Reader.ReadSingle();
                return true;
            }
            public static bool TryU64(FieldData f, out ulong v)
            {
                v = 0;
                if (Remaining(f) < 8) return false;
                v = f.Reader.ReadUInt64();
                return true;
            }
        }
    }
}
