/*
 * Reads one selected plugin record into an anonymous object for the frontend, and writes edited
 * text fields back into a record body. LoadObject looks up the node and reads its raw body. It
 * decodes the keywords, name and description that all types share, then switches on the
 * four-character tag to a per-type reader. Those readers pull values from fixed offsets inside
 * sub-record fields, check bounds, and fall back to zero or empty defaults. FormIDs are shown as
 * eight-digit hex together with the editor id from the resolve delegate. On the write side,
 * ApplyLocalizedText encodes each edited string, flushes the string banks, then patches single
 * fields, replaces repeated ITXT fields and rebuilds terminal sections through RebuildTermText.
 */
using System.Buffers.Binary;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge;

/// <summary>
/// Server76's C# IBridgeApi: bridge functions needed by the frontend.
/// </summary>
public partial class CreationKitApi : IBridgeApi
{
    /// <summary>
    /// Returns either an object carrying only an Error message or the combined view of the record.
    /// Tags with no case in the switch still get the common fields, but their Typed part is null.
    /// </summary>
    public object LoadObject(int nodeId)
    {
        var esm = Esm();
        // Both failure paths return an Error object instead of throwing, so the frontend must
        // check for Error before reading other members.
        if (!esm.TryGetRecordNode(nodeId, out var n) || !ObjectEditSigs.Contains(n.Tag))
            return new { Error = "Select a Weapon / Armor / Ammo / Aid / Misc / Object-Mod record first." };
        byte[] body;
        // A failure while reading the body is turned into an Error object that carries the
        // exception message.
        try { body = n.GetData(); } catch (Exception ex) { return new { Error = "Failed to read the record: " + ex.Message }; }
        // Each keyword FormID is formatted as eight uppercase hex digits, so 0x1F3A2 becomes
        // "0001F3A2", and is paired with its editor id from Resolve.
        var keywords = DecodeKeywords(body).Select(f => new { FormId = f.ToString("X8"), EditorId = Resolve(esm, f) }).ToList();
        // Readers whose layout shifts between form versions get n.FormVersion, and readers that
        // decode strings get PluginLocalized. LVLN reuses the LVLI reader. KEYM and INGR share the
        // value/weight reader. SMEN passes true so that its event type is read. RACE only returns
        // a note.
        object? detail = n.Tag switch
        {
            "WEAP" => LoadWeap(body, n.FormVersion, f => Resolve(esm, f)),
            "ARMO" => LoadArmo(body, n.FormVersion, f => Resolve(esm, f)),
            "AMMO" => LoadAmmo(body),
            "ALCH" => LoadAlch(body, f => Resolve(esm, f)),
            "MISC" => LoadMisc(body),
            "OMOD" => LoadOmod(n, body, f => Resolve(esm, f)),
            "CONT" => LoadCont(body, f => Resolve(esm, f)),
            "LVLI" => LoadLvli(body, f => Resolve(esm, f)),
            "LVLN" => LoadLvli(body, f => Resolve(esm, f)),
            "COBJ" => LoadCobj(body, n.FormVersion, f => Resolve(esm, f)),
            "PACK" => LoadPack(body, f => Resolve(esm, f)),
            "FLST" => LoadFlst(body, f => Resolve(esm, f)),
            "GLOB" => LoadGlob(body),
            "FACT" => LoadFact(body, f => Resolve(esm, f)),
            "SMQN" => LoadSmqn(body, f => Resolve(esm, f)),
            "SMEN" => LoadStoryNode(body, f => Resolve(esm, f), true),
            "SMBN" => LoadStoryNode(body, f => Resolve(esm, f), false),
            "KYWD" => LoadKywd(body),
            "OTFT" => LoadOtft(body, f => Resolve(esm, f)),
            "MESG" => LoadMesg(body, n.PluginLocalized),
            "PERK" => LoadPerk(body),
            "BOOK" => LoadBook(body, n.PluginLocalized, f => Resolve(esm, f)),
            "NOTE" => LoadNote(body, f => Resolve(esm, f)),
            "TERM" => LoadTerm(body, n.PluginLocalized, f => Resolve(esm, f)),
            "ENCH" => LoadEnch(body),
            "SPEL" => LoadSpel(body, f => Resolve(esm, f)),
            "MGEF" => LoadMgef(body, n.PluginLocalized),
            "LIGH" => LoadLigh(body),
            "IDLM" => LoadIdlm(body, f => Resolve(esm, f)),
            "FURN" => LoadFurn(body, n.PluginLocalized, f => Resolve(esm, f)),
            "EXPL" => LoadExpl(body, n.FormVersion, f => Resolve(esm, f)),
            "HAZD" => LoadHazd(body, f => Resolve(esm, f)),
            "SOUN" => LoadSoun(body, f => Resolve(esm, f)),
            "MUSC" => LoadMusc(body, f => Resolve(esm, f)),
            "LCRT" => LoadLcrt(body),
            "CSTY" => LoadCsty(body),
            "PROJ" => LoadProj(body, f => Resolve(esm, f)),
            "SNDR" => LoadSndr(body, f => Resolve(esm, f)),
            "LCTN" => LoadLctn(body, f => Resolve(esm, f)),
            "GMST" => LoadGmst(n.EditorId, body, n.PluginLocalized),
            "HDPT" => LoadHdpt(body, f => Resolve(esm, f)),
            "RACE" => new { Note = "Name / Description / keywords are editable; RACE's body/bone/skin data is read-first." },
            "ACTI" => LoadActi(body, f => Resolve(esm, f)),
            "DOOR" => LoadDoor(body, f => Resolve(esm, f)),
            "STAT" => LoadStat(body, f => Resolve(esm, f)),
            "TACT" => LoadTact(body, f => Resolve(esm, f)),
            "FLOR" => LoadFlor(body, f => Resolve(esm, f)),
            "KEYM" => LoadValueWeight(body),
            "INGR" => LoadValueWeight(body),
            "CMPO" => LoadCmpo(body, f => Resolve(esm, f)),
            "TXST" => LoadTxst(body),
            "MSWP" => LoadMswp(body),
            _ => null,
        };
        // Id falls back to the hex FormID when the record has no editor id, while EditorId falls
        // back to an empty string. Name and Description are read here for every type, so the
        // per-type readers leave them out.
        return new
        {
            NodeId = nodeId,
            Signature = n.Tag,
            Id = n.EditorId ?? n.FormId.ToString("X8"),
            EditorId = n.EditorId ?? "",
            FormId = n.FormId.ToString("X8"),
            Localized = n.PluginLocalized,
            Name = ReadLString(body, "FULL", n.PluginLocalized),
            Description = ReadLString(body, "DESC", n.PluginLocalized),
            Keywords = keywords,
            HeaderFlags = (long)n.Flags,
            Typed = detail,
        };
    }

    // ---- shared small helpers ----------------------------------------------------------------
    // Read a top-level string field (Name="FULL", Description="DESC"); null ⇒ absent.
    /// <summary>Reads a top-level string field (e.g. <c>FULL</c>/<c>DESC</c>) for the show-page fields grid; null when absent.</summary>
    private static string? ReadLString(byte[] body, string tag, bool localized)
    {
        // A null here means the field is absent, and only this case returns null.
        var d = FindFieldData(body, tag);
        if (d == null)
        {
            return null;
        }
        // When the data is shorter than 4 bytes or the id does not resolve, the result is ""
        // rather than null, which keeps "absent" distinct from "empty".
        if (localized)
        {
            // A localized string is a 4-byte ID in the plugin's own .strings files.
            return d.Length < 4 ? "" : EsmLocalization.Resolve(BitConverter.ToUInt32(d, 0)) ?? "";
        }
        // Inline text ends at the first NUL byte. For example, the bytes 'A','B',0,'C' decode to
        // "AB". Without a NUL, the whole field is decoded.
        var nul = Array.IndexOf(d, (byte)0);
        return System.Text.Encoding.UTF8.GetString(d, 0, nul < 0 ? d.Length : nul);
    }
    // Write the edited string fields into the record; for a localized plugin the texts go to its .strings banks
    // (the written filenames are added to `wrote`).
    private static byte[] ApplyLocalizedText(byte[] body, bool localized, ObjectEditDto e, string dir, string? activeFile, List<string>? wrote)
    {
        // When no text field was edited, the body is returned unchanged and no string bank is
        // opened or written.
        if (e.Name == null && e.Description == null && e.ButtonTexts == null && e.Header == null && e.Welcome == null && e.BookText == null && e.MgefDescription == null && e.FurnActivateText == null && e.GmstString == null && e.BodyPages == null && e.MenuItems == null)
        {
            return body;
        }
        // Holds the fields that occur once and are overwritten in place, keyed by their exact
        // four-character tag.
        var kv = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        List<byte[]>? buttonData = null;
        List<byte[]>? bodyData = null; List<(byte[] Itxt, byte[] Rnam, byte Anam, ushort Itid, uint Tnam)>? menuData = null;
        // String banks are opened only for a localized plugin, with the language fixed to "en".
        // Each MustStr call below adds one string and stores its returned id.
        var ps = localized ? new PluginStrings(dir, activeFile, "en") : null;
        // A localized plugin stores the new string id from the named bank; any other plugin keeps
        // the text inline, NUL-terminated.
        byte[] MustStr(string type, string t) => ps != null ? BitConverter.GetBytes(ps.Add(type, t)) : System.Text.Encoding.UTF8.GetBytes((t ?? "") + "\0");
        // The bank passed to MustStr is fixed per field: names, headers, button and menu texts use
        // STRINGS, longer texts use DLSTRINGS, and ATTX uses ILSTRINGS.
        if (e.Name != null)
        {
            kv["FULL"] = MustStr("STRINGS", e.Name);
        }
        if (e.Description != null)
        {
            kv["DESC"] = MustStr("DLSTRINGS", e.Description);
        }
        if (e.Header != null)
        {
            kv["NAM0"] = MustStr("STRINGS", e.Header);  // MESG's header
        }
        if (e.Welcome != null)
        {
            kv["WNAM"] = MustStr("STRINGS", e.Welcome);
        }
        if (e.BookText != null)
        {
            kv["CNAM"] = MustStr("DLSTRINGS", e.BookText);  // BOOK's body text
        }
        if (e.MgefDescription != null)
        {
            kv["DNAM"] = MustStr("DLSTRINGS", e.MgefDescription);  // MGEF's description lives in DNAM
        }
        if (e.FurnActivateText != null)
        {
            kv["ATTX"] = MustStr("ILSTRINGS", e.FurnActivateText);  // FURN's activate prompt
        }
        if (e.GmstString != null)
        {
            kv["DATA"] = MustStr("STRINGS", e.GmstString);  // GMST's DATA for a string setting
        }
        // Each button text is encoded the same way as the name and is collected as a whole list
        // for ReplaceRepeatedField.
        if (e.ButtonTexts != null)
        {
            buttonData = e.ButtonTexts.Select(t => MustStr("STRINGS", t)).ToList();  // replaces ALL existing ITXT
        }
        if (e.BodyPages != null)
        {
            bodyData = e.BodyPages.Select(t => MustStr("STRINGS", t)).ToList();
        }
        // Type is cast to a byte and ItemId to a ushort, so larger values keep only their low
        // bits. For example, a Type of 300 is stored as 44.
        if (e.MenuItems != null)
        {
            // The sub-menu is a TERM FormID in hex; a blank or unparsable one maps to 0, which
            // later leaves out TNAM.
            menuData = e.MenuItems.Select(m => (MustStr("STRINGS", m.ItemText), MustStr("STRINGS", m.ResponseText), (byte)m.Type, (ushort)m.ItemId, TryHex(m.Submenu, out var sub) ? sub : 0u)).ToList();
        }
        // The string banks are flushed before the record is patched, so the file names reach
        // `wrote` even if a later step throws. With a null `wrote` the banks are still flushed,
        // only the file names go unreported.
        if (ps != null)
        {
            // Flush runs once, after every Add, so every new id is in the written banks before the
            // ids are patched into the record.
            var flushed = ps.Flush();
            wrote?.AddRange(flushed);
        }
        // Single fields are patched first. Repeated ITXT fields are replaced next, and the
        // terminal rebuild runs last on the already patched bytes, so earlier edits carry through.
        var patched = PluginWriter.PatchRecordFields(body, kv);
        if (buttonData != null)
        {
            patched = ReplaceRepeatedField(patched, "ITXT", buttonData);
        }
        if (bodyData != null || menuData != null)
        {
            // Called when either list is given; a null list leaves its section exactly as it was.
            patched = RebuildTermText(patched, bodyData, menuData);
        }
        return patched;
    }
    /// <summary>
    /// Replaces a terminal's BODY pages (BSIZ+BTXT) and/or its Pip-Boy menu (ISIZ + ITXT/RNAM/ANAM/ITID/TNAM),
    /// each as one unit. null list ⇒ leave that portion untouched. Conditions (CTDA) inside a rebuilt
    /// section are dropped with it; every other field is kept as is.
    /// </summary>
    private static byte[] RebuildTermText(byte[] body, List<byte[]>? bodyPages, List<(byte[] Itxt, byte[] Rnam, byte Anam, ushort Itid, uint Tnam)>? menu)
    {
        // Nothing to rebuild, so the same array is returned.
        if (bodyPages == null && menu == null)
        {
            return body;
        }

        // The record is rewritten into a new buffer, one field at a time, as a 4-byte type, a
        // 16-bit length and the data. Each field's data must therefore fit in 65535 bytes.
        var outBytes = new List<byte>();
        void Emit(uint type, byte[] data)
        {
            outBytes.AddRange(BitConverter.GetBytes(type));
            outBytes.AddRange(BitConverter.GetBytes((ushort)data.Length));
            outBytes.AddRange(data);
        }
        // Writes a BSIZ holding the page count, followed by one BTXT per page. For example, three
        // pages give BSIZ=3 and then three BTXT fields.
        void EmitBody()
        {
            Emit(Sig4("BSIZ"), BitConverter.GetBytes((uint)bodyPages!.Count));

            foreach (var p in bodyPages)
            {
                Emit(Sig4("BTXT"), p);
            }
        }
        // Writes an ISIZ holding the item count, then for each item ITXT, RNAM, a 1-byte ANAM and
        // a 2-byte ITID. TNAM is written only when the sub-menu id is not zero.
        void EmitMenu()
        {
            Emit(Sig4("ISIZ"), BitConverter.GetBytes((uint)menu!.Count));

            foreach (var m in menu)
            {
                Emit(Sig4("ITXT"), m.Itxt);
                Emit(Sig4("RNAM"), m.Rnam);
                Emit(Sig4("ANAM"), [m.Anam]);
                Emit(Sig4("ITID"), BitConverter.GetBytes(m.Itid));
                if (m.Tnam != 0)
                {
                    Emit(Sig4("TNAM"), BitConverter.GetBytes(m.Tnam));
                }
            }
        }
        // These flags make each rebuilt block appear once, at the position of the first old field
        // of its section, while the rest of that section's old fields are dropped. For example,
        // with EDID, BSIZ, BTXT, CTDA, ISIZ and two new pages: EDID is copied, BSIZ triggers
        // BSIZ=2 plus two BTXT, the old BTXT and the CTDA are dropped, and the menu is copied.
        var writtenBody = false;
        var writtenMenu = false;
        // Records the section of the last field that was not a CTDA, so a following condition
        // knows which section it belongs to.
        var section = 0; // 0 other, 1 body, 2 menu
        // A null body is read as empty, so only the appended blocks below are written.
        foreach (var f in EsmReader.ReadFields(body ?? []))
        {
            if (TermBodyTags.Contains(f.Tag))
            {
                section = 1;
                if (bodyPages != null)
                {
                    // First BSIZ/BTXT of the body — emit the whole rebuilt block once.
                    if (!writtenBody)
                    {
                        EmitBody();
                        writtenBody = true;
                    }
                }
                else
                {
                    // When the body is not being rebuilt, its fields are copied unchanged.
                    Emit(f.Type, f.Data);
                }
            }
            else if (TermMenuTags.Contains(f.Tag))
            {
                section = 2;
                if (menu != null)
                {
                    if (!writtenMenu)
                    {
                        EmitMenu();
                        writtenMenu = true;
                    }
                }
                else
                {
                    Emit(f.Type, f.Data);
                }
            }
            else if (f.Tag == "CTDA")
            {
                // Still inside a section being rebuilt — its old conditions go with it.
                if (section == 1 && bodyPages != null || section == 2 && menu != null)
                {
                    continue;
                }

                // Conditions outside any section, or inside a section that is kept, are copied.
                Emit(f.Type, f.Data);
            }
            else
            {
                // Any other field ends the current section, so a CTDA after it is kept.
                section = 0;
                Emit(f.Type, f.Data);
            }
        }
        // A record that had no such section at all — still append whatever the caller asked for.
        if (bodyPages != null && !writtenBody)
        {
            EmitBody();
        }
        if (menu != null && !writtenMenu)
        {
            EmitMenu();
        }
        return outBytes.ToArray();
    }

    // ---- per-record-type detail readers (read-first, best effort) ----
    private static object? LoadWeap(byte[] body, ushort fv, Func<uint, string> resolve)
    {
        // All values below come from DNAM, except the critical data, which comes from CRDT.
        var dnam = FindFieldData(body, "DNAM");
        // DNAM's layout depends on the form version; read at the layout's offsets.
        var L = WeapDnamLayout.ForVersion(fv);
        var crdt = FindFieldData(body, "CRDT");
        // These readers return 0 when DNAM is missing or when an offset is negative or runs past
        // the end, so a layout offset that is out of range simply reads as zero.
        uint U32(int o) => dnam != null && o >= 0 && o + 4 <= dnam.Length ? BitConverter.ToUInt32(dnam, o) : 0u;
        float F32(int o) => dnam != null && o >= 0 && o + 4 <= dnam.Length ? BitConverter.ToSingle(dnam, o) : 0f;
        ushort U16(int o) => dnam != null && o >= 0 && o + 2 <= dnam.Length ? BitConverter.ToUInt16(dnam, o) : (ushort)0;
        uint value = U32(L.Value);
        float weightV = F32(L.Weight);
        ushort dmg = U16(L.BaseDamage);
        float speed = F32(L.Speed);
        float reach = F32(L.Reach);
        float minR = F32(L.MinRange);
        float maxR = F32(L.MaxRange);
        // The flags are widened so that the whole unsigned 32-bit value survives the conversion to
        // long for the frontend.
        ulong flags = U32(L.Flags);
        // CRDT holds a float multiplier at offset 0, a float at offset 4 (returned as CritCharge)
        // and an effect FormID at offset 8. Each value needs its own bytes, so an 8-byte CRDT
        // gives both floats but an empty effect.
        var critMult = crdt != null && crdt.Length >= 4 ? BitConverter.ToSingle(crdt, 0) : 0f;
        var critPct = crdt != null && crdt.Length >= 8 ? BitConverter.ToSingle(crdt, 4) : 0f;
        var critEffect = crdt != null && crdt.Length >= 12 ? BitConverter.ToUInt32(crdt, 8).ToString("X8") : "";
        var critEffectName = crdt != null && crdt.Length >= 12 ? resolve(BitConverter.ToUInt32(crdt, 8)) : "";
        return new { Value = (int)value, Weight = weightV, BaseDamage = (int)dmg, Speed = speed, Reach = reach, MinRange = minR, MaxRange = maxR, WeaponFlags = (long)flags, CritMult = critMult, CritCharge = critPct, CritEffect = critEffect, CritEffectName = critEffectName };
    }
    private static object? LoadArmo(byte[] body, ushort fv, Func<uint, string> resolve)
    {
        var data = FindFieldData(body, "DATA");
        var fnam = FindFieldData(body, "FNAM");
        var dr = new List<object>();
        // Each DAMA of at least 8 bytes becomes one resistance: a type FormID at offset 0 and a
        // value at offset 4, plus a curve-table FormID when 12 bytes are present. Shorter DAMA
        // fields are skipped.
        foreach (var f in EsmReader.ReadFields(body))
        {
            if (f.Tag == "DAMA" && f.Data.Length >= 8)
            {
                dr.Add(new
                {
                    Type = BitConverter.ToUInt32(f.Data, 0).ToString("X8"),
                    TypeName = resolve(BitConverter.ToUInt32(f.Data, 0)),
                    Value = (int)BitConverter.ToUInt32(f.Data, 4),
                    CurveTable = f.Data.Length >= 12 ? BitConverter.ToUInt32(f.Data, 8).ToString("X8") : ""
                });
            }
        }
        // DATA holds an int value at offset 0 and a float weight at offset 4; FNAM holds a 16-bit
        // armor rating at offset 0.
        var value = data != null && data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
        var weight = data != null && data.Length >= 8 ? BitConverter.ToSingle(data, 4) : 0f;
        var armorRating = fnam != null && fnam.Length >= 2 ? BitConverter.ToUInt16(fnam, 0) : 0;
        return new { Value = value, Weight = weight, ArmorRating = armorRating, Resistances = dr };
    }
    private static object? LoadAmmo(byte[] body)
    {
        // Damage is the float at DNAM offset 8, so DNAM needs at least 12 bytes; otherwise damage
        // is 0.
        var data = FindFieldData(body, "DATA");
        var dnam = FindFieldData(body, "DNAM");
        return new
        {
            Value = data != null && data.Length >= 4 ? (int)BitConverter.ToUInt32(data, 0) : 0,
            Weight = data != null && data.Length >= 8 ? BitConverter.ToSingle(data, 4) : 0f,
            Damage = dnam != null && dnam.Length >= 12 ? BitConverter.ToSingle(dnam, 8) : 0f
        };
    }
    private static object? LoadAlch(byte[] body, Func<uint, string> resolve)
    {
        // Here the weight is the float at DATA offset 0. Value, flags and the addiction FormID
        // come from ENIT at offsets 0, 4 and 8.
        var data = FindFieldData(body, "DATA");
        var enit = FindFieldData(body, "ENIT");
        return new
        {
            Weight = data != null && data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f,
            Value = enit != null && enit.Length >= 4 ? BitConverter.ToInt32(enit, 0) : 0,
            AidFlags = enit != null && enit.Length >= 8 ? BitConverter.ToUInt32(enit, 4) : 0L,
            Addiction = enit != null && enit.Length >= 12 ? BitConverter.ToUInt32(enit, 8).ToString("X8") : "",
            AddictionName = enit != null && enit.Length >= 12 ? resolve(BitConverter.ToUInt32(enit, 8)) : "",
        };
    }
    private static object? LoadMisc(byte[] body)
    {
        // Value is an int at offset 0 and weight a float at offset 4, each defaulting to 0 when
        // DATA is too short.
        var data = FindFieldData(body, "DATA");
        return new
        {
            Value = data != null && data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
            Weight = data != null && data.Length >= 8 ? BitConverter.ToSingle(data, 4) : 0f
        };
    }

    private static object? LoadCont(byte[] body, Func<uint, string> resolve)
    {
        // Returns "" for a missing, short or zero sound FormID, while SndName still passes that 0
        // to resolve.
        static string Snd(byte[]? body, string tag)
        {
            var d = FindFieldData(body, tag);
            var f = d != null && d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0u;
            return f != 0 ? f.ToString("X8") : "";
        }
        string SndName(byte[]? body, string tag)
        {
            var d = FindFieldData(body, tag);
            var f = d != null && d.Length >= 4 ? BitConverter.ToUInt32(d, 0) : 0u;
            return resolve(f);
        }
        var data = FindFieldData(body, "DATA");
        // CONT DATA = flags (byte) + weight (float32)
        var weight = data != null && data.Length >= 5 ? BitConverter.ToSingle(data, 1) : 0f;
        var items = new List<object>();
        foreach (var f in EsmReader.ReadFields(body))
        {
            // Each CNTO of at least 8 bytes is one item: a FormID at offset 0 and a count at
            // offset 4.
            if (f.Tag == "CNTO" && f.Data.Length >= 8)
            {
                items.Add(new
                {
                    Item = BitConverter.ToUInt32(f.Data, 0).ToString("X8"),
                    ItemName = resolve(BitConverter.ToUInt32(f.Data, 0)),
                    Count = (int)BitConverter.ToUInt32(f.Data, 4)
                });
            }
        }
        var modl = FindFieldData(body, "MODL");
        // The model path is read as ASCII with trailing NUL bytes trimmed; a missing MODL gives
        // "".
        var modelPath = modl != null ? System.Text.Encoding.ASCII.GetString(modl).TrimEnd('\0') : "";
        // VMAD (script attachment) is a raw sub-record — read-first indicator only, never decoded here.
        var vmad = FindFieldData(body, "VMAD");
        return new
        {
            Weight = weight,
            Items = items,
            OpenSound = Snd(body, "SNAM"), OpenSoundName = SndName(body, "SNAM"),
            CloseSound = Snd(body, "QNAM"), CloseSoundName = SndName(body, "QNAM"),
            TakeAllSound = Snd(body, "TNAM"), TakeAllSoundName = SndName(body, "TNAM"),
            Model = modelPath,
            HasScripts = vmad != null
        };
    }
    // LVLI (leveled item) and LVLN (leveled NPC) share a layout: LVLD (chance none), LVLF (flags) and LVLO
    // entries. A 12-byte LVLO holds level (u16@0), reference (u32@4), count (u16@8) and chance none (byte@10);
    // a shorter one is read as a bare reference with level 1, count 1, chance 0.
    private static object? LoadLvli(byte[] body, Func<uint, string> resolve)
    {
        var lvld = FindFieldData(body, "LVLD");
        var lvlf = FindFieldData(body, "LVLF");
        var entries = new List<object>();
        foreach (var f in EsmReader.ReadFields(body))
        {
            if (f.Tag != "LVLO")
            {
                continue;
            }

            var d = f.Data;
            uint reference;
            int lvl, count, chance;
            if (d.Length >= 12)
            {
                lvl = BitConverter.ToUInt16(d, 0);
                reference = BitConverter.ToUInt32(d, 4);
                count = BitConverter.ToUInt16(d, 8);
                chance = d[10];
            }
            else if (d.Length >= 4)
            {
                reference = BitConverter.ToUInt32(d, 0);
                lvl = 1;
                count = 1;
                chance = 0;
            }
            else
            {
                // An LVLO shorter than 4 bytes has no readable reference and is skipped.
                continue;
            }
            entries.Add(new { Reference = reference.ToString("X8"), ReferenceName = resolve(reference), Level = lvl, Count = count, ChanceNone = chance });
        }
        // Only the first byte of LVLD and of LVLF is read.
        return new
        {
            ChanceNone = lvld != null && lvld.Length >= 1 ? lvld[0] : 0,
            LvlFlags = lvlf != null && lvlf.Length >= 1 ? lvlf[0] : 0L,
            Entries = entries
        };
    }
    private static object? LoadCobj(byte[] body, ushort fv, Func<uint, string> resolve)
    {
        // Returns 0 for a missing field or one shorter than 4 bytes; the FormID fields below then
        // show "".
        uint U(string tag)
        {
            var d = FindFieldData(body, tag);
            return d == null || d.Length < 4 ? 0u : BitConverter.ToUInt32(d, 0);
        }
        var createdObj = U("CNAM");
        var wbench = U("BNAM");
        var dnam = FindFieldData(body, "DNAM");
        var intv = FindFieldData(body, "INTV");
        // The created count is the u16 at DNAM offset 4 when DNAM has at least 6 bytes, otherwise
        // the u16 at INTV offset 0, and otherwise 1.
        var createdQty = dnam != null && dnam.Length >= 6 ? BitConverter.ToUInt16(dnam, 4) : (intv != null && intv.Length >= 2 ? BitConverter.ToUInt16(intv, 0) : 1);
        var fvpaStride = fv >= 152 ? 12 : 8; // FVPA entries are 12 bytes from form version 152 on, 8 before
        var comps = new List<object>();
        var fvpa = FindFieldData(body, "FVPA");
        if (fvpa != null)
        {
            // Each step needs only 8 bytes left, for the FormID and the count. For a 20-byte FVPA
            // at stride 12, entries are read at offsets 0 and 12. At stride 8 they are read at 0
            // and 8, and offset 16 stops because 16+8 exceeds 20.
            for (var o = 0; o + 8 <= fvpa.Length; o += fvpaStride)
            {
                var iid = BitConverter.ToUInt32(fvpa, o);
                comps.Add(new { Component = iid.ToString("X8"), ComponentName = resolve(iid), Count = (int)BitConverter.ToUInt32(fvpa, o + 4) });
            }
        }

        // DESC is only checked for presence here.
        var desc = FindFieldData(body, "DESC");
        return new
        {
            CreatedObject = createdObj == 0 ? "" : createdObj.ToString("X8"),
            CreatedObjectName = resolve(createdObj),
            CreatedCount = createdQty,
            WorkbenchKeyword = wbench == 0 ? "" : wbench.ToString("X8"),
            WorkbenchKeywordName = resolve(wbench),
            Components = comps,
            HasDescription = desc != null
        };
    }
    // PACK — AI package. PKDT: flags u32@0, type@4, interrupt override@5, preferred speed@6, interrupt flags u16@8.
    // PSDT: schedule month@0, day@1, hour@3, minute@4, duration i32@8. CNAM = combat style, QNAM = owner quest,
    // PKCU u32@4 = package template. ANAM/PRCB/CTDA are only counted.
    private static object? LoadPack(byte[] body, Func<uint, string> resolve)
    {
        uint U(string tag)
        {
            var d = FindFieldData(body, tag);
            return d == null || d.Length < 4 ? 0u : BitConverter.ToUInt32(d, 0);
        }
        var pkdt = FindFieldData(body, "PKDT");
        var psdt = FindFieldData(body, "PSDT");
        var pkcu = FindFieldData(body, "PKCU");
        var combatStyle = U("CNAM");
        var ownerQuest = U("QNAM");
        var anam = 0;
        var prcb = 0;
        var ctda = 0;
        // A single pass counts the ANAM, PRCB and CTDA fields.
        foreach (var f in EsmReader.ReadFields(body))
        {
            if (f.Tag == "ANAM")
            {
                anam++;
            }
            else if (f.Tag == "PRCB")
            {
                prcb++;
            }
            else if (f.Tag == "CTDA")
            {
                ctda++;
            }
        }

        // The template FormID needs 8 bytes, because it sits at offset 4.
        var template = pkcu != null && pkcu.Length >= 8 ? BitConverter.ToUInt32(pkcu, 4) : 0u;
        return new
        {
            PackageFlags = pkdt != null && pkdt.Length >= 4 ? BitConverter.ToUInt32(pkdt, 0) : 0L,
            PackageType = pkdt != null && pkdt.Length >= 5 ? pkdt[4] : 0,
            InterruptOverride = pkdt != null && pkdt.Length >= 6 ? pkdt[5] : 0,
            PreferredSpeed = pkdt != null && pkdt.Length >= 7 ? pkdt[6] : 0,
            InterruptFlags = pkdt != null && pkdt.Length >= 10 ? BitConverter.ToUInt16(pkdt, 8) : 0L,
            CombatStyle = combatStyle == 0 ? "" : combatStyle.ToString("X8"),
            CombatStyleName = resolve(combatStyle),
            OwnerQuest = ownerQuest == 0 ? "" : ownerQuest.ToString("X8"),
            OwnerQuestName = resolve(ownerQuest),
            SchedMonth = psdt != null && psdt.Length >= 1 ? (sbyte)psdt[0] : -1,
            SchedDay = psdt != null && psdt.Length >= 2 ? (sbyte)psdt[1] : -1,
            SchedHour = psdt != null && psdt.Length >= 4 ? (sbyte)psdt[3] : -1,
            SchedMinute = psdt != null && psdt.Length >= 5 ? (sbyte)psdt[4] : -1,
            SchedDuration = psdt != null && psdt.Length >= 12 ? BitConverter.ToInt32(psdt, 8) : 0,
            Template = template == 0 ? "" : template.ToString("X8"),
            TemplateName = resolve(template),
            DataInputCount = anam,
            BranchCount = prcb,
            ConditionCount = ctda,
            HasSchedule = psdt != null
        };
    }
    // FLST — Form list: LNAM (repeating) each = a formId reference.
    private static object? LoadFlst(byte[] body, Func<uint, string> resolve)
    {
        var items = new List<object>();
        foreach (var f in EsmReader.ReadFields(body))
        {
            // LNAM fields shorter than 4 bytes are skipped.
            if (f.Tag == "LNAM" && f.Data.Length >= 4)
            {
                var fid = BitConverter.ToUInt32(f.Data, 0);
                items.Add(new { FormId = fid.ToString("X8"), EditorId = resolve(fid) });
            }
        }

        return new { FormIds = items };
    }
    // GLOB — Global variable: FNAM (type char) + FLTV (float32).
    private static object? LoadGlob(byte[] body)
    {
        var fnam = FindFieldData(body, "FNAM");
        var fltv = FindFieldData(body, "FLTV");
        // A missing FNAM is reported as type 'f', and a missing FLTV as value 0.
        var typeChar = fnam != null && fnam.Length >= 1 ? fnam[0] : (byte)'f';
        return new { GlobalType = ((char)typeChar).ToString(), GlobalValue = fltv != null && fltv.Length >= 4 ? BitConverter.ToSingle(fltv, 0) : 0f };
    }
    // FACT — Faction: DATA (u32 flags) + XNAM (repeating: u32 faction, i32 modifier, i32 reaction).
    private static object? LoadFact(byte[] body, Func<uint, string> resolve)
    {
        var data = FindFieldData(body, "DATA");
        var relations = new List<object>();
        foreach (var f in EsmReader.ReadFields(body))
        {
            // XNAM fields shorter than 12 bytes are skipped.
            if (f.Tag == "XNAM" && f.Data.Length >= 12)
            {
                var other = BitConverter.ToUInt32(f.Data, 0);
                relations.Add(new { Faction = other.ToString("X8"), FactionName = resolve(other), Modifier = BitConverter.ToInt32(f.Data, 4), Reaction = BitConverter.ToInt32(f.Data, 8) });
            }
        }

        return new { FactionFlags = data != null && data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0L, Relations = relations };
    }
    // SMQN — story manager quest node: PNAM (u32 parent), DNAM (u16 node flags + u16 quest flags),
    // XNAM (max concurrent), MNAM (number to run), plus repeating NNAM (quest) each followed by
    // FNAM (flags) and UNAM (priority).
    private static object? LoadSmqn(byte[] body, Func<uint, string> resolve)
    {
        uint U(string tag)
        {
            var d = FindFieldData(body, tag);
            return d == null || d.Length < 4 ? 0u : BitConverter.ToUInt32(d, 0);
        }
        var dnam = FindFieldData(body, "DNAM");
        var parent = U("PNAM");
        var quests = new List<object>();
        // These hold the quest currently being assembled from NNAM and the FNAM and UNAM that
        // follow it.
        uint curQuest = 0;
        long curFlags = 0;
        var curPriority = 0;
        // Commits the pending quest and resets the state. A zero quest is not added, so FNAM or
        // UNAM before any NNAM are ignored.
        void Flush()
        {
            if (curQuest != 0)
            {
                quests.Add(new { Quest = curQuest.ToString("X8"), QuestName = resolve(curQuest), Flags = curFlags, Priority = curPriority });
            }

            curQuest = 0;
            curFlags = 0;
            curPriority = 0;
        }
        foreach (var f in EsmReader.ReadFields(body))
        {
            switch (f.Tag)
            {
                case "NNAM":
                    // A new NNAM first commits the previous quest with the flags and priority
                    // collected for it.
                    Flush();
                    if (f.Data.Length >= 4)
                    {
                        curQuest = BitConverter.ToUInt32(f.Data, 0);
                    }

                    break;
                case "FNAM":
                    if (curQuest != 0 && f.Data.Length >= 4)
                    {
                        curFlags = BitConverter.ToUInt32(f.Data, 0);
                    }

                    break;
                case "UNAM":
                    if (curQuest != 0 && f.Data.Length >= 4)
                    {
                        curPriority = (int)BitConverter.ToUInt32(f.Data, 0);
                    }

                    break;
            }
        }

        // The last quest has no following NNAM to commit it, so it is committed here.
        Flush();
        return new
        {
            StoryParent = parent == 0 ? "" : parent.ToString("X8"),
            StoryParentName = resolve(parent),
            StoryNodeFlags = dnam != null && dnam.Length >= 2 ? BitConverter.ToUInt16(dnam, 0) : 0L,
            StoryQuestFlags = dnam != null && dnam.Length >= 4 ? BitConverter.ToUInt16(dnam, 2) : 0L,
            MaxConcurrent = (int)U("XNAM"),
            NumToRun = (int)U("MNAM"),
            Quests = quests,
            ConditionCount = EsmReader.ReadFields(body).Count(f => f.Tag == "CTDA")
        };
    }
    // SMEN/SMBN — story manager event/branch node: PNAM (u32 parent), SNAM (u32 previous sibling),
    // DNAM (u32 flags), XNAM (u32 max concurrent), ENAM (4-char event type, event nodes only).
    private static object? LoadStoryNode(byte[] body, Func<uint, string> resolve, bool hasType)
    {
        uint U(string tag)
        {
            var d = FindFieldData(body, tag);
            return d == null || d.Length < 4 ? 0u : BitConverter.ToUInt32(d, 0);
        }
        var parent = U("PNAM");
        // The SNAM value is returned as StorySibling.
        var signal = U("SNAM");
        var enam = FindFieldData(body, "ENAM");
        return new
        {
            StoryParent = parent == 0 ? "" : parent.ToString("X8"),
            StoryParentName = resolve(parent),
            StorySibling = signal == 0 ? "" : signal.ToString("X8"),
            StorySiblingName = resolve(signal),
            StoryNodeFlags = (long)U("DNAM"),
            MaxConcurrent = (int)U("XNAM"),
            EventType = hasType && enam != null && enam.Length >= 4 ? new string([(char)enam[0], (char)enam[1], (char)enam[2], (char)enam[3]]) : null,
            ConditionCount = EsmReader.ReadFields(body).Count(f => f.Tag == "CTDA")
        };
    }
}
