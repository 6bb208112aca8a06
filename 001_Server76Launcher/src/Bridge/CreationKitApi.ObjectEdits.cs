/*
 * Applies optional edits to one plugin record body and returns the rewritten body; the record's
 * four-letter signature decides which edits apply. ApplyObjectEdits first fills a tag-to-bytes map
 * with new field contents. Fixed-layout fields are cloned from the existing body and patched at
 * set offsets, or built from zeros when missing or too short, while single-value fields are built
 * outright. That map, plus any keyword set, goes to PluginWriter.PatchRecordFields in one call.
 * Repeating lists are then rebuilt on that patched result in a fixed order, each step working on
 * the previous step's output. A null DTO member leaves its field unchanged, and fv selects layouts
 * that differ by record version.
 */
using System.Text.Json;
using Server76.Logic;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge;

public partial class CreationKitApi : IBridgeApi
{
    /// <summary>
    /// sig selects the branch, body is the raw field stream of the record, fv is the record version
    /// used for version-dependent layouts, and e carries the requested values. Every fixed-layout
    /// edit is made on a Clone of the data FindFieldData returns, so the returned slices are never
    /// written to directly.
    /// </summary>
    static byte[] ApplyObjectEdits(string sig, byte[] body, ushort fv, ObjectEditDto e)
    {
        // Collects the whole-field replacements keyed by four-character tag, compared ordinally so
        // "DNAM" and "dnam" stay distinct. A later assignment to the same tag overwrites an
        // earlier one, which is how the keyword block after the switch lands in the same single
        // patch call.
        var replace = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // A non-null sound string always produces a 4-byte field. If TryHex fails, the field is
        // written as four zero bytes rather than being left untouched, so an unparsable value
        // clears the reference.
        void SoundField(string tag, string? hex) { if (hex != null) replace[tag] = BitConverter.GetBytes(TryHex(hex, out var s) ? (int)s : 0); }
        // A non-null texture path replaces the whole field with the bytes Zstr returns. A null
        // path leaves the field as it is.
        void Tex(string tag, string? val) { if (val != null) replace[tag] = Zstr(val); }
        switch (sig)
        {
            case "WEAP": {
                // DNAM is edited only when the record already has it. Unlike other branches, no
                // zero-filled buffer is made, so weapon stats are dropped silently on a record
                // without DNAM.
                if (FindFieldData(body, "DNAM") is { } dnam) {
                    var d = (byte[])dnam.Clone();
                    // Offsets within weapon DNAM move between record versions, so every Put below
                    // takes its position from the layout chosen by fv, not from fixed numbers.
                    var lay = WeapDnamLayout.ForVersion(fv);
                    if (e.Value != null) PutU32(d, lay.Value, (uint)e.Value);
                    if (e.Weight != null) PutF32(d, lay.Weight, (float)e.Weight);
                    // Base damage is stored as 16 bits, so it is clamped before the cast. For
                    // example, 70000 becomes 65535 and -5 becomes 0, instead of wrapping around.
                    if (e.BaseDamage != null) PutU16(d, lay.BaseDamage, (ushort)Math.Clamp(e.BaseDamage.Value, 0, 0xFFFF));
                    if (e.Speed != null) PutF32(d, lay.Speed, (float)e.Speed);
                    if (e.Reach != null) PutF32(d, lay.Reach, (float)e.Reach);
                    if (e.MinRange != null) PutF32(d, lay.MinRange, (float)e.MinRange);
                    if (e.MaxRange != null) PutF32(d, lay.MaxRange, (float)e.MaxRange);
                    if (e.WeaponFlags != null) PutU32(d, lay.Flags, (uint)e.WeaponFlags);
                    replace["DNAM"] = d;
                }
                // CRDT is touched only when at least one crit value is given. A missing CRDT, or
                // one shorter than 12 bytes, is rebuilt from 12 zero bytes: multiplier at 0,
                // charge at 4, effect FormID at 8.
                if (e.CritMult != null || e.CritCharge != null || e.CritEffect != null) {
                    var crit = FindFieldData(body, "CRDT");
                    var c = crit != null && crit.Length >= 12 ? (byte[])crit.Clone() : new byte[12];
                    if (e.CritMult != null) PutF32(c, 0, (float)e.CritMult);
                    if (e.CritCharge != null) PutF32(c, 4, (float)e.CritCharge);
                    // The effect FormID is written only when TryHex accepts the string. Otherwise
                    // bytes 8–11 keep what the clone or the zero buffer held.
                    if (TryHex(e.CritEffect, out var ce)) PutU32(c, 8, ce);
                    replace["CRDT"] = c;
                }
                break; }
            case "ARMO": {
                // Armor DATA must already exist with at least 8 bytes. Value goes at offset 0 and
                // weight at offset 4. A shorter or missing DATA means both edits are skipped.
                if ((e.Value != null || e.Weight != null) && FindFieldData(body, "DATA") is { Length: >= 8 } arda) {
                    var d = (byte[])arda.Clone();
                    if (e.Value != null) PutI32(d, 0, e.Value.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                if (e.ArmorRating != null) {
                    var fnam = FindFieldData(body, "FNAM");
                    // FNAM is created as 2 zero bytes when absent, so an armor rating can be added
                    // to a record that never had one. Any bytes past the first two are kept from
                    // the clone.
                    var f = fnam != null && fnam.Length >= 2 ? (byte[])fnam.Clone() : new byte[2];
                    PutU16(f, 0, (ushort)Math.Clamp(e.ArmorRating.Value, 0, 0xFFFF));
                    replace["FNAM"] = f;
                }
                break; }
            case "OMOD":
                if (e.Priority != null) {
                    var np = FindFieldData(body, "NAM1");
                    // Only byte 0 of NAM1 is the priority. A longer existing NAM1 keeps its
                    // remaining bytes, and a missing one becomes a single byte.
                    var d = np != null && np.Length >= 1 ? (byte[])np.Clone() : new byte[1];
                    d[0] = (byte)Math.Clamp(e.Priority.Value, 0, 255);
                    replace["NAM1"] = d;
                }
                break;
            case "LVLI":
            case "LVLN":
                // Chance-none is a percentage byte, clamped to 0–100, so 150 is stored as 100. The
                // flags keep only their low 8 bits: 0x1FF becomes 0xFF.
                if (e.ChanceNone != null) replace["LVLD"] = new[] { (byte)Math.Clamp(e.ChanceNone.Value, 0, 100) };
                if (e.LvlFlags != null) replace["LVLF"] = new[] { (byte)(e.LvlFlags.Value & 0xFF) };
                break;
            case "GLOB":
                // The global's type is the first character of GlobalType taken as one byte. For
                // example, "f" stores 0x66, and any later characters are ignored.
                if (!string.IsNullOrEmpty(e.GlobalType)) replace["FNAM"] = new[] { (byte)e.GlobalType![0] };
                if (e.GlobalValue != null) replace["FLTV"] = BitConverter.GetBytes(e.GlobalValue.Value);
                break;
            case "KYWD": {
                // Accepts "#RRGGBB" or "RRGGBB" and uses only the first six hex digits. For
                // "#FF8000" this gives rgb 0xFF8000, so d[0]=0xFF, d[1]=0x80 and d[2]=0x00. Byte 3
                // keeps its old value, or 0 in a new buffer.
                var h = (e.KeywordColor ?? "").Trim().TrimStart('#');
                // Text shorter than six characters, or not valid hex, leaves CNAM untouched; a
                // null color takes the same path through the empty string.
                if (h.Length >= 6 && uint.TryParse(h[..6], System.Globalization.NumberStyles.HexNumber, null, out var rgb)) {
                    var cnam = FindFieldData(body, "CNAM");
                    var d = cnam != null && cnam.Length >= 4 ? (byte[])cnam.Clone() : new byte[4];
                    d[0] = (byte)((rgb >> 16) & 0xFF); d[1] = (byte)((rgb >> 8) & 0xFF); d[2] = (byte)(rgb & 0xFF);
                    replace["CNAM"] = d;
                }
                break; }
            case "MESG":
                if (e.MessageFlags != null) replace["DNAM"] = BitConverter.GetBytes((uint)e.MessageFlags.Value);
                // Negative display times are raised to 0 before the unsigned cast, so -3 is stored
                // as 0 rather than 4294967293.
                if (e.DisplayTime != null) replace["TNAM"] = BitConverter.GetBytes((uint)Math.Max(0, e.DisplayTime.Value));
                break;
            case "PERK":
                if (e.PerkTrait != null || e.PerkLevel != null || e.PerkNumRanks != null || e.PerkPlayable != null || e.PerkHidden != null) {
                    var dat = FindFieldData(body, "DATA");
                    // Perk DATA is five single bytes: trait, level, rank count, playable and
                    // hidden. Booleans are stored as 1 or 0, and level and ranks are clamped to
                    // 0–255. A missing or short DATA starts from five zeros.
                    var d = dat != null && dat.Length >= 5 ? (byte[])dat.Clone() : new byte[5];
                    if (e.PerkTrait != null) d[0] = (byte)(e.PerkTrait.Value ? 1 : 0);
                    if (e.PerkLevel != null) d[1] = (byte)Math.Clamp(e.PerkLevel.Value, 0, 255);
                    if (e.PerkNumRanks != null) d[2] = (byte)Math.Clamp(e.PerkNumRanks.Value, 0, 255);
                    if (e.PerkPlayable != null) d[3] = (byte)(e.PerkPlayable.Value ? 1 : 0);
                    if (e.PerkHidden != null) d[4] = (byte)(e.PerkHidden.Value ? 1 : 0);
                    replace["DATA"] = d;
                }
                break;
            case "FACT":
                // Faction flags replace DATA as exactly 4 bytes. Anything DATA held past those 4
                // bytes is not carried over.
                if (e.FactionFlags != null) replace["DATA"] = BitConverter.GetBytes((uint)e.FactionFlags.Value);
                break;
            case "SMQN":
                // The parent node reference is written only if TryHex parses StoryParent. PNAM is
                // set outright as a 4-byte FormID, with no existing data kept.
                if (TryHex(e.StoryParent, out var qParent)) replace["PNAM"] = BitConverter.GetBytes(qParent);
                if (e.StoryNodeFlags != null || e.StoryQuestFlags != null) {
                    var qd = FindFieldData(body, "DNAM");
                    // Node flags sit in the low 16 bits at offset 0 and quest flags at offset 2.
                    // Each value is masked to 16 bits, so 0x10001 is stored as 1.
                    var d = qd != null && qd.Length >= 4 ? (byte[])qd.Clone() : new byte[4];
                    if (e.StoryNodeFlags != null) PutU16(d, 0, (ushort)(e.StoryNodeFlags.Value & 0xFFFF));
                    if (e.StoryQuestFlags != null) PutU16(d, 2, (ushort)(e.StoryQuestFlags.Value & 0xFFFF));
                    replace["DNAM"] = d;
                }
                // Both counts are raised to 0 when negative before the unsigned cast, so XNAM and
                // MNAM never hold a wrapped large number.
                if (e.MaxConcurrent != null) replace["XNAM"] = BitConverter.GetBytes((uint)Math.Max(0, e.MaxConcurrent.Value));
                if (e.NumToRun != null) replace["MNAM"] = BitConverter.GetBytes((uint)Math.Max(0, e.NumToRun.Value));
                break;
            case "SMEN":
            case "SMBN":
                if (TryHex(e.StoryParent, out var nParent)) replace["PNAM"] = BitConverter.GetBytes(nParent);
                if (TryHex(e.StorySibling, out var nSib)) replace["SNAM"] = BitConverter.GetBytes(nSib);
                if (e.StoryNodeFlags != null) replace["DNAM"] = BitConverter.GetBytes((uint)e.StoryNodeFlags.Value);
                if (e.MaxConcurrent != null) replace["XNAM"] = BitConverter.GetBytes((uint)Math.Max(0, e.MaxConcurrent.Value));
                // Only event nodes get ENAM. The event type is four bytes, padded with spaces
                // (32): "AB" becomes 'A','B',' ',' '. Text past four characters is dropped, and
                // each char is cast to a byte, keeping only its low 8 bits.
                if (sig == "SMEN" && !string.IsNullOrWhiteSpace(e.EventType)) {
                    var ev = new byte[] { 32, 32, 32, 32 };
                    var s = e.EventType!.Trim();
                    for (int i = 0; i < 4 && i < s.Length; i++) ev[i] = (byte)s[i];
                    replace["ENAM"] = ev;
                }
                break;
            case "COBJ":
                // Created object and workbench keyword are plain 4-byte FormIDs. Each is written
                // only when its string parses.
                if (TryHex(e.CreatedObject, out var cObj)) replace["CNAM"] = BitConverter.GetBytes(cObj);
                if (TryHex(e.WorkbenchKeyword, out var cBench)) replace["BNAM"] = BitConverter.GetBytes(cBench);
                if (e.CreatedCount != null) {
                    // The created count lives at offset 4 of an 8-byte-or-longer DNAM when one
                    // exists. Failing that, it is taken from offset 0 of INTV. With neither
                    // present, the count edit is dropped.
                    if (FindFieldData(body, "DNAM") is { Length: >= 8 } dna) {
                        var d = (byte[])dna.Clone(); PutU16(d, 4, (ushort)Math.Clamp(e.CreatedCount.Value, 0, 0xFFFF)); replace["DNAM"] = d;
                    } else if (FindFieldData(body, "INTV") is { Length: >= 2 } ivt) {
                        var d = (byte[])ivt.Clone(); PutU16(d, 0, (ushort)Math.Clamp(e.CreatedCount.Value, 0, 0xFFFF)); replace["INTV"] = d;
                    }
                }
                if (e.Components != null) {
                    // Component rows are 12 bytes from record version 152 on and 8 bytes before.
                    // Only FormID and count are written, so in 12-byte rows bytes 8–11 stay zero.
                    var rec = fv >= 152 ? 12 : 8;
                    // The buffer size uses the same test as the loop below: parsed and non-zero.
                    // With two valid components at fv 152 this gives 24 bytes, and p ends exactly
                    // at the end.
                    var comp = new byte[e.Components.Count(c => TryHex(c.Component, out var x) && x != 0) * rec];
                    int p = 0;
                    foreach (var c in e.Components) {
                        if (!TryHex(c.Component, out var uid) || uid == 0u) continue;
                        BitConverter.GetBytes(uid).CopyTo(comp, p);
                        BitConverter.GetBytes((uint)Math.Max(0, c.Count)).CopyTo(comp, p + 4);
                        p += rec;
                    }
                    // FVPA is replaced even when the list is empty, so an empty Components list
                    // clears all components, while a null one leaves them alone.
                    replace["FVPA"] = comp;
                }
                break;
            case "PACK":
                if (e.PackageFlags != null || e.PackageType != null || e.InterruptOverride != null || e.PreferredSpeed != null || e.InterruptFlags != null) {
                    var pkdt = FindFieldData(body, "PKDT");
                    // PKDT layout: flags u32 at 0, type at 4, interrupt override at 5, preferred
                    // speed at 6, interrupt flags u16 at 8. Byte 7 and bytes 10–11 are kept from
                    // the clone or stay zero.
                    var d = pkdt != null && pkdt.Length >= 12 ? (byte[])pkdt.Clone() : new byte[12];
                    if (e.PackageFlags != null) PutU32(d, 0, (uint)e.PackageFlags);
                    if (e.PackageType != null) d[4] = (byte)Math.Clamp(e.PackageType.Value, 0, 255);
                    if (e.InterruptOverride != null) d[5] = (byte)Math.Clamp(e.InterruptOverride.Value, 0, 255);
                    if (e.PreferredSpeed != null) d[6] = (byte)Math.Clamp(e.PreferredSpeed.Value, 0, 255);
                    if (e.InterruptFlags != null) PutU16(d, 8, (ushort)(e.InterruptFlags.Value & 0xFFFF));
                    replace["PKDT"] = d;
                }
                if (e.SchedMonth != null || e.SchedDay != null || e.SchedHour != null || e.SchedMinute != null || e.SchedDuration != null) {
                    var psdt = FindFieldData(body, "PSDT");
                    // Schedule bytes are signed, with -1 allowed. The clamp keeps month in -1..11,
                    // day in -1..10, hour in -1..23 and minute in -1..59. The cast through sbyte
                    // stores -1 as 0xFF.
                    var d = psdt != null && psdt.Length >= 12 ? (byte[])psdt.Clone() : new byte[12];
                    if (e.SchedMonth != null) d[0] = (byte)(sbyte)Math.Clamp(e.SchedMonth.Value, -1, 11);
                    if (e.SchedDay != null) d[1] = (byte)(sbyte)Math.Clamp(e.SchedDay.Value, -1, 10);
                    // Byte 2 of PSDT is skipped, and hour goes at 3. Bytes 5–7 stay as they were.
                    if (e.SchedHour != null) d[3] = (byte)(sbyte)Math.Clamp(e.SchedHour.Value, -1, 23);
                    if (e.SchedMinute != null) d[4] = (byte)(sbyte)Math.Clamp(e.SchedMinute.Value, -1, 59);
                    // Duration is an int32 at offset 8, raised to 0 when negative.
                    if (e.SchedDuration != null) PutI32(d, 8, Math.Max(0, e.SchedDuration.Value));
                    replace["PSDT"] = d;
                }
                if (TryHex(e.CombatStyle, out var cs)) replace["CNAM"] = BitConverter.GetBytes(cs);
                if (TryHex(e.OwnerQuest, out var oq)) replace["QNAM"] = BitConverter.GetBytes(oq);
                break;
            case "CONT":
                if (e.Weight != null) {
                    var cda = FindFieldData(body, "DATA");
                    // CONT DATA is a flags byte followed by a float. A missing or short DATA
                    // becomes 5 zero bytes, so the flags read 0 when weight is the only edit.
                    var d = cda != null && cda.Length >= 5 ? (byte[])cda.Clone() : new byte[5];
                    PutF32(d, 1, (float)e.Weight);  // DATA = uint8 flags + float max weight
                    replace["DATA"] = d;
                }
                // Each of the three container sounds goes through SoundField, so any non-null but
                // unparsable value zeroes that reference.
                SoundField("SNAM", e.OpenSound);
                SoundField("QNAM", e.CloseSound);
                SoundField("TNAM", e.TakeAllSound);
                break;
            case "AMMO":
                // Ammo value and weight are edited only in an existing DATA of 8 or more bytes.
                // The damage float at offset 8 of DNAM needs at least 12 bytes. Neither field is
                // created when missing.
                if ((e.Value != null || e.Weight != null) && FindFieldData(body, "DATA") is { Length: >= 8 } ada) {
                    var d = (byte[])ada.Clone();
                    if (e.Value != null) PutU32(d, 0, (uint)e.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                if (e.Damage != null && FindFieldData(body, "DNAM") is { Length: >= 12 } ada2) {
                    var d = (byte[])ada2.Clone();
                    PutF32(d, 8, (float)e.Damage);
                    replace["DNAM"] = d;
                }
                break;
            case "ALCH":
                if (e.Weight != null) {
                    var ald = FindFieldData(body, "DATA");
                    // Potion weight alone sits in DATA as a float at offset 0. It is created as 4
                    // zero bytes if missing.
                    var d = ald != null && ald.Length >= 4 ? (byte[])ald.Clone() : new byte[4];
                    PutF32(d, 0, (float)e.Weight);
                    replace["DATA"] = d;
                }
                // ENIT must already hold 12 bytes: value at 0, aid flags at 4, addiction FormID at
                // 8. The addiction reference changes only when it parses.
                if ((e.Value != null || e.AidFlags != null || e.Addiction != null) && FindFieldData(body, "ENIT") is { Length: >= 12 } alEnit) {
                    var d = (byte[])alEnit.Clone();
                    if (e.Value != null) PutI32(d, 0, e.Value.Value);
                    if (e.AidFlags != null) PutU32(d, 4, (uint)e.AidFlags);
                    if (TryHex(e.Addiction, out var ad)) PutU32(d, 8, ad);
                    replace["ENIT"] = d;
                }
                break;
            case "MISC":
                // Misc items follow the same rule as armor: DATA of at least 8 bytes is required,
                // or value and weight are ignored.
                if ((e.Value != null || e.Weight != null) && FindFieldData(body, "DATA") is { Length: >= 8 } mda) {
                    var d = (byte[])mda.Clone();
                    if (e.Value != null) PutI32(d, 0, e.Value.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                break;
            case "BOOK": {
                if (e.Value != null || e.Weight != null) {
                    var data = FindFieldData(body, "DATA");
                    // Books and notes create their 8-byte DATA when it is absent, so value and
                    // weight can be added even to a record without DATA.
                    var d = data != null && data.Length >= 8 ? (byte[])data.Clone() : new byte[8];
                    if (e.Value != null) PutU32(d, 0, (uint)e.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                if (e.BookType != null || e.Teaches != null) {
                    var dnam = FindFieldData(body, "DNAM");
                    // An existing DNAM of 5 or more bytes is cloned; otherwise a 13-byte zero
                    // buffer is used. Book type is byte 0 and the taught FormID is at offset 1,
                    // which is not 4-aligned.
                    var d = dnam != null && dnam.Length >= 5 ? (byte[])dnam.Clone() : new byte[13];
                    if (e.BookType != null) d[0] = (byte)Math.Clamp(e.BookType.Value, 0, 255);
                    if (TryHex(e.Teaches, out var teach)) PutU32(d, 1, teach);
                    replace["DNAM"] = d;
                }
                break; }
            case "NOTE": {
                if (e.Value != null || e.Weight != null) {
                    var data = FindFieldData(body, "DATA");
                    var d = data != null && data.Length >= 8 ? (byte[])data.Clone() : new byte[8];
                    if (e.Value != null) PutU32(d, 0, (uint)e.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                // Note type replaces DNAM as a single byte clamped to 0–255. Any longer DNAM is
                // cut down to that byte.
                if (e.NoteType != null) replace["DNAM"] = new[] { (byte)Math.Clamp(e.NoteType.Value, 0, 255) };
                // The attached reference and the program file are independent. A ProgramFile
                // string replaces PNAM with the bytes Zstr returns.
                if (e.NoteAttached != null && TryHex(e.NoteAttached, out var att)) replace["SNAM"] = BitConverter.GetBytes(att);
                if (e.ProgramFile != null) replace["PNAM"] = Zstr(e.ProgramFile);
                break; }
            case "TERM":
                if (e.TermFlags != null) {
                    var fnam = FindFieldData(body, "FNAM");
                    // Terminal, furniture, activator and flora flags share one pattern: a 16-bit
                    // value at FNAM offset 0, masked to its low 16 bits. Any trailing FNAM bytes
                    // are kept.
                    var d = fnam != null && fnam.Length >= 2 ? (byte[])fnam.Clone() : new byte[2];
                    PutU16(d, 0, (ushort)(e.TermFlags.Value & 0xFFFF));
                    replace["FNAM"] = d;
                }
                if (e.TermQuest != null && TryHex(e.TermQuest, out var termQuest)) replace["QNAM"] = BitConverter.GetBytes(termQuest);
                break;
            case "ENCH": {
                if (e.EnchCost != null || e.EnchCastType != null || e.EnchAmount != null || e.EnchTargetType != null || e.EnchType != null || e.EnchChargeTime != null) {
                    var enit = FindFieldData(body, "ENIT");
                    // ENIT is 36 bytes here: cost at 0, cast type at 8, amount at 12, target type
                    // at 16, type at 20, charge time at 24. Bytes 4–7 and 28–35 are preserved from
                    // the clone. Amount is raised to 0 when negative.
                    var d = enit != null && enit.Length >= 36 ? (byte[])enit.Clone() : new byte[36];
                    if (e.EnchCost != null) PutI32(d, 0, e.EnchCost.Value);
                    if (e.EnchCastType != null) PutI32(d, 8, e.EnchCastType.Value);
                    if (e.EnchAmount != null) PutU32(d, 12, (uint)Math.Max(0, e.EnchAmount.Value));
                    if (e.EnchTargetType != null) PutI32(d, 16, e.EnchTargetType.Value);
                    if (e.EnchType != null) PutI32(d, 20, e.EnchType.Value);
                    if (e.EnchChargeTime != null) PutF32(d, 24, (float)e.EnchChargeTime);
                    replace["ENIT"] = d;
                }
                break; }
            case "SPEL":
                if (e.SpellCost != null || e.SpellType != null || e.SpellChargeTime != null || e.SpellCastType != null || e.SpellTargetType != null || e.SpellCastDuration != null || e.SpellRange != null || e.SpellCastingPerk != null) {
                    var spit = FindFieldData(body, "SPIT");
                    // SPIT uses the same 36-byte size. The cost is raised to 0 when negative, and
                    // the casting-perk FormID at 32 is written only when TryHex succeeds.
                    var d = spit != null && spit.Length >= 36 ? (byte[])spit.Clone() : new byte[36];
                    if (e.SpellCost != null) PutU32(d, 0, (uint)Math.Max(0, e.SpellCost.Value));
                    if (e.SpellType != null) PutI32(d, 8, e.SpellType.Value);
                    if (e.SpellChargeTime != null) PutF32(d, 12, (float)e.SpellChargeTime);
                    if (e.SpellCastType != null) PutI32(d, 16, e.SpellCastType.Value);
                    if (e.SpellTargetType != null) PutI32(d, 20, e.SpellTargetType.Value);
                    if (e.SpellCastDuration != null) PutF32(d, 24, (float)e.SpellCastDuration);
                    if (e.SpellRange != null) PutF32(d, 28, (float)e.SpellRange);
                    if (TryHex(e.SpellCastingPerk, out var casting)) PutU32(d, 32, casting);
                    replace["SPIT"] = d;
                }
                break;
            case "MGEF":
                // Only the first 4 bytes of magic-effect DATA, the flags, are edited. The rest of
                // that DATA is copied unchanged.
                if (e.MgefFlags != null && FindFieldData(body, "DATA") is { Length: >= 4 } mgef) {
                    var d = (byte[])mgef.Clone();
                    PutU32(d, 0, (uint)e.MgefFlags);
                    replace["DATA"] = d;
                }
                break;
            case "LIGH":
                if (e.LightRadius != null || e.LightColor != null || e.LightFlags != null || e.LightFalloff != null || e.LightFov != null || e.LightValue != null || e.LightWeight != null) {
                    var ligh = FindFieldData(body, "DATA");
                    // Light DATA is handled as 64 bytes. Radius is at 4, color at 8–10, flags at
                    // 12, falloff at 16, field of view at 20, value at 56 and weight at 60. A
                    // short DATA is replaced by a zeroed 64-byte buffer, which discards its old
                    // contents.
                    var d = ligh != null && ligh.Length >= 64 ? (byte[])ligh.Clone() : new byte[64];
                    if (e.LightRadius != null) PutU32(d, 4, (uint)Math.Max(0, e.LightRadius.Value));
                    if (e.LightColor != null) {
                        var hex = e.LightColor.Trim().TrimStart('#');
                        if (hex.Length >= 6 && uint.TryParse(hex[..6], System.Globalization.NumberStyles.HexNumber, null, out var rgb)) {
                            // Each shift is cast to byte, keeping its low 8 bits. "#FFCC00" gives
                            // d[8]=0xFF, d[9]=0xCC and d[10]=0x00, while d[11] is left as it was.
                            d[8] = (byte)(rgb >> 16); d[9] = (byte)(rgb >> 8); d[10] = (byte)rgb;   // R,G,B + pad
                        }
                    }
                    if (e.LightFlags != null) PutU32(d, 12, (uint)e.LightFlags);
                    if (e.LightFalloff != null) PutF32(d, 16, (float)e.LightFalloff);
                    if (e.LightFov != null) PutF32(d, 20, (float)e.LightFov);
                    // Value is raised to 0 when negative; radius above gets the same treatment.
                    if (e.LightValue != null) PutU32(d, 56, (uint)Math.Max(0, e.LightValue.Value));
                    if (e.LightWeight != null) PutF32(d, 60, (float)e.LightWeight);
                    replace["DATA"] = d;
                }
                break;
            case "IDLM": {
                // Idle flags are one byte clamped to 0–255. The timer is written with BitConverter
                // in the size of IdleTimer's own type.
                if (e.IdleFlags != null) replace["IDLF"] = new[] { (byte)Math.Clamp(e.IdleFlags.Value, 0, 255) };
                if (e.IdleTimer != null) replace["IDLT"] = BitConverter.GetBytes(e.IdleTimer.Value);
                if (e.IdleKeyword != null && TryHex(e.IdleKeyword, out var idleKw)) replace["QNAM"] = BitConverter.GetBytes(idleKw);
                break; }
            case "FURN": {
                if (e.FurnFlags != null) {
                    var fnam = FindFieldData(body, "FNAM");
                    var d = fnam != null && fnam.Length >= 2 ? (byte[])fnam.Clone() : new byte[2];
                    PutU16(d, 0, (ushort)(e.FurnFlags.Value & 0xFFFF));
                    replace["FNAM"] = d;
                }
                // Each quest, terminal and water reference is written only when its string is
                // non-null and parses, so a bad value keeps the old FormID.
                if (e.FurnQuest != null && TryHex(e.FurnQuest, out var furnQ)) replace["QSTI"] = BitConverter.GetBytes(furnQ);
                if (e.FurnTerminal != null && TryHex(e.FurnTerminal, out var furnT)) replace["NTRM"] = BitConverter.GetBytes(furnT);
                if (e.FurnWaterType != null && TryHex(e.FurnWaterType, out var furnW)) replace["WNAM"] = BitConverter.GetBytes(furnW);
                break; }
            case "EXPL": {
                if (e.ExplForce != null || e.ExplDamage != null || e.ExplInnerRadius != null || e.ExplOuterRadius != null || e.ExplFlags != null || e.ExplSoundLevel != null) {
                    // Explosion DATA is edited only if present, with no zero-filled fallback.
                    if (FindFieldData(body, "DATA") is { } expl) {
                        var d = (byte[])expl.Clone();
                        (int force, int damage, int inner, int outer, int flags, int sound) off = ExplOffsets(fv);
                        if (e.ExplForce != null) PutF32(d, off.force, (float)e.ExplForce);
                        if (e.ExplDamage != null) PutF32(d, off.damage, (float)e.ExplDamage);
                        if (e.ExplInnerRadius != null && off.inner >= 0) PutF32(d, off.inner, (float)e.ExplInnerRadius);
                        if (e.ExplOuterRadius != null) PutF32(d, off.outer, (float)e.ExplOuterRadius);
                        if (e.ExplFlags != null) PutU32(d, off.flags, (uint)e.ExplFlags);
                        if (e.ExplSoundLevel != null) PutU32(d, off.sound, (uint)e.ExplSoundLevel);
                        replace["DATA"] = d;
                    }
                }
                break; }
            case "HAZD":
                if (e.HazdLimit != null || e.HazdRadius != null || e.HazdLifetime != null || e.HazdTargetInterval != null || e.HazdFlags != null || e.HazdEffect != null || e.HazdSound != null) {
                    var dnam = FindFieldData(body, "DNAM");
                    // Hazard DNAM is handled as 52 bytes: limit at 0, radius at 4, lifetime at 8,
                    // target interval at 16, flags at 20, effect FormID at 24, sound FormID at 36.
                    // Bytes 12–15 and other gaps keep their old values.
                    var d = dnam != null && dnam.Length >= 52 ? (byte[])dnam.Clone() : new byte[52];
                    if (e.HazdLimit != null) PutU32(d, 0, (uint)Math.Max(0, e.HazdLimit.Value));
                    if (e.HazdRadius != null) PutF32(d, 4, (float)e.HazdRadius);
                    if (e.HazdLifetime != null) PutF32(d, 8, (float)e.HazdLifetime);
                    if (e.HazdTargetInterval != null) PutF32(d, 16, (float)e.HazdTargetInterval);
                    if (e.HazdFlags != null) PutU32(d, 20, (uint)e.HazdFlags);
                    if (TryHex(e.HazdEffect, out var he)) PutU32(d, 24, he);
                    if (TryHex(e.HazdSound, out var hs)) PutU32(d, 36, hs);
                    replace["DNAM"] = d;
                }
                break;
            case "SOUN":
                // The sound descriptor is a single FormID written outright when it parses.
                if (TryHex(e.SoundDescriptor, out var sdsc)) replace["SDSC"] = BitConverter.GetBytes(sdsc);
                break;
            case "MUSC":
                // Music flags replace FNAM as 4 bytes. Priority is a 16-bit value at PNAM offset 0
                // inside a 4-byte field, so bytes 2–3 are kept. Fade goes to WNAM as a float.
                if (e.MuscFlags != null) replace["FNAM"] = BitConverter.GetBytes((uint)e.MuscFlags);
                if (e.MuscPriority != null) {
                    var pnam = FindFieldData(body, "PNAM");
                    var d = pnam != null && pnam.Length >= 4 ? (byte[])pnam.Clone() : new byte[4];
                    PutU16(d, 0, (ushort)Math.Clamp(e.MuscPriority.Value, 0, 0xFFFF));
                    replace["PNAM"] = d;
                }
                if (e.MuscFade != null) replace["WNAM"] = BitConverter.GetBytes((float)e.MuscFade);
                break;
            case "LCRT":
                {
                    // Same color handling as the keyword branch: six hex digits, optional leading
                    // '#', written to CNAM bytes 0–2, with byte 3 kept.
                    var h = (e.LcrtColor ?? "").Trim().TrimStart('#');
                    if (h.Length >= 6 && uint.TryParse(h[..6], System.Globalization.NumberStyles.HexNumber, null, out var rgb)) {
                        var cnam = FindFieldData(body, "CNAM");
                        var d = cnam != null && cnam.Length >= 4 ? (byte[])cnam.Clone() : new byte[4];
                        d[0] = (byte)((rgb >> 16) & 0xFF); d[1] = (byte)((rgb >> 8) & 0xFF); d[2] = (byte)(rgb & 0xFF);
                        replace["CNAM"] = d;
                    }
                }
                break;
            case "CSTY":
                if (e.CstyOffensive != null || e.CstyDefensive != null || e.CstyGroupOffensive != null) {
                    var csgd = FindFieldData(body, "CSGD");
                    // Combat style group values are changed only in an existing CSGD of 12 or more
                    // bytes: offensive at 0, defensive at 4, group offensive at 8. The flags in
                    // DATA are written regardless.
                    if (csgd != null && csgd.Length >= 12) {
                        var d = (byte[])csgd.Clone();
                        if (e.CstyOffensive != null) PutF32(d, 0, (float)e.CstyOffensive);
                        if (e.CstyDefensive != null) PutF32(d, 4, (float)e.CstyDefensive);
                        if (e.CstyGroupOffensive != null) PutF32(d, 8, (float)e.CstyGroupOffensive);
                        replace["CSGD"] = d;
                    }
                }
                if (e.CstyFlags != null) replace["DATA"] = BitConverter.GetBytes((uint)e.CstyFlags);
                break;
            case "PROJ":
                if (e.ProjFlags != null || e.ProjType != null || e.ProjGravity != null || e.ProjSpeed != null || e.ProjRange != null || e.ProjExplosion != null) {
                    var dnam = FindFieldData(body, "DNAM");
                    // Projectile DNAM must hold at least 16 bytes for flags, type, gravity, speed
                    // and range. The explosion FormID at 32 also needs the clone to reach 36
                    // bytes, or it is skipped.
                    if (dnam != null && dnam.Length >= 16) {
                        var d = (byte[])dnam.Clone();
                        if (e.ProjFlags != null) PutU16(d, 0, (ushort)(e.ProjFlags.Value & 0xFFFF));
                        if (e.ProjType != null) PutU16(d, 2, (ushort)(e.ProjType.Value & 0xFFFF));
                        if (e.ProjGravity != null) PutF32(d, 4, (float)e.ProjGravity);
                        if (e.ProjSpeed != null) PutF32(d, 8, (float)e.ProjSpeed);
                        if (e.ProjRange != null) PutF32(d, 12, (float)e.ProjRange);
                        if (TryHex(e.ProjExplosion, out var pe) && d.Length >= 36) PutU32(d, 32, pe);
                        replace["DNAM"] = d;
                    }
                }
                break;
            case "SNDR":
                // Category and output model are FormIDs. The sound-file and notes strings replace
                // ANAM and NNAM with the bytes Zstr returns.
                if (TryHex(e.SndrCategory, out var sndrCat)) replace["GNAM"] = BitConverter.GetBytes(sndrCat);
                if (TryHex(e.SndrOutputModel, out var sndrOm)) replace["ONAM"] = BitConverter.GetBytes(sndrOm);
                if (e.SndrSoundFiles != null) replace["ANAM"] = Zstr(e.SndrSoundFiles);
                if (e.SndrNotes != null) replace["NNAM"] = Zstr(e.SndrNotes);
                break;
            case "LCTN":
                // Parent location goes to PNAM and music to NAM1, each only when its string
                // parses.
                if (TryHex(e.LocParent, out var locParent)) replace["PNAM"] = BitConverter.GetBytes(locParent);
                if (TryHex(e.LocMusic, out var locMusic)) replace["NAM1"] = BitConverter.GetBytes(locMusic);
                break;
            case "GMST": {
                // With no GmstValue the GMST branch ends before reading EDID.
                if (e.GmstValue == null) break;
                // bInstant → uint32 (0/1), iMinPrice → int32, sInvalid → no-op (strings are not editable in-place)
                var edid = ReadZStringField(FindFieldData(body, "EDID") ?? Array.Empty<byte>());
                char prefix = edid.Length > 0 ? char.ToLowerInvariant(edid[0]) : '\0';
                switch (prefix) {
                    // Only "1", "true" and "True" count as true. Any other text, including "TRUE"
                    // or "yes", stores 0.
                    case 'b': replace["DATA"] = BitConverter.GetBytes(e.GmstValue.Trim() is "1" or "true" or "True" ? 1u : 0u); break;
                    case 'i':
                        // Integer, float and unsigned values change DATA only when they parse. Bad
                        // input leaves the old value instead of writing zero.
                        if (int.TryParse(e.GmstValue.Trim(), out int gmstInt)) replace["DATA"] = BitConverter.GetBytes(gmstInt);
                        break;
                    case 'f':
                        // A dot is read as the decimal point; other text, such as the value the
                        // reader shows in the current culture, follows that culture.
                        if (float.TryParse(e.GmstValue.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float gmstFloat)
                            || float.TryParse(e.GmstValue.Trim(), out gmstFloat)) replace["DATA"] = BitConverter.GetBytes(gmstFloat);
                        break;
                    case 'u':
                        // Settings whose IDs start with any other letter, such as strings, fall
                        // out of the switch untouched.
                        if (uint.TryParse(e.GmstValue.Trim(), out uint gmstUInt)) replace["DATA"] = BitConverter.GetBytes(gmstUInt);
                        break;
                }
                break;
            }
            case "HDPT":
                // Head part type is written with BitConverter in the size of HdptType's own type.
                // The texture set, color, races and extra parts are FormIDs written only when they
                // parse.
                if (e.HdptType != null) replace["PNAM"] = BitConverter.GetBytes(e.HdptType.Value);
                if (e.HdptTextureSet != null && TryHex(e.HdptTextureSet, out var hdptTex)) replace["TNAM"] = BitConverter.GetBytes(hdptTex);
                if (e.HdptColor != null && TryHex(e.HdptColor, out var hdptCol)) replace["CNAM"] = BitConverter.GetBytes(hdptCol);
                if (e.HdptValidRaces != null && TryHex(e.HdptValidRaces, out var hdptRaces)) replace["RNAM"] = BitConverter.GetBytes(hdptRaces);
                if (e.HdptExtraParts != null && TryHex(e.HdptExtraParts, out var hdptExtra)) replace["HNAM"] = BitConverter.GetBytes(hdptExtra);
                break;
            case "ACTI":
                if (e.ActiFlags != null) {
                    var fnam = FindFieldData(body, "FNAM");
                    var d = fnam != null && fnam.Length >= 2 ? (byte[])fnam.Clone() : new byte[2];
                    PutU16(d, 0, (ushort)(e.ActiFlags.Value & 0xFFFF));
                    replace["FNAM"] = d;
                }
                // Activator references follow the same null-then-parse rule, leaving the old
                // FormID when either check fails.
                if (e.ActiQuest != null && TryHex(e.ActiQuest, out var actiQ)) replace["QSTI"] = BitConverter.GetBytes(actiQ);
                if (e.ActiInteractionKeyword != null && TryHex(e.ActiInteractionKeyword, out var actiKw)) replace["KNAM"] = BitConverter.GetBytes(actiKw);
                if (e.ActiTerminal != null && TryHex(e.ActiTerminal, out var actiT)) replace["NTRM"] = BitConverter.GetBytes(actiT);
                if (e.ActiLoopSound != null && TryHex(e.ActiLoopSound, out var actiS)) replace["SNAM"] = BitConverter.GetBytes(actiS);
                break;
            case "DOOR":
                // Door flags are a single byte clamped to 0–255. Terminal and the open, close and
                // loop sounds are separate FormID fields.
                if (e.DoorFlags != null) replace["FNAM"] = new[] { (byte)Math.Clamp(e.DoorFlags.Value, 0, 255) };
                if (e.DoorTerminal != null && TryHex(e.DoorTerminal, out var doorT)) replace["NTRM"] = BitConverter.GetBytes(doorT);
                if (e.DoorOpenSound != null && TryHex(e.DoorOpenSound, out var doorOpen)) replace["SNAM"] = BitConverter.GetBytes(doorOpen);
                if (e.DoorCloseSound != null && TryHex(e.DoorCloseSound, out var doorClose)) replace["ANAM"] = BitConverter.GetBytes(doorClose);
                if (e.DoorLoopSound != null && TryHex(e.DoorLoopSound, out var doorLoop)) replace["BNAM"] = BitConverter.GetBytes(doorLoop);
                break;
            case "STAT":
                if (TryHex(e.StatMaterial, out var statMat)) {
                    var statDnam = FindFieldData(body, "DNAM");
                    // The material FormID sits at DNAM offset 4. An existing DNAM of 8 or more
                    // bytes is cloned; otherwise a 16-byte zero buffer is made.
                    var dnam = statDnam != null && statDnam.Length >= 8 ? (byte[])statDnam.Clone() : new byte[16];
                    PutU32(dnam, 4, statMat);
                    replace["DNAM"] = dnam;
                }
                break;
            case "TACT":
                // Talking-activator flags replace FNAM as 4 bytes; quest, loop sound and voice are
                // FormIDs set only when they parse.
                if (e.TactFlags != null) replace["FNAM"] = BitConverter.GetBytes((uint)e.TactFlags);
                if (e.TactQuest != null && TryHex(e.TactQuest, out var tactQ)) replace["QSTI"] = BitConverter.GetBytes(tactQ);
                if (e.TactLoopSound != null && TryHex(e.TactLoopSound, out var tactS)) replace["SNAM"] = BitConverter.GetBytes(tactS);
                if (e.TactVoice != null && TryHex(e.TactVoice, out var tactV)) replace["VNAM"] = BitConverter.GetBytes(tactV);
                break;
            case "FLOR":
                if (e.FlorFlags != null) {
                    var fnam = FindFieldData(body, "FNAM");
                    var d = fnam != null && fnam.Length >= 2 ? (byte[])fnam.Clone() : new byte[2];
                    PutU16(d, 0, (ushort)(e.FlorFlags.Value & 0xFFFF));
                    replace["FNAM"] = d;
                }
                if (e.FlorQuest != null && TryHex(e.FlorQuest, out var florQ)) replace["QSTI"] = BitConverter.GetBytes(florQ);
                // Flora's ingredient goes to PFIG and its harvest sound to SNAM.
                if (e.FlorIngredient != null && TryHex(e.FlorIngredient, out var florPfig)) replace["PFIG"] = BitConverter.GetBytes(florPfig);
                if (e.FlorHarvestSound != null && TryHex(e.FlorHarvestSound, out var florS)) replace["SNAM"] = BitConverter.GetBytes(florS);
                break;
            case "KEYM":
            case "INGR":
                if (e.Value != null || e.Weight != null) {
                    var data = FindFieldData(body, "DATA");
                    // Keys and ingredients share the 8-byte value and weight layout and create
                    // DATA when it is missing.
                    var d = data != null && data.Length >= 8 ? (byte[])data.Clone() : new byte[8];
                    if (e.Value != null) PutI32(d, 0, e.Value.Value);
                    if (e.Weight != null) PutF32(d, 4, (float)e.Weight);
                    replace["DATA"] = d;
                }
                break;
            case "CMPO":
                // Scrap item and craft sound are FormIDs written only when they parse.
                if (TryHex(e.CmpoScrapItem, out var cmpoMnam)) replace["MNAM"] = BitConverter.GetBytes(cmpoMnam);
                if (TryHex(e.CmpoCraftSound, out var cmpoCusd)) replace["CUSD"] = BitConverter.GetBytes(cmpoCusd);
                break;
            case "TXST":
                // TX04–TX07 and higher slots are not offered here, so they keep their contents.
                Tex("TX00", e.TxstDiffuse); Tex("TX01", e.TxstNormal); Tex("TX02", e.TxstGlow);
                Tex("TX03", e.TxstHeight); Tex("TX08", e.TxstSpecular);
                break;
        }
        if (e.Keywords != null) {  // edit the record's keyword set (KSIZ+KWDA)
            // Entries TryHex rejects or that parse to 0 are dropped before counting. If three of
            // five strings are valid FormIDs, KSIZ becomes 3 and KWDA holds 12 bytes. An empty
            // list still writes KSIZ 0 and an empty KWDA.
            var kws = e.Keywords.Select(k => TryHex(k, out var v) ? v : 0u).Where(v => v != 0).ToList();
            replace["KSIZ"] = BitConverter.GetBytes((uint)kws.Count);
            var buf = new byte[kws.Count * 4];
            for (int i = 0; i < kws.Count; i++) BitConverter.GetBytes(kws[i]).CopyTo(buf, i * 4);
            replace["KWDA"] = buf;
        }
        // Every single-field edit gathered above, keywords included, is applied here in one pass.
        // The list rebuilds below run on this result, so their work is not undone by this call.
        var patched = PluginWriter.PatchRecordFields(body, replace);
        // repeating lists are rebuilt wholesale: drop every old row and emit the new set
        if (sig == "ARMO" && e.Resistances != null) {
            var resistances = new List<byte[]>();
            foreach (var r in e.Resistances) {
                if (!TryHex(r.Type, out var fid) || fid == 0u) continue;
                var row = new List<byte>();
                row.AddRange(BitConverter.GetBytes(fid));
                row.AddRange(BitConverter.GetBytes((uint)Math.Max(0, r.Value)));
                if (fv >= 152) { row.AddRange(BitConverter.GetBytes(TryHex(r.CurveTable, out var ct) ? ct : 0u)); }
                resistances.Add(row.ToArray());
            }
            // ReplaceRepeatedField is passed every DAMA row at once. An empty Resistances list
            // therefore clears all resistances.
            patched = ReplaceRepeatedField(patched, "DAMA", resistances);
        }
        if (sig == "CONT" && e.Items != null) {
            var items = new List<byte[]>();
            foreach (var it in e.Items) {
                // Rows with an unparsable or zero item FormID are skipped, so they count toward
                // neither the rows nor COCT.
                if (!TryHex(it.Item, out var fid) || fid == 0u) continue;
                var row = new byte[8];  // CNTO row: item FormID + count
                BitConverter.GetBytes(fid).CopyTo(row, 0);
                BitConverter.GetBytes((uint)Math.Max(0, it.Count)).CopyTo(row, 4);
                items.Add(row);
            }
            patched = ReplaceRepeatedField(patched, "CNTO", items);
            // All COED entries are removed by passing an empty list, so the CNTO list written
            // above stands alone.
            patched = ReplaceRepeatedField(patched, "COED", new List<byte[]>());  // drop per-item ownership overrides
            // COCT is set after CNTO is rebuilt and equals the number of rows actually kept, not
            // the number of entries sent.
            patched = PluginWriter.PatchRecordFields(patched, new Dictionary<string, byte[]> { ["COCT"] = BitConverter.GetBytes((uint)items.Count) });
        }
        // Leveled lists are rebuilt by RebuildLeveledEntries only when LeveledEntries is non-null.
        // LVLD and LVLF set earlier are already in patched by then.
        if ((sig == "LVLI" || sig == "LVLN") && e.LeveledEntries != null) patched = RebuildLeveledEntries(patched, e.LeveledEntries);
        if (sig == "FLST" && e.FormListIds != null) {
            // Each valid form-list FormID becomes its own 4-byte LNAM row, in the order given.
            var ids = e.FormListIds.Select(s => TryHex(s, out var v) ? v : 0u).Where(id => id != 0).Select(BitConverter.GetBytes).ToList();
            patched = ReplaceRepeatedField(patched, "LNAM", ids);
        }
        if (sig == "FACT" && e.Relations != null) {
            var rels = new List<byte[]>();
            foreach (var r in e.Relations) {
                // Faction relation rows are 12 bytes: target faction FormID, then Modifier at 4
                // and Reaction at 8.
                if (!TryHex(r.Faction, out var fid) || fid == 0u) continue;
                var row = new byte[12];
                BitConverter.GetBytes(fid).CopyTo(row, 0);
                BitConverter.GetBytes(r.Modifier).CopyTo(row, 4);
                BitConverter.GetBytes(r.Reaction).CopyTo(row, 8);
                rels.Add(row);
            }
            patched = ReplaceRepeatedField(patched, "XNAM", rels);
        }
        if (sig == "SMQN" && e.StoryQuests != null) patched = RebuildStoryQuests(patched, e.StoryQuests);
        if (sig == "OTFT" && e.OutfitItems != null) {
            // Outfit items form one flat INAM array of 4-byte FormIDs, not repeated fields, so
            // PatchRecordFields is used instead of ReplaceRepeatedField.
            var ids = e.OutfitItems.Select(s => TryHex(s, out var v) ? v : 0u).Where(id => id != 0).ToList();
            var inam = new byte[ids.Count * 4];
            for (int i = 0; i < ids.Count; i++) BitConverter.GetBytes(ids[i]).CopyTo(inam, i * 4);
            patched = PluginWriter.PatchRecordFields(patched, new Dictionary<string, byte[]> { ["INAM"] = inam });
        }
        if (sig == "MSWP" && e.MswpSubs != null) {
            // One BNAM/SNAM pair per substitution, written where the first old pair stood.
            var outb = new List<byte>();
            // Writes a field as a 4-byte type from the caller, a 16-bit length, then the data. The
            // result is the stream EsmReader.ReadFields walks.
            void Emit(uint type, byte[] data) {
                outb.AddRange(BitConverter.GetBytes(type));
                outb.AddRange(BitConverter.GetBytes((ushort)data.Length));
                outb.AddRange(data);
            }
            void EmitSubs() {
                // A pair is written only when both Original and Replacement are non-blank, so
                // half-filled entries are dropped rather than leaving BNAM without SNAM.
                foreach (var s in e.MswpSubs!)
                    if (!string.IsNullOrWhiteSpace(s.Original) && !string.IsNullOrWhiteSpace(s.Replacement)) {
                        Emit(Sig4("BNAM"), Zstr(s.Original));
                        Emit(Sig4("SNAM"), Zstr(s.Replacement));
                    }
            }
            // placed makes the new pairs appear once. They go at the position of the first dropped
            // field, or at the end when nothing was dropped.
            bool placed = false;
            // The old BNAM/SNAM/CNAM rows and any FNAM after the first BNAM are dropped; all else is kept.
            bool seenSub = false;
            foreach (var f in EsmReader.ReadFields(patched)) {
                // drop is computed before seenSub is updated, so an FNAM ahead of the first BNAM
                // is kept while any FNAM after it is removed.
                bool drop = f.Tag == "BNAM" || f.Tag == "SNAM" || f.Tag == "CNAM" || (f.Tag == "FNAM" && seenSub);
                if (f.Tag == "BNAM") seenSub = true;
                if (drop) { if (!placed) { EmitSubs(); placed = true; } continue; }
                Emit(f.Type, f.Data);
            }
            if (!placed) EmitSubs();
            // The rebuilt stream fully replaces patched, so every field not dropped is re-emitted
            // in its old order.
            patched = outb.ToArray();
        }
        if (sig == "MUSC" && e.MuscTracks != null) {
            // A music type is a flat list of track FormIDs under TNAM — rebuild the whole list.
            var ids = e.MuscTracks.Select(s => TryHex(s, out var v) ? v : 0u).Where(id => id != 0).ToList();
            // An empty track list still writes an empty TNAM, clearing all tracks.
            var data = new byte[ids.Count * 4];
            for (int i = 0; i < ids.Count; i++) BitConverter.GetBytes(ids[i]).CopyTo(data, i * 4);
            patched = PluginWriter.PatchRecordFields(patched, new Dictionary<string, byte[]> { ["TNAM"] = data });
        }
        if (sig == "IDLM" && e.IdleAnims != null) {
            // an idle marker holds its animation clips as a FormID array (IDLA) with a count byte (IDLC)
            var ids = e.IdleAnims.Select(s => TryHex(s, out var v) ? v : 0u).Where(id => id != 0).ToList();
            var data = new byte[ids.Count * 4];
            for (int i = 0; i < ids.Count; i++) BitConverter.GetBytes(ids[i]).CopyTo(data, i * 4);
            // IDLC is capped at 255. With 300 valid animations, IDLA holds 1200 bytes while IDLC
            // reads 255.
            patched = PluginWriter.PatchRecordFields(patched, new Dictionary<string, byte[]> { ["IDLA"] = data, ["IDLC"] = new[] { (byte)Math.Min(ids.Count, 255) } });
        }
        // Returns the result of the last rebuild that ran. When only the switch edits applied, it
        // is the output of the first PatchRecordFields call.
        return patched;
    }
}
