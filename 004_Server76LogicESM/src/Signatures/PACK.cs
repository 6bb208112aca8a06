/*
 * Decodes a package record's subrecord fields into typed properties. Load fetches the field list
 * once, first indexes data input names and procedure names from raw buffers, then walks the fields
 * in order and dispatches on each signature. Grouped structures (data input values, procedure
 * branches and on-begin/end/change blocks) go to sub-parsers that take the walk index by ref,
 * consume their fields, and leave the index on the last one they used so Load's i++ resumes at the
 * next sibling. Readers keep their position, so fixed layouts are read piece by piece behind FR
 * length checks, and short fields leave later properties at their defaults.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.Signatures
{
    /// <summary>
    /// Fields are decoded by Load; until it runs, lists are empty and scalars hold their defaults.
    /// </summary>
    public sealed class PACK : TESForm
    {
        public PACK() { }

        public PACK(string signature, BinaryReader reader, long baseOffset)
            : base(signature, reader, baseOffset) { }

        public SubSignatures.VMAD Virtualmachineadapter { get; set; }
        public uint PKDT_GeneralFlags { get; set; }
        /// <summary>
        /// Stays Package when PKDT is absent or too short to hold the type byte that follows the
        /// 4-byte general flags.
        /// </summary>
        public PackageType PKDT_Type { get; set; } = PackageType.Package;
        public PackageInterruptOverride PKDT_InterruptOverride { get; set; }
        public PackagePreferredSpeed PKDT_PreferredSpeed { get; set; }
        public byte PKDT_Unknown1 { get; set; }
        public ushort PKDT_InterruptFlags { get; set; }
        public ushort PKDT_PackageSpecificFlags { get; set; }
        /// <summary>
        /// The PSDT values are read as signed, so a stored byte of 0xFF becomes -1.
        /// </summary>
        public sbyte PSDT_Month { get; set; }
        public sbyte PSDT_DayOfWeek { get; set; }
        public byte PSDT_Date { get; set; }
        public sbyte PSDT_Hour { get; set; }
        public sbyte PSDT_Minute { get; set; }
        public int PSDT_DurationMinutes { get; set; }
        /// <summary>
        /// Package-level conditions only; CTDAs inside a procedure branch go to that Branch
        /// instead.
        /// </summary>
        public List<Server76.Logic.ESM.SubSignatures.CTDA.ConditionsStruct> Conditions { get; set; } = new();
        public uint CNAM_CombatStyle { get; set; }
        public uint QNAM_OwnerQuest { get; set; }
        public uint PKCU_DataInputCount { get; set; }
        public uint PKCU_PackageTemplate { get; set; }
        public uint PKCU_VersionCounter { get; set; }

        public List<DataInputValue> DataInputValues { get; set; } = new();
        /// <summary>
        /// Raw UNAM payloads in field order; InputNames holds the decoded index-to-name pairs.
        /// </summary>
        public List<byte[]> UNAMs { get; set; } = new();
        public byte[] XNAM_Marker { get; set; }
        public List<byte[]> FTAGs { get; set; } = new();

        // Procedure branches (PRCB → ANAM → CITC → CTDA → PNAM → FNAM → PFO2).
        public List<Branch> ProcedureBranches { get; set; } = new();

        public Dictionary<byte, string> InputNames { get; } = new();   // UNAM value -> name (BNAM)
        public List<string> Procedures { get; } = new();               // PNAM names in procedure order

        /// <summary>
        /// These start as empty blocks, so a package without POBA, POEA or POCA still exposes one
        /// with idle 0 and no PDTOs.
        /// </summary>
        public OnEventBlock OnBegin { get; set; } = new();
        public OnEventBlock OnEnd { get; set; } = new();
        public OnEventBlock OnChange { get; set; } = new();

        public override void Load()
        {
            // GetFields is called once; the same FieldData objects, with their reader positions,
            // are shared by the indexing pass and the walk below.
            var fields = GetFields();
            // Runs before the walk and reads buffers with MemoryStream.ToArray, which neither uses
            // nor moves Position, so every reader is still unread when the walk starts.
            IndexInputNamesAndProcedures(fields);
            // Sub-parsers move i by ref and leave it on the last field they consumed; the loop's
            // i++ then lands on the next unprocessed field.
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                switch (f.Signature)
                {
                    case "EDID": EditorId = f.Reader.ReadNullTerminatedString(); break;
                    case "VMAD": Virtualmachineadapter = f.ReadVMAD(); break;
                    case "FTAG":
                    case "FTAGs":
                    // All three FTAG spellings collect the remaining bytes raw, in field order.
                    case "FTAG2": FTAGs.Add(ReadAll(f)); break;
                    case "PKDT": ParsePKDT(f); break;
                    case "PSDT": ParsePSDT(f); break;
                    case "CTDA":
                        // The condition parser takes i by ref and may advance it; a failed parse
                        // adds nothing.
                        if (SubSignatures.CTDA.TryParseOneCondition(fields, ref i, out var cond))
                            Conditions.Add(cond);
                        break;
                    case "CNAM":
                        // CNAM and QNAM are stored only when 4 bytes remain; otherwise the
                        // property keeps its current value.
                        if (FR.TryU32(f, out var combat)) CNAM_CombatStyle = combat;
                        break;
                    case "QNAM":
                        if (FR.TryU32(f, out var ownerQuest)) QNAM_OwnerQuest = ownerQuest;
                        break;
                    case "PKCU": ParsePKCU(f); break;
                    case "ANAM":
                        // An ANAM followed by CITC/PRCB/CTDA heads a branch;
                        // any other ANAM starts a DATA INPUT VALUE node.
                        if (PeekBranchHeader(fields, i))
                        {
                            // ParseOneBranch leaves i on its last consumed field, or at
                            // fields.Count when it runs to the end, which ends this loop.
                            var b = ParseOneBranch(fields, ref i);
                            if (b != null) ProcedureBranches.Add(b);
                        }
                        else
                        {
                            // Works on a copy that is written back, so i ends on the node's last
                            // field; e.g. ANAM, CNAM, UNAM at 0..2 yields start = 1, and the UNAM
                            // is handled next.
                            int start = i;
                            var dv = ParseOneDataInputValue(fields, ref start);
                            if (dv != null)
                                DataInputValues.Add(dv);
                            i = start;
                        }
                        break;
                    case "UNAM": UNAMs.Add(ReadAll(f)); break;
                    case "XNAM": XNAM_Marker = ReadAll(f); break;
                    default:
                        // PRCB has no case of its own, so it arrives here; ParseOneBranch then
                        // reads the optional ANAM and conditions after it.
                        if (f.Signature == "PRCB" || (f.Signature == "ANAM" && PeekBranchHeader(fields, i)))
                        {
                            int j = i;
                            var b = ParseOneBranch(fields, ref j);
                            if (b != null) ProcedureBranches.Add(b);
                            i = j;   // resume after the branch's fields — don't rescan them
                        }
                        else if (f.Signature is "POBA" or "POEA" or "POCA")
                        {
                            // POBA fills OnBegin, POEA OnEnd and POCA OnChange; a repeated marker
                            // of one kind writes into the same block, so INAM is replaced and
                            // PDTOs accumulate.
                            var dst = f.Signature == "POBA" ? OnBegin : f.Signature == "POEA" ? OnEnd : OnChange;
                            ParseOnEventBlock(fields, ref i, dst);
                        }
                        break;
                }
            }
        }

        // ---- fields ----------------------------------------------------------

        private void ParsePKDT(FieldData f)
        {
            // The TryU32 result is ignored: a PKDT under 4 bytes sets GeneralFlags to 0 and
            // consumes nothing.
            FR.TryU32(f, out var gf);
            PKDT_GeneralFlags = gf;
            // Each later value is read only if enough bytes remain; a full PKDT is 12 bytes
            // (4+1+1+1+1+2+2), and e.g. an 8-byte one leaves both ushort flag sets unchanged.
            if (FR.Remaining(f) >= 1) PKDT_Type = (PackageType)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PKDT_InterruptOverride = (PackageInterruptOverride)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PKDT_PreferredSpeed = (PackagePreferredSpeed)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PKDT_Unknown1 = f.Reader.ReadByte();
            if (FR.Remaining(f) >= 2) PKDT_InterruptFlags = f.Reader.ReadUInt16();
            if (FR.Remaining(f) >= 2) PKDT_PackageSpecificFlags = f.Reader.ReadUInt16();
        }

        private void ParsePSDT(FieldData f)
        {
            // PSDT is five single bytes, three skipped bytes, then a 4-byte duration, 12 bytes in
            // all.
            if (FR.Remaining(f) >= 1) PSDT_Month = (sbyte)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PSDT_DayOfWeek = (sbyte)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PSDT_Date = f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PSDT_Hour = (sbyte)f.Reader.ReadByte();
            if (FR.Remaining(f) >= 1) PSDT_Minute = (sbyte)f.Reader.ReadByte();
            // Math.Min keeps the skip inside the field, so a truncated PSDT never moves Position
            // past the end and Remaining cannot go negative.
            f.Reader.BaseStream.Position += Math.Min(3, FR.Remaining(f)); // unknown × 3
            if (FR.Remaining(f) >= 4) PSDT_DurationMinutes = f.Reader.ReadInt32();
        }

        private void ParsePKCU(FieldData f)
        {
            // PKCU is three uint32 values; under 4 bytes the count becomes 0, and each later value
            // needs 4 more bytes.
            FR.TryU32(f, out var c);
            PKCU_DataInputCount = c;
            if (FR.Remaining(f) >= 4) PKCU_PackageTemplate = f.Reader.ReadUInt32();
            if (FR.Remaining(f) >= 4) PKCU_VersionCounter = f.Reader.ReadUInt32();
        }

        // DATA INPUT VALUE node: ANAM (type), [CNAM], [BNAM], [PDTO]..., then either
        // Location (PLDT), Target (PTDA), or Custom Package Name Text Input (TPIC).
        private DataInputValue ParseOneDataInputValue(IReadOnlyList<FieldData> fields, ref int i)
        {
            // Returns null and leaves i alone unless i is on an ANAM.
            if (i >= fields.Count || fields[i].Signature != "ANAM") return null;
            // The ANAM text is the input type, which later decides how a 4-byte CNAM is read.
            var dv = new DataInputValue { Type = fields[i].Reader.ReadNullTerminatedString() };
            int j = i + 1;
            for (; j < fields.Count; j++)
            {
                var f = fields[j];
                switch (f.Signature)
                {
                    case "ANAM":
                        // The next ANAM ends this node: back up so the caller sees it.
                        i = j - 1;
                        return dv;
                    case "CNAM":
                        // CNAM is read by size: 1 byte is a bool (any nonzero is true), 4 bytes a
                        // float or uint, any other size is kept raw in BNAM.
                        if (FR.Remaining(f) == 1) { FR.TryU8(f, out var b); dv.BoolValue = b != 0; }
                        else if (FR.Remaining(f) == 4)
                        {
                            // Disambiguate by declared input type: Float. Everything else 4-byte is a FormID/UInt32.
                            if (dv.Type.Equals("Float", StringComparison.OrdinalIgnoreCase))
                                dv.FloatValue = f.Reader.ReadSingle();
                            else
                                dv.IntValue = f.Reader.ReadUInt32();
                        }
                        else
                        {
                            dv.BNAM = ReadAll(f);   // multi-byte value payload (e.g. a text input)
                        }
                        break;
                    // Shares the BNAM property with odd-sized CNAMs, so whichever field comes last
                    // wins.
                    case "BNAM": dv.BNAM = ReadAll(f); break;
                    case "PDTO": dv.PDTOs.Add(ReadAll(f)); break;
                    // From returns null for payloads under 4 bytes, which replaces any earlier
                    // Location or Target.
                    case "PLDT": dv.Location = PackageLocation.From(ReadAll(f)); break;
                    case "PTDA": dv.Target = PackageTarget.From(ReadAll(f)); break;
                    case "TPIC": dv.TPIC = ReadAll(f); break;   // custom package name text input
                    default:
                        // These signatures belong to the package or to a sibling node; any other
                        // unrecognised field is passed over as part of this node.
                        if (f.Signature is "UNAM" or "XNAM" or "PRCB" or "POBA" or "POEA" or "POCA"
                                            or "PKCU" or "PKDT" or "PSDT"
                            || (f.Signature == "ANAM" && PeekBranchHeader(fields, j)))
                        {
                            // Next sibling node — back up so the caller sees it.
                            j--;
                            i = j;
                            return dv;
                        }
                        break;
                }
            }
            // Reaching the end leaves i on the last field, e.g. 4 fields give i = 3.
            i = j - 1;  // the field the loop's i++ will move past
            return dv;
        }

        // A branch header is an ANAM (branch type) followed by a CITC, PRCB or CTDA.
        private static bool PeekBranchHeader(IReadOnlyList<FieldData> fields, int i)
        {
            // Checks signatures only and reads no data, so it can be called any number of times
            // without moving a reader.
            if (i >= fields.Count || fields[i].Signature != "ANAM") return false;
            int n = i + 1;
            // False when the ANAM is the final field.
            return n < fields.Count && (fields[n].Signature == "CITC" || fields[n].Signature == "PRCB" || fields[n].Signature == "CTDA");
        }

        /// <summary>
        /// A procedure branch:
        ///   [PRCB count + flags] [ANAM type] [CITC/CTDA...] [PRCB count + flags]
        ///     { [PNAM proc] [FNAM flags] [PKC2 input index] [PFO2/PFOR overrides] [CTDA...] }...
        /// A trailing PRCB overwrites the values of a leading one.
        /// </summary>
        private Branch ParseOneBranch(IReadOnlyList<FieldData> fields, ref int i)
        {
            int j = i;
            var b = new Branch();
            // A branch may start at a PRCB or directly at its ANAM; both forms are accepted.
            if (fields[j].Signature == "PRCB")
            {
                var p1 = fields[j];
                // Under 4 bytes the count is 0; the flags need a further 4 bytes.
                FR.TryU32(p1, out var c);
                b.PRCB_BranchCount = c;
                if (FR.Remaining(p1) >= 4) b.PRCB_Flags = p1.Reader.ReadUInt32();
                j++;
            }
            if (j < fields.Count && fields[j].Signature == "ANAM")
            {
                b.BranchType = fields[j].Reader.ReadNullTerminatedString();
                j++;
            }
            // CITC fields are stepped over unread; only CTDA conditions are kept.
            while (j < fields.Count && fields[j].Signature is "CITC" or "CTDA")
            {
                if (fields[j].Signature == "CTDA")
                {
                    int ci = j;
                    if (SubSignatures.CTDA.TryParseOneCondition(fields, ref ci, out var cond)) b.Conditions.Add(cond);
                    // Moves one past the last field the condition parser used.
                    j = ci + 1;
                }
                else j++;
            }
            if (j < fields.Count && fields[j].Signature == "PRCB")
            {
                var prcb = fields[j];
                FR.TryU32(prcb, out var c);
                b.PRCB_BranchCount = c;
                if (FR.Remaining(prcb) >= 4) b.PRCB_Flags = prcb.Reader.ReadUInt32();
                j++;
            }
            // Procedure steps run until a branch header or a package-level field; other
            // signatures, such as a plain ANAM, UNAM or BNAM, are passed over here and never reach
            // Load.
            while (j < fields.Count)
            {
                var f = fields[j];
                // Backing up one leaves i on the branch's last field, so Load's i++ reaches the
                // stop field.
                if (f.Signature == "ANAM" && PeekBranchHeader(fields, j)) { j--; break; }  // caller's next node
                if (f.Signature is "POBA" or "POEA" or "POCA" or "PKDT" or "PSDT" or "PKCU") { j--; break; }
                // Each PNAM and FNAM replaces the previous one, so a branch keeps only its final
                // procedure type and flags, while PKC2 indexes and overrides accumulate.
                if (f.Signature == "PNAM") b.ProcedureType = f.Reader.ReadNullTerminatedString();
                else if (f.Signature == "FNAM" && FR.Remaining(f) >= 4) b.FNAM_Flags = f.Reader.ReadUInt32();
                else if (f.Signature == "PKC2" && FR.Remaining(f) >= 1) b.DataInputIndexes.Add(f.Reader.ReadByte());
                else if (f.Signature == "PFO2")
                {
                    // PFO2 layout: set/clear general flags (4+4), set/clear interrupt flags (2+2),
                    // speed (1), then 3 bytes, 16 in all; PreferredSpeedOverride stays null when
                    // the payload ends before byte 12.
                    var o = new PFO2();
                    FR.TryU32(f, out var setG);
                    o.SetGeneralFlags = setG;
                    if (FR.Remaining(f) >= 4) o.ClearGeneralFlags = f.Reader.ReadUInt32();
                    if (FR.Remaining(f) >= 2) o.SetInterruptFlags = f.Reader.ReadUInt16();
                    if (FR.Remaining(f) >= 2) o.ClearInterruptFlags = f.Reader.ReadUInt16();
                    if (FR.Remaining(f) >= 1) o.PreferredSpeedOverride = (PackagePreferredSpeed)f.Reader.ReadByte();
                    if (FR.Remaining(f) >= 3) o.Unknown3 = f.Reader.ReadBytes(3);
                    b.PFO2_Overrides.Add(o);
                }
                else if (f.Signature == "PFOR")
                {
                    // Like PFO2, but without the preferred speed override.
                    var o = new PFOR();
                    // Under 4 bytes SetGeneralFlags is 0; a full PFOR is 12 bytes.
                    FR.TryU32(f, out var setG);
                    o.SetGeneralFlags = setG;
                    if (FR.Remaining(f) >= 4) o.ClearGeneralFlags = f.Reader.ReadUInt32();
                    if (FR.Remaining(f) >= 2) o.SetInterruptFlags = f.Reader.ReadUInt16();
                    if (FR.Remaining(f) >= 2) o.ClearInterruptFlags = f.Reader.ReadUInt16();
                    b.PFOR_Overrides.Add(o);
                }
                else if (f.Signature == "CTDA")
                {
                    // Conditions among the procedures attach to this branch.
                    int ci = j;
                    if (SubSignatures.CTDA.TryParseOneCondition(fields, ref ci, out var cond)) b.Conditions.Add(cond);
                    // Left on the last condition field; the j++ below steps past it.
                    j = ci;
                }
                j++;
            }
            // Running off the end leaves j at fields.Count, which also ends Load's loop.
            i = j;
            return b;
        }

        private void ParseOnEventBlock(IReadOnlyList<FieldData> fields, ref int i, OnEventBlock dst)
        {
            // Starts at the field after the POBA/POEA/POCA marker at i.
            int j = i + 1;
            for (; j < fields.Count; j++)
            {
                var f = fields[j];
                // Another event marker, a package-level field or a branch header ends the block;
                // backing up lets Load's i++ handle that field.
                if (f.Signature is "POBA" or "POEA" or "POCA") { j--; break; }
                if (f.Signature is "PKDT" or "PSDT" or "PKCU" or "XNAM" or "UNAM" or "CNAM" or "QNAM"
                    || PeekBranchHeader(fields, j)) { j--; break; }
                // Only INAM and PDTO belong to the block; an INAM under 4 bytes falls to the final
                // else like any other field and ends it.
                if (f.Signature == "INAM" && FR.Remaining(f) >= 4) dst.INAM_Idle = f.Reader.ReadUInt32();
                else if (f.Signature == "PDTO") dst.PDTOs.Add(ReadAll(f));
                else break;
            }
            i = j;
        }

        // UNAM followed by BNAM names a data input; the first named PNAM after a
        // "Procedure" ANAM names a procedure.
        private void IndexInputNamesAndProcedures(IReadOnlyList<FieldData> fields)
        {
            // ToArray returns the whole buffer regardless of Position, so these reads neither
            // depend on nor change reader state; a stream that is not a MemoryStream yields an
            // empty array.
            static byte[] Bytes(FieldData f) => f.Reader.BaseStream is MemoryStream ms ? ms.ToArray() : Array.Empty<byte>();
            // Trailing NULs are trimmed so a terminated "Procedure" compares equal.
            static string Text(byte[] b) => System.Text.Encoding.ASCII.GetString(b).TrimEnd('\0');
            // Stops one short of the end because each step looks at a field and its successor.
            for (int i = 0; i + 1 < fields.Count; i++)
            {
                var f = fields[i];
                var n = fields[i + 1];
                if (f.Signature == "UNAM" && n.Signature == "BNAM")
                {
                    var idx = Bytes(f);
                    // Only a 1-byte UNAM is indexed; a repeated index replaces the earlier name.
                    if (idx.Length == 1) InputNames[idx[0]] = Text(Bytes(n));
                }
                else if (f.Signature == "ANAM" && Text(Bytes(f)) == "Procedure")
                {
                    // Searches up to the next ANAM and keeps only the first PNAM longer than 1
                    // byte, so a name holding just a NUL is passed over.
                    for (int p = i + 1; p < fields.Count && fields[p].Signature != "ANAM"; p++)
                    {
                        if (fields[p].Signature == "PNAM")
                        {
                            var b = Bytes(fields[p]);
                            if (b.Length > 1)
                            {
                                Procedures.Add(Text(b));
                                break;
                            }
                        }
                    }
                }
            }
        }

        // ---- helpers ----------------------------------------------------------

        private static byte[] ReadAll(FieldData f)
        {
            // Returns what is left from the current position, so it is the full payload only if
            // nothing was read from the field before.
            int n = FR.Remaining(f);
            return n <= 0 ? Array.Empty<byte>() : f.Reader.ReadBytes(n);
        }

        /// <summary>Field-reader bounds helpers. Every fixed-layout read is length-checked
        /// instead of trusting f.Length blindly.</summary>
        private static class FR
        {
            /// <summary>
            /// Length minus Position, cast to int.
            /// </summary>
            public static int Remaining(FieldData f) => (int)(f.Reader.BaseStream.Length - f.Reader.BaseStream.Position);
            /// <summary>
            /// On too few bytes these return false with v = 0 and consume nothing.
            /// </summary>
            public static bool TryU32(FieldData f, out uint v) { if (Remaining(f) >= 4) { v = f.Reader.ReadUInt32(); return true; } v = 0; return false; }
            public static bool TryF32(FieldData f, out float v) { if (Remaining(f) >= 4) { v = f.Reader.ReadSingle(); return true; } v = 0; return false; }
            public static bool TryU8(FieldData f, out byte v) { if (Remaining(f) >= 1) { v = f.Reader.ReadByte(); return true; } v = 0; return false; }
        }
    }

    /// <summary>
    /// One data input node; which value property is set depends on the CNAM size and on Type.
    /// </summary>
    public class DataInputValue
    {
        public string Type { get; set; }
        public bool BoolValue { get; set; }
        public uint IntValue { get; set; }
        public float FloatValue { get; set; }
        public byte[] BNAM { get; set; }
        public PackageLocation Location { get; set; }
        public PackageTarget Target { get; set; }
        public byte[] TPIC { get; set; }   // Custom Package Name Text Input
        public List<byte[]> PDTOs { get; set; } = new();
    }

    public class PackageTarget
    {
        public uint Type { get; set; }
        public uint Target { get; set; }
        public int CountOrDistance { get; set; }

        /// <summary>
        /// Type codes, kept as uint constants because Type is read as a uint. Alias is the code the
        /// world's package resolver treats as an alias (PackageDestination.Reference).
        /// </summary>
        public static class TargetSelectionCode
        {
            public const uint Alias = 4;
        }

        /// <summary>
        /// Null under 4 bytes; Target and CountOrDistance stay 0 when the payload ends before
        /// offsets 4 or 8, e.g. 8 bytes give Type and Target only.
        /// </summary>
        public static PackageTarget From(byte[] b)
        {
            if (b == null || b.Length < 4) return null;
            var t = new PackageTarget { Type = BitConverter.ToUInt32(b, 0) };
            if (b.Length >= 8) t.Target = BitConverter.ToUInt32(b, 4);
            if (b.Length >= 12) t.CountOrDistance = BitConverter.ToInt32(b, 8);
            return t;
        }
    }

    public class PackageLocation
    {
        public uint Type { get; set; }
        public uint Target { get; set; }
        public int Radius { get; set; }

        /// <summary>
        /// Same length rules as PackageTarget.From, with Radius at offset 8.
        /// </summary>
        public static PackageLocation From(byte[] b)
        {
            if (b == null || b.Length < 4) return null;
            var loc = new PackageLocation { Type = BitConverter.ToUInt32(b, 0) };
            if (b.Length >= 8) loc.Target = BitConverter.ToUInt32(b, 4);
            if (b.Length >= 12) loc.Radius = BitConverter.ToInt32(b, 8);
            return loc;
        }
    }

    /// <summary>
    /// Built by ParseOneBranch; Conditions gathers CTDAs both before and among the procedure steps.
    /// </summary>
    public class Branch
    {
        public string BranchType { get; set; }            // PRCB->ANAM (optional on some branches)
        public uint PRCB_BranchCount { get; set; }        // from the leading or trailing PRCB
        public uint PRCB_Flags { get; set; }
        public List<SubSignatures.CTDA.ConditionsStruct> Conditions { get; set; } = new();
        public string ProcedureType { get; set; }         // step within the branch
        public uint FNAM_Flags { get; set; }
        public List<byte> DataInputIndexes { get; set; } = new();   // one PKC2 per procedure step
        public List<PFO2> PFO2_Overrides { get; set; } = new();
        public List<PFOR> PFOR_Overrides { get; set; } = new();     // no speed override
    }

    public class PFO2
    {
        public uint SetGeneralFlags { get; set; }
        public uint ClearGeneralFlags { get; set; }
        public ushort SetInterruptFlags { get; set; }
        public ushort ClearInterruptFlags { get; set; }
        public PackagePreferredSpeed? PreferredSpeedOverride { get; set; }
        public byte[] Unknown3 { get; set; }
    }

    public class PFOR
    {
        public uint SetGeneralFlags { get; set; }
        public uint ClearGeneralFlags { get; set; }
        public ushort SetInterruptFlags { get; set; }
        public ushort ClearInterruptFlags { get; set; }
    }

    /// <summary>
    /// Filled by ParseOnEventBlock from the INAM and PDTO fields after its marker.
    /// </summary>
    public class OnEventBlock
    {
        public uint INAM_Idle { get; set; }               // 0 = None
        public List<byte[]> PDTOs { get; set; } = new();
    }
}
