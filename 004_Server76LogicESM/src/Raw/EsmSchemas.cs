/*
 * Turns raw subrecord bodies into display rows of name and value strings, keyed by a record type
 * and a four-character subrecord signature packed into a uint. The static constructor fills three
 * tables once: layout definitions in Map, hand-written decoder functions in Custom, and display
 * names for those functions in CustomNames. An entry under record type "" applies to any record
 * that has no entry of its own. Decode tries a custom decoder first and then a layout, which
 * ParsePairs walks once or ReadMembers repeats per array element, skipping members whose minimum
 * form version is above the record's. Summarize and FriendlyName reuse the same lookups for
 * one-line cells and labels. VMAD bodies go through a bounds-checked cursor that stops on short
 * data instead of throwing.
 */
using System.Text;
using System.Reflection;
using System.ComponentModel;
using Server76.Common;
using Server76.Logic.Papyrus.Enums;
using CommonTypes = Server76.Common.Common;

namespace Server76.Logic.ESM.Raw;

/// <summary>
/// Hand-coded decoders/schemas for a curated set of subrecords, keyed by
/// record type and subrecord signature (record type "" = any record of that signature).
/// </summary>
public static class EsmSchemas
{
    /// <summary>
    /// Packs four characters little-endian, with the first character in the low byte. For example,
    /// "OBND" becomes 0x444E424F. The string needs at least four characters, and each character is
    /// expected to fit in a byte: a wider char would spill into the neighbouring byte.
    /// </summary>
    private static uint Sig(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

    /// <summary>
    /// Layout definitions keyed by (record type, packed signature). Registering the same key twice
    /// overwrites the earlier entry, so the last registration in the static constructor wins.
    /// </summary>
    private static readonly Dictionary<(string rec, uint sig), EsmFieldDef> Map = new();
    /// <summary>
    /// Hand-written decoders, each taking record type, body, form version and string resolver.
    /// Decode consults this table before Map, so an entry here hides any Map layout for the same
    /// signature. That includes a "" entry, which hides a record-specific layout.
    /// </summary>
    private static readonly Dictionary<(string rec, uint sig), Func<string, byte[], ushort, Func<uint, string>, List<KeyValuePair<string, string>>>> Custom = new();
    /// <summary>
    /// Display names for the Custom decoders. FriendlyName reads these only when Map has no entry,
    /// because Custom decoders carry no EsmFieldDef of their own.
    /// </summary>
    private static readonly Dictionary<(string rec, uint sig), string> CustomNames = new();

    /// <summary>
    /// Plain member with no flag formatting. A minVer above the record's form version makes both
    /// walkers skip the member without consuming bytes.
    /// </summary>
    private static EsmMember M(string n, EsmVT t, ushort minVer = 0) => new(n, t, 0, false, minVer, null);
    /// <summary>
    /// Flag member without a bit-name decoder. FmtFlags then prints the hex value followed by the
    /// literal "(flags)".
    /// </summary>
    private static EsmMember Flag(string n, EsmVT t) => new(n, t, 0, true, 0, null);
    /// <summary>
    /// Flag member whose value is also passed to a bit-name function, optionally gated by minimum
    /// form version like M.
    /// </summary>
    private static EsmMember Flag(string n, EsmVT t, Func<ulong, string> names, ushort minVer = 0) => new(n, t, 0, true, minVer, names);

    /// <summary>
    /// Builds a decoder that names the set bits of a [Flags] enum (zero
    /// values skipped, any unnamed leftover bits shown as hex).
    /// </summary>
    private static Func<ulong, string> Bits<TEnum>() where TEnum : struct, Enum
    {
        // Fetched once when the decoder is built; the returned lambda captures this array and
        // reuses it on every call.
        var defined = (TEnum[])Enum.GetValues(typeof(TEnum));
        return (v) =>
        {
            // A zero value short-circuits so that no enum member, including a zero-valued one, is
            // ever printed for it.
            if (v == 0) return "None";

            var sb = new StringBuilder();
            ulong remaining = v;

            foreach (TEnum enumValue in defined)
            {
                // Convert.ToUInt64 widens whatever underlying integer type the enum has, so one
                // loop serves byte, ushort and uint enums alike.
                ulong flagValue = Convert.ToUInt64(enumValue);

                // Skip None and zero-valued flags
                if (flagValue == 0) continue;

                // The test is against the original value, not against what remains. A multi-bit
                // member and each single-bit member it covers are therefore all listed when all
                // their bits are set.
                if ((v & flagValue) == flagValue)
                {
                    if (sb.Length > 0) sb.Append(" | ");

                    sb.Append(enumValue.ToString());
                    // Cleared bits are tracked only to find bits that no defined member covers.
                    remaining &= ~flagValue;
                }
            }

            // Bits no member covers are appended as one hex number. For example, if only bits 0
            // and 1 are defined, a value of 0x13 prints the two names followed by "0x10".
            if (remaining != 0)
            {
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append($"0x{remaining:X}");
            }

            // Every nonzero value produces at least one part here, so the "None" branch is only a
            // fallback.
            return sb.Length > 0 ? sb.ToString() : "None";
        };
    }

    // Byte offset is implicit: decode continues at the running position.
    private static EsmMember Unused(int n) => new("Unused", EsmVT.Unused, n, false, 0, null);

    /// <summary>
    /// Wraps a single unflagged, ungated member in an array for RegScalar.
    /// </summary>
    private static EsmMember[] One(string n, EsmVT t) => new[] { new EsmMember(n, t, 0, false, 0, null) };
    /// <summary>
    /// Registers a fixed sequence of members that is decoded once from the start of the body.
    /// </summary>
    private static void Reg(string rec, string sig, string name, params EsmMember[] members) =>
        Map[(rec, Sig(sig))] = new EsmFieldDef(name, members, false);
    /// <summary>
    /// Registers an element layout that Decode repeats until the body runs out, producing one "[i]"
    /// row per element.
    /// </summary>
    private static void RegArray(string rec, string sig, string name, params EsmMember[] element) =>
        Map[(rec, Sig(sig))] = new EsmFieldDef(name, element, true);
    /// <summary>
    /// Registers a one-member layout whose member takes the field's display name. A lone LString
    /// member registered here is routed through DecodeStandaloneLString by Decode.
    /// </summary>
    private static void RegScalar(string rec, string sig, string name, EsmVT t) =>
        Map[(rec, Sig(sig))] = new EsmFieldDef(name, One(name, t), false);

    /// <summary>
    /// Runs once before first use and fills all three tables. Order matters only when the same key
    /// is registered twice, because the later write replaces the earlier one. Record-specific keys
    /// never conflict with "" keys, since lookups try the record type first.
    /// </summary>
    static EsmSchemas()
    {
        // ---- top-level ----------------------------------------------------
        Reg("", "OBND", "Object Bounds", M("X1", EsmVT.S16), M("Y1", EsmVT.S16), M("Z1", EsmVT.S16),
            M("X2", EsmVT.S16), M("Y2", EsmVT.S16), M("Z2", EsmVT.S16));
        // VMAD and CTDA are registered under "" so every record type uses these decoders. Because
        // Custom is checked first, even a record-specific Map layout for these signatures would be
        // hidden.
        Custom[("", Sig("VMAD"))] = DecodeVMAD;
        CustomNames[("", Sig("VMAD"))] = "Virtual Machine Adapter";
        Custom[("", Sig("CTDA"))] = DecodeCondition;
        CustomNames[("", Sig("CTDA"))] = "Condition";
        RegScalar("", "CITC", "Condition Count", EsmVT.U32);
        RegScalar("", "CIS1", "Condition Parameter #1", EsmVT.ZString);
        RegScalar("", "CIS2", "Condition Parameter #2", EsmVT.ZString);
        RegScalar("", "CIS3", "Condition Parameter #3", EsmVT.ZString);
        RegScalar("", "CIS4", "Condition Parameter #4", EsmVT.ZString);
        // A Bytes member of length 0 takes the rest of the body. A zero-length marker body
        // therefore yields a single row with an empty hex string.
        Reg("", "NEXT", "More Conditions Marker",
            new EsmMember("Marker", EsmVT.Bytes, 0, false, 0, null));

        // The shared "" entries come first, then the per-record groups. Where a group registers
        // the same signature for its own record type (NPC_ and QUST VTCK, for example), the
        // record-specific entry is found first at lookup time.
        RegisterCommon();

        RegisterNPC();
        RegisterQuest();
        RegisterArmor();
        RegisterWeapon();

        // ---- TERM ----
        // Terminal body text.
        RegScalar("TERM", "UNAM", "Display Text", EsmVT.LString);

        // ---- INFO ----
        // Dialogue response text.
        RegScalar("INFO", "NAM1", "Response Text", EsmVT.LString);

        // ---- OTFT ----
        // Outfit contents: an array of item FormIDs.
        RegArray("OTFT", "INAM", "Items", M("Item", EsmVT.FormID));
        // Registered after the INAM array but independent of it: each signature is a separate key.
        RegScalar("OTFT", "KNAM", "Keyword", EsmVT.FormID);

        // ---- CELL ----
        // Cell flags, location, ownership, lighting and environment references.
        Custom[("CELL", Sig("XCRP"))] = DecodeCellXcrp;
        CustomNames[("CELL", Sig("XCRP"))] = "Enable State Parents";
        Custom[("CELL", Sig("DATA"))] = DecodeCellData;
        CustomNames[("CELL", Sig("DATA"))] = "Cell Flags";
        Custom[("CELL", Sig("XCRI"))] = DecodeCellXcri;
        CustomNames[("CELL", Sig("XCRI"))] = "Combined References";
        RegScalar("CELL", "XLCN", "Location", EsmVT.FormID);
        RegScalar("CELL", "XOWN", "Owner", EsmVT.FormID);
        RegScalar("CELL", "XEZN", "Encounter Zone", EsmVT.FormID);
        RegScalar("CELL", "XCWT", "Water Type", EsmVT.FormID);
        RegScalar("CELL", "XCAS", "Acoustic Space", EsmVT.FormID);
        RegScalar("CELL", "XCIM", "Image Space", EsmVT.FormID);
        RegScalar("CELL", "XCMO", "Music Type", EsmVT.FormID);
        RegScalar("CELL", "LTMP", "Lighting Template", EsmVT.FormID);
        RegScalar("CELL", "XCCM", "Weather From Region", EsmVT.FormID);
        RegScalar("CELL", "XGDR", "God Rays", EsmVT.FormID);
        // One FormID per 4-byte element. A 12-byte body gives rows "[0]", "[1]" and "[2]";
        // leftover bytes short of a full element are not shown.
        RegArray("CELL", "XCLR", "Regions", M("Region", EsmVT.FormID));
        RegScalar("CELL", "XRNK", "Owner Faction Rank", EsmVT.S32);
        RegScalar("CELL", "XWEM", "Water Env Map", EsmVT.ZString);
        RegScalar("CELL", "ZNAM", "Precombined Object Level Z", EsmVT.U8);
        // 12-byte layout: two signed grid coordinates and a 32-bit flag word, whose set bits are
        // named through the LandFlags enum.
        Reg("CELL", "XCLC", "Cell Grid", M("X", EsmVT.S32), M("Y", EsmVT.S32), Flag("Land Flags", EsmVT.U32, Bits<CommonTypes.LandFlags>()));
        RegScalar("CELL", "XCLW", "Water Height", EsmVT.F32);
        RegScalar("CELL", "XILS", "Interior Light Scale", EsmVT.F32);
        RegScalar("CELL", "RDES", "Reference (RDES)", EsmVT.FormID);

        // ---- navmesh / lighting ----
        Reg("CELL", "NAVH", "Navmesh Data (unparsed by client)", M("Value", EsmVT.U32), M("Unknown", EsmVT.U32));
        // Lighting has a custom decoder because its body comes in two sizes and packs colours into
        // 4-byte slots.
        Custom[("CELL", Sig("XCLL"))] = DecodeCellXcll;
        CustomNames[("CELL", Sig("XCLL"))] = "Lighting";

        // ---- precombined world ----
        RegScalar("CELL", "CII0", "Combined Object Data (CII0)", EsmVT.U32);
        RegScalar("CELL", "CIDH", "Combined Object Data (CIDH)", EsmVT.U32);
        // The whole body is shown as a hex preview capped at 24 bytes.
        Reg("CELL", "XCPF", "Combined Physics", new EsmMember("Data", EsmVT.Bytes, 0, false, 0, null));

        // ---- RACE / EMOT / AVTR / ACTI / TACT ----
        RegScalar("RACE", "FMRI", "Face Morph Region Index", EsmVT.U32);
        RegScalar("RACE", "FMRN", "Face Morph Region Name", EsmVT.LString);
        RegScalar("EMOT", "RENT", "Required Entitlement", EsmVT.FormID);
        RegScalar("EMOT", "SNAM", "Swf Class Name", EsmVT.ZString);
        RegScalar("EMOT", "CNAM", "Category", EsmVT.FormID);
        RegScalar("EMOT", "DNAM", "Animation", EsmVT.FormID);
        RegScalar("EMOT", "ACTV", "Unused", EsmVT.LString);
        RegScalar("EMOT", "FNAM", "Number Of Possible Animations", EsmVT.U8);
        RegScalar("AVTR", "EDID", "Editor ID", EsmVT.ZString);
        RegScalar("AVTR", "FULL", "Name", EsmVT.LString);
        RegScalar("AVTR", "SWFI", "SWF Image", EsmVT.ZString);
        RegScalar("AVTR", "RENT", "Required Entitlement", EsmVT.FormID);
        // ACTI and TACT share one block of registrations, then each gets its own FNAM handling
        // below.
        RegisterActivatorLike("ACTI");
        RegisterActivatorLike("TACT");
        // ACTI FNAM is always read as 16-bit flags. TACT instead goes through DecodeTactFnam,
        // which switches on body length.
        Reg("ACTI", "FNAM", "Flags", Flag("Flags", EsmVT.U16, ActivatorFlagsNames));
        // TACT FNAM is either 2-byte flags or a 4-byte faction reference.
        Custom[("TACT", Sig("FNAM"))] = DecodeTactFnam;
        CustomNames[("TACT", Sig("FNAM"))] = "Flags / Faction";
    }

    /// <summary>
    /// Registers every QUST subrecord this class decodes. Many signatures, such as KNAM and VTCK,
    /// are reused by other record types with different meanings, which is why each of these is
    /// keyed to "QUST".
    /// </summary>
    private static void RegisterQuest()
    {
        RegScalar("QUST", "EDID", "Editor ID", EsmVT.ZString);
        RegScalar("QUST", "DURL", "URL", EsmVT.ZString);
        RegScalar("QUST", "FULL", "Name", EsmVT.LString);
        RegScalar("QUST", "DESC", "Description", EsmVT.LString);
        // DATA needs code because its flag width depends on the form version; see
        // DecodeQuestGeneralData.
        Custom[("QUST", Sig("DATA"))] = DecodeQuestGeneralData;
        CustomNames[("QUST", Sig("DATA"))] = "General";
        // DNAM is decoded by body length: exactly 4 bytes is a reward reference, 10 or more is the
        // general block.
        Custom[("QUST", Sig("DNAM"))] = DecodeQuestDnam;
        CustomNames[("QUST", Sig("DNAM"))] = "General / Reward Record";
        RegScalar("QUST", "ENAM", "Event", EsmVT.U32);
        RegScalar("QUST", "LNAM", "Location", EsmVT.FormID);
        RegScalar("QUST", "XNAM", "Quest Completion XP", EsmVT.FormID);
        RegScalar("QUST", "QMCI", "Max Quest Instances", EsmVT.U32);
        RegScalar("QUST", "QTLM", "Quest Timer Length Max", EsmVT.FormID);
        RegScalar("QUST", "QETL", "Quest Expire Timer Length", EsmVT.FormID);
        RegScalar("QUST", "QSSK", "Start Keyword", EsmVT.FormID);
        RegScalar("QUST", "QSLC", "Quest Start Location", EsmVT.FormID);
        RegScalar("QUST", "QECV", "Enable Keyword", EsmVT.FormID);
        RegScalar("QUST", "QUCF", "Faction", EsmVT.FormID);
        RegScalar("QUST", "QTGL", "Text Display Global", EsmVT.FormID);
        RegScalar("QUST", "QTVR", "Quest Variable", EsmVT.ZString);
        RegScalar("QUST", "FLTR", "Filter", EsmVT.ZString);
        // Four bytes in all: a 16-bit stage number, an 8-bit flag byte named by
        // QuestStageFlagsNames, and one skipped byte.
        Reg("QUST", "INDX", "Stage Index", M("Stage Index", EsmVT.U16), Flag("Flags", EsmVT.U8, QuestStageFlagsNames), Unused(1));
        // Twelve bytes: two 32-bit values shown as numbers, then a 32-bit flag word named by
        // QuestStartFlagsNames.
        Reg("QUST", "QSDD", "Quest Start Data",
            M("Unknown 0", EsmVT.U32), M("Unknown 1", EsmVT.U32), Flag("Flags", EsmVT.U32, QuestStartFlagsNames));
        Custom[("QUST", Sig("QETE"))] = DecodeQuestEventType;
        CustomNames[("QUST", Sig("QETE"))] = "Quest Event Type";
        // A single flag byte. For example, 0x03 prints "0x03 (Complete Quest | Fail Quest)".
        Reg("QUST", "QSDT", "Stage Flags", Flag("Stage Flags", EsmVT.U8, QuestLogEntryFlagsNames));
        RegScalar("QUST", "NAM2", "Note", EsmVT.ZString);
        RegScalar("QUST", "SCFC", "Comments", EsmVT.ZString);
        RegScalar("QUST", "CNAM", "Log Entry", EsmVT.LString);
        RegScalar("QUST", "NAM0", "Next Quest", EsmVT.FormID);
        RegScalar("QUST", "QRWD", "Quest Reward", EsmVT.FormID);
        RegScalar("QUST", "QUIM", "Message", EsmVT.FormID);
        // Shown only as a hex preview of the whole body.
        Reg("QUST", "CTRG", "Reward Unknown",
            new EsmMember("Unknown", EsmVT.Bytes, 0, false, 0, null));
        RegScalar("QUST", "NAM7", "Terminal / XP Amount Global", EsmVT.FormID);
        RegScalar("QUST", "XPCT", "XP Curve Table", EsmVT.FormID);
        RegScalar("QUST", "NAM8", "Currency Amount Global", EsmVT.FormID);
        RegScalar("QUST", "QRCO", "Quest Reward Currency Object", EsmVT.FormID);
        RegScalar("QUST", "NAM9", "Unknown Global", EsmVT.FormID);
        RegScalar("QUST", "QRLI", "Legendary Item Reward List", EsmVT.FormID);
        RegScalar("QUST", "QRCX", "SCORE Reward Amount", EsmVT.FormID);
        RegScalar("QUST", "ESRE", "XP Amount", EsmVT.F32);
        RegScalar("QUST", "QRLR", "Legendary Item Reward Rank", EsmVT.U32);
        Custom[("QUST", Sig("QRRI"))] = DecodeQuestLegendaryRankRandom;
        CustomNames[("QUST", Sig("QRRI"))] = "Legendary Item Rank Random";
        Reg("QUST", "QSRD", "Rewarded Item", M("Item", EsmVT.FormID), M("Count", EsmVT.U32));
        RegScalar("QUST", "CENT", "Entitlement", EsmVT.FormID);
        // Zero-length Bytes member, so whatever the body holds is previewed as hex.
        Reg("QUST", "ITME", "Reward End Marker", new EsmMember("Marker", EsmVT.Bytes, 0, false, 0, null));
        RegScalar("QUST", "QOBJ", "Objective Index", EsmVT.U16);
        Custom[("QUST", Sig("FNAM"))] = DecodeQuestFnamFlags;
        CustomNames[("QUST", Sig("FNAM"))] = "Flags";
        RegScalar("QUST", "QOTM", "Quest Objective Timer", EsmVT.FormID);
        Custom[("QUST", Sig("SNAM"))] = DecodeQuestSnam;
        CustomNames[("QUST", Sig("SNAM"))] = "Stage to set / SWF File";
        RegScalar("QUST", "NAM1", "Quest Notes", EsmVT.LString);
        RegScalar("QUST", "PBLT", "Progress Bar Left Text", EsmVT.LString);
        RegScalar("QUST", "PBRT", "Progress Bar Right Text", EsmVT.LString);
        RegScalar("QUST", "NNAM", "Description / Display Text", EsmVT.LString);
        // Size depends on form version because gated members are skipped without consuming bytes.
        // Below 82 only Alias is read (4 bytes); from 82 to 150 Alias and Keyword (8); from 151 to
        // 157 the 4-byte Area is added (12); from 158 both flag bytes sit between Alias and
        // Keyword (14).
        Reg("QUST", "QSTA", "Target",
            M("Alias", EsmVT.S32),
            Flag("Target Flags", EsmVT.U8, QuestTargetFlagsNames, 158),
            Flag("Area Flags", EsmVT.U8, QuestTargetAreaFlagsNames, 158),
            M("Keyword", EsmVT.FormID, 82),
            new EsmMember("Area", EsmVT.Bytes, 4, false, 151, null));
        RegScalar("QUST", "ANAM", "Next Alias ID", EsmVT.U32);
        RegScalar("QUST", "ALST", "Reference Alias ID", EsmVT.U32);
        RegScalar("QUST", "ALLS", "Location Alias ID", EsmVT.U32);
        RegScalar("QUST", "ALCS", "Ref Collection Alias ID", EsmVT.U32);
        RegScalar("QUST", "ALID", "Alias Name", EsmVT.ZString);
        RegScalar("QUST", "ESAV", "Event Score Activate", EsmVT.F32);
        RegScalar("QUST", "ESDA", "Event Score Damage", EsmVT.F32);
        RegScalar("QUST", "ESRV", "Event Score Revive", EsmVT.F32);
        RegScalar("QUST", "ESRP", "Event Score Repair", EsmVT.F32);
        RegScalar("QUST", "ALFI", "Force Into Alias When Filled", EsmVT.S32);
        RegScalar("QUST", "ALFR", "Reference", EsmVT.FormID);
        RegScalar("QUST", "ALUA", "Actor", EsmVT.FormID);
        RegScalar("QUST", "ALFA", "Alias", EsmVT.S32);
        RegScalar("QUST", "ALRT", "Ref Type", EsmVT.FormID);
        RegScalar("QUST", "ALEQ", "Quest", EsmVT.FormID);
        RegScalar("QUST", "ALEA", "Alias", EsmVT.S32);
        RegScalar("QUST", "ALCO", "Object", EsmVT.FormID);
        // Four bytes: a signed 16-bit alias followed by an unsigned 16-bit value.
        Reg("QUST", "ALCA", "Create Reference Alias", M("Alias", EsmVT.S16), M("Create", EsmVT.U16));
        // Level and near-type are 32-bit enums that need a label switch, so they use custom
        // decoders rather than layouts.
        Custom[("QUST", Sig("ALCL"))] = DecodeQuestAliasLevel;
        CustomNames[("QUST", Sig("ALCL"))] = "Level";
        RegScalar("QUST", "ALNA", "Alias", EsmVT.S32);
        Custom[("QUST", Sig("ALNT"))] = DecodeQuestAliasNearType;
        CustomNames[("QUST", Sig("ALNT"))] = "Type";
        RegScalar("QUST", "ALFE", "Event", EsmVT.U32);
        RegScalar("QUST", "ALFD", "Event Data", EsmVT.U32);
        RegScalar("QUST", "ALCC", "Closest To Alias", EsmVT.S32);
        // Each element is 8 bytes, a keyword FormID then a signed alias. A 16-byte body gives
        // "[0]" and "[1]", each row reading "Keyword=..., Alias=...".
        RegArray("QUST", "ALLA", "Linked Aliases", M("Keyword", EsmVT.FormID), M("Alias", EsmVT.S32));
        // Each signature in this table is registered as a single FormID scalar under QUST.
        foreach (var (sig, fieldName) in new[]
        {
            ("SPOR", "Spectator override package list"),
            ("OCOR", "Observe dead body override package list"),
            ("GWOR", "Guard warn override package list"),
            ("ECOR", "Combat override package list"),
            ("ALDN", "Display Name"),
            ("ALFV", "Forced Voice"),
            ("ALDI", "Death Item"),
            ("ALSP", "Spell"),
            ("ALFC", "Faction"),
            ("ALFF", "Alias Location Ref Type"),
            ("ALPC", "Package"),
            ("VTCK", "Voice Types"),
            ("ALFL", "Location"),
            ("KNAM", "Keyword")
        })
        {
            // QUST VTCK lands here as a single FormID, while other record types fall back to the
            // "" VTCK array from RegisterCommon.
            RegScalar("QUST", sig, fieldName, EsmVT.FormID);
        }
        RegScalar("QUST", "ALMI", "Max Initial Fill Count", EsmVT.U8);
        // Marker entry with no layout beyond a hex preview of any bytes it carries.
        Reg("QUST", "ALED", "Alias End", new EsmMember("Marker", EsmVT.Bytes, 0, false, 0, null));
        RegScalar("QUST", "GNAM", "Quest Group", EsmVT.FormID);
        RegScalar("QUST", "QRWT", "Reward Text", EsmVT.LString);
        Custom[("QUST", Sig("QARV"))] = DecodeActorReserveType;
        CustomNames[("QUST", Sig("QARV"))] = "Actor Reserve Type";
        // A flag member without a name decoder, so a value of 5 prints "0x0005 (flags)".
        Reg("QUST", "QARF", "Actor Reserve Flags", Flag("Flags", EsmVT.U16));
        Reg("QUST", "QARP", "Unknown",
            new EsmMember("Unknown", EsmVT.Bytes, 0, false, 0, null));
        Custom[("QUST", Sig("PEDF"))] = DecodePublicEventDifficulty;
        CustomNames[("QUST", Sig("PEDF"))] = "Public Event Difficulty";
        RegScalar("QUST", "PEPI", "Public Event Popup Info", EsmVT.ZString);
        RegScalar("QUST", "PERM", "Max Respawn Timer", EsmVT.U32);
        RegScalar("QUST", "PERT", "Respawn Timer Increase Amount", EsmVT.F32);
        RegScalar("QUST", "PEWI", "Possible Reward Icon", EsmVT.ZString);
        RegScalar("QUST", "PEWR", "Possible Reward Description", EsmVT.LString);
        // Fixed 4-byte Bytes member: only the first four bytes are previewed, and anything past
        // them gets no row.
        Reg("QUST", "QQSD", "QQSD - Unknown",
            new EsmMember("Unknown", EsmVT.Bytes, 4, false, 0, null));
        RegScalar("QUST", "QQSK", "QQS Key", EsmVT.ZString);
        RegScalar("QUST", "QQSV", "QQS Value", EsmVT.ZString);
        // Same pattern with a fixed length of 2 bytes.
        Reg("QUST", "QTFS", "QTFS - Unknown",
            new EsmMember("Unknown", EsmVT.Bytes, 2, false, 0, null));
        // Array of 4-byte FormIDs, one row per module.
        RegArray("QUST", "QMDE", "Quest Modules", M("Quest Module", EsmVT.FormID));
    }


    /// <summary>
    /// Registers "" entries that apply to any record type without its own entry for the signature.
    /// </summary>
    private static void RegisterCommon()
    {
        // KSIZ stores only the Keyword count for the following KWDA collection.
        RegScalar("", "KSIZ", "Keyword Count", EsmVT.U32);
        // Array of 4-byte keyword FormIDs. The element count comes from body length, not from the
        // KSIZ value.
        RegArray("", "KWDA", "Keywords", M("Keyword", EsmVT.FormID));
        RegScalar("", "SPCT", "Count", EsmVT.U32);
        RegScalar("", "COCT", "Count", EsmVT.U32);
        // XFLG: Reference Flags
        Reg("", "XFLG", "Flags", Flag("Flags", EsmVT.U32));
        // VTCK: Voice types.
        RegArray("", "VTCK", "Voices", M("Voice", EsmVT.FormID));
        // Array of 32-bit floats, each printed with up to three decimals.
        RegArray("", "PHWT", "Phoneme Target Weights", M("Weight", EsmVT.F32));
        // Later fields are preserved as trailing bytes.
        Reg("", "ATKD", "Attack Data",
            M("Damage Mult", EsmVT.F32), M("Attack Chance", EsmVT.F32), M("Attack Spell", EsmVT.FormID),
            Flag("Attack Flags", EsmVT.U32), M("Attack Angle", EsmVT.F32), M("Strike Angle", EsmVT.F32),
            M("Stagger", EsmVT.F32), M("Knockdown", EsmVT.F32), M("Recovery Time", EsmVT.F32),
            M("Action Points Mult", EsmVT.F32), M("Stagger Offset", EsmVT.S32), M("Unknown", EsmVT.F32, 185),
            new EsmMember("Trailing", EsmVT.Bytes, 0, false, 0, null));
    }

    /// <summary>
    /// Registers the subrecords ACTI and TACT share under the given record type. FNAM is left to
    /// the caller because the two types decode it differently.
    /// </summary>
    private static void RegisterActivatorLike(string recordType)
    {
        RegScalar(recordType, "EDID", "Editor ID", EsmVT.ZString);
        RegScalar(recordType, "FULL", "Name", EsmVT.LString);
        RegScalar(recordType, "DESC", "Description", EsmVT.LString);
        RegScalar(recordType, "ATTX", "Activate Text Override", EsmVT.LString);
        // Four single-byte colour channels in red, green, blue, alpha order.
        Reg(recordType, "PNAM", "Marker Color", M("Red", EsmVT.U8), M("Green", EsmVT.U8), M("Blue", EsmVT.U8), M("Alpha", EsmVT.U8));
        RegScalar(recordType, "SNAM", "Sound - Looping", EsmVT.FormID);
        RegScalar(recordType, "VNAM", "Sound - Activation", EsmVT.FormID);
        RegScalar(recordType, "WNAM", "Water Type", EsmVT.FormID);
        RegScalar(recordType, "LAVT", "Lookat Value", EsmVT.U32);
        RegScalar(recordType, "LAMN", "Lookat Minimum", EsmVT.U32);
        RegScalar(recordType, "LAMX", "Lookat Maximum", EsmVT.U32);
        RegScalar(recordType, "KNAM", "Interaction Keyword", EsmVT.FormID);
        // Version-gated layout: at form version 121 or above it is FormID, two floats and two
        // bytes (14 bytes); below 92 it is two floats and one byte (9 bytes), with the sound model
        // skipped.
        Reg(recordType, "RADR", "Radio Receiver", M("Sound Model", EsmVT.FormID, 92),
            M("Frequency", EsmVT.F32), M("Volume", EsmVT.F32),
            M("Starts Active", EsmVT.U8), M("No Signal Static", EsmVT.U8, 121));
        RegScalar(recordType, "GCDA", "Global Cooldown Timer", EsmVT.FormID);
    }

    /// <summary>
    /// Registers NPC_ subrecords: fixed layouts for the stat blocks, custom decoders for face
    /// tints, and a table of single FormID references.
    /// </summary>
    private static void RegisterNPC()
    {
        // 20 bytes: a 32-bit flag word, seven 16-bit values, and two skipped bytes. Flags and the
        // template-inheritance word are named through NpcAcbsFlagsNames and NpcTemplateFlagsNames.
        Reg("NPC_", "ACBS", "Configuration",
            Flag("Flags", EsmVT.U32, NpcAcbsFlagsNames),
            M("XP Value Offset", EsmVT.S16),
            M("Level", EsmVT.U16), M("Calc min level", EsmVT.U16), M("Calc max level", EsmVT.U16),
            M("Disposition Base", EsmVT.S16),
            Flag("Use Template Actors", EsmVT.U16, NpcTemplateFlagsNames),
            M("Bleedout Override", EsmVT.U16), Unused(2));
        // FO76 DNAM variant: calculated health/action points plus far-away distance.
        Reg("NPC_", "DNAM", "Stats",
            M("Calculated Health", EsmVT.U16), M("Calculated Action Points", EsmVT.U16),
            M("Far Away Model Distance", EsmVT.U16), M("Geared Up Weapons", EsmVT.U8),
            Unused(1));

        // Eight single bytes and three 32-bit values make 20 bytes. From form version 29 a fourth
        // 32-bit value follows, giving 24.
        Reg("NPC_", "AIDT", "AI Data",
            M("Aggression", EsmVT.U8), M("Confidence", EsmVT.U8), M("Energy Level", EsmVT.U8),
            M("Morality", EsmVT.U8), M("Mood", EsmVT.U8), M("Assistance", EsmVT.U8),
            M("Aggro Radius Behavior", EsmVT.U8), M("Aggro Unused", EsmVT.U8),
            M("Warn", EsmVT.U32), M("Warn/Attack", EsmVT.U32), M("Attack", EsmVT.U32),
            M("No Slow Approach", EsmVT.U32, 29));

        // NPC_ has no EDID registration, so its editor ID shows undecoded unless another lookup
        // provides one.
        RegScalar("NPC_", "FULL", "Name", EsmVT.LString);
        RegScalar("NPC_", "SHRT", "Short Name", EsmVT.LString);
        RegScalar("NPC_", "ATTX", "Activate Text Override", EsmVT.LString);
        // Eight bytes: faction FormID, signed rank byte, then three skipped bytes.
        Reg("NPC_", "SNAM", "Faction", M("Faction", EsmVT.FormID), M("Rank", EsmVT.S8), Unused(3));
        // Eight bytes: item FormID and a signed count.
        Reg("NPC_", "CNTO", "Item", M("Item", EsmVT.FormID), M("Count", EsmVT.S32));

        Reg("NPC_", "MWGT", "Weight",
            M("Thin", EsmVT.F32), M("Muscular", EsmVT.F32), M("Fat", EsmVT.F32));

        Reg("NPC_", "MRSV", "Body Morph Region Values",
            M("Head", EsmVT.F32), M("Upper Torso", EsmVT.F32), M("Arms", EsmVT.F32),
            M("Lower Torso", EsmVT.F32), M("Legs", EsmVT.F32));

        // Face tint layers.
        Custom[("NPC_", Sig("TETI"))] = DecodeFaceTintIndex;
        CustomNames[("NPC_", Sig("TETI"))] = "Face Tint Layer Index";
        Custom[("NPC_", Sig("TEND"))] = DecodeFaceTintData;
        CustomNames[("NPC_", Sig("TEND"))] = "Face Tint Layer Data";

        RegScalar("NPC_", "FMRI", "Face Morph Region Index", EsmVT.U32);
        // Nine floats, 36 bytes, including two members named as unused that are still printed.
        Reg("NPC_", "FMRS", "Face Morph Sculpt Values",
            M("Translate X", EsmVT.F32), M("Translate Y", EsmVT.F32), M("Translate Z", EsmVT.F32),
            M("Rotate X Intensity", EsmVT.F32), M("Rotate Y Intensity", EsmVT.F32), M("Rotate Z Intensity", EsmVT.F32),
            M("Scale Intensity", EsmVT.F32), M("Unused 7", EsmVT.F32), M("Unused 8", EsmVT.F32));

        // Each element is 8 bytes (actor value FormID and float) before form version 152 and 12
        // bytes from then on, when the curve table FormID is added.
        RegArray("NPC_", "PRPS", "Properties",
            M("Actor Value", EsmVT.FormID), M("Value", EsmVT.F32), M("Curve Table", EsmVT.FormID, 152));

        // Count prefixes for repeatable collections.
        RegScalar("NPC_", "SPCT", "Count", EsmVT.U32);
        RegScalar("NPC_", "PRKZ", "Perk Count", EsmVT.U32);
        RegScalar("NPC_", "COCT", "Count", EsmVT.U32);

        RegScalar("NPC_", "AJLN", "Level Min", EsmVT.U32);
        RegScalar("NPC_", "AJLX", "Level Max", EsmVT.U32);
        RegScalar("NPC_", "AJLO", "Level Offset", EsmVT.U32);
        RegScalar("NPC_", "AJNG", "Level Min Global", EsmVT.FormID);
        RegScalar("NPC_", "AJXG", "Level Max Global", EsmVT.FormID);
        RegScalar("NPC_", "AJOG", "Level Offset Global", EsmVT.FormID);

        // Single FormID references on NPC_ records.
        foreach (var (sig, fieldName) in new[]
        {
            ("INAM", "Death item"), ("VTCK", "Voice"), ("TPLT", "Default Template"),
            ("LTPT", "Legendary Template"), ("LTPC", "Legendary Chance"),
            ("RNAM", "Race"), ("WNAM", "Skin"), ("ANAM", "Far away model"), ("ATKR", "Attack Race"),
            ("SPOR", "Spectator Override Package List"), ("OCOR", "Observe Dead Body Override Package List"),
            ("GWOR", "Guard Warn Override Package List"), ("ECOR", "Combat Override Package List"),
            ("FCPL", "Follower Command Package List"), ("RCLR", "Follower Elevator Package List"),
            ("CNAM", "Class"), ("ZNAM", "Combat Style"), ("GNAM", "Gift Filter"),
            ("HCLF", "Hair Color"), ("BCLF", "Facial Hair Color"),
            ("CSCR", "Inherits Sounds From"), ("PFRN", "Power Armor Stand"),
            ("DOFT", "Default Outfit"), ("SOFT", "Sleeping Outfit"),
            ("DPLT", "Default Package List"), ("CRIF", "Crime Faction"),
            ("FTST", "Head Texture"),
            ("CVT0", "Health Curve Table"), ("CVT1", "Tier Curve Table"),
            ("CVT2", "XP Curve Table"), ("CVT3", "EWS Actor Cost Curve Table"),
            ("UNWP", "Unarmed Weapon"), ("PNAM", "Head Part"),
            ("PKID", "Package"), ("PTRN", "Preview Transform")
        })
        {
            // Repeating a signature in the table would just overwrite the earlier name, because
            // the key is the same.
            RegScalar("NPC_", sig, fieldName, EsmVT.FormID);
        }

        RegScalar("NPC_", "NAM8", "Sound Level", EsmVT.U32);
        RegScalar("NPC_", "NAM4", "Height Max", EsmVT.F32);
        RegScalar("NPC_", "NAM6", "Height Min", EsmVT.F32);
        RegScalar("NPC_", "FMIN", "Facial Morph Intensity", EsmVT.F32);
        // Fixed 2-byte hex preview; only the first two bytes are shown.
        Reg("NPC_", "NAM5", "Unused", new EsmMember("Unused", EsmVT.Bytes, 2, false, 0, null));
        // Marker entry shown as a hex preview of whatever bytes it has.
        Reg("NPC_", "DATA", "Marker", new EsmMember("Marker", EsmVT.Bytes, 0, false, 0, null));
    }

    #region Equipment (ARMO / WEAP)
    // ARMO and WEAP records share these equipment subrecords; record-specific
    // ones are registered below.
    private static void RegisterEquipmentCommon(string recordType)
    {
        // Each registration is keyed by the record type passed in, so ARMO and WEAP get separate
        // but identical entries.
        RegScalar(recordType, "EDID", "Editor ID", EsmVT.ZString);
        RegScalar(recordType, "FULL", "Name", EsmVT.LString);
        RegScalar(recordType, "DESC", "Description", EsmVT.LString);
        RegScalar(recordType, "ICON", "Inventory Image", EsmVT.ZString);
        RegScalar(recordType, "MICO", "Message Icon", EsmVT.ZString);
        RegScalar(recordType, "YNAM", "Sound - Pick Up", EsmVT.FormID);
        RegScalar(recordType, "ZNAM", "Sound - Put Down", EsmVT.FormID);
        RegScalar(recordType, "ETYP", "Equipment Type", EsmVT.FormID);
        RegScalar(recordType, "BIDS", "Block Bash Impact Data Set", EsmVT.FormID);
        RegScalar(recordType, "BAMT", "Alternate Block Material", EsmVT.FormID);
        RegScalar(recordType, "INRD", "Instance Naming", EsmVT.FormID);
        // Array of 32-bit levels, one row per 4-byte element.
        RegArray(recordType, "EILV", "Eligible Levels", M("Level", EsmVT.U32));
        RegScalar(recordType, "IBSD", "Break Sound", EsmVT.FormID);
    }

    /// <summary>
    /// Shared equipment fields first, then ARMO-only signatures. ARMO DATA and FNAM are registered
    /// here, so they take precedence over any "" entries.
    /// </summary>
    private static void RegisterArmor()
    {
        RegisterEquipmentCommon("ARMO");
        RegScalar("ARMO", "ICO2", "Female Icon Image", EsmVT.ZString);
        RegScalar("ARMO", "MIC2", "Female Message Icon", EsmVT.ZString);
        RegScalar("ARMO", "RNAM", "Race", EsmVT.FormID);
        RegScalar("ARMO", "TNAM", "Template Armor", EsmVT.FormID);
        RegScalar("ARMO", "CVT0", "DR", EsmVT.FormID);
        RegScalar("ARMO", "CVT1", "Durability Min", EsmVT.FormID);
        RegScalar("ARMO", "CVT2", "Condition Damage Scale Factor", EsmVT.FormID);
        RegScalar("ARMO", "CVT3", "Durability Max", EsmVT.FormID);
        RegScalar("ARMO", "ABPO", "Armor Backpack Position Offset", EsmVT.FormID);

        // Eight bytes (signed value and float weight), or 12 from form version 109, when a 32-bit
        // health follows.
        Reg("ARMO", "DATA", "Armor Data",
            M("Value", EsmVT.S32), M("Weight", EsmVT.F32), M("Health", EsmVT.U32, 109));
        // Four bytes below form version 99, 8 from 99, and 12 from 192, when a 4-byte unknown
        // block is previewed as hex.
        Reg("ARMO", "FNAM", "Rating Addon Data",
            M("Armor Rating", EsmVT.U16), M("Base Addon Index", EsmVT.U16),
            M("Stagger Rating", EsmVT.U32, 99), new EsmMember("Unknown", EsmVT.Bytes, 4, false, 192, null));
        RegScalar("ARMO", "INDX", "Addon Index", EsmVT.U16);
    }

    /// <summary>
    /// Shared equipment fields, then the embedded mod reference and the six WEAP curve tables.
    /// </summary>
    private static void RegisterWeapon()
    {
        // Signature and display-name pairs for the curve-table FormIDs, registered in the loop
        // below.
        var weaponCvt = new[]
        {
            ("CVT0", "Damage Curve"), ("CVT1", "Min Durability Curve"), ("CVT2", "Condition Loss Scale"),
            ("CVT3", "Bash Condition Loss Scale"), ("CVT4", "Max Durability Curve"), ("CVT5", "Unknown Curve")
        };

        RegisterEquipmentCommon("WEAP");
        RegScalar("WEAP", "NNAM", "Embedded Weapon Mod", EsmVT.FormID);
        foreach (var (sig, displayName) in weaponCvt)
        {
            RegScalar("WEAP", sig, displayName, EsmVT.FormID);
        }
    }
    #endregion

    /// <summary>Display name of a subrecord we have a schema or hand-coded
    /// decoder for; null otherwise.</summary>
    public static string FriendlyName(string recordType, uint fieldSig)
    {
        // A Map layout's name is preferred; CustomNames are consulted only when no layout exists
        // under the record type or "".
        var d = Find(recordType, fieldSig);
        if (d != null) return d.Name;

        // Record-specific custom names are tried before the "" entry. A null record type skips
        // straight to the generic lookup instead of building a key with null.
        if (recordType != null && CustomNames.TryGetValue((recordType, fieldSig), out var cn)) return cn;
        if (CustomNames.TryGetValue(("", fieldSig), out var cn2)) return cn2;

        return null;
    }

    /// <summary>
    /// Same two-step lookup as Find, but over Custom: record-specific first, then "". The null
    /// guard keeps a null record type from being used as a key.
    /// </summary>
    private static Func<string, byte[], ushort, Func<uint, string>, List<KeyValuePair<string, string>>> FindCustom(
        string recordType, uint fieldSig)
    {
        if (recordType != null && Custom.TryGetValue((recordType, fieldSig), out var c)) return c;

        // Returns null when neither key is present, which makes Decode fall through to the layout
        // path.
        return Custom.TryGetValue(("", fieldSig), out var c2) ? c2 : null;
    }

    /// <summary>Resolve a field definition for a record type + subrecord signature; null if we don't have a schema.</summary>
    public static EsmFieldDef Find(string recordType, uint fieldSig)
    {
        // A specific record type wins over the "" fallback. For example, NPC_ VTCK resolves to the
        // NPC_ scalar, while an unregistered record type's VTCK gets the generic array.
        if (recordType != null && Map.TryGetValue((recordType, fieldSig), out var d)) return d;

        // The "" entry is the last resort; null tells callers there is no layout.
        return Map.TryGetValue(("", fieldSig), out var d2) ? d2 : null;
    }

    /// <summary>Decode an uncompressed subrecord body to name=value pairs; null if we don't have a schema.
    /// FormIDs are rendered as "0x... (EDID)" when the index resolves them, bare hex otherwise.</summary>
    public static List<KeyValuePair<string, string>> Decode(string recordType, uint fieldSig, byte[] data, ushort formVersion, Func<uint, string> resolver = null)
    {
        // Custom decoders win even over a record-specific layout. They run inside SafeCustom so
        // that an exception in one becomes an "<error>" row.
        var custom = FindCustom(recordType, fieldSig);
        if (custom != null) return SafeCustom(custom, recordType, data, formVersion, resolver);

        // No decoder and no layout means Decode returns null; callers such as Summarize pass that
        // null through.
        var def = Find(recordType, fieldSig);
        if (def == null) return null;

        // Arrays repeat the member list until the body is used up. Each element becomes one row
        // keyed "[index]", with its members joined as "name=value, ...".
        if (def.IsArray)
        {
            var rows = new List<KeyValuePair<string, string>>();
            int o = 0, i = 0;
            // An empty body yields an empty list rather than null, so Summarize reports "0
            // entries".
            while (o < data.Length)
            {
                int before = o;
                var parts = new List<string>();
                // Stops when an element would run past the end, leaving a partial element unshown.
                // It also stops when an element consumed no bytes, which would otherwise loop
                // forever; that happens when every member is skipped by form version or has zero
                // size.
                if (!ReadMembers(def.Members, data, ref o, formVersion, resolver, parts) || o == before) break;
                // i is incremented after it is used, so rows are numbered from "[0]".
                rows.Add(new KeyValuePair<string, string>("[" + i++ + "]", string.Join(", ", parts)));
            }
            return rows;
        }

        // A single LString member is routed around ParsePairs so that bodies that are not exactly
        // 4 bytes can be shown as inline text instead of being misread as a key.
        if (def.Members.Count == 1 && def.Members[0].Type == EsmVT.LString)
            return new List<KeyValuePair<string, string>> { new(def.Members[0].Name, DecodeStandaloneLString(data, resolver)) };

        // Everything else is decoded as one pass over the members from offset 0.
        return ParsePairs(def.Members, data, formVersion, resolver);
    }

    /// <summary>
    /// Walks the members once with a running offset. Each member's read starts where the previous
    /// one ended, so a member skipped by form version must really be absent from the body.
    /// </summary>
    private static List<KeyValuePair<string, string>> ParsePairs(IReadOnlyList<EsmMember> members, byte[] d, ushort formVersion, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();

        int o = 0;

        foreach (var m in members)
        {
            // Version-gated members are skipped without advancing the offset, which is what lets
            // one layout describe several body sizes.
            if (m.MinVer > formVersion) continue;

            // Padding is skipped without a bounds check; a following member that no longer fits is
            // reported as truncated.
            if (m.Type == EsmVT.Unused)
            {
                o += m.Len;
                continue;
            }

            if (m.Type == EsmVT.Bytes)
            {
                // A length of 0 means "the rest of the body". For example, at offset 4 of a
                // 10-byte body, len is 6.
                int len = m.Len > 0 ? m.Len : d.Length - o;
                rows.Add(new KeyValuePair<string, string>(m.Name, HexPeek(d, o, len)));
                o += len;
                continue;
            }

            if (m.Type == EsmVT.ZString)
            {
                // Searches for the terminator from the current offset. The Math.Min keeps the
                // start index from passing the array length when the offset sits exactly at the
                // end.
                int z = Array.IndexOf(d, (byte)0, Math.Min(o, d.Length));
                int end = z < 0 ? d.Length : z;
                rows.Add(new KeyValuePair<string, string>(m.Name, "\"" + Encoding.UTF8.GetString(d, o, Math.Max(0, end - o)) + "\""));
                // The offset moves past the terminator. Without a terminator it jumps to the end,
                // so later members report "<truncated>".
                o = z < 0 ? d.Length : z + 1;
                continue;
            }

            // Fixed-width types only; ZString, Bytes and Unused have already been handled above.
            int sz = SizeOf(m.Type);

            // The first member that does not fit ends the decode: one "<truncated>" row is added
            // and later members get no row at all.
            if (o + sz > d.Length)
            {
                rows.Add(new KeyValuePair<string, string>(m.Name, "<truncated>"));
                break;
            }

            // Offset arithmetic here relies on SizeOf matching the bytes ReadScalar reads for each
            // type.
            rows.Add(new KeyValuePair<string, string>(m.Name, ReadScalar(m, d, o, resolver)));
            o += sz;
        }

        return rows;
    }

    /// <summary>Reads one array element's members into name=value strings; false ends the array walk cleanly.</summary>
    private static bool ReadMembers(IReadOnlyList<EsmMember> members, byte[] d, ref int o, ushort formVersion, Func<uint, string> resolver, List<string> parts)
    {
        // Same walk as ParsePairs but for one array element, sharing the offset with the caller by
        // ref. Returning false tells Decode to stop the array without adding the partial element.
        foreach (var m in members)
        {
            // Skipped members consume nothing, so an element whose every member is skipped makes
            // no progress; Decode detects that.
            if (m.MinVer > formVersion) continue;

            if (m.Type == EsmVT.Unused)
            {
                o += m.Len;
                continue;
            }

            if (m.Type == EsmVT.Bytes)
            {
                // A zero-length Bytes member inside an element would take the rest of the body,
                // making that element the last.
                int len = m.Len > 0 ? m.Len : d.Length - o;

                // An element that does not fit is abandoned. The parts already added to the list
                // are discarded by the caller, because it adds no row.
                if (o + len > d.Length) return false;

                parts.Add(m.Name + "=" + HexPeek(d, o, len));
                o += len;
                continue;
            }

            int sz = SizeOf(m.Type);

            // Zero-size types pass this check without moving the offset; ReadScalar returns "" for
            // them.
            if (o + sz > d.Length) return false;

            parts.Add(m.Name + "=" + ReadScalar(m, d, o, resolver));
            o += sz;
        }

        return true;
    }

    /// <summary>One-line value for list/tree cells: a single pair's value, a count for arrays, otherwise "name=value, …".</summary>
    public static string Summarize(string recordType, uint fieldSig, byte[] data, ushort formVersion, Func<uint, string> resolver = null)
    {
        // Builds on Decode, so custom decoders, version gating and FormID annotation all apply to
        // the one-line form too.
        var rows = Decode(recordType, fieldSig, data, formVersion, resolver);

        if (rows == null) return null;

        // A single row shows its value alone. A one-element array therefore shows "Keyword=0x..."
        // rather than "1 entries".
        if (rows.Count == 1) return rows[0].Value;

        var def = Find(recordType, fieldSig);

        // Arrays with zero or two or more elements show only the count. Find is called again
        // because Decode does not report whether it used an array layout.
        if (def != null && def.IsArray) return rows.Count + " entries";

        var sb = new StringBuilder();

        // Non-array results show at most six "name=value" pairs, with an ellipsis appended when
        // there are more.
        for (int i = 0; i < rows.Count && i < 6; i++)
        {
            if (i > 0) sb.Append(", ");

            sb.Append(rows[i].Key).Append('=').Append(rows[i].Value);
        }

        // For example, nine rows produce the first six pairs followed by ", …".
        if (rows.Count > 6) sb.Append(", …");

        return sb.ToString();
    }

    /// <summary>
    /// Byte widths for the fixed types. An LString is a 4-byte string key. Types without a fixed
    /// width map to 0, which both walkers treat as consuming nothing.
    /// </summary>
    private static int SizeOf(EsmVT t) => t switch
    {
        EsmVT.U8 or EsmVT.S8 => 1,
        EsmVT.U16 or EsmVT.S16 => 2,
        EsmVT.U32 or EsmVT.S32 or EsmVT.F32 or EsmVT.FormID or EsmVT.LString => 4,
        EsmVT.U64 or EsmVT.S64 => 8,
        _ => 0
    };

    /// <summary>Standalone LString value: a string-table key when it can't be resolved, else "text" (key); non-4-byte bodies are read as inline text.</summary>
    private static string DecodeStandaloneLString(byte[] data, Func<uint, string> resolver)
    {
        // A 4-byte body is read as a little-endian string key and passed to the caller's resolver,
        // or to EsmLocalization.Resolver when none is given. The null-conditional call means that
        // no resolver at all gives the "lstring 0x..." form.
        if (data.Length == 4)
        {
            uint stringId = BitConverter.ToUInt32(data, 0);
            string t = (resolver ?? EsmLocalization.Resolver)?.Invoke(stringId);
            return string.IsNullOrEmpty(t) ? "lstring 0x" + stringId.ToString("X8") : "\"" + t + "\" (0x" + stringId.ToString("X8") + ')';
        }

        // Any other length is read as UTF-8 text up to the first zero byte, or the whole body if
        // there is none.
        int z = Array.IndexOf(data, (byte)0);
        return "\"" + Encoding.UTF8.GetString(data, 0, z < 0 ? data.Length : z) + "\"";
    }

    /// <summary>Hex value plus the member's named-bit decoding when one is
    /// registered.</summary>
    private static string FmtFlags(EsmMember m, ulong v, string hex) =>
        $"0x{v.ToString(hex)} ({(m.FlagNames != null ? m.FlagNames(v) : $"flags")})";

    /// <summary>
    /// Formats one fixed-width value at offset o. Callers must have checked that SizeOf(m.Type)
    /// bytes are available, since BitConverter reads little-endian on the usual platforms and
    /// throws past the end.
    /// </summary>
    private static string ReadScalar(EsmMember m, byte[] d, int o, Func<uint, string> resolver)
    {
        switch (m.Type)
        {
            case EsmVT.U8:
                // Unsigned types honour the Flags marker and go through FmtFlags with a hex width
                // matching their size; signed types never do.
                return m.Flags ? FmtFlags(m, d[o], "X2") : d[o].ToString();

            case EsmVT.S8: return ((sbyte)d[o]).ToString();

            case EsmVT.U16:
            {
                ushort u16 = BitConverter.ToUInt16(d, o);
                return m.Flags ? FmtFlags(m, u16, "X4") : u16.ToString();
            }

            case EsmVT.S16: return BitConverter.ToInt16(d, o).ToString();

            case EsmVT.U32:
            {
                uint u32 = BitConverter.ToUInt32(d, o);
                return m.Flags ? FmtFlags(m, u32, "X8") : u32.ToString();
            }

            case EsmVT.S32: return BitConverter.ToInt32(d, o).ToString();
            case EsmVT.U64:
            {
                ulong u64 = BitConverter.ToUInt64(d, o);
                return m.Flags ? FmtFlags(m, u64, "X16") : u64.ToString();
            }

            case EsmVT.S64: return BitConverter.ToInt64(d, o).ToString();
            // Up to three decimals; for example, 1.23456 prints as "1.235".
            case EsmVT.F32: return BitConverter.ToSingle(d, o).ToString("0.###");

            case EsmVT.FormID:
            {
                // FormIDs are looked up through EsmReferences rather than the resolver argument,
                // which serves only LString values. An empty or null result leaves the bare hex.
                uint id = BitConverter.ToUInt32(d, o);
                string edid = EsmReferences.Resolve(id);
                return string.IsNullOrEmpty(edid) ? $"0x{id:X8}" : $"0x{id:X8} ({edid})";
            }

            case EsmVT.LString:
            {
                uint stringId = BitConverter.ToUInt32(d, o);
                // Same formatting as DecodeStandaloneLString, but always reading a 4-byte key in
                // the middle of a layout.
                string t = (resolver ?? EsmLocalization.Resolver)?.Invoke(stringId);
                return string.IsNullOrEmpty(t) ? "lstring 0x" + stringId.ToString("X8") : "\"" + t + "\" (0x" + stringId.ToString("X8") + ')';
            }

            // Reached by the zero-size types, so ReadMembers adds "name=" with an empty value for
            // them.
            default: return "";
        }
    }

    /// <summary>
    /// Renders at most 24 bytes as space-separated hex pairs. Reads past the array end are simply
    /// not printed, so a len larger than the remaining data gives a shorter preview.
    /// </summary>
    private static string HexPeek(byte[] d, int o, int len)
    {
        var sb = new StringBuilder();
        // For example, len 30 prints 24 bytes followed by "…"; len 3 prints all three with no
        // ellipsis.
        int n = Math.Min(len, 24);
        for (int i = 0; i < n && o + i < d.Length; i++) sb.Append(d[o + i].ToString("X2")).Append(' ');
        if (len > n) sb.Append('…');

        // TrimEnd removes the trailing space the loop leaves after the last byte.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Cell flags are decoded by width: bodies of 2 or 3 bytes are read as 16-bit, bodies of 4 or
    /// more as the first 32 bits, and any further bytes are ignored.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeCellData(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 2) return Truncated("DATA", d);

        // Both widths widen into the same ulong so that one CellFlags decoder handles both sizes.
        ulong flags = d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : BitConverter.ToUInt16(d, 0);

        return new List<KeyValuePair<string, string>>
        {
            new("Flags", $"0x{flags:X} ({Bits<CommonTypes.CellFlags>()(flags)})")
        };
    }

    /// <summary>
    /// XCLL lighting: a 40-byte base layout; bodies of 72 bytes or more add
    /// the directional ambient colors, specular color and scale.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeCellXcll(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        // Each colour occupies 4 bytes but only the first three are printed. The helpers check
        // bounds per field, though the 40-byte check below already covers the base fields.
        string rgb(int o) => o + 3 >= d.Length ? "<truncated>" : $"RGB({d[o]}, {d[o + 1]}, {d[o + 2]})";
        string f32(int o) => o + 4 > d.Length ? "<truncated>" : BitConverter.ToSingle(d, o).ToString("0.######");
        string i32(int o) => o + 4 > d.Length ? "<truncated>" : BitConverter.ToInt32(d, o).ToString();

        // Under 40 bytes the whole body is shown as a truncated hex preview instead of partial
        // fields.
        if (d == null || d.Length < 40) return Truncated("XCLL", d);

        var rows = new List<KeyValuePair<string, string>>
        {
            new("Ambient Color", rgb(0)), new("Directional Color", rgb(4)), new("Fog Color Near", rgb(8)), new("Fog Near", f32(12)),
            new("Fog Far", f32(16)), new("Directional Rotation XY", i32(20)), new("Directional Rotation Z", i32(24)),
            new("Directional Fade", f32(28)), new("Fog Clip Distance", f32(32)), new("Fog Power", f32(36))
        };

        // Bodies from 40 to 71 bytes show only the ten base rows; 72 or more adds six colours, a
        // specular colour and a scale read from offsets 40 to 71.
        if (d.Length >= 72)
        {
            rows.Add(new("Directional Ambient X+", rgb(40))); rows.Add(new("Directional Ambient X-", rgb(44)));
            rows.Add(new("Directional Ambient Y+", rgb(48))); rows.Add(new("Directional Ambient Y-", rgb(52)));
            rows.Add(new("Directional Ambient Z+", rgb(56))); rows.Add(new("Directional Ambient Z-", rgb(60)));
            rows.Add(new("Specular Color", rgb(64))); rows.Add(new("Scale", f32(68)));
        }

        return rows;
    }

    /// <summary>XCRI: mesh and reference counts, then the referenced mesh array followed by the combined reference array.</summary>
    private static List<KeyValuePair<string, string>> DecodeCellXcri(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();
        // The two 64-bit counts need 16 bytes; anything shorter is reported through Truncated.
        if (d == null || d.Length < 16) return Truncated("XCRI", d);

        // Only the mesh count bounds a loop. The reference count is displayed, but the reference
        // loop below runs until the body ends.
        ulong meshes = BitConverter.ToUInt64(d, 0), refs = BitConverter.ToUInt64(d, 8);
        rows.Add(new("Mesh Count", meshes.ToString()));
        rows.Add(new("Reference Count", refs.ToString()));

        int o = 16;
        // Mesh entries are 8 bytes apart, and only the first 4 bytes of each are shown as hex. The
        // loop stops early if the body ends before the stated count.
        for (ulong i = 0; i < meshes && o + 8 <= d.Length; i++, o += 8)
            rows.Add(new($"Mesh[{i}]", $"0x{BitConverter.ToUInt32(d, o):X8}"));

        int n = 0;
        // Each reference entry is 16 bytes: a FormID at +0 and a mesh value at +8. Remaining bytes
        // short of a full entry are not shown.
        for (; o + 16 <= d.Length; o += 16)
        {
            // For example, with a mesh count of 1, the references start at offset 24, so a 56-byte
            // body yields two references.
            uint id = BitConverter.ToUInt32(d, o), mesh = BitConverter.ToUInt32(d, o + 8);
            string edid = EsmReferences.Resolve(id);
            rows.Add(new($"Ref[{n}]", $"{(string.IsNullOrEmpty(edid) ? $"0x{id:X8}" : $"0x{id:X8} ({edid})")}  (mesh {mesh})"));
            n++;
        }
        return rows;
    }

    /// <summary>XCRP: previs generation version followed by FormIDs.</summary>
    private static List<KeyValuePair<string, string>> DecodeCellXcrp(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();

        // A leading uint32, then the rest of the body is a plain array of FormIDs.
        if (d == null || d.Length < 4) return Truncated("XCRP", d);
        rows.Add(new("Previs Generation Version", BitConverter.ToUInt32(d, 0).ToString()));

        // Integer division drops a trailing partial id; a 13-byte body gives the version row plus
        // two references.
        int n = (d.Length - 4) / 4;

        for (int i = 0; i < n; i++)
        {
            uint id = BitConverter.ToUInt32(d, 4 + i * 4);

            string edid = EsmReferences.Resolve(id);

            rows.Add(new($"Ref[{i}]", string.IsNullOrEmpty(edid) ? $"0x{id:X8}" : $"0x{id:X8} ({edid})"));
        }

        return rows;
    }

    /// <summary>
    /// Reads a fixed 32-byte condition: type byte, 3 unused, 4-byte comparison, 16-bit function, 2
    /// unused, two parameters, run-on, reference and a signed third parameter. Bytes past 32 are
    /// previewed as "Trailing".
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeCondition(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        // Shorter bodies produce only a truncated hex row, because every field position is fixed.
        if (d == null || d.Length < 32) return Truncated("Condition", d);
        byte type = d[0];
        // The same four bytes are read both as an integer and, below, as a float; the type byte
        // decides which one is displayed.
        uint compare = BitConverter.ToUInt32(d, 4);
        ushort function = BitConverter.ToUInt16(d, 8);
        uint p1 = BitConverter.ToUInt32(d, 12), p2 = BitConverter.ToUInt32(d, 16), runOn = BitConverter.ToUInt32(d, 20), reference = BitConverter.ToUInt32(d, 24);
        int p3 = BitConverter.ToInt32(d, 28);
        // When bit 0x04 of the type byte is set, the comparison value is shown as a FormID rather
        // than a float, and the row label changes to say so.
        bool global = (type & 0x04) != 0;
        // The reference row is labelled "Unused" when the value is zero, so a zero is never looked
        // up as a form.
        var rows = new List<KeyValuePair<string, string>>
        {
            new("Type", $"{ConditionTypeName(type)} ({type}, 0x{type:X2})"),
            new("Unused", HexPeek(d, 1, 3)),
            new(global ? "Comparison Value - Global" : "Comparison Value - Float", global ? FormatConditionFormId(compare) : BitConverter.ToSingle(d, 4).ToString("0.######")),
            new("Function", ConditionFunctionName(function)),
            new("Unused", HexPeek(d, 10, 2)),
            new("Parameter #1", FormatConditionParameter(p1)),
            new("Parameter #2", FormatConditionParameter(p2)),
            new("Run On", ConditionRunOnName(runOn)),
            new(reference == 0 ? "Unused" : "Reference", reference == 0 ? "0x00000000" : FormatConditionFormId(reference)),
            new("Parameter #3", FormatConditionParameter(p3))
        };
        // Anything past the 32-byte core is shown as a hex preview.
        if (d.Length > 32) rows.Add(new("Trailing", HexPeek(d, 32, d.Length - 32)));
        return rows;
    }

    /// <summary>
    /// Only values defined in ConditionType get a label. Defined members missing from the switch
    /// fall back to the enum name, and undefined bytes show as "Unknown condition type 0x..".
    /// </summary>
    private static string ConditionTypeName(byte value) => Enum.IsDefined(typeof(CommonTypes.ConditionType), (int)value)
        ? ((CommonTypes.ConditionType)value) switch
        {
            CommonTypes.ConditionType.None => "Equal to",
            CommonTypes.ConditionType.Or => "Equal to OR",
            CommonTypes.ConditionType.NotEqual => "Not equal to",
            CommonTypes.ConditionType.GreaterThan => "Greater than",
            CommonTypes.ConditionType.GreaterThanOrEqual => "Greater than or equal to",
            CommonTypes.ConditionType.GreaterThanOrEqualOr => "Greater than or equal to OR",
            CommonTypes.ConditionType.GreaterThanOrEqualGlobal => "Greater than or equal to, use global",
            CommonTypes.ConditionType.LessThan => "Less than",
            CommonTypes.ConditionType.LessThanOr => "Less than OR",
            CommonTypes.ConditionType.LessThanGlobal => "Less than, use global",
            CommonTypes.ConditionType.LessThanOrEqual => "Less than or equal to",
            CommonTypes.ConditionType.LessThanOrEqualOr => "Less than or equal to OR",
            _ => ((CommonTypes.ConditionType)value).ToString()
        }
        : $"Unknown condition type 0x{value:X2}";

    /// <summary>
    /// Lists every stored function code once, in value order, with the [Description] text when
    /// present and non-blank.
    /// </summary>
    public static IReadOnlyList<(uint Value, string Name)> AllConditionFunctions()
    {
        // Builds one row per function code, labelled by its Description attribute when it has a
        // non-blank one and by the enum name otherwise.
        var rows = new List<(uint, string)>();

        // Enum.GetValues returns members sorted by value, so aliases sharing a value come out next
        // to each other and the check against the last row is enough to drop them.
        foreach (PapyrusFunctionIndex fn in Enum.GetValues(typeof(PapyrusFunctionIndex)))
        {
            // One row a code: aliases repeat a value, and members past 16 bits have no stored code.
            if ((uint)fn > ushort.MaxValue || rows.Count > 0 && rows[^1].Item1 == (uint)fn) continue;
            // For an alias value the name comes from ToString, so which alias is used for the
            // label is decided by the enum formatting rather than by this loop.
            string name = fn.ToString();
            // Prefer the [Description] name when one is attached.
            var fi = typeof(PapyrusFunctionIndex).GetMember(name);

            // GetMember looks up by the member name just obtained; a blank Description keeps the
            // enum name.
            if (fi.Length > 0 && Attribute.GetCustomAttribute(fi[0], typeof(DescriptionAttribute)) is DescriptionAttribute da && !string.IsNullOrWhiteSpace(da.Description)) name = da.Description;

            rows.Add(((uint)fn, name));
        }

        return rows;
    }

    /// <summary>Friendly CTDA function name.</summary>
    public static string ConditionFunctionLabel(ushort value) => ConditionFunctionName(value);

    /// <summary>
    /// Produces "Description (code)" when the attribute exists and is non-blank, "Name (code)" for
    /// other defined codes, and "Unknown (code)" otherwise. This is the same label rule
    /// AllConditionFunctions uses.
    /// </summary>
    private static string ConditionFunctionName(ushort value) => Enum.IsDefined(typeof(PapyrusFunctionIndex), (uint)value)
        ? (PapyrusFunctionIndex)value is var fn && typeof(PapyrusFunctionIndex).GetMember(fn.ToString()) is { Length: > 0 } fi && Attribute.GetCustomAttribute(fi[0], typeof(DescriptionAttribute)) is DescriptionAttribute d && !string.IsNullOrWhiteSpace(d.Description) ? $"{d.Description} ({value})" : $"{fn} ({value})"
        : $"Unknown ({value})";

    /// <summary>
    /// Every result carries the numeric value; for example, 8 is not listed and prints "Unknown
    /// (8)".
    /// </summary>
    private static string ConditionRunOnName(uint value) => (value switch
    {
        0 => "Subject",
        1 => "Target",
        2 => "Reference",
        3 => "Combat Target",
        4 => "Linked Reference",
        5 => "Quest Alias",
        6 => "Package Data",
        7 => "Event Data",
        9 => "Command Target",
        10 => "Event Camera Ref",
        11 => "My Killer",
        12 => "Active Players",
        13 => "Potential Players",
        14 => "Player Teammates",
        15 => "Target List",
        16 => "Instance Owner",
        _ => "Unknown"
    }) + $" ({value})";

    /// <summary>
    /// The signed third parameter prints -1 as a fixed string. Other values are reinterpreted as
    /// uint, so -2 goes through the unsigned overload as 4294967294.
    /// </summary>
    private static string FormatConditionParameter(int value) =>
        value == -1 ? "-1 (0xFFFFFFFF)" : FormatConditionParameter((uint)value);

    /// <summary>CTDA parameter: resolved as a form when the index knows the id, otherwise shown as a raw number.</summary>
    private static string FormatConditionParameter(uint value)
    {
        // Zero is printed directly and never passed to the reference lookup.
        if (value == 0) return "0 (0x00000000)";

        // Unresolved values are printed as decimal plus hex, because parameters are often plain
        // numbers rather than forms.
        string editorId = EsmReferences.Resolve(value);
        return string.IsNullOrEmpty(editorId) ? $"{value} (0x{value:X8})" : $"0x{value:X8} ({editorId})";
    }

    /// <summary>
    /// Unlike FormatConditionParameter, zero is looked up too, and an unresolved id is printed only
    /// as hex.
    /// </summary>
    private static string FormatConditionFormId(uint value)
    {
        string editorId = EsmReferences.Resolve(value);
        return string.IsNullOrEmpty(editorId) ? $"0x{value:X8}" : $"0x{value:X8} ({editorId})";
    }

    /// <summary>
    /// Decodes quest DATA at one of two flag widths, then a fixed tail read with bounds checks so
    /// that short bodies give fewer rows. Below form version 202: flags 0–3, priority 4, skip 5–7,
    /// delay 8–11, type 12, skip 13–15. From 202 the flags take 8 bytes and each later field moves
    /// 4 bytes on.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestGeneralData(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();
        int o = 0;

        if (fv >= 202) // newer form versions store 64-bit flags
        {
            if (d.Length < 8) return Truncated("Flags", d);
            ulong flags64 = BitConverter.ToUInt64(d, o); o += 8;
            rows.Add(new("Flags", $"0x{flags64:X16} ({QuestFlags64Names(flags64)})"));
        }
        else
        {
            if (d.Length < 4) return Truncated("Flags", d);
            uint flags32 = BitConverter.ToUInt32(d, o); o += 4;
            // The 32-bit flags use the same name table as the 64-bit case; bits are numbered
            // identically up to 31.
            rows.Add(new("Flags", $"0x{flags32:X8} ({QuestFlags64Names(flags32)})"));
        }

        // Every step after the flags checks the remaining length, so a body that ends early omits
        // later rows instead of failing.
        if (o < d.Length) rows.Add(new("Priority", d[o++].ToString()));
        // Skips up to three bytes, never past the end; for example, with one byte left the offset
        // just reaches the end.
        o += Math.Min(3, d.Length - o);
        // The delay needs all four bytes to be present, or it is left out.
        if (o + 4 <= d.Length) { rows.Add(new("Delay Time", BitConverter.ToSingle(d, o).ToString("0.###"))); o += 4; }
        // QuestTypeName maps the byte through a fixed table and labels anything beyond it as
        // Unknown.
        if (o < d.Length) rows.Add(new("Quest Type", QuestTypeName(d[o++])));
        o += Math.Min(3, d.Length - o);
        if (o < d.Length) rows.Add(new("Trailing", HexPeek(d, o, d.Length - o)));
        return rows;
    }

    /// <summary>Quest-record DNAM, which is variable-size: a 4-byte body is a reward record reference, longer bodies hold general data.</summary>
    private static List<KeyValuePair<string, string>> DecodeQuestDnam(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        // Null and empty bodies both go through Truncated, which shows "<missing>" for null and an
        // empty truncated preview for empty.
        if (d == null || d.Length == 0) return Truncated("DNAM", d);

        // Exactly 4 bytes is read as a reward record FormID. Lengths from 1 to 3 and from 5 to 9
        // fall to the "General" truncation below.
        if (d.Length == 4)
        {
            uint reward = BitConverter.ToUInt32(d, 0);
            string edid = EsmReferences.Resolve(reward);
            string label = string.IsNullOrEmpty(edid) ? $"0x{reward:X8}" : $"0x{reward:X8} ({edid})";
            return new List<KeyValuePair<string, string>> { new("Reward Record", label) };
        }

        var rows = new List<KeyValuePair<string, string>>();

        int o = 0;

        // The general block needs 10 bytes: 16-bit flags at 0–1, priority at 2, a skipped byte at
        // 3, float delay at 4–7 and type at 8.
        if (d.Length < 10) return Truncated("General", d);

        ushort flags = BitConverter.ToUInt16(d, o); o += 2;

        rows.Add(new("Flags", $"0x{flags:X4} ({QuestFlags16Names(flags)})"));

        // Priority is one unsigned byte.
        rows.Add(new("Priority", d[o++].ToString()));

        // The byte after the priority is skipped without being shown.
        o++;

        rows.Add(new("Delay Time", BitConverter.ToSingle(d, o).ToString("0.###"))); o += 4;

        rows.Add(new("Quest Type", QuestTypeName(d[o++])));

        // Skips up to three bytes after the type, then previews the rest. A 12-byte body therefore
        // has no trailing row, while a 16-byte body has four trailing bytes.
        o += Math.Min(3, d.Length - o);

        if (o < d.Length) rows.Add(new("Trailing", HexPeek(d, o, d.Length - o)));

        return rows;
    }

    /// <summary>
    /// A single-byte enum. Only the first byte is read, and extra bytes are ignored.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestEventType(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 1) return Truncated("Quest Event Type", d);
        return new List<KeyValuePair<string, string>> { new("Quest Event Type", QuestEventTypeName(d[0])) };
    }

    /// <summary>
    /// Body length decides the meaning. Eight or more bytes give 64-bit alias flags from the first
    /// eight; 4 to 7 bytes give one 32-bit value shown under both name tables, because the slot is
    /// ambiguous.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestFnamFlags(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 4) return Truncated("Flags", d);

        // Only the first eight bytes are read; anything after them is not shown.
        if (d.Length >= 8)
        {
            ulong live = BitConverter.ToUInt64(d, 0);
            return new List<KeyValuePair<string, string>> { new("Alias Flags", $"0x{live:X16} ({QuestAliasFlagsNames(live)})") };
        }

        // Legacy sources reuse this 4-byte slot as objective flags or alias flags.
        uint value = BitConverter.ToUInt32(d, 0);
        // Both interpretations are named from the same value. For example, 0x9 lists bits 0 and 3
        // from each table.
        return new List<KeyValuePair<string, string>>
        {
            new("Raw", $"0x{value:X8}"),
            new("Objective Flags", QuestObjectiveFlagsNames(value)),
            new("Alias Flags", QuestAliasFlagsNames(value))
        };
    }

    /// <summary>
    /// Two bytes is a stage number. Every other non-empty length is text up to the first zero byte,
    /// so a 3-byte body is read as a string.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestSnam(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        // Empty or null bodies give a blank "Value" row rather than a truncation row.
        if (d == null || d.Length == 0) return new List<KeyValuePair<string, string>> { new("Value", "") };
        if (d.Length == 2) return new List<KeyValuePair<string, string>> { new("Stage to set", BitConverter.ToUInt16(d, 0).ToString()) };
        return new List<KeyValuePair<string, string>> { new("SWF File", DecodeZString(d)) };
    }

    private static List<KeyValuePair<string, string>> DecodeTactFnam(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null) return Truncated("FNAM", d);
        if (d.Length == 2)
        {
            ushort flags = BitConverter.ToUInt16(d, 0);
            return new List<KeyValuePair<string, string>>
            {
                new("Flags", $"0x{flags:X4} ({ActivatorFlagsNames(flags)})")
            };
        }
        if (d.Length == 4)
        {
            uint faction = BitConverter.ToUInt32(d, 0);
            // The faction is looked up through the reference index, so an unresolved id shows
            // only as hex.
            string name = EsmReferences.Resolve(faction);
            return new List<KeyValuePair<string, string>>
            {
                new("Faction", string.IsNullOrEmpty(name) ? $"0x{faction:X8}" : $"0x{faction:X8} ({name})")
            };
        }
        // Lengths other than 2 or 4, including zero, fall back to a hex preview under the FNAM
        // label.
        return new List<KeyValuePair<string, string>> { new("FNAM", HexPeek(d, 0, d.Length)) };
    }

    /// <summary>
    /// A 32-bit enum with five named values; other values print "Unknown (n)". Bytes past the first
    /// four are ignored.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestAliasLevel(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 4) return Truncated("Level", d);
        uint value = BitConverter.ToUInt32(d, 0);
        string label = value switch
        {
            0 => "Easy",
            1 => "Medium",
            2 => "Hard",
            3 => "Very Hard",
            4 => "None",
            _ => "Unknown"
        };
        return new List<KeyValuePair<string, string>> { new("Level", $"{label} ({value})") };
    }

    /// <summary>
    /// A 32-bit enum with two named values; for example, 1 prints "Linked Ref (1)".
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestAliasNearType(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 4) return Truncated("Type", d);
        uint value = BitConverter.ToUInt32(d, 0);
        string label = value switch
        {
            0 => "Linked From",
            1 => "Linked Ref",
            _ => "Unknown"
        };
        return new List<KeyValuePair<string, string>> { new("Type", $"{label} ({value})") };
    }

    /// <summary>
    /// A 32-bit enum; for example, 3 prints "Medium (3)". Only the first four bytes are read.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeActorReserveType(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 4) return Truncated("Actor Reserve Type", d);
        uint value = BitConverter.ToUInt32(d, 0);
        string label = value switch
        {
            0 => "None",
            1 => "Vault Raid",
            2 => "Small",
            3 => "Medium",
            4 => "Large",
            _ => "Unknown"
        };
        return new List<KeyValuePair<string, string>> { new("Actor Reserve Type", $"{label} ({value})") };
    }

    /// <summary>
    /// A missing or empty body reads as true, since the subrecord's presence alone carries the
    /// value; otherwise the first byte decides.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeQuestLegendaryRankRandom(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length == 0) return new List<KeyValuePair<string, string>> { new("Legendary Item Rank Random", "true") };
        return new List<KeyValuePair<string, string>> { new("Legendary Item Rank Random", d[0] != 0 ? "true" : "false") };
    }

    /// <summary>
    /// Reads a 32-bit difficulty label and previews any bytes past the first four as trailing.
    /// Short bodies show "&lt;truncated&gt;" without a hex preview.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodePublicEventDifficulty(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        if (d == null || d.Length < 4) return new List<KeyValuePair<string, string>> { new("Public Event Difficulty", "<truncated>") };
        uint value = BitConverter.ToUInt32(d, 0);
        string label = value switch
        {
            0 => "Very Easy",
            1 => "Easy",
            2 => "Medium",
            3 => "Hard",
            4 => "Very Hard",
            5 => "Nuclear",
            _ => "Unknown"
        };
        var rows = new List<KeyValuePair<string, string>> { new("Public Event Difficulty", $"{label} ({value})") };
        if (d.Length > 4) rows.Add(new("Trailing", HexPeek(d, 4, d.Length - 4)));
        return rows;
    }

    /// <summary>
    /// Shared short-body result: "&lt;missing&gt;" for null, otherwise "&lt;truncated&gt;" followed
    /// by a hex preview of up to 24 bytes.
    /// </summary>
    private static List<KeyValuePair<string, string>> Truncated(string name, byte[] d) =>
        new() { new(name, d == null ? "<missing>" : "<truncated> " + HexPeek(d, 0, d.Length)) };

    /// <summary>
    /// Reads UTF-8 text up to the first zero byte, or the whole body when none exists.
    /// </summary>
    private static string DecodeZString(byte[] d)
    {
        int z = Array.IndexOf(d, (byte)0);
        return Encoding.UTF8.GetString(d, 0, z < 0 ? d.Length : z);
    }

    /// <summary>
    /// Values past the table's end, such as 20, print "Unknown (20)".
    /// </summary>
    private static string QuestTypeName(byte value)
    {
        var names = new[] { "None", "Primary", "Secondary", "Side Quest", "Server", "Daily", "Public Event", "Miscellaneous", "Event", "Daily Ops", "Expedition", "Module", "Caravan", "Raid" };
        return value < names.Length ? $"{names[value]} ({value})" : $"Unknown ({value})";
    }

    /// <summary>
    /// Same lookup-or-Unknown pattern over a 10-entry table.
    /// </summary>
    private static string QuestEventTypeName(byte value)
    {
        var names = new[] { "Co-op", "Versus", "Free For All", "Defense", "Waves", "Boss", "Special", "Collection", "Escort", "Multi" };
        return value < names.Length ? $"{names[value]} ({value})" : $"Unknown ({value})";
    }

    /// <summary>
    /// Names bits from explicit (bit, name) pairs instead of an enum. Pairs are printed in listed
    /// order, and any set bits without a pair are appended as one hex number.
    /// </summary>
    private static string NamedBits(ulong value, params (int Bit, string Name)[] names)
    {
        if (value == 0) return "None";
        var sb = new StringBuilder();
        ulong remaining = value;
        foreach (var (bit, name) in names)
        {
            // Each pair covers exactly one bit, so unlike Bits there is no multi-bit matching.
            ulong flag = 1UL << bit;
            if ((value & flag) == 0) continue;
            if (sb.Length > 0) sb.Append(" | ");
            sb.Append(name);
            remaining &= ~flag;
        }
        // For example, 0x23 passed through QuestLogEntryFlagsNames prints "Complete Quest | Fail
        // Quest | 0x20".
        if (remaining != 0)
        {
            if (sb.Length > 0) sb.Append(" | ");
            sb.Append($"0x{remaining:X}");
        }
        return sb.ToString();
    }

    /// <summary>16-bit quest general flags (DNAM): 0 StartGameEnabled,
    /// 1 Completed, 2 AddIdleTopicToHello, 3 AllowRepeatedStages,
    /// 4 StartsEnabled, 5 DisplayedInHUD, 6 Failed, 7 StageWait,
    /// 8 RunOnce, 9 ExcludeFromDialogueExport,
    /// 10 WarnOnAliasFillFailure, 11 TrackedByUI, 12 RepeatsConditions.</summary>
    private static string QuestFlags16Names(ulong value) => NamedBits(value,
            (0, "Start Game Enabled"), (1, "Completed"), (2, "Add Idle Topic To Hello"), (3, "Allow repeated stages"),
            (4, "Starts Enabled"), (5, "Displayed In HUD"), (6, "Failed"), (7, "Stage Wait"),
            (8, "Run Once"), (9, "Exclude from dialogue export"), (10, "Warn on alias fill failure"),
            (11, "Tracked By UI"), (12, "Repeats Conditions"));

    /// <summary>Quest general flags (DATA), bits 0..31; unnamed bits shown as hex.</summary>
    private static string QuestFlags64Names(ulong value) => NamedBits(value, (0, "Start Game Enabled"), (1, "Completed"), (2, "Add Idle Topic To Hello"), (3, "Allow repeated stages"),
            (4, "Starts Enabled"), (5, "Displayed In HUD"), (6, "Failed"), (7, "Stage Wait"),
            (8, "Run Once"), (9, "Exclude From Dialogue Export"), (10, "Warn on alias fill failure"),
            (11, "Active"), (12, "Repeats Conditions"), (13, "Keep Instance"),
            (14, "Want Dormant"), (15, "Has Dialogue Data"), (16, "Unique Instance"),
            (17, "Sharable"), (18, "Always Tracked"), (19, "Holotape Container Quest"),
            (20, "Saves Completion"), (21, "Unused 21"), (22, "Unique Per Player"),
            (23, "Can Be Rejected When Active"), (24, "Uses Custom Expire Time"),
            (25, "Uses Default Quest Expire Timer"), (26, "Disabled Event Announcement"),
            (27, "Event Quest"), (28, "Raid Quest"), (29, "Incrementing Timer"),
            (30, "Is Random Encounter"), (31, "Not Tracked In UI After Completed"));

    /// <summary>QSDD quest start flags; unnamed bits shown as hex.</summary>
    private static string QuestStartFlagsNames(ulong value) => NamedBits(value, (0, "No Story Event"), (1, "Auto Restart"), (2, "No Repeat"), (3, "No Guarantee"), (4, "Guarantee Only If Visited"));

    /// <summary>8-bit INDX stage flags; unnamed bits shown as hex.</summary>
    private static string QuestStageFlagsNames(ulong value) => NamedBits(value, (0, "Done"), (1, "Start Up Stage"), (2, "Shut Down Stage"), (3, "Keep Instance Data From Here On"),
        (4, "Timer End"), (5, "Start Timer"), (6, "Checkpoint"));

    /// <summary>8-bit QSDT flags; 0 CompleteQuest, 1 FailQuest; unnamed bits shown as hex.</summary>
    private static string QuestLogEntryFlagsNames(ulong value) => NamedBits(value, (0, "Complete Quest"), (1, "Fail Quest"));

    /// <summary>32-bit quest objective flags; unnamed bits shown as hex.</summary>
    private static string QuestObjectiveFlagsNames(ulong value) => NamedBits(value, (0, "ORed With Previous"), (1, "No Stats Tracking"), (2, "Unknown 3"), (3, "Uses Timer"));

    /// <summary>8-bit QSTA target flags:
    /// 0 CompassMarkerIgnoresLocks, 1 Hostile, 2 UseStraightLinePathing,
    /// 3 PathHasDoors, 4 PathHasSpaces, 5 PathIsWorldOnly,
    /// 6 IsSharedFromTeam, 7 IsDirty.</summary>
    private static string QuestTargetFlagsNames(ulong value) => NamedBits(value,
            (0, "Compass Marker Ignores Locks"), (1, "Hostile"), (2, "Use Straight Line Pathing"),
            (3, "Path Has Doors"), (4, "Path Has Spaces"), (5, "Path Is World Only"),
            (6, "Is Shared From Team"), (7, "Is Dirty"));

    /// <summary>8-bit QSTA area flags: 0 UseGlobal, 1 Centered.</summary>
    private static string QuestTargetAreaFlagsNames(ulong value) => NamedBits(value, (0, "Use Global"), (1, "Centered"));

    /// <summary>16-bit ACTI/TACT FNAM flags; unnamed bits shown as hex.</summary>
    private static string ActivatorFlagsNames(ulong value) => NamedBits(value, (0, "No Displacement"), (1, "Ignored by Sandbox"), (2, "Unknown 2"), (3, "Unknown 3"), (4, "Is a Radio"), (5, "Is a Lookat Trigger"), (6, "Unknown 6"));

    /// <summary>32-bit NPC_ Configuration (ACBS) flags.</summary>
    private static string NpcAcbsFlagsNames(ulong value) => NamedBits(value,
            (0, "Female"), (1, "Essential"), (2, "Is CharGen Face Preset"), (3, "Respawn"),
            (4, "Auto-calc stats"), (5, "Unique"), (6, "Doesn't affect stealth meter"),
            (7, "PC Level Mult"), (8, "Has Actor Sounds"), (9, "Calc For Each Template"),
            (10, "Use Attack Percentage"), (11, "Protected"), (12, "No Loot"),
            (13, "No Rumors"), (14, "Summonable"), (15, "Disabled Non-Combat Regen"),
            (16, "Doesn't bleed"), (17, "Very Simple Actor"), (18, "Bleedout Override"),
            (19, "Opposite Gender Anims"), (20, "Simple Actor"), (21, "Unused 21"),
            (22, "Unused 22"), (23, "No Activation/Hellos"), (24, "Diffuse Alpha Test"),
            (25, "Ghosted To Teammates"), (26, "Spawns Dead"), (27, "Player Protected"),
            (28, "Do Not Use Load Doors"), (29, "Is Ghost"), (30, "No Bleedout Recovery"),
            (31, "Invulnerable"));

    /// <summary>16-bit NPC_ Use Template Actors inheritance bits:
    /// 0 traits, 1 stats, 2 factions, 3 actor effects, 4 AI data,
    /// 5 AI packages, 6 model/animation, 7 base data, 8 inventory,
    /// 9 script, 10 default package list, 11 attack data, 12 keywords,
    /// 13 gender.</summary>
    private static string NpcTemplateFlagsNames(ulong value) => NamedBits(value,
        (0, "Traits"), (1, "Stats"), (2, "Factions"), (3, "Actor Effects"), (4, "AI Data"),
        (5, "AI Packages"), (6, "Model/Animation"), (7, "Base Data"), (8, "Inventory"),
        (9, "Script"), (10, "Def Pack List"), (11, "Attack Data"),
        (12, "Keywords"), (13, "Gender"));

    /// <summary>Quest alias flags: 0 ReservesLocationsOrReferences,
    /// 1 Optional, 2 QuestObject, 3 AllowReuseInQuest, 4 AllowDead,
    /// 5 MatchingRef_InLoadedArea, 6 Essential, 7 AllowDisabled,
    /// 8 StoresText, 9 AllowReserved, 10 Protected, 11 ForcedByAliases,
    /// 12 AllowDestroyed, 13 MatchingRef_Closest, 14 UsesStoredText,
    /// 15 InitiallyDisabled, 16 AllowCleared, 17 ClearNamesWhenRemoved,
    /// 18 MatchingRef_ActorsOnly, 19 CreateRef_Temp,
    /// 20 ExternalAlias_Linked, 21 NoPickpocket,
    /// 22 CanApplyDataToNonAliasedReferences, 23 IsCompanion,
    /// 24 OptionalAllScenes; unnamed bits shown as hex.</summary>
    private static string QuestAliasFlagsNames(ulong value) => NamedBits(value, (0, "Reserves Location Or Reference"), (1, "Optional"), (2, "Quest Object"), (3, "Allow Reuse In Quest"),
            (4, "Allow Dead"), (5, "Matching Ref - In Loaded Area"), (6, "Essential"), (7, "Allow Disabled"),
            (8, "Stores Text"), (9, "Allow Reserved"), (10, "Protected"), (11, "Forced by Aliases"),
            (12, "Allow Destroyed"), (13, "Matching Ref - Closest"), (14, "Uses Stored Text"),
            (15, "Initially Disabled"), (16, "Allow Cleared"), (17, "Clear Names When Removed"),
            (18, "Matching Ref - Actors Only"), (19, "Create Ref - Temp"),
            (20, "External Alias - Linked"), (21, "No Pickpocket"),
            (22, "Can Apply Data To Non-Aliased Refs"), (23, "Is Companion"), (24, "Optional All Scenes"));

    /// <summary>
    /// Reads a signed 16-bit data type and an unsigned 16-bit index, and previews anything past
    /// four bytes as trailing.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeFaceTintIndex(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();
        if (d == null || d.Length < 4)
        {
            // Null is replaced by an empty array so that HexPeek gets a real array; the row is
            // keyed "<truncated>" rather than by field name.
            rows.Add(new("<truncated>", HexPeek(d ?? Array.Empty<byte>(), 0, d != null ? d.Length : 0)));
            return rows;
        }

        // The type code is labelled by FaceTintTypeName; codes other than 0 to 2 show as Unknown.
        short dataType = BitConverter.ToInt16(d, 0);
        ushort index = BitConverter.ToUInt16(d, 2);
        rows.Add(new("Data Type", $"{dataType} ({FaceTintTypeName(dataType)})"));
        rows.Add(new("Index", index.ToString()));
        if (d.Length > 4) rows.Add(new("Trailing", HexPeek(d, 4, d.Length - 4)));
        return rows;
    }

    /// <summary>
    /// The first byte is a percentage. Bodies of 7 or more bytes add an RGB colour, an alpha and a
    /// signed 16-bit template colour index at offset 5.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeFaceTintData(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        var rows = new List<KeyValuePair<string, string>>();
        if (d == null || d.Length == 0)
        {
            rows.Add(new("<empty>", ""));
            return rows;
        }

        // Divided by 100, so a byte of 50 prints "0.5" and 255 prints "2.55".
        rows.Add(new("Value", (d[0] / 100f).ToString("0.###")));
        // With 2 to 6 bytes nothing after the first byte is interpreted; those bytes are previewed
        // as trailing instead.
        if (d.Length >= 7)
        {
            rows.Add(new("Color", $"RGB({d[1]}, {d[2]}, {d[3]})"));
            rows.Add(new("Alpha", d[4].ToString()));
            rows.Add(new("Template Color Index", BitConverter.ToInt16(d, 5).ToString()));
        }
        else if (d.Length > 1)
        {
            rows.Add(new("Trailing", HexPeek(d, 1, d.Length - 1)));
        }
        // Bytes beyond the 7-byte layout are previewed separately, so an 9-byte body shows two
        // trailing bytes.
        if (d.Length > 7) rows.Add(new("Trailing", HexPeek(d, 7, d.Length - 7)));
        return rows;
    }

    /// <summary>
    /// Maps the three known tint data type codes, and anything else to "Unknown".
    /// </summary>
    private static string FaceTintTypeName(short value) => value switch
    {
        0 => "Value",
        1 => "Color",
        2 => "Value/Color",
        _ => "Unknown"
    };

    /// <summary>
    /// Only custom decoders are wrapped, because their hand-written offset arithmetic can throw on
    /// odd bodies; layout decoding has its own bounds checks.
    /// </summary>
    private static List<KeyValuePair<string, string>> SafeCustom(
        Func<string, byte[], ushort, Func<uint, string>, List<KeyValuePair<string, string>>> f,
        string recordType, byte[] d, ushort fv, Func<uint, string> r)
    {
        // Any exception is turned into a single "<error>" row, so one bad body does not abort the
        // caller's listing of the remaining subrecords.
        try { return f(recordType, d, fv, r); }
        catch { return new List<KeyValuePair<string, string>> { new("<error>", "could not decode") }; }
    }

    /// <summary>
    /// Plugin VMAD (Virtual Machine Adapter). Best-effort, read-only decoder:
    /// it surfaces the script attachments, fragments and properties; an
    /// unknown property type stops decoding there. Works entirely on the
    /// already-decompressed subrecord body.
    /// </summary>
    private static List<KeyValuePair<string, string>> DecodeVMAD(string recordType, byte[] d, ushort fv, Func<uint, string> resolver)
    {
        // Reads the header, then each script, then the record-type-specific fragment block. Rows
        // are added in read order, so a partial decode keeps everything read before the stop.
        var rows = new List<KeyValuePair<string, string>>();

        // The cursor never throws on short data; reads past the end return 0 and set Ok to false.
        var c = new VmadCursor(d);

        // Header: 16-bit version, 16-bit object format and a 16-bit script count. The object
        // format decides field order in every object value below.
        short version = c.S16();
        short objFormat = c.S16();

        ushort scriptCount = c.U16();

        rows.Add(new("Version", version.ToString()));
        rows.Add(new("Object Format", objFormat.ToString()));

        // Checking c.Ok stops the loop as soon as a read fails, instead of emitting a large stated
        // count of empty scripts.
        for (int s = 0; s < scriptCount && c.Ok; s++)
        {
            ReadScriptEntry(c, objFormat, "Script[" + s + "]", rows);
        }

        // Some records may omit fragments; only parse them when bytes remain.
        if (c.Ok && c.Remaining > 0)
        {
            ReadVMADFragments(recordType, c, objFormat, rows);
        }

        // The note is the only sign that decoding stopped early; the rows read before that point
        // are still returned.
        if (!c.Ok)
        {
            rows.Add(new("<note>", "VMAD ended early / unhandled data — partial decode"));
        }

        return rows;
    }

    /// <summary>Read one script entry (name, flags, properties) and emit its header plus each property row.</summary>
    private static void ReadScriptEntry(VmadCursor c, short objFormat, string label, List<KeyValuePair<string, string>> outp)
    {
        // Script name, one flag byte and a 16-bit property count make the header row.
        string name = c.WStr();

        byte flags = c.U8();

        ushort propCount = c.U16();

        outp.Add(new(label, $"{name}  (flags 0x{flags:X2}, {propCount} prop)"));

        // Each property is a name, a type byte, a flag byte that is read but not shown, and a
        // value whose layout depends on the type.
        for (int i = 0; i < propCount && c.Ok; i++)
        {
            string pName = c.WStr();

            byte pType = c.U8();

            c.U8(); // property flags (not shown)

            outp.Add(new("  " + pName, ReadVMADValue(c, pType, objFormat)));
        }
    }

    /// <summary>
    /// Counts set bits by shifting; for example, 0b101 gives 2. The only caller masks its input to
    /// three bits.
    /// </summary>
    private static int PopCount(int v)
    {
        int n = 0;
        while (v != 0) { n += v & 1; v >>= 1; }
        return n;
    }

    /// <summary>
    /// Parse the fragments block that follows the scripts; its layout depends
    /// on the record type (INFO/PACK/SCEN, PERK/TERM, QUST).
    /// </summary>
    private static void ReadVMADFragments(string recordType, VmadCursor c, short objFormat, List<KeyValuePair<string, string>> outp)
    {
        // The three branches read different layouts. A record type in none of them leaves the
        // remaining bytes unread, without setting Ok to false, so no note is added.
        bool anyType = recordType == "INFO" || recordType == "PACK" || recordType == "SCEN";
        bool perkOrTerm = recordType == "PERK" || recordType == "TERM";
        bool isQuest = recordType == "QUST";

        if (anyType)
        {
            // int8 extraBind
            c.S8();

            // uint8 flags: one bit per fragment present
            byte rFragFlags = c.U8();

            ReadScriptEntry(c, objFormat, "Fragment Script", outp);

            // Only the low three flag bits are counted; for example, flags 0b00000110 mean two
            // fragments follow.
            int rCount = PopCount(rFragFlags & 0b0111);
            for (int i = 0; i < rCount && c.Ok; i++)
            {
                // Each fragment starts with a byte that is read but not shown, then its script
                // file and function names.
                c.U8();              // unknown byte
                string rFile = c.WStr();
                string rFunc = c.WStr();
                outp.Add(new($"  Fragment", $"{rFile} : {rFunc}"));
            }
        }
        else if (perkOrTerm)
        {
            // int8 extraBind
            c.S8();

            ReadScriptEntry(c, objFormat, "Fragment Script", outp);

            // Unlike the INFO-style branch, the fragment count here is an explicit 16-bit value.
            ushort rCount = c.U16();
            for (int i = 0; i < rCount && c.Ok; i++)
            {
                // fragment index, then an unknown byte
                c.U32(); c.U8();
                string rFile = c.WStr(), rFunc = c.WStr();
                outp.Add(new("  Fragment", $"{rFile} : {rFunc}"));
            }
        }
        else if (isQuest)
        {
            // int8 extraBind
            c.S8();

            // uint16 fragment count, then the fragment script header and its properties.
            ushort rCount = c.U16();

            // The fragment script header is read by hand here. Its flags and properties are
            // present only when the name is non-empty, so an empty name means they are absent from
            // the body.
            string rName = c.WStr();
            if (!string.IsNullOrEmpty(rName))
            {
                // Same header layout as ReadScriptEntry: flag byte, then 16-bit property count.
                byte rFlags = c.U8(); ushort rProps = c.U16();
                outp.Add(new("Fragment Script", $"{rName}  (flags 0x{rFlags:X2}, {rProps} prop)"));
                for (int p = 0; p < rProps && c.Ok; p++)
                {
                    // Property name, type and a skipped flag byte, then the typed value.
                    var rPName = c.WStr(); byte rPType = c.U8(); c.U8();
                    outp.Add(new("  " + rPName, ReadVMADValue(c, rPType, objFormat)));
                }
            }

            // Quest stage fragments
            for (int i = 0; i < rCount && c.Ok; i++)
            {
                // stage, log entry, unknown byte, file, function
                uint rStage = c.U32(); uint rLog = c.U32(); c.U8();
                // Stage number, log index and a skipped byte come before the file and function
                // names read here.
                string rFile = c.WStr(), rFunc = c.WStr();
                outp.Add(new("  Fragment", $"Stage {rStage} #{rLog}: {rFile} : {rFunc}"));
            }

            // Quest aliases: uint16 count, then per alias an object value,
            // a version, the alias' object format and a script list.
            ushort rAliases = c.U16();
            for (int a = 0; a < rAliases && c.Ok; a++)
            {
                // The alias object value is read only to advance the cursor; it is not shown.
                ReadVMADObject(c, objFormat);

                // version, then the object format used by this alias' scripts
                c.S16(); short rAliasFormat = c.S16();

                ushort rAliasCount = c.U16();

                for (int i = 0; i < rAliasCount && c.Ok; i++)
                {
                    // Alias scripts use the alias' own object format, which may differ from the
                    // header's.
                    ReadScriptEntry(c, rAliasFormat, $"Alias[{a}] Script[{i}]", outp);
                }
            }
        }
    }

    /// <summary>
    /// Reads one typed property value and returns its display text. An unrecognised type sets Ok to
    /// false, because its size is unknown and nothing after it can be located.
    /// </summary>
    private static string ReadVMADValue(VmadCursor c, byte type, short objFormat)
    {
        switch (type)
        {
            case 0: return "None";
            case 1: return "Object " + ReadVMADObject(c, objFormat);
            case 2: return "\"" + c.WStr() + "\"";
            case 3: return c.S32().ToString();
            case 4: return c.F32().ToString("0.###");
            case 5: return (c.U8() != 0).ToString();
            case 7:
            {
                // Nested struct property
                return ReadVMADStruct(c, objFormat);
            }
            // Array types are the base type plus 10; for example, 13 is an array of 32-bit
            // integers and 17 an array of structs. A 32-bit count comes first, and items stop once
            // a read fails.
            case 11: case 12: case 13: case 14: case 15: case 16: case 17:
            {
                // Array of the matching scalar/object type (type - 10)
                uint n = c.U32();
                var items = new List<string>();
                for (uint i = 0; i < n && c.Ok; i++)
                    items.Add(ReadVMADValue(c, (byte)(type - 10), objFormat));
                return "[" + string.Join(", ", items) + "]";
            }
            default:
                // Types 6, 8, 9, 10 and anything above 17 land here. The returned text marks the
                // stop, and callers' loops end on Ok being false.
                c.Ok = false;
                return $"<type {type}?>";
        }
    }

    // Struct property (type 7 / array of type 17): a u32 member count
    // precedes the member list.
    private static string ReadVMADStruct(VmadCursor c, short objFormat)
    {
        // Members are read as name, type, a skipped flag byte and a typed value; nested structs
        // and arrays recurse through ReadVMADValue.
        uint n = c.U32();
        var members = new List<string>();
        for (uint i = 0; i < n && c.Ok; i++)
        {
            string name = c.WStr(); byte mType = c.U8(); /* PropertyFlags */ c.U8();
            members.Add(name + "=" + ReadVMADValue(c, mType, objFormat));
        }
        return "{" + string.Join(", ", members) + "}";
    }
    // One object value: uint32 form ID, int16 alias and an unused uint16; the
    // field order depends on the VMAD object format.
    private static string ReadVMADObject(VmadCursor c, short objFormat)
    {
        // Both layouts are 8 bytes. Format 1 puts the FormID first; any other format puts it last,
        // after an unused 16-bit value and the alias.
        uint formID; int alias;
        // An alias of -1 is printed as "None" below; any other value is printed as a number.
        if (objFormat == 1) { formID = c.U32(); alias = c.S16(); c.U16(); }  // (v, a)
        else { c.U16(); alias = c.S16(); formID = c.U32(); }                 // (a, v)
        return $"0x{formID:X8} (alias {(alias == -1 ? "None" : alias.ToString())})";
    }
    /// <summary>Little-endian reader over a byte array; out-of-range reads set <see cref="Ok"/> false instead of throwing.</summary>
    private sealed class VmadCursor
    {
        /// <summary>
        /// The cursor does not copy the array; it reads the caller's body in place.
        /// </summary>
        private readonly byte[] _d;
        /// <summary>
        /// Read position; it only moves forward, and WStr can jump it to the end.
        /// </summary>
        private int _o;

        /// <summary>
        /// Once false it is never set back to true inside the cursor, so callers can check it once
        /// after a series of reads.
        /// </summary>
        public bool Ok = true;

        public VmadCursor(byte[] d) { _d = d; }

        public int Remaining => _d.Length - _o;

        /// <summary>
        /// On failure the position does not move, and the read method returns 0.
        /// </summary>
        private bool Need(int n)
        {
            if (_o + n > _d.Length) { Ok = false; return false; }
            return true;
        }

        /// <summary>
        /// A failed read returns 0 as a sentinel, which callers cannot tell apart from a real zero
        /// without checking Ok.
        /// </summary>
        public byte U8() { if (!Need(1)) return 0; return _d[_o++]; }
        public sbyte S8() { return (sbyte)U8(); }

        public ushort U16()
        {
            if (!Need(2)) return 0;
            var v = BitConverter.ToUInt16(_d, _o);
            _o += 2;
            return v;
        }

        public short S16()
        {
            if (!Need(2)) return 0;
            var v = BitConverter.ToInt16(_d, _o);
            _o += 2;
            return v;
        }

        public uint U32()
        {
            if (!Need(4)) return 0;
            var v = BitConverter.ToUInt32(_d, _o);
            _o += 4;
            return v;
        }

        public int S32()
        {
            if (!Need(4)) return 0;
            var v = BitConverter.ToInt32(_d, _o);
            _o += 4;
            return v;
        }

        public float F32()
        {
            if (!Need(4)) return 0;
            var v = BitConverter.ToSingle(_d, _o);
            _o += 4;
            return v;
        }

        /// <summary>uint16 byte-length + UTF-8 text.</summary>
        public string WStr()
        {
            // A failed length read gives n = 0, and the string then decodes as "".
            ushort n = U16();

            // A length longer than the remaining data moves the position to the end, so every
            // later read fails instead of misreading text bytes as fields.
            if (!Need(n)) { _o = _d.Length; return ""; }

            var s = Encoding.UTF8.GetString(_d, _o, n);

            _o += n;

            return s;
        }
    }
}
