/*
 * Reads the subrecords of a TERM record into typed properties, using the same dispatch as other
 * forms: fixed tags first, then model tags, destruction tags, and a final switch that reports
 * unknown tags. Body texts and menu items are grouped by position. A BTXT or ITXT subrecord starts
 * a new entry and makes it current through the activeBody or activeMenuItem field, and the CTDA
 * and menu-item tags that follow write into that entry. Starting one kind of entry clears the
 * other cursor, so at most one is set at a time. SNAM is read in one of two layouts depending on
 * its length, and Properties and Holotapes stay null unless their subrecords appear.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures
{
    public class TERM : TESForm
    {
        /// <summary>
        /// Points at the most recent BTXT entry, so following CTDA conditions attach to it. It is
        /// set to null when an ITXT starts.
        /// </summary>
        private BodytextStruct activeBody;
        /// <summary>
        /// Points at the most recent ITXT entry. RNAM, ANAM, ITID, UNAM, VNAM and TNAM are read
        /// into it, so those tags rely on an ITXT having come before them.
        /// </summary>
        private MenuitemsStruct activeMenuItem;

        /// <summary>
        /// Reinterprets the base FormFlags as CONT_TERMFlags on each access. Nothing is stored.
        /// </summary>
        public CONT_TERMFlags TermFlags => (CONT_TERMFlags)FormFlags;
        public VMAD Virtualmachineadapter { get; set; }
        public ObjectboundsStruct Objectbounds { get; set; }
        public OPDSStruct Objectplacementdefaults { get; set; }
        public uint Previewtransform { get; set; }
        public int Worldtype { get; set; }
        public uint Snaptemplate { get; set; }
        public ATXFLAG Atxflags { get; set; }
        public string Headertext { get; set; }
        public string Welcometext { get; set; }
        public string Name { get; set; }
        public NAM1LODPStruct NAM1LODP { get; set; }
        /// <summary>
        /// Null until a PRPS subrecord is read. A later PRPS replaces the list instead of appending
        /// to it.
        /// </summary>
        public List<ActorCurveStruct> Properties { get; set; }
        public ColorStruct Markercolor { get; set; }
        public uint Loopingsound { get; set; }
        public ushort Flags { get; set; }
        public uint Holotapeholdcount { get; set; }
        /// <summary>
        /// Null until the first CNTO subrecord. Each CNTO then adds one entry.
        /// </summary>
        public List<HolotapesStruct> Holotapes { get; set; }
        public uint Activemarkersorflags { get; set; }
        public string Markermodel { get; set; }
        /// <summary>
        /// Set by ZNAM or by an SNAM that is not 4 bytes long. Whichever of these comes later
        /// overwrites the other.
        /// </summary>
        public TermMarkerparametersStruct Markerparameters { get; set; }
        public uint Bodytextcount { get; set; }
        public uint Quest { get; set; }
        public uint Menuitemcount { get; set; }
        public MODL Modelgroup { get; set; } = new MODL();
        public DEST Destructible { get; set; } = new DEST();
        public KSIZ Keywordslist { get; set; } = new KSIZ();
        public List<BodytextStruct> Bodytext { get; set; } = new List<BodytextStruct>();
        public List<MenuitemsStruct> Menuitems { get; set; } = new List<MenuitemsStruct>();

        public TERM() { }
        public TERM(string signature, System.IO.BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset) { }

        public override void Load()
        {
            var fields = GetFields();

            // An index loop is used because fieldIndex is passed by ref to DEST and CTDA parsing,
            // which may move it past the subrecords they consume.
            for (var fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
            {
                var field = fields[fieldIndex];
                switch (field.Signature)
                {
                    // These three tags are skipped without being stored.
                    case "PAHD":
                    case "WBDT":
                    case "TDAT":
                        {
                            field.Reader.Skip();
                            break;
                        }
                    case "EDID": EditorId = field.Reader.ReadNullTerminatedString(); break;
                    case "VMAD": Virtualmachineadapter = field.ReadVMAD(); break;
                    case "OBND": Objectbounds = field.ReadObjectBounds(); break;
                    case "OPDS": Objectplacementdefaults = new OPDSStruct(field.Reader); break;
                    case "PTRN": Previewtransform = field.Reader.ReadUInt32(); break;
                    case "WTFG": Worldtype = field.Reader.ReadInt32(); break;
                    case "SNTP": Snaptemplate = field.Reader.ReadUInt32(); break;
                    // XALG is read with a width taken from the subrecord length and then cast to
                    // the ATXFLAG enum.
                    case "XALG": Atxflags = (ATXFLAG)field.Reader.ReadULong(field.Length); break;
                    case "NAM0": Headertext = field.ReadDisplayString(); break;
                    case "WNAM": Welcometext = field.ReadDisplayString(); break;
                    case "FULL": Name = field.ReadDisplayString(); break;
                    default:
                        if (MODL.Tags.Contains(field.Signature))
                        {
                            Modelgroup.Load(field.Reader, field.Signature, this);
                        }
                        else if (DEST.Tags.Contains(field.Signature)
                            && (field.Signature != "CTDA" || DEST.OwnsCondition(fields, fieldIndex)))
                        {
                            Destructible.Load(field.Reader, field.Signature, this, fields, ref fieldIndex);
                        }
                        else
                        {
                            switch (field.Signature)
                            {
                                case "KSIZ":
                                case "KWDA":
                                    Keywordslist.Load(field.Reader, field.Signature, this);
                                    break;
                                case "PRPS":
                                    {
                                        // Entries are 12 bytes each: a uint actor value, a float
                                        // value and a uint curve table. The loop reads until the
                                        // stream reaches the start position plus the subrecord
                                        // length, so a 24-byte PRPS yields two entries.
                                        Properties = new List<ActorCurveStruct>();
                                        var subEnd = field.Reader.BaseStream.Position + field.Length;
                                        while (field.Reader.BaseStream.Position < subEnd)
                                        {
                                            Properties.Add(new ActorCurveStruct
                                            {
                                                Actorvalue = field.Reader.ReadUInt32(),
                                                Value = field.Reader.ReadSingle(),
                                                Curvetable = field.Reader.ReadUInt32()
                                            });
                                        }
                                    }

                                    break;
                                case "PNAM": Markercolor = field.ReadColor(); break;
                                case "SNAM":
                                    {
                                        // The length picks the layout. Exactly 4 bytes is read as
                                        // a looping sound ID. Any other length is read as marker
                                        // parameters, which take 24 bytes: three offset floats, a
                                        // rotation float and two uints.
                                        if (field.Length == 4) Loopingsound = field.Reader.ReadUInt32();
                                        else
                                        {
                                            Markerparameters = new TermMarkerparametersStruct
                                            {
                                                Offset = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() },
                                                Rotationz = field.Reader.ReadSingle(),
                                                Keyword = field.Reader.ReadUInt32(),
                                                Entrytypes = field.Reader.ReadUInt32()
                                            };
                                        }

                                        break;
                                    }
                                case "FNAM": Flags = field.Reader.ReadUInt16(); break;
                                case "COCT": Holotapeholdcount = field.Reader.ReadUInt32(); break;
                                case "CNTO":
                                    // Each CNTO is 8 bytes, a uint item followed by an int count,
                                    // and becomes one entry.
                                    Holotapes ??= new List<HolotapesStruct>();
                                    var item = new HolotapesStruct
                                    {
                                        Item = field.Reader.ReadUInt32(),
                                        Count = field.Reader.ReadInt32()
                                    };
                                    Holotapes.Add(item);
                                    break;
                                case "MNAM": Activemarkersorflags = field.Reader.ReadUInt32(); break;
                                case "XMRK": Markermodel = field.Reader.ReadNullTerminatedString(); break;
                                case "ZNAM":
                                    {
                                        // ZNAM uses the same 24-byte layout as a non-4-byte SNAM
                                        // and writes to the same property.
                                        Markerparameters = new TermMarkerparametersStruct
                                        {
                                            Offset = new[] { field.Reader.ReadSingle(), field.Reader.ReadSingle(), field.Reader.ReadSingle() },
                                            Rotationz = field.Reader.ReadSingle(),
                                            Keyword = field.Reader.ReadUInt32(),
                                            Entrytypes = field.Reader.ReadUInt32()
                                        };
                                        break;
                                    }
                                case "BSIZ": Bodytextcount = field.Reader.ReadUInt32(); break;
                                case "BTXT":
                                    {
                                        // The new body text becomes current, and the menu-item
                                        // cursor is cleared so that following CTDA conditions
                                        // attach to this body instead.
                                        activeBody = new BodytextStruct { Text = field.ReadDisplayString() };
                                        activeMenuItem = null;
                                        Bodytext.Add(activeBody);
                                        break;
                                    }
                                case "CTDA":
                                    {
                                        if (CTDA.TryParseOneCondition(fields, ref fieldIndex, out var condition))
                                            (activeBody?.Conditions ?? activeMenuItem?.Conditions)?.Add(condition);
                                        break;
                                    }
                                case "QNAM": Quest = field.Reader.ReadUInt32(); break;
                                case "ISIZ": Menuitemcount = field.Reader.ReadUInt32(); break;
                                case "ITXT":
                                    {
                                        // The new menu item becomes current, and the body cursor
                                        // is cleared so that following conditions and menu-item
                                        // tags apply to this item.
                                        activeMenuItem = new MenuitemsStruct { Itemtext = field.ReadDisplayString() };
                                        activeBody = null;
                                        Menuitems.Add(activeMenuItem);
                                        break;
                                    }
                                // This case and the five after it write into the current menu
                                // item, filling the fields of the entry started by the last ITXT.
                                case "RNAM": activeMenuItem.Responsetext = field.ReadDisplayString(); break;
                                case "ANAM": activeMenuItem.Type = field.Reader.ReadByte(); break;
                                case "ITID": activeMenuItem.Itemid = field.Reader.ReadUInt16(); break;
                                case "UNAM":
                                    activeMenuItem.Displaytext = field.ReadDisplayString();
                                    break;
                                case "VNAM":
                                    activeMenuItem.Showimage = field.Reader.ReadNullTerminatedString();
                                    break;
                                case "TNAM": activeMenuItem.Submenu = field.Reader.ReadUInt32(); break;
                                // NAM1 and LODP are skipped here, so the NAM1LODP property is not
                                // filled by Load.
                                case "NAM1": case "LODP": field.Reader.Skip(); break;
                                default:
                                    // The report names the unknown subrecord and this record's
                                    // Signature, and its bytes are then read so the reader reaches
                                    // the field's end.
                                    ESMImporter.ReportMissingField(field.Signature, Signature);
                                    field.Reader.ReadBytes(field.Length);
                                    break;
                            }
                        }

                        break;
                }

                // Runs after every subrecord, including skipped and unknown ones.
                field.Check();
            }
        }

        /// <summary>
        /// One CNTO entry: an item form ID and a signed count.
        /// </summary>
        public class HolotapesStruct
        {
            public uint Item { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Built from 24 bytes by either a ZNAM or a non-4-byte SNAM.
        /// </summary>
        public class TermMarkerparametersStruct
        {
            public float[] Offset { get; set; }
            public float Rotationz { get; set; }
            public uint Keyword { get; set; }
            public uint Entrytypes { get; set; }
        }

        /// <summary>
        /// Collects the CTDA conditions that follow its BTXT, until the next BTXT or ITXT takes
        /// over as the current entry.
        /// </summary>
        public class BodytextStruct
        {
            public string Text { get; set; } // BTXT
            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
        }

        /// <summary>
        /// Collects the RNAM, ANAM, ITID, UNAM, VNAM and TNAM values and the CTDA conditions that
        /// follow its ITXT, until the next BTXT or ITXT.
        /// </summary>
        public class MenuitemsStruct
        {
            public string Itemtext { get; set; } // ITXT
            public string Responsetext { get; set; } // RNAM
            /// <summary>
            /// Declared as an int, but Load fills it from a single byte, so values run from 0 to
            /// 255.
            /// </summary>
            public int Type { get; set; } // ANAM
            public ushort Itemid { get; set; } // ITID
            public string Displaytext { get; set; } // UNAM
            public string Showimage { get; set; } // VNAM
            public uint Submenu { get; set; } // TNAM
            public List<CTDA.ConditionsStruct> Conditions { get; set; } = new List<CTDA.ConditionsStruct>();
        }
    }
}
