/*
 * Reads and rewrites a record's condition (CTDA) fields, and decodes the subfields of many record
 * signatures into anonymous objects for the editor UI. RecordConditions and SetRecordConditions
 * work as a pair. The first reports each condition with an index, plus an Editable flag. The
 * second rebuilds the CTDA list and the CITC count into a new body, writes it as an override
 * record into the save-target plugin, and verifies the written file. The static Load* methods take
 * a raw record body, look up subfields by tag with FindFieldData or EsmReader.ReadFields, and fall
 * back to zero or an empty string when a field is absent or too short. Form IDs come out as eight
 * hex digits with a name from the caller's resolve callback, and zero IDs show as an empty string.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using Raylib_cs;
using Server76.Common;
using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge;

public partial class CreationKitApi : IBridgeApi
{
    /// <summary>
    /// Decodes every CTDA subfield of the selected record into a plain object list. A missing
    /// record or an unreadable body is reported as an Error object rather than thrown. Editable
    /// tells the caller whether SetRecordConditions will accept this record's signature.
    /// </summary>
    public object RecordConditions(int nodeId)
    {
        if (!Esm().TryGetRecordNode(nodeId, out EsmNode node))
            return new { Error = "Select a record first." };

        byte[] body;
        try
        {
            // GetData can throw on a body it cannot read. Its message is passed back to the caller
            // as the Error text.
            body = node.GetData();
        }
        catch (Exception ex)
        {
            return new { Error = ex.Message };
        }

        var conditions = new List<object>();
        // The index counts only the CTDA fields that are decoded. A field shorter than 32 bytes is
        // skipped and does not use up an index number.
        int index = 0;
        foreach (EsmField field in EsmReader.ReadFields(body))
        {
            // Every fixed offset read below must fit inside the buffer. The largest is the 4-byte
            // RunOn value at offset 20, so the 32-byte minimum keeps all the reads in bounds.
            if (field.Tag == "CTDA" && field.Data.Length >= 32)
            {
                // Layout as read here: byte 0 is the type, offset 4 is the float comparison value,
                // offset 8 is the 16-bit function, offset 12 is Param1 and offset 20 is RunOn.
                // Param1 is sent as eight hex digits, which is the form SetRecordConditions parses
                // back through TryHex.
                conditions.Add(new
                {
                    Index = index++,
                    Type = (int)field.Data[0],
                    Function = BitConverter.ToUInt16(field.Data, 8),
                    Comparison = BitConverter.ToSingle(field.Data, 4),
                    Param1 = BitConverter.ToUInt32(field.Data, 12).ToString("X8"),
                    RunOn = BitConverter.ToInt32(field.Data, 20),
                });
            }
        }
        // Signature lets the caller show the record type. Conditions may be empty when the record
        // has no CTDA fields.
        return new { Signature = node.Tag, Editable = ConditionEditSigs.Contains(node.Tag), Conditions = conditions };
    }

    /// <summary>
    /// Replaces the whole condition list of a record with the given list and saves the result as an
    /// override record. Passing an empty or null list removes all CTDA fields and sets CITC to 0.
    /// </summary>
    public object SetRecordConditions(int nodeId, List<ConditionDto> conditions)
    {
        // The same ConditionEditSigs set that drives RecordConditions' Editable flag gates the
        // write here. A missing node and a disallowed signature both give the same message.
        if (!Esm().TryGetRecordNode(nodeId, out EsmNode node) || !ConditionEditSigs.Contains(node.Tag))
            return new { Error = "This record type's conditions aren't editable." };

        byte[] body;
        try
        {
            body = node.GetData();
        }
        catch (Exception ex)
        {
            return new { Error = ex.Message };
        }

        // The save target is resolved before any bytes are built. A configuration or path problem
        // therefore returns early without building anything.
        var (config, pluginPath, error) = ResolveSaveTarget(false, null);
        if (error != null)
            return new { Error = error };

        var built = new List<byte[]>();
        // Each DTO becomes one encoded CTDA payload, in list order. A Param1 that TryHex cannot
        // parse is written as 0 instead of failing the whole save.
        foreach (ConditionDto condition in conditions ?? new List<ConditionDto>())
        {
            built.Add(PluginWriter.BuildCondition(new PluginWriter.Condition
            {
                Type = (byte)condition.Type,
                Function = (ushort)condition.Function,
                ComparisonValue = condition.Comparison,
                Param1 = TryHex(condition.Param1, out uint param1) ? param1 : 0u,
                RunOn = condition.RunOn,
            }));
        }

        // The CTDA fields are swapped for the freshly built ones first. The CITC count is then
        // patched to built.Count, so the count matches the number of conditions actually written.
        // For example, three DTOs give three CTDA fields and a CITC of 3.
        byte[] newBody = ReplaceRepeatedField(body, "CTDA", built);
        newBody = PluginWriter.PatchRecordFields(newBody, new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["CITC"] = BitConverter.GetBytes((uint)built.Count),
        });

        // The writer is created with the record's own form version and localized flag, so the
        // override body is stored in the format its source record used.
        PluginWriter writer = NewObjectWriter(config, pluginPath, node.FormVersion, node.PluginLocalized);
        writer.OverrideRecords.Add(new PluginWriter.OverrideRecord { Signature = node.Tag, FormId = node.FormId, Body = newBody });

        // BuildAndWrite reports failure through ok and message instead of throwing. Only a
        // successful write reaches the verification step below.
        var (ok, path, bytes, message) = BuildAndWrite(writer, config, pluginPath);
        if (!ok)
            return new { Error = message };

        // Verify re-reads the file just written from disk and checks the record by signature and
        // FormId. It reflects what landed in the file, not the in-memory body.
        return new
        {
            Ok = true,
            Path = path,
            Bytes = bytes,
            Count = built.Count,
            Verify = VerifyObjectRoundTrip(File.ReadAllBytes(path), node.Tag, node.FormId),
            Status = $"Wrote {built.Count} condition(s) to {node.Tag} {node.FormId:X8}.",
        };
    }

    /// <summary>
    /// Rebuilds a record body so that its story-quest fields are replaced by one block made from
    /// the given quests. Every other field keeps its original tag bytes, data and order.
    /// </summary>
    private static byte[] RebuildStoryQuests(byte[] body, IList<StoryQuestDto> quests)
    {
        var outb = new List<byte>();

        // Writes one subfield as a 4-byte type, a 2-byte little-endian length and then the
        // payload. Callers pass the type as a uint, so original tags are copied exactly.
        void Emit(uint type, byte[] data)
        {
            outb.AddRange(BitConverter.GetBytes(type));
            outb.AddRange(BitConverter.GetBytes((ushort)data.Length));
            outb.AddRange(data);
        }

        // The block is a QNAM count followed by one NNAM, FNAM, RNAM and UNAM group per quest. The
        // QNAM count is computed after filtering, so it always equals the number of groups
        // emitted.
        void EmitBlock()
        {
            // Entries whose Quest text does not parse as hex, or parses to zero, are dropped. For
            // example, the IDs "0001A2B3", "" and "0" leave one valid quest and a QNAM count of 1.
            List<StoryQuestDto> valid = quests.Where(q => TryHex(q.Quest, out uint id) && id != 0u).ToList();
            Emit(Sig4("QNAM"), BitConverter.GetBytes((uint)valid.Count));
            foreach (StoryQuestDto quest in valid)
            {
                // The parse already succeeded in the filter above. Repeating it here only recovers
                // the numeric ID.
                TryHex(quest.Quest, out uint questId);
                Emit(Sig4("NNAM"), BitConverter.GetBytes(questId));
                Emit(Sig4("FNAM"), BitConverter.GetBytes((uint)quest.Flags));
                // RNAM is always written as 0.0f. Nothing in the DTO feeds it.
                Emit(Sig4("RNAM"), BitConverter.GetBytes(0f));
                // A negative priority is clamped to 0 before the cast to uint, so -5 is stored as
                // 0 instead of wrapping to a large unsigned value.
                Emit(Sig4("UNAM"), BitConverter.GetBytes((uint)Math.Max(0, quest.Priority)));
            }
        }

        // Tracks whether the replacement block has been written. The block goes in at the position
        // of the first story-quest field, and later story-quest fields are dropped.
        bool emitted = false;
        // A null body is treated as empty. In that case the loop writes nothing and the block is
        // appended at the end below.
        foreach (EsmField field in EsmReader.ReadFields(body ?? Array.Empty<byte>()))
        {
            if (StoryQuestTags.Contains(field.Tag))
            {
                if (!emitted)
                {
                    EmitBlock();
                    emitted = true;
                }
            }
            else
            {
                Emit(field.Type, field.Data);
            }
        }
        // When the original body had no story-quest fields, the block is appended after all the
        // other fields, so it is never omitted.
        if (!emitted)
            EmitBlock();
        return outb.ToArray();
    }

    private static object LoadKywd(byte[] body)
    {
        byte[] color = FindFieldData(body, "CNAM");
        // The first three CNAM bytes become a six-digit hex color, one pair per byte in order. A
        // missing field or one shorter than 3 bytes gives an empty string.
        return new { KeywordColor = color != null && color.Length >= 3 ? $"{color[0]:X2}{color[1]:X2}{color[2]:X2}" : "" };
    }

    /// <summary>
    /// INAM is read as a packed array of 4-byte form IDs. Each one becomes a hex ID plus its
    /// resolved editor ID.
    /// </summary>
    private static object LoadOtft(byte[] body, Func<uint, string> resolve)
    {
        var items = new List<object>();
        byte[] inam = FindFieldData(body, "INAM");
        if (inam != null)
        {
            // Leftover bytes that do not fill a full 4-byte slot are ignored. For example, a
            // 10-byte INAM yields two items.
            for (int offset = 0; offset + 4 <= inam.Length; offset += 4)
            {
                uint id = BitConverter.ToUInt32(inam, offset);
                items.Add(new { FormId = id.ToString("X8"), EditorId = resolve(id) });
            }
        }
        return new { OutfitItems = items };
    }

    /// <summary>
    /// Collects each ITXT field as one button text in body order. DNAM and TNAM give the flags and
    /// the display time.
    /// </summary>
    private static object LoadMesg(byte[] body, bool localized)
    {
        byte[] dnam = FindFieldData(body, "DNAM");
        byte[] tnam = FindFieldData(body, "TNAM");
        var buttons = new List<string>();
        foreach (EsmField field in EsmReader.ReadFields(body))
        {
            if (field.Tag != "ITXT")
                continue;
            string text;
            // In a non-localized plugin ITXT holds inline UTF-8 text with trailing NULs trimmed.
            // In a localized plugin its first 4 bytes are a string ID looked up through
            // EsmLocalization, and a failed lookup gives an empty string.
            if (!localized)
                text = Encoding.UTF8.GetString(field.Data, 0, field.Data.Length).TrimEnd('\0');
            else if (field.Data.Length < 4)
                text = "";
            else
                text = EsmLocalization.Resolve(BitConverter.ToUInt32(field.Data, 0)) ?? "";
            buttons.Add(text);
        }
        // MessageFlags mixes a uint value with the 0L fallback, so the property is typed long.
        // DisplayTime is the same 4 bytes cast to int.
        return new
        {
            MessageFlags = dnam != null && dnam.Length >= 4 ? BitConverter.ToUInt32(dnam, 0) : 0L,
            DisplayTime = tnam != null && tnam.Length >= 4 ? (int)BitConverter.ToUInt32(tnam, 0) : 0,
            ButtonTexts = buttons,
        };
    }

    /// <summary>
    /// Each flag comes from one DATA byte by position: trait at byte 0, level at byte 1, rank count
    /// at byte 2, playable at byte 3 and hidden at byte 4. Any byte past the end of the field reads
    /// as false or 0.
    /// </summary>
    private static object LoadPerk(byte[] body)
    {
        byte[] data = FindFieldData(body, "DATA");
        return new
        {
            PerkTrait = data != null && data.Length >= 1 && data[0] != 0,
            PerkLevel = data == null || data.Length < 2 ? 0 : data[1],
            PerkNumRanks = data == null || data.Length < 3 ? 0 : data[2],
            PerkPlayable = data != null && data.Length >= 4 && data[3] != 0,
            PerkHidden = data != null && data.Length >= 5 && data[4] != 0,
        };
    }

    /// <summary>
    /// Decodes a display string subfield. Null or empty data gives an empty string.
    /// </summary>
    private static string ReadDisplay(byte[] d, bool localized)
    {
        if (d == null || d.Length == 0)
            return "";
        // In a localized plugin only a payload of exactly 4 bytes is treated as a string ID. Any
        // other length falls through to inline decoding.
        if (localized && d.Length == 4)
            return EsmLocalization.Resolve(BitConverter.ToUInt32(d, 0)) ?? "";
        // Inline text ends at the first NUL byte, or at the end of the data if there is none. For
        // example, the bytes "Hi\0x" decode to "Hi".
        int end = Array.IndexOf(d, (byte)0);
        return Encoding.UTF8.GetString(d, 0, end < 0 ? d.Length : end);
    }

    /// <summary>
    /// DATA holds a value at offset 0 and a float weight at offset 4. DNAM holds a type byte, then
    /// a form ID at bytes 1 to 4, so the ID read needs at least 5 bytes.
    /// </summary>
    private static object LoadBook(byte[] body, bool localized, Func<uint, string> resolve)
    {
        byte[] data = FindFieldData(body, "DATA");
        byte[] dnam = FindFieldData(body, "DNAM");
        uint teaches = dnam != null && dnam.Length >= 5 ? BitConverter.ToUInt32(dnam, 1) : 0u;
        return new
        {
            Value = data != null && data.Length >= 4 ? (int)BitConverter.ToUInt32(data, 0) : 0,
            Weight = data != null && data.Length >= 8 ? BitConverter.ToSingle(data, 4) : 0f,
            BookType = dnam == null || dnam.Length < 1 ? 0 : dnam[0],
            Teaches = teaches == 0u ? "" : teaches.ToString("X8"),
            TeachesName = resolve(teaches),
            BookText = ReadDisplay(FindFieldData(body, "CNAM"), localized),
        };
    }

    /// <summary>
    /// SNAM gives an attached form ID and PNAM an ASCII file name with trailing NULs trimmed. DATA
    /// and DNAM follow the same value, weight and type-byte layout as in LoadBook.
    /// </summary>
    private static object LoadNote(byte[] body, Func<uint, string> resolve)
    {
        byte[] data = FindFieldData(body, "DATA");
        byte[] dnam = FindFieldData(body, "DNAM");
        byte[] snam = FindFieldData(body, "SNAM");
        uint attached = snam != null && snam.Length >= 4 ? BitConverter.ToUInt32(snam, 0) : 0u;
        byte[] pnam = FindFieldData(body, "PNAM");
        return new
        {
            Value = data != null && data.Length >= 4 ? (int)BitConverter.ToUInt32(data, 0) : 0,
            Weight = data != null && data.Length >= 8 ? BitConverter.ToSingle(data, 4) : 0f,
            NoteType = dnam == null || dnam.Length < 1 ? 0 : dnam[0],
            NoteAttached = attached == 0u ? "" : attached.ToString("X8"),
            NoteAttachedName = resolve(attached),
            ProgramFile = pnam != null ? Encoding.ASCII.GetString(pnam).TrimEnd('\0') : "",
        };
    }

    /// <summary>
    /// Walks the fields in order to build body pages and menu items. An ITXT field opens an item,
    /// and the RNAM, ANAM, ITID and TNAM fields that follow it fill that item in.
    /// </summary>
    private static object LoadTerm(byte[] body, bool localized, Func<uint, string> resolve)
    {
        byte[] fnam = FindFieldData(body, "FNAM");
        byte[] qnam = FindFieldData(body, "QNAM");
        uint quest = qnam != null && qnam.Length >= 4 ? BitConverter.ToUInt32(qnam, 0) : 0u;
        var bodyPages = new List<object>();
        var items = new List<object>();
        // These variables hold the item being assembled. haveItem tells whether one is open, so
        // stray RNAM, ANAM, ITID or TNAM fields before the first ITXT are ignored.
        string curItemText = null;
        string curResponse = null;
        int curType = 0;
        int curItemId = 0;
        uint curSubmenu = 0u;
        bool haveItem = false;

        // Adds the open item to the list and resets every current value to its default. Each item
        // therefore starts blank and does not inherit values from the previous one.
        void FlushItem()
        {
            if (!haveItem)
                return;
            items.Add(new
            {
                Text = curItemText ?? "",
                Response = curResponse ?? "",
                Type = curType,
                ItemId = curItemId,
                Submenu = curSubmenu == 0u ? "" : curSubmenu.ToString("X8"),
                SubmenuName = resolve(curSubmenu),
            });
            curItemText = null;
            curResponse = null;
            curType = 0;
            curItemId = 0;
            curSubmenu = 0u;
            haveItem = false;
        }

        foreach (EsmField field in EsmReader.ReadFields(body))
        {
            switch (field.Tag)
            {
                // A body page closes any open item. Later item fields are then ignored until the
                // next ITXT.
                case "BTXT":
                    FlushItem();
                    bodyPages.Add(ReadDisplay(field.Data, localized));
                    break;
                // The previous item is flushed before a new one starts. For example, ITXT "A",
                // RNAM "r", ITXT "B", TNAM 5 produces item A with response "r" and item B with
                // submenu 00000005.
                case "ITXT":
                    FlushItem();
                    haveItem = true;
                    curItemText = ReadDisplay(field.Data, localized);
                    break;
                case "RNAM":
                    if (haveItem)
                        curResponse = ReadDisplay(field.Data, localized);
                    break;
                case "ANAM":
                    if (haveItem && field.Data.Length >= 1)
                        curType = field.Data[0];
                    break;
                case "ITID":
                    if (haveItem && field.Data.Length >= 2)
                        curItemId = BitConverter.ToUInt16(field.Data, 0);
                    break;
                case "TNAM":
                    if (haveItem && field.Data.Length >= 4)
                        curSubmenu = BitConverter.ToUInt32(field.Data, 0);
                    break;
            }
        }
        // The last item has no following ITXT or BTXT to flush it, so it is flushed here after the
        // loop.
        FlushItem();

        // The header and welcome text are read directly by tag, separately from the ordered walk
        // above. TermFlags reads only the first 2 bytes of FNAM.
        return new
        {
            Header = ReadDisplay(FindFieldData(body, "NAM0"), localized),
            Welcome = ReadDisplay(FindFieldData(body, "WNAM"), localized),
            TermFlags = fnam != null && fnam.Length >= 2 ? BitConverter.ToUInt16(fnam, 0) : 0L,
            TermQuest = quest == 0u ? "" : quest.ToString("X8"),
            TermQuestName = resolve(quest),
            BodyPages = bodyPages,
            MenuItems = items,
        };
    }

    /// <summary>
    /// ENIT is read as fixed 4-byte slots. The local helpers give 0 for any slot that runs past the
    /// end of the field, so a short ENIT zeroes only the trailing values.
    /// </summary>
    private static object LoadEnch(byte[] body)
    {
        byte[] enit = FindFieldData(body, "ENIT");

        // The three helpers differ only in how the 4 bytes are interpreted: signed, unsigned or
        // float.
        int I(int o)
        {
            if (enit == null || o + 4 > enit.Length)
                return 0;
            return BitConverter.ToInt32(enit, o);
        }

        uint U(int o)
        {
            if (enit == null || o + 4 > enit.Length)
                return 0u;
            return BitConverter.ToUInt32(enit, o);
        }

        float F(int o)
        {
            if (enit == null || o + 4 > enit.Length)
                return 0f;
            return BitConverter.ToSingle(enit, o);
        }

        // The effect count is the number of EFID fields in the body. The effect data itself is not
        // decoded here.
        int effectCount = EsmReader.ReadFields(body).Count(f => f.Tag == "EFID");
        return new
        {
            EnchCost = I(0),
            EnchFlags = (long)U(4),
            EnchCastType = I(8),
            EnchAmount = (int)U(12),
            EnchTargetType = I(16),
            EnchType = I(20),
            EnchChargeTime = F(24),
            EffectCount = effectCount,
        };
    }

    /// <summary>
    /// SPIT is decoded the same way as ENIT in LoadEnch, with bounds-checked 4-byte slots that read
    /// as 0 past the end.
    /// </summary>
    private static object LoadSpel(byte[] body, Func<uint, string> resolve)
    {
        byte[] spit = FindFieldData(body, "SPIT");

        int I(int o)
        {
            if (spit == null || o + 4 > spit.Length)
                return 0;
            return BitConverter.ToInt32(spit, o);
        }

        uint U(int o)
        {
            if (spit == null || o + 4 > spit.Length)
                return 0u;
            return BitConverter.ToUInt32(spit, o);
        }

        float F(int o)
        {
            if (spit == null || o + 4 > spit.Length)
                return 0f;
            return BitConverter.ToSingle(spit, o);
        }

        // The casting perk form ID sits at offset 32, so SPIT must be at least 36 bytes long for
        // it to be non-zero.
        uint castingPerk = U(32);
        int effectCount = EsmReader.ReadFields(body).Count(f => f.Tag == "EFID");
        return new
        {
            SpellCost = (int)U(0),
            SpellFlags = (long)U(4),
            SpellType = I(8),
            SpellChargeTime = F(12),
            SpellCastType = I(16),
            SpellTargetType = I(20),
            SpellCastDuration = F(24),
            SpellRange = F(28),
            SpellCastingPerk = castingPerk != 0u ? castingPerk.ToString("X8") : "",
            SpellCastingPerkName = resolve(castingPerk),
            EffectCount = effectCount,
        };
    }

    /// <summary>
    /// MgefFlags is the first 4 bytes of DATA, and the description is DNAM decoded through
    /// ReadDisplay.
    /// </summary>
    private static object LoadMgef(byte[] body, bool localized)
    {
        byte[] data = FindFieldData(body, "DATA");
        return new
        {
            MgefFlags = data != null && data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0L,
            MgefDescription = ReadDisplay(FindFieldData(body, "DNAM"), localized),
        };
    }

    /// <summary>
    /// Reads DATA by fixed offsets: radius at 4, the color bytes at 8 to 10, flags at 12, falloff
    /// at 16, field of view at 20, value at 56 and weight at 60. Each read falls back to 0 when it
    /// runs past the end of the field.
    /// </summary>
    private static object LoadLigh(byte[] body)
    {
        byte[] d = FindFieldData(body, "DATA");

        uint U(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0u;
            return BitConverter.ToUInt32(d, o);
        }

        float F(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0f;
            return BitConverter.ToSingle(d, o);
        }

        // When DATA is shorter than 11 bytes the color falls back to "FFFFFF" rather than an empty
        // string.
        string color = d != null && d.Length >= 11 ? $"{d[8]:X2}{d[9]:X2}{d[10]:X2}" : "FFFFFF";
        return new
        {
            LightRadius = (int)U(4),
            LightColor = color,
            LightFlags = (long)U(12),
            LightFalloff = F(16),
            LightFov = F(20),
            LightValue = (int)U(56),
            LightWeight = F(60),
        };
    }

    /// <summary>
    /// IDLA is a packed array of 4-byte animation form IDs. IDLF gives a single flag byte, IDLT a
    /// float timer and QNAM a keyword ID.
    /// </summary>
    private static object LoadIdlm(byte[] body, Func<uint, string> resolve)
    {
        byte[] idlf = FindFieldData(body, "IDLF");
        byte[] idlt = FindFieldData(body, "IDLT");
        byte[] qnam = FindFieldData(body, "QNAM");
        uint keyword = qnam != null && qnam.Length >= 4 ? BitConverter.ToUInt32(qnam, 0) : 0u;
        var anims = new List<object>();
        byte[] idla = FindFieldData(body, "IDLA");
        if (idla != null)
        {
            // Trailing bytes that do not fill a full 4-byte ID are skipped, as in the outfit list
            // above.
            for (int offset = 0; offset + 4 <= idla.Length; offset += 4)
            {
                uint id = BitConverter.ToUInt32(idla, offset);
                anims.Add(new { FormId = id.ToString("X8"), EditorId = resolve(id) });
            }
        }
        return new
        {
            IdleFlags = idlf == null || idlf.Length < 1 ? 0 : idlf[0],
            IdleTimer = idlt != null && idlt.Length >= 4 ? BitConverter.ToSingle(idlt, 0) : 0f,
            IdleKeyword = keyword == 0u ? "" : keyword.ToString("X8"),
            IdleKeywordName = resolve(keyword),
            IdleAnims = anims,
        };
    }

    /// <summary>
    /// Pulls the quest, terminal and water-type IDs from their own subfields, the flags from the
    /// first 2 bytes of FNAM and the activation text through ReadDisplay.
    /// </summary>
    private static object LoadFurn(byte[] body, bool localized, Func<uint, string> resolve)
    {
        // Reads a single 4-byte form ID from the first field with this tag. A missing or short
        // field gives 0.
        uint U(string tag)
        {
            byte[] data = FindFieldData(body, tag);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        byte[] fnam = FindFieldData(body, "FNAM");
        uint quest = U("QSTI");
        uint terminal = U("NTRM");
        uint waterType = U("WNAM");
        // Only the number of ENAM marker fields is reported. Their contents are not decoded.
        int markerCount = EsmReader.ReadFields(body).Count(f => f.Tag == "ENAM");
        return new
        {
            FurnFlags = fnam != null && fnam.Length >= 2 ? BitConverter.ToUInt16(fnam, 0) : 0L,
            FurnQuest = quest == 0u ? "" : quest.ToString("X8"),
            FurnQuestName = resolve(quest),
            FurnTerminal = terminal == 0u ? "" : terminal.ToString("X8"),
            FurnTerminalName = resolve(terminal),
            FurnWaterType = waterType == 0u ? "" : waterType.ToString("X8"),
            FurnWaterTypeName = resolve(waterType),
            FurnActivateText = ReadDisplay(FindFieldData(body, "ATTX"), localized),
            MarkerCount = markerCount,
        };
    }

    /// <summary>
    /// Works out the byte offsets of the EXPL DATA values for a given form version. Traced: below
    /// 97 the offsets are force 24, damage 28, outer radius 32, flags 44 and sound level 48, with
    /// no inner radius. From 97 to 149 they are 24, 28, inner 32, outer 36, flags 48 and sound 52.
    /// From 150 up they are 28, 32, inner 36, outer 40, flags 52 and sound 56.
    /// </summary>
    private static (int Force, int Damage, int InnerRadius, int OuterRadius, int Flags, int SoundLevel) ExplOffsets(ushort fv)
    {
        // Form version 150 and later add a 4-byte slot before force, which moves every later
        // offset along by 4.
        int offset = 24;
        if (fv >= 150)
            offset += 4;
        int force = offset;
        offset += 4;
        int damage = offset;
        offset += 4;
        // -1 marks the inner radius as absent for versions below 97. LoadExpl checks for it and
        // returns 0 instead of reading.
        int innerRadius = -1;
        if (fv >= 97)
        {
            innerRadius = offset;
            offset += 4;
        }
        int outerRadius = offset;
        offset += 4;
        // These two steps skip two 4-byte slots between the outer radius and the flags, which are
        // not decoded here.
        offset += 4;
        offset += 4;
        int flags = offset;
        offset += 4;
        int soundLevel = offset;
        return (force, damage, innerRadius, outerRadius, flags, soundLevel);
    }

    /// <summary>
    /// Reads DATA at the offsets that match the record's form version, so the same code handles
    /// older and newer layouts.
    /// </summary>
    private static object LoadExpl(byte[] body, ushort fv, Func<uint, string> resolve)
    {
        byte[] d = FindFieldData(body, "DATA");

        float F(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0f;
            return BitConverter.ToSingle(d, o);
        }

        uint U(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0u;
            return BitConverter.ToUInt32(d, o);
        }

        // The form version passed in decides the layout. A wrong version would shift every value
        // by 4 bytes.
        var offsets = ExplOffsets(fv);
        byte[] eitm = FindFieldData(body, "EITM");
        uint effect = eitm == null || eitm.Length < 4 ? 0u : BitConverter.ToUInt32(eitm, 0);
        return new
        {
            ExplForce = F(offsets.Force),
            ExplDamage = F(offsets.Damage),
            ExplInnerRadius = offsets.InnerRadius < 0 ? 0f : F(offsets.InnerRadius),
            ExplOuterRadius = F(offsets.OuterRadius),
            ExplFlags = (long)U(offsets.Flags),
            ExplSoundLevel = (int)U(offsets.SoundLevel),
            ObjectEffect = effect != 0u ? effect.ToString("X8") : "",
            ObjectEffectName = resolve(effect),
        };
    }

    /// <summary>
    /// Reads DNAM by fixed offsets: limit at 0, radius at 4, lifetime at 8, target interval at 16,
    /// flags at 20, effect ID at 24 and sound ID at 36. Offset 12 is skipped.
    /// </summary>
    private static object LoadHazd(byte[] body, Func<uint, string> resolve)
    {
        byte[] d = FindFieldData(body, "DNAM");

        uint U(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0u;
            return BitConverter.ToUInt32(d, o);
        }

        float F(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0f;
            return BitConverter.ToSingle(d, o);
        }

        // The sound ID at offset 36 needs a DNAM of at least 40 bytes. A shorter field leaves it
        // as 0, which shows as an empty string.
        uint effect = U(24);
        uint sound = U(36);
        return new
        {
            HazdLimit = (int)U(0),
            HazdRadius = F(4),
            HazdLifetime = F(8),
            HazdTargetInterval = F(16),
            HazdFlags = (long)U(20),
            HazdEffect = effect != 0u ? effect.ToString("X8") : "",
            HazdEffectName = resolve(effect),
            HazdSound = sound != 0u ? sound.ToString("X8") : "",
            HazdSoundName = resolve(sound),
        };
    }

    /// <summary>
    /// Only the SDSC descriptor ID is decoded: its hex form plus its resolved name.
    /// </summary>
    private static object LoadSoun(byte[] body, Func<uint, string> resolve)
    {
        byte[] sdsc = FindFieldData(body, "SDSC");
        uint descriptor = sdsc != null && sdsc.Length >= 4 ? BitConverter.ToUInt32(sdsc, 0) : 0u;
        return new
        {
            SoundDescriptor = descriptor == 0u ? "" : descriptor.ToString("X8"),
            SoundDescriptorName = resolve(descriptor),
        };
    }

    /// <summary>
    /// FNAM gives 4-byte flags, PNAM a 16-bit priority and WNAM a float fade. TNAM is a packed
    /// array of 4-byte track IDs, walked like the other ID lists.
    /// </summary>
    private static object LoadMusc(byte[] body, Func<uint, string> resolve)
    {
        byte[] fnam = FindFieldData(body, "FNAM");
        byte[] pnam = FindFieldData(body, "PNAM");
        byte[] wnam = FindFieldData(body, "WNAM");
        var tracks = new List<object>();
        byte[] tnam = FindFieldData(body, "TNAM");
        if (tnam != null)
        {
            for (int offset = 0; offset + 4 <= tnam.Length; offset += 4)
            {
                uint id = BitConverter.ToUInt32(tnam, offset);
                tracks.Add(new { FormId = id.ToString("X8"), EditorId = resolve(id) });
            }
        }
        return new
        {
            MuscFlags = fnam != null && fnam.Length >= 4 ? BitConverter.ToUInt32(fnam, 0) : 0L,
            MuscPriority = pnam == null || pnam.Length < 2 ? 0 : BitConverter.ToUInt16(pnam, 0),
            MuscFade = wnam != null && wnam.Length >= 4 ? BitConverter.ToSingle(wnam, 0) : 0f,
            MuscTracks = tracks,
        };
    }

    /// <summary>
    /// Same three-byte hex color as LoadKywd, except that a missing or short CNAM gives "FFFFFF"
    /// instead of an empty string.
    /// </summary>
    private static object LoadLcrt(byte[] body)
    {
        byte[] color = FindFieldData(body, "CNAM");
        return new { LcrtColor = color != null && color.Length >= 3 ? $"{color[0]:X2}{color[1]:X2}{color[2]:X2}" : "FFFFFF" };
    }

    /// <summary>
    /// The first three floats of CSGD become the offensive, defensive and group-offensive values.
    /// The flags come separately from the first 4 bytes of DATA.
    /// </summary>
    private static object LoadCsty(byte[] body)
    {
        byte[] csgd = FindFieldData(body, "CSGD");

        float F(int o)
        {
            if (csgd == null || o + 4 > csgd.Length)
                return 0f;
            return BitConverter.ToSingle(csgd, o);
        }

        byte[] data = FindFieldData(body, "DATA");
        return new
        {
            CstyOffensive = F(0),
            CstyDefensive = F(4),
            CstyGroupOffensive = F(8),
            CstyFlags = data != null && data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0L,
        };
    }

    /// <summary>
    /// DNAM begins with two 16-bit values, flags and type, followed by floats for gravity at 4,
    /// speed at 8 and range at 12. The explosion ID sits at offset 32.
    /// </summary>
    private static object LoadProj(byte[] body, Func<uint, string> resolve)
    {
        byte[] d = FindFieldData(body, "DNAM");

        ushort U16(int o)
        {
            if (d == null || o + 2 > d.Length)
                return 0;
            return BitConverter.ToUInt16(d, o);
        }

        float F(int o)
        {
            if (d == null || o + 4 > d.Length)
                return 0f;
            return BitConverter.ToSingle(d, o);
        }

        // The explosion ID needs a DNAM of at least 36 bytes. A shorter DNAM gives 0 and an empty
        // display value.
        uint explosion = d == null || d.Length < 36 ? 0u : BitConverter.ToUInt32(d, 32);
        return new
        {
            ProjFlags = (long)U16(0),
            ProjType = U16(2),
            ProjGravity = F(4),
            ProjSpeed = F(8),
            ProjRange = F(12),
            ProjExplosion = explosion != 0u ? explosion.ToString("X8") : "",
            ProjExplosionName = resolve(explosion),
        };
    }

    /// <summary>
    /// GNAM and ONAM are single form IDs. ANAM and NNAM are read as ASCII text with trailing NULs
    /// trimmed.
    /// </summary>
    private static object LoadSndr(byte[] body, Func<uint, string> resolve)
    {
        uint U(string tag)
        {
            byte[] data = FindFieldData(body, tag);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        // Unlike ReadDisplay, this decodes the whole field as ASCII and trims only trailing NULs.
        // A NUL in the middle would stay in the text.
        string Str(string tag)
        {
            byte[] data = FindFieldData(body, tag);
            if (data != null)
                return Encoding.ASCII.GetString(data).TrimEnd('\0');
            return "";
        }

        uint category = U("GNAM");
        uint outputModel = U("ONAM");
        return new
        {
            SndrCategory = category == 0u ? "" : category.ToString("X8"),
            SndrCategoryName = resolve(category),
            SndrOutputModel = outputModel == 0u ? "" : outputModel.ToString("X8"),
            SndrOutputModelName = resolve(outputModel),
            SndrSoundFiles = Str("ANAM"),
            SndrNotes = Str("NNAM"),
        };
    }

    /// <summary>
    /// Reports the parent location from PNAM and the music ID from NAM1, each as hex plus a
    /// resolved name. A missing or short field gives 0.
    /// </summary>
    private static object LoadLctn(byte[] body, Func<uint, string> resolve)
    {
        byte[] pnam = FindFieldData(body, "PNAM");
        uint parent = pnam != null && pnam.Length >= 4 ? BitConverter.ToUInt32(pnam, 0) : 0u;
        byte[] nam1 = FindFieldData(body, "NAM1");
        uint music = nam1 != null && nam1.Length >= 4 ? BitConverter.ToUInt32(nam1, 0) : 0u;
        return new
        {
            LocParent = parent == 0u ? "" : parent.ToString("X8"),
            LocParentName = resolve(parent),
            LocMusic = music == 0u ? "" : music.ToString("X8"),
            LocMusicName = resolve(music),
        };
    }

    /// <summary>
    /// Picks how to decode DATA from the first letter of the editor ID, lowercased. An empty editor
    /// ID or an unknown letter returns an empty data type or value.
    /// </summary>
    private static object LoadGmst(string editorId, byte[] body, bool localized)
    {
        string dataType = string.IsNullOrEmpty(editorId) ? "" : editorId.Substring(0, 1).ToLowerInvariant();
        byte[] data = FindFieldData(body, "DATA");
        string value = "";
        // Traced examples: an ID starting with "b" gives "1" for any nonzero 4-byte value and "0"
        // otherwise. "i" and "u" give a signed or unsigned integer, and "s" goes through
        // ReadDisplay.
        switch (dataType)
        {
            case "b":
                value = data != null && data.Length >= 4 && BitConverter.ToUInt32(data, 0) != 0u ? "1" : "0";
                break;
            case "i":
                value = (data != null && data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0).ToString();
                break;
            case "f":
                // Floats are formatted with up to six decimals and no trailing zeros. For example,
                // 1.5 gives "1.5" and 0.1234567 gives "0.123457".
                value = (data != null && data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f).ToString("0.######");
                break;
            case "u":
                value = (data != null && data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0u).ToString();
                break;
            case "s":
                value = ReadDisplay(data, localized);
                break;
        }
        return new { GmstDataType = dataType, GmstValue = value };
    }

    /// <summary>
    /// PNAM is a signed 32-bit type. TNAM, CNAM, RNAM and HNAM are each read as one 4-byte form ID,
    /// with only the first field of each tag used.
    /// </summary>
    private static object LoadHdpt(byte[] body, Func<uint, string> resolve)
    {
        uint U(string tag)
        {
            byte[] data = FindFieldData(body, tag);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        byte[] pnam = FindFieldData(body, "PNAM");
        uint textureSet = U("TNAM");
        uint color = U("CNAM");
        uint validRaces = U("RNAM");
        uint extraParts = U("HNAM");
        return new
        {
            HdptType = pnam != null && pnam.Length >= 4 ? BitConverter.ToInt32(pnam, 0) : 0,
            HdptTextureSet = textureSet == 0u ? "" : textureSet.ToString("X8"),
            HdptTextureSetName = resolve(textureSet),
            HdptColor = color == 0u ? "" : color.ToString("X8"),
            HdptColorName = resolve(color),
            HdptValidRaces = validRaces == 0u ? "" : validRaces.ToString("X8"),
            HdptValidRacesName = resolve(validRaces),
            HdptExtraParts = extraParts == 0u ? "" : extraParts.ToString("X8"),
            HdptExtraPartsName = resolve(extraParts),
        };
    }

    /// <summary>
    /// Form IDs come from QSTI, KNAM, NTRM and SNAM, and the flags from the first 2 bytes of FNAM.
    /// </summary>
    private static object LoadActi(byte[] body, Func<uint, string> resolve)
    {
        uint U(string t)
        {
            byte[] data = FindFieldData(body, t);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        byte[] fnam = FindFieldData(body, "FNAM");
        uint quest = U("QSTI");
        uint keyword = U("KNAM");
        uint terminal = U("NTRM");
        uint loopSound = U("SNAM");
        // HasScripts depends only on whether a VMAD field is present. Its contents are not parsed.
        bool hasScripts = FindFieldData(body, "VMAD") != null;
        return new
        {
            ActiFlags = fnam != null && fnam.Length >= 2 ? BitConverter.ToUInt16(fnam, 0) : 0L,
            ActiQuest = quest == 0u ? "" : quest.ToString("X8"),
            ActiQuestName = resolve(quest),
            ActiInteractionKeyword = keyword == 0u ? "" : keyword.ToString("X8"),
            ActiInteractionKeywordName = resolve(keyword),
            ActiTerminal = terminal == 0u ? "" : terminal.ToString("X8"),
            ActiTerminalName = resolve(terminal),
            ActiLoopSound = loopSound == 0u ? "" : loopSound.ToString("X8"),
            ActiLoopSoundName = resolve(loopSound),
            HasScripts = hasScripts,
        };
    }

    /// <summary>
    /// DoorFlags is the first byte of FNAM only. The terminal and the three sound IDs come from
    /// NTRM, SNAM, ANAM and BNAM.
    /// </summary>
    private static object LoadDoor(byte[] body, Func<uint, string> resolve)
    {
        uint U(string t)
        {
            byte[] data = FindFieldData(body, t);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        byte[] fnam = FindFieldData(body, "FNAM");
        uint terminal = U("NTRM");
        uint openSound = U("SNAM");
        uint closeSound = U("ANAM");
        uint loopSound = U("BNAM");
        return new
        {
            DoorFlags = fnam == null || fnam.Length < 1 ? 0 : fnam[0],
            DoorTerminal = terminal == 0u ? "" : terminal.ToString("X8"),
            DoorTerminalName = resolve(terminal),
            DoorOpenSound = openSound == 0u ? "" : openSound.ToString("X8"),
            DoorOpenSoundName = resolve(openSound),
            DoorCloseSound = closeSound == 0u ? "" : closeSound.ToString("X8"),
            DoorCloseSoundName = resolve(closeSound),
            DoorLoopSound = loopSound == 0u ? "" : loopSound.ToString("X8"),
            DoorLoopSoundName = resolve(loopSound),
        };
    }

    private static object LoadStat(byte[] body, Func<uint, string> resolve)
    {
        byte[] dnam = FindFieldData(body, "DNAM");
        // The material form ID is the second 4-byte value in DNAM (bytes 4 to 7), so DNAM must be
        // at least 8 bytes long.
        uint material = dnam != null && dnam.Length >= 8 ? BitConverter.ToUInt32(dnam, 4) : 0u;
        byte[] modl = FindFieldData(body, "MODL");
        return new
        {
            StatMaterial = material == 0u ? "" : material.ToString("X8"),
            StatMaterialName = resolve(material),
            Model = modl != null ? Encoding.ASCII.GetString(modl).TrimEnd('\0') : "",
        };
    }

    private static object LoadTact(byte[] body, Func<uint, string> resolve)
    {
        uint U(string t)
        {
            byte[] data = FindFieldData(body, t);
            if (data == null || data.Length < 4)
                return 0u;
            return BitConverter.ToUInt32(data, 0);
        }

        byte[] fnam = FindFieldData(body, "FNAM");
        uint quest = U("QSTI");
        uint loopSound = U("SNAM");
        uint voice = U("VNAM");
        // TactFlags takes FNAM's full 4 bytes when it has them, otherwise its first byte,
        // otherwise 0. The mixed branches make the property a long.
        return new
        {
            TactFlags = fnam != null && fnam.Length >= 4 ? BitConverter.ToUInt32(fnam, 0) : fnam != null && fnam.Length >= 1 ? fnam[0] : 0L,
            TactQuest = quest == 0u ? "" : quest.ToString("X8"),
            TactQuestName = resolve(quest),
            TactLoopSound = loopSound == 0u ? "" : loopSound.ToString("X8"),
            TactLoopSoundName = resolve(loopSound),
            TactVoice = voice == 0u ? "" : voice.ToString("X8"),
            TactVoiceName = resolve(voice),
        };
    }
}
