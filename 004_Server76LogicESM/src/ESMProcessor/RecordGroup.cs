/*
 * Parses one group block of a record-based binary file, and every group and record nested inside
 * it. The constructor reads the 24-byte group header and copies the group's body into Data.
 * ProcessGrupRecords then walks that body: it builds a child RecordGroup for each nested "GRUP"
 * signature and hands every other signature to LoadSignature, which builds the typed form. All
 * levels of the recursion write forms and per-group summary objects into one caller-supplied
 * formsList keyed by form ID. A chain of uint group labels, copied at each level, travels down the
 * recursion and is given to each form as its parents; the constructor must run before
 * ProcessGrupRecords, and Data is emptied when processing ends.
 */
using Newtonsoft.Json;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services.ServiceClasses.ESMProcessor.Extensions;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;

namespace Server76.Logic.ESM.ESMProcessor
{
    /// <summary>
    /// A group, plus the forms and subgroups found directly inside it once ProcessGrupRecords has
    /// run.
    /// </summary>
    public class RecordGroup : BaseFormComponent
    {
        /// <summary>
        /// The four raw label bytes from the header; TrueLabel holds their typed reading.
        /// </summary>
        public byte[] Label { get; set; }
        /// <summary>
        /// Label decoded according to GroupType as a string, uint, int, a pair of shorts, or the
        /// raw byte array for unlisted types. Only the uint reading affects the parent chain.
        /// </summary>
        public object TrueLabel { get; set; }
        /// <summary>
        /// Chooses how the constructor decodes Label.
        /// </summary>
        public int GroupType { get; set; }
        public ushort TimeStamp { get; set; }
        public ushort VersionControlInfo { get; set; }
        /// <summary>
        /// Read from the header and stored; nothing here uses it.
        /// </summary>
        public uint UnknownVal { get; set; }
        /// <summary>
        /// Group body without its header, Length minus 24 bytes long; replaced by an empty array at
        /// the end of ProcessGrupRecords.
        /// </summary>
        public byte[] Data { get; set; }
        /// <summary>
        /// Absolute offset of the first body byte (Offset + 24). It is passed as the base offset to
        /// every nested group and form, so each one can turn its position in the body reader into a
        /// file-wide offset.
        /// </summary>
        private long CurrentOffset { get; set; }

        /// <summary>
        /// Forms read directly in this group's body, keyed by form ID; nested groups keep their
        /// own. The attributes keep it out of JSON and data-contract serialization and hide it from
        /// editor completion.
        /// </summary>
        [IgnoreDataMember]
        [JsonIgnore]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ConcurrentDictionary<uint, TESForm> Records { get; set; } = new ConcurrentDictionary<uint, TESForm>();
        /// <summary>
        /// Chain of uint labels from the enclosing groups, plus this group's own label when it was
        /// added. It is handed to nested groups and to each form's SetParent.
        /// </summary>
        private List<uint> parents = new();
        /// <summary>
        /// Subgroups built while processing, in file order; kept out of serialization like Records.
        /// </summary>
        [IgnoreDataMember]
        [JsonIgnore]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public List<RecordGroup> Grups { get; set; } = new();
        /// <summary>
        /// Expects the reader to sit just past the 4-byte signature, which is why 4 is subtracted
        /// to get Offset. baseOffset is the absolute offset of the stream's position 0, so a group
        /// read from a parent's body reports a file-wide offset.
        /// </summary>
        public RecordGroup(string signature, BinaryReader reader, long baseOffset = 0L)
        {

            // Example: with baseOffset 124 and a signature read at body positions 0-3, Position is
            // 4, so Offset = 124 + 4 - 4 = 124.
            Offset = baseOffset + reader.BaseStream.Position - 4;
            Signature = signature;
            // Length counts the whole group including its 24-byte header, as the body size
            // computed below shows.
            Length = reader.ReadUInt32();
            Label = reader.ReadBytes(4);
            GroupType = reader.ReadInt32();
            // The label bytes come before the type that says how to read them, so decoding waits
            // until GroupType is known.
            switch (GroupType)
            {
                case 0:
                    // Each of the four bytes becomes one character.
                    TrueLabel = Encoding.ASCII.GetString(Label);
                    break;
                case 1:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    // BitConverter reads in the machine's byte order; on a little-endian machine
                    // the bytes 01 00 00 00 give 1. ProcessGrupRecords matches only this case when
                    // it extends the parent chain.
                    TrueLabel = BitConverter.ToUInt32(Label, 0);
                    break;
                case 2:
                case 3:
                    // The same bytes read as a signed value, so these labels never join the parent
                    // chain.
                    TrueLabel = BitConverter.ToInt32(Label, 0);
                    break;
                case 4:
                case 5:
                    // The first short comes from bytes 0-1 and the second from bytes 2-3.
                    TrueLabel = new Tuple<short, short>(BitConverter.ToInt16(Label, 0), BitConverter.ToInt16(Label, 2));
                    break;
                default:
                    // Unlisted types keep the Label array itself, not a copy.
                    TrueLabel = Label;
                    break;
            }
            // The header is 4 signature, 4 length, 4 label and 4 type bytes, then the 2, 2 and 4
            // bytes read here: 24 bytes in total.
            TimeStamp = reader.ReadUInt16();
            VersionControlInfo = reader.ReadUInt16();
            UnknownVal = reader.ReadUInt32();
            // Example: Offset 100 gives CurrentOffset 124. It is never advanced, because nested
            // readers report positions relative to the body start.
            CurrentOffset = Offset + 24;
            // A Length below 24 makes the count negative and ReadBytes throws. If the stream ends
            // early, fewer bytes come back and the body is shorter than Length implies.
            Data = reader.ReadBytes((int)Length - 24);
            Records = new ConcurrentDictionary<uint, TESForm>();
        }
        /// <summary>
        /// Processes a group's records
        /// </summary>
        public void ProcessGrupRecords(Dictionary<uint, TESForm> formsList, List<uint> parentFormIds)
        {
            // Copied so that adding this group's label changes neither the caller's list nor the
            // chains of sibling groups.
            parents = parentFormIds.ToList();
            // Summary object for this group. Its ParentFormIDs are another copy taken before this
            // group's label is added, and ParentFormID is 0 when the chain is empty.
            GRUP sch = new GRUP()
            {
                ParentFormIDs = parents.Select(item => item).ToList(),
                ParentFormID = parents.LastOrDefault()
            };
            switch (TrueLabel)
            {
                case uint value:
                    {
                        // A label already in the chain is not added twice and leaves sch.FormID at
                        // 0, so the fallback further down applies.
                        if (!parents.Contains(value))
                        {
                            // Example: chain [A] and label B give FormID B and the chain [A, B]
                            // for everything nested below.
                            sch.FormID = value;
                            parents.Add(value);
                        }
                        break;
                    }
            }
            // The body gets its own stream, so positions start at 0 on the first body byte;
            // CurrentOffset turns them back into file offsets.
            using (var stream = new MemoryStream(Data))
            {
                using (var reader = new BinaryReader(stream))
                {
                    // Ends only when the position lands exactly on the body length, so each nested
                    // group and form constructor must consume exactly its own bytes.
                    while (reader.BaseStream.Position != Data.Length)
                    {
                        // The constructors called below expect the reader to sit just past this
                        // signature.
                        var recordSignature = reader.ReadSignature();
                        if (recordSignature == "GRUP")
                        {
                            // The child takes this group's CurrentOffset as its base because this
                            // reader's positions start at 0 on the body.
                            var grupRecord = new RecordGroup(recordSignature, reader, CurrentOffset);
                            // Processed at once, depth first, before the next sibling is read, so
                            // the child's forms enter formsList before the later records of this
                            // group.
                            grupRecord.ProcessGrupRecords(formsList, parents);
                            Grups.Add(grupRecord);
                        }
                        else
                        {
                            // Every other signature, known or not, goes through LoadSignature,
                            // which either builds a form or skips the record.
                            LoadSignature(formsList, reader, recordSignature);
                        }
                    }
                }
            }
            // Lists only forms read directly in this group, not those inside subgroups.
            sch.Children = Records.Select(item => new GRUPChild()
            {
                FormID = item.Value.FormID,
                Signature = item.Value.Signature
            }).ToList();
            // A group holding only subgroups, or nothing, produces no summary entry.
            if (sch.Children.Count > 0) 
            {
                // Example: with chain [A, B] and a label that was already in it, FormID stays 0,
                // so the summary is filed under B. With an empty chain it stays under key 0.
                if(sch.FormID == 0 && parents.Count > 0)
                {
                    sch.FormID = parents.LastOrDefault();
                }
                // The summary shares formsList's key space with the forms.
                if (!formsList.ContainsKey(sch.FormID))
                {
                    formsList.Add(sch.FormID, sch);
                }
                else
                {
                    // Example: if a form with ID X was read earlier and a group labelled X
                    // follows, that group's summary is attached to form X's ChildGRUPs instead of
                    // replacing it.
                    var match = formsList[sch.FormID];
                    match.ChildGRUPs.Add(sch);
                }
            }
            // Releases the raw body; a second call would find an empty body and read no records.
            Data = Array.Empty<byte>();
        }
        /// <summary>
        /// Builds the typed form for one record whose signature has already been read, or skips the
        /// record if the signature has no case. It then files the form in the shared formsList and
        /// in this group's Records.
        /// </summary>
        private void LoadSignature(Dictionary<uint, TESForm> formsList, BinaryReader reader, string recordSignature)
        {
            TESForm form = null;
            // Each case passes the same reader and CurrentOffset to the matching type's
            // constructor, which reads the rest of the record.
            switch (recordSignature)
            {
                case "AACT": form = new AACT(recordSignature, reader, CurrentOffset); break;
                case "AAMD": form = new AAMD(recordSignature, reader, CurrentOffset); break;
                case "AAPD": form = new AAPD(recordSignature, reader, CurrentOffset); break;
                case "ACHR": form = new ACHR(recordSignature, reader, CurrentOffset); break;
                case "ACTI": form = new ACTI(recordSignature, reader, CurrentOffset); break;
                case "ADDN": form = new ADDN(recordSignature, reader, CurrentOffset); break;
                case "AECH": form = new AECH(recordSignature, reader, CurrentOffset); break;
                case "ALCH": form = new ALCH(recordSignature, reader, CurrentOffset); break;
                case "AMDL": form = new AMDL(recordSignature, reader, CurrentOffset); break;
                case "AMMO": form = new AMMO(recordSignature, reader, CurrentOffset); break;
                case "ANIO": form = new ANIO(recordSignature, reader, CurrentOffset); break;
                case "AORU": form = new AORU(recordSignature, reader, CurrentOffset); break;
                case "ARMA": form = new ARMA(recordSignature, reader, CurrentOffset); break;
                case "ARMO": form = new ARMO(recordSignature, reader, CurrentOffset); break;
                case "ARTO": form = new ARTO(recordSignature, reader, CurrentOffset); break;
                case "ASPC": form = new ASPC(recordSignature, reader, CurrentOffset); break;
                case "ASTM": form = new ASTM(recordSignature, reader, CurrentOffset); break;
                case "ASTP": form = new ASTP(recordSignature, reader, CurrentOffset); break;
                case "ATXO": form = new ATXO(recordSignature, reader, CurrentOffset); break;
                case "AUVF": form = new AUVF(recordSignature, reader, CurrentOffset); break;
                case "AVIF": form = new AVIF(recordSignature, reader, CurrentOffset); break;
                case "AVTR": form = new AVTR(recordSignature, reader, CurrentOffset); break;
                case "BNDS": form = new BNDS(recordSignature, reader, CurrentOffset); break;
                case "BOOK": form = new BOOK(recordSignature, reader, CurrentOffset); break;
                case "BPTD": form = new BPTD(recordSignature, reader, CurrentOffset); break;
                case "CAMS": form = new CAMS(recordSignature, reader, CurrentOffset); break;
                case "CELL": form = new CELL(recordSignature, reader, CurrentOffset); break;
                case "CHAL": form = new CHAL(recordSignature, reader, CurrentOffset); break;
                case "CLAS": form = new CLAS(recordSignature, reader, CurrentOffset); break;
                case "CLFM": form = new CLFM(recordSignature, reader, CurrentOffset); break;
                case "CLMT": form = new CLMT(recordSignature, reader, CurrentOffset); break;
                case "CMPO": form = new CMPO(recordSignature, reader, CurrentOffset); break;
                case "CNCY": form = new CNCY(recordSignature, reader, CurrentOffset); break;
                case "CNDF": form = new CNDF(recordSignature, reader, CurrentOffset); break;
                case "COBJ": form = new COBJ(recordSignature, reader, CurrentOffset); break;
                case "COEN": form = new COEN(recordSignature, reader, CurrentOffset); break;
                case "COLL": form = new COLL(recordSignature, reader, CurrentOffset); break;
                case "CONT": form = new CONT(recordSignature, reader, CurrentOffset); break;
                case "CPRD": form = new CPRD(recordSignature, reader, CurrentOffset); break;
                case "CPTH": form = new CPTH(recordSignature, reader, CurrentOffset); break;
                case "CSEN": form = new CSEN(recordSignature, reader, CurrentOffset); break;
                case "CSTY": form = new CSTY(recordSignature, reader, CurrentOffset); break;
                case "CURV": form = new CURV(recordSignature, reader, CurrentOffset); break;
                case "DCGF": form = new DCGF(recordSignature, reader, CurrentOffset); break;
                case "DEBR": form = new DEBR(recordSignature, reader, CurrentOffset); break;
                case "DFOB": form = new DFOB(recordSignature, reader, CurrentOffset); break;
                case "DIAL": form = new DIAL(recordSignature, reader, CurrentOffset); break;
                case "DLBR": form = new DLBR(recordSignature, reader, CurrentOffset); break;
                case "DLVW": form = new DLVW(recordSignature, reader, CurrentOffset); break;
                case "DMGT": form = new DMGT(recordSignature, reader, CurrentOffset); break;
                case "DOBJ": form = new DOBJ(recordSignature, reader, CurrentOffset); break;
                case "DOOR": form = new DOOR(recordSignature, reader, CurrentOffset); break;
                case "ECAT": form = new ECAT(recordSignature, reader, CurrentOffset); break;
                case "EFSH": form = new EFSH(recordSignature, reader, CurrentOffset); break;
                case "EMOT": form = new EMOT(recordSignature, reader, CurrentOffset); break;
                case "ENCH": form = new ENCH(recordSignature, reader, CurrentOffset); break;
                case "ENTM": form = new ENTM(recordSignature, reader, CurrentOffset); break;
                case "EQUP": form = new EQUP(recordSignature, reader, CurrentOffset); break;
                case "EXPL": form = new EXPL(recordSignature, reader, CurrentOffset); break;
                case "FACT": form = new FACT(recordSignature, reader, CurrentOffset); break;
                case "FLOR": form = new FLOR(recordSignature, reader, CurrentOffset); break;
                case "FLST": form = new FLST(recordSignature, reader, CurrentOffset); break;
                case "FSTP": form = new FSTP(recordSignature, reader, CurrentOffset); break;
                case "FSTS": form = new FSTS(recordSignature, reader, CurrentOffset); break;
                case "FURN": form = new FURN(recordSignature, reader, CurrentOffset); break;
                case "GCVR": form = new GCVR(recordSignature, reader, CurrentOffset); break;
                case "GDRY": form = new GDRY(recordSignature, reader, CurrentOffset); break;
                case "GLOB": form = new GLOB(recordSignature, reader, CurrentOffset); break;
                case "GMRW": form = new GMRW(recordSignature, reader, CurrentOffset); break;
                case "GMST": form = new GMST(recordSignature, reader, CurrentOffset); break;
                case "GRAS": form = new GRAS(recordSignature, reader, CurrentOffset); break;
                case "HAZD": form = new HAZD(recordSignature, reader, CurrentOffset); break;
                case "HDPT": form = new HDPT(recordSignature, reader, CurrentOffset); break;
                case "IDLE": form = new IDLE(recordSignature, reader, CurrentOffset); break;
                case "IDLM": form = new IDLM(recordSignature, reader, CurrentOffset); break;
                case "IMAD": form = new IMAD(recordSignature, reader, CurrentOffset); break;
                case "IMGS": form = new IMGS(recordSignature, reader, CurrentOffset); break;
                case "INFO": form = new INFO(recordSignature, reader, CurrentOffset); break;
                case "INGR": form = new INGR(recordSignature, reader, CurrentOffset); break;
                case "INNR": form = new INNR(recordSignature, reader, CurrentOffset); break;
                case "IPCT": form = new IPCT(recordSignature, reader, CurrentOffset); break;
                case "IPDS": form = new IPDS(recordSignature, reader, CurrentOffset); break;
                case "KEYM": form = new KEYM(recordSignature, reader, CurrentOffset); break;
                case "KSSM": form = new KSSM(recordSignature, reader, CurrentOffset); break;
                case "KYWD": form = new KYWD(recordSignature, reader, CurrentOffset); break;
                case "LAYR": form = new LAYR(recordSignature, reader, CurrentOffset); break;
                case "LCRT": form = new LCRT(recordSignature, reader, CurrentOffset); break;
                case "LCTN": form = new LCTN(recordSignature, reader, CurrentOffset); break;
                case "LENS": form = new LENS(recordSignature, reader, CurrentOffset); break;
                case "LGDI": form = new LGDI(recordSignature, reader, CurrentOffset); break;
                case "LGTM": form = new LGTM(recordSignature, reader, CurrentOffset); break;
                case "LIGH": form = new LIGH(recordSignature, reader, CurrentOffset); break;
                case "LSCR": form = new LSCR(recordSignature, reader, CurrentOffset); break;
                case "LTEX": form = new LTEX(recordSignature, reader, CurrentOffset); break;
                case "LVLI": form = new LVLI(recordSignature, reader, CurrentOffset); break;
                case "LVLN": form = new LVLN(recordSignature, reader, CurrentOffset); break;
                case "LVLP": form = new LVLP(recordSignature, reader, CurrentOffset); break;
                case "LVPC": form = new LVPC(recordSignature, reader, CurrentOffset); break;
                case "MATO": form = new MATO(recordSignature, reader, CurrentOffset); break;
                case "MATT": form = new MATT(recordSignature, reader, CurrentOffset); break;
                case "MDSP": form = new MDSP(recordSignature, reader, CurrentOffset); break;
                case "MESG": form = new MESG(recordSignature, reader, CurrentOffset); break;
                case "MGEF": form = new MGEF(recordSignature, reader, CurrentOffset); break;
                case "MISC": form = new MISC(recordSignature, reader, CurrentOffset); break;
                case "MOVT": form = new MOVT(recordSignature, reader, CurrentOffset); break;
                case "MSCS": form = new MSCS(recordSignature, reader, CurrentOffset); break;
                case "MSTT": form = new MSTT(recordSignature, reader, CurrentOffset); break;
                case "MSWP": form = new MSWP(recordSignature, reader, CurrentOffset); break;
                case "MUSC": form = new MUSC(recordSignature, reader, CurrentOffset); break;
                case "MUST": form = new MUST(recordSignature, reader, CurrentOffset); break;
                case "NAVI": form = new NAVI(recordSignature, reader, CurrentOffset); break;
                case "NAVM": form = new NAVM(recordSignature, reader, CurrentOffset); break;
                case "NOCM": form = new NOCM(recordSignature, reader, CurrentOffset); break;
                case "NOTE": form = new NOTE(recordSignature, reader, CurrentOffset); break;
                case "NPC_": form = new NPC_(recordSignature, reader, CurrentOffset); break;
                case "OMOD": form = new OMOD(recordSignature, reader, CurrentOffset); break;
                case "OTFT": form = new OTFT(recordSignature, reader, CurrentOffset); break;
                case "OVIS": form = new OVIS(recordSignature, reader, CurrentOffset); break;
                case "PACH": form = new PACH(recordSignature, reader, CurrentOffset); break;
                case "PACK": form = new PACK(recordSignature, reader, CurrentOffset); break;
                case "PCRD": form = new PCRD(recordSignature, reader, CurrentOffset); break;
                case "PEPF": form = new PEPF(recordSignature, reader, CurrentOffset); break;
                case "PERK": form = new PERK(recordSignature, reader, CurrentOffset); break;
                case "PKIN": form = new PKIN(recordSignature, reader, CurrentOffset); break;
                case "PMFT": form = new PMFT(recordSignature, reader, CurrentOffset); break;
                case "PPAK": form = new PPAK(recordSignature, reader, CurrentOffset); break;
                case "PROJ": form = new PROJ(recordSignature, reader, CurrentOffset); break;
                case "QMDL": form = new QMDL(recordSignature, reader, CurrentOffset); break;
                case "QUST": form = new QUST(recordSignature, reader, CurrentOffset); break;
                case "RACE": form = new RACE(recordSignature, reader, CurrentOffset); break;
                case "REFR": form = new REFR(recordSignature, reader, CurrentOffset); break;
                case "REGN": form = new REGN(recordSignature, reader, CurrentOffset); break;
                case "RELA": form = new RELA(recordSignature, reader, CurrentOffset); break;
                case "RESO": form = new RESO(recordSignature, reader, CurrentOffset); break;
                case "REVB": form = new REVB(recordSignature, reader, CurrentOffset); break;
                case "RFCT": form = new RFCT(recordSignature, reader, CurrentOffset); break;
                case "RFGP": form = new RFGP(recordSignature, reader, CurrentOffset); break;
                case "SCCO": form = new SCCO(recordSignature, reader, CurrentOffset); break;
                case "SCEN": form = new SCEN(recordSignature, reader, CurrentOffset); break;
                case "SCOL": form = new SCOL(recordSignature, reader, CurrentOffset); break;
                case "SCSN": form = new SCSN(recordSignature, reader, CurrentOffset); break;
                case "SECH": form = new SECH(recordSignature, reader, CurrentOffset); break;
                case "SMBN": form = new SMBN(recordSignature, reader, CurrentOffset); break;
                case "SMEN": form = new SMEN(recordSignature, reader, CurrentOffset); break;
                case "SMQN": form = new SMQN(recordSignature, reader, CurrentOffset); break;
                case "SNCT": form = new SNCT(recordSignature, reader, CurrentOffset); break;
                case "SNDR": form = new SNDR(recordSignature, reader, CurrentOffset); break;
                case "SOPM": form = new SOPM(recordSignature, reader, CurrentOffset); break;
                case "SOUN": form = new SOUN(recordSignature, reader, CurrentOffset); break;
                case "SPEL": form = new SPEL(recordSignature, reader, CurrentOffset); break;
                case "SPGD": form = new SPGD(recordSignature, reader, CurrentOffset); break;
                case "STAG": form = new STAG(recordSignature, reader, CurrentOffset); break;
                case "STAT": form = new STAT(recordSignature, reader, CurrentOffset); break;
                case "STHD": form = new STHD(recordSignature, reader, CurrentOffset); break;
                case "STMP": form = new STMP(recordSignature, reader, CurrentOffset); break;
                case "STND": form = new STND(recordSignature, reader, CurrentOffset); break;
                case "TACT": form = new TACT(recordSignature, reader, CurrentOffset); break;
                case "TERM": form = new TERM(recordSignature, reader, CurrentOffset); break;
                case "TREE": form = new TREE(recordSignature, reader, CurrentOffset); break;
                case "TRNS": form = new TRNS(recordSignature, reader, CurrentOffset); break;
                case "TXST": form = new TXST(recordSignature, reader, CurrentOffset); break;
                case "UTIL": form = new UTIL(recordSignature, reader, CurrentOffset); break;
                case "VOLI": form = new VOLI(recordSignature, reader, CurrentOffset); break;
                case "VTYP": form = new VTYP(recordSignature, reader, CurrentOffset); break;
                case "WATR": form = new WATR(recordSignature, reader, CurrentOffset); break;
                case "WAVE": form = new WAVE(recordSignature, reader, CurrentOffset); break;
                case "WEAP": form = new WEAP(recordSignature, reader, CurrentOffset); break;
                case "WRLD": form = new WRLD(recordSignature, reader, CurrentOffset); break;
                case "WSPR": form = new WSPR(recordSignature, reader, CurrentOffset); break;
                case "WTHR": form = new WTHR(recordSignature, reader, CurrentOffset); break;
                case "ZOOM": form = new ZOOM(recordSignature, reader, CurrentOffset); break;
                // Skips a record that has no matching type. The 4-byte size is read, then size
                // plus 16 more bytes are passed over, so the record header is 24 bytes counting
                // the signature, and the size excludes it. Example: a signature at body position
                // 40 with size 50 leaves position 48 after the size, and the seek lands on 114 =
                // 40 + 24 + 50.
                default: reader.BaseStream.Seek(reader.ReadUInt32() + 16L, SeekOrigin.Current); break;
            }
            // Stays null only for skipped records.
            if (form != null)
            {
                // Receives the chain, which includes this group's label when one was added.
                form.SetParent(parents);
                // formsList is shared by the whole recursion, so TryAdd fails when an ID was seen
                // in any earlier group or when a group summary was filed under the same key.
                if (!formsList.TryAdd(form.FormID, form))
                {
                    // On a duplicate ID the newer form replaces the earlier entry in formsList and
                    // in this group's Records.
                    formsList[form.FormID] = form;
                    Records[form.FormID] = form;
                }
                else
                {
                    // First sighting of the ID: the form goes into this group's Records as well.
                    Records.TryAdd(form.FormID, form);
                }
            }
        }
    }
}
