/*
 * Parses a script-attachment block from a binary reader into a list of scripts plus
 * record-specific fragment lists. Load reads a fixed header and the attached scripts. Then, for
 * QUST, SCEN, INFO and PERK records with bytes left, it passes the remaining data to a section
 * reader. Every script goes through CreateScript, which reads its properties through
 * CreateProperty and ProcessProperty, recursing for nested structures. Objectformat is shared
 * state: ProcessProperty reads it to pick the byte layout of object references, and the quest
 * alias reader swaps it temporarily.
 */
using Newtonsoft.Json;
using Server76.Common;
using Server76.Logic.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Server76.Logic.ESM.SubSignatures
{
    [Serializable]
    public class VMAD
    {
        /// <summary>
        /// CreateScript leaves Source at its default, Main, so header scripts keep that value; the
        /// section readers overwrite it with FragmentEntry or Alias.
        /// </summary>
        public enum ScriptSource
        {
            Main = 0,
            FragmentEntry = 1,
            Alias = 2,
            /// <summary>A script a record takes over from its parent; the reader assigns none of these.</summary>
            InheritedFromParent = 3,

            // Other names callers use: the quest's own scripts, fragment scripts, and the scripts
            // of quest aliases (the ones with AttachedAliasId >= 0).
            Local = Main,
            Fragment = FragmentEntry, ExtendsFragments = FragmentEntry,
            Attached = Alias, InstanceQuest = Alias, Quest = Alias, Object = Alias, WorldObject = Alias, PropInQuest = Alias
        }

        /// <summary>
        /// Entries from the flag-driven part of a scene section keep PhaseIndex -1, while entries
        /// from the phase list carry the index read for them.
        /// </summary>
        public sealed class SceneFragmentStruct
        {
            public byte Flags { get; set; }
            public string ScriptName { get; set; }
            public string FragmentName { get; set; }
            public int PhaseIndex { get; set; } = -1;
        }

        [Serializable]
        public class ScriptStruct
        {
            [Key]
            public uint Id { get; set; }
            public uint FormID { get; set; }
            public string Scriptname { get; set; }
            public int Status { get; set; }
            public ushort Propertycount { get; set; }
            public List<VMAD.VmadPropertyStruct> Properties { get; set; }
            public ScriptSource Source { get; set; }
            /// <summary>
            /// Stays -1 except on scripts read from a quest alias, which receive that alias's ID.
            /// </summary>
            public short AttachedAliasId { get; set; } = -1;
        }

        [Serializable]
        public class PerkFragmentStruct
        {
            public ushort EntryIndex { get; set; }
            public ushort Unknown { get; set; }
            public byte Flags { get; set; }
            public string ScriptName { get; set; }
            public string FragmentName { get; set; }
        }

        [Serializable]
        public class FragmentStruct
        {
            [Key]
            public uint Id { get; set; }
            public uint Stage { get; set; }
            public uint StageIndex { get; set; }
            public string ScriptName { get; set; }
            public string FragmentName { get; set; }
        }

        [Serializable]
        public class VmadPropertyStruct
        {
            [Key]
            public uint FormID { get; set; }
            public string Propertyname { get; set; }
            public VMADType Propertytype { get; set; }
            public int Status { get; set; }

			public PropertyDataStruct Data { get; set; } = new PropertyDataStruct();
		}
        

        [Serializable]
        public class VmadDataStruct
        {
            [Key]
            public uint Id { get; set; }
            public uint FormID { get; set; }
            public short Alias { get; set; }
        }

        [Serializable]
        public class ScriptpropertiesStruct
        {
            [Key]
            public uint Id { get; set; }
            public uint FormID { get; set; }
            public uint Count { get; set; }
            public List<VMAD.VmadPropertyStruct> Properties { get; set; }
        }

        /// <summary>
        /// Version, Objectformat and Scriptcount are the three 16-bit header values Load reads
        /// first; Objectformat also steers object-reference parsing afterwards.
        /// </summary>
        public short Version { get; set; }
        public short Objectformat { get; set; }
        public short Scriptcount { get; set; }
        /// <summary>
        /// Load replaces Scripts with a new list on each call, whereas the fragment lists are
        /// created once and keep growing if Load runs again on the same instance.
        /// </summary>
        public List<ScriptStruct> Scripts { get; set; }
        public List<FragmentStruct> Fragments { get; set; } = new List<FragmentStruct>();
        public List<PerkFragmentStruct> PerkFragments { get; set; } = new List<PerkFragmentStruct>();
        public List<SceneFragmentStruct> SceneFragments { get; set; } = new List<SceneFragmentStruct>();

        /// <summary>
        /// With no record type, only the header and scripts are read, and any record-specific
        /// sections stay unread.
        /// </summary>
        public void Load(BinaryReader br, string field)
        {
            Load(br, field, null);
        }

        /// <summary>
        /// Record-specific sections are attempted only when the stream still has bytes after the
        /// scripts. Each attempt is wrapped, so a malformed section logs a warning and keeps the
        /// scripts and fragments already added instead of failing the whole load.
        /// </summary>
        public void Load(BinaryReader br, string field, string recordType)
        {
            Version = br.ReadInt16();
            Objectformat = br.ReadInt16();
            Scriptcount = br.ReadInt16();

            Scripts = new List<ScriptStruct>();
            // Scriptcount is a signed 16-bit value, so a negative count reads no scripts.
            for (int i = 0; i < Scriptcount; i++)
            {
                ScriptStruct script = CreateScript(br, field);
                Scripts.Add(script);
            }

            if (recordType == "QUST" && br.BaseStream.Position < br.BaseStream.Length)
            {
                try
                {
                    LoadQuestSections(br, field);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning, "VMAD: QUST fragment/alias section parse stopped early: {0}", ex.Message);
                }
            }
            else if (recordType == "SCEN" && br.BaseStream.Position < br.BaseStream.Length)
            {
                try
                {
                    LoadSceneSections(br, field);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning, "VMAD: SCEN fragment section parse stopped early: {0}", ex.Message);
                }
            }
            else if (recordType == "INFO" && br.BaseStream.Position < br.BaseStream.Length)
            {
                try
                {
                    // An INFO section with bind version 4 holds a flags byte. A single fragment
                    // script follows when either of the two low bits is set; for example, flags 2
                    // gives 2 & 3 = 2. Any other bind version leaves the rest unread.
                    byte bindVersion = br.ReadByte();
                    if (bindVersion == 4)
                    {
                        byte extraBindDataFlags = br.ReadByte();
                        bool hasEntry = (extraBindDataFlags & 3) != 0;
                        if (hasEntry)
                        {
                            ScriptStruct script = CreateScript(br, field);
                            script.Source = ScriptSource.FragmentEntry;
                            Scripts.Add(script);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning, "VMAD: INFO fragment section parse stopped early: {0}", ex.Message);
                }
            }
            else if (recordType == "PERK" && br.BaseStream.Position < br.BaseStream.Length)
            {
                try
                {
                    LoadPerkSections(br, field);
                }
                catch (Exception ex)
                {
                    Logging.Write(LogLevel.Warning, "VMAD: PERK fragment section parse stopped early: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Bind versions other than 3 and 4 throw, and Load catches and logs the exception. A
        /// script always follows the flags byte, then one name pair per set low flag bit, then a
        /// counted list of phase fragments.
        /// </summary>
        private void LoadSceneSections(BinaryReader br, string field)
        {
            byte bindVersion = br.ReadByte();
            if (bindVersion != 3 && bindVersion != 4)
            {
                throw new InvalidDataException($"Unsupported SCEN fragment bind version {bindVersion}");
            }

            byte extraBindDataFlags = br.ReadByte();
            ScriptStruct script = CreateScript(br, field);
            script.Source = ScriptSource.FragmentEntry;
            Scripts.Add(script);

            // Bits are checked in the order 1, then 2. Flags 3 adds two entries tagged 1 and 2,
            // flags 0 adds none, and higher bits are ignored.
            foreach (byte flag in new byte[] { 1, 2 })
            {
                if ((extraBindDataFlags & flag) == 0)
                    continue;

                // One byte precedes each flag entry's names and is discarded.
                br.ReadByte();
                SceneFragments.Add(new SceneFragmentStruct
                {
                    Flags = flag,
                    ScriptName = br.ReadLengthString(2),
                    FragmentName = br.ReadLengthString(2)
                });
            }

            // Each phase entry is a flags byte, a phase index byte and four skipped bytes,
            // followed by the two names. The object initializer performs its reads in the written
            // order, so reordering its members would shift the layout.
            ushort phaseFragmentCount = br.ReadUInt16();
            for (int i = 0; i < phaseFragmentCount; i++)
            {
                byte flags = br.ReadByte();
                byte phaseIndex = br.ReadByte();
                br.ReadBytes(4);
                SceneFragments.Add(new SceneFragmentStruct
                {
                    Flags = flags,
                    PhaseIndex = phaseIndex,
                    ScriptName = br.ReadLengthString(2),
                    FragmentName = br.ReadLengthString(2)
                });
            }
        }

        /// <summary>
        /// Only bind version 4 is accepted. A script comes first, then a 16-bit count of fragment
        /// entries; each entry is two 16-bit values, a flags byte and two names, read in
        /// initializer order.
        /// </summary>
        private void LoadPerkSections(BinaryReader br, string field)
        {
            byte bindVersion = br.ReadByte();
            if (bindVersion != 4)
            {
                throw new InvalidDataException($"Unsupported PERK fragment bind version {bindVersion}");
            }

            ScriptStruct script = CreateScript(br, field);
            script.Source = ScriptSource.FragmentEntry;
            Scripts.Add(script);

            ushort fragmentCount = br.ReadUInt16();
            for (int i = 0; i < fragmentCount; i++)
            {
                PerkFragments.Add(new PerkFragmentStruct
                {
                    EntryIndex = br.ReadUInt16(),
                    Unknown = br.ReadUInt16(),
                    Flags = br.ReadByte(),
                    ScriptName = br.ReadLengthString(2),
                    FragmentName = br.ReadLengthString(2)
                });
            }
        }

        /// <summary>
        /// The quest section is a bind version byte, a 16-bit fragment count, an optional fragment
        /// script, the fragments, and then an alias list that is read only if bytes remain.
        /// </summary>
        private void LoadQuestSections(BinaryReader br, string field)
        {
            byte bindVersion = br.ReadByte();
            ushort fragmentCount = br.ReadUInt16();

            string fragmentScriptName = br.ReadLengthString(2);
            // An empty script name means there is no fragment script: its status byte and property
            // count are not read, and the stream continues straight at the fragments.
            if (!string.IsNullOrEmpty(fragmentScriptName))
            {
                // Built inline rather than through CreateScript because the name was already read
                // to test for emptiness; the initializer reads the status and then the property
                // count, in that order.
                ScriptStruct fragmentScript = new ScriptStruct
                {
                    Scriptname = fragmentScriptName,
                    Status = br.ReadByte(),
                    Propertycount = br.ReadUInt16(),
                    Properties = new List<VmadPropertyStruct>(),
                    Source = ScriptSource.FragmentEntry
                };
                for (int i = 0; i < fragmentScript.Propertycount; i++)
                {
                    fragmentScript.Properties.Add(CreateProperty(br, field));
                }

                Scripts.Add(fragmentScript);
            }

            for (int i = 0; i < fragmentCount; i++)
            {
                // Each fragment is a stage and a stage index as 32-bit values, one discarded byte,
                // then the script and fragment names.
                FragmentStruct fragment = new FragmentStruct
                {
                    Stage = br.ReadUInt32(),
                    StageIndex = br.ReadUInt32()
                };
                br.ReadByte();
                fragment.ScriptName = br.ReadLengthString(2);
                fragment.FragmentName = br.ReadLengthString(2);
                Fragments.Add(fragment);
            }

            // A quest section can end right after the fragments, in which case no alias count is
            // read.
            if (br.BaseStream.Position >= br.BaseStream.Length)
                return;

            ushort aliasCount = br.ReadUInt16();
            for (int aliasIndex = 0; aliasIndex < aliasCount; aliasIndex++)
            {
                short alias;
                // Each alias starts with an eight-byte object reference whose field order follows
                // the outer Objectformat, as in ProcessProperty. Only its alias ID is kept; the
                // form ID is dropped.
                if (Objectformat == 1)
                {
                    br.ReadUInt32();
                    alias = br.ReadInt16();
                    br.ReadBytes(2);
                }
                else
                {
                    br.ReadBytes(2);
                    alias = br.ReadInt16();
                    br.ReadUInt32();
                }

                short unknown = br.ReadInt16();
                short aliasObjectFormat = br.ReadInt16();
                ushort aliasScriptCount = br.ReadUInt16();

                // The alias's own object format governs the object properties of its scripts. The
                // finally block restores the outer format even if a script read throws, so later
                // aliases see the original value.
                short previousObjectFormat = Objectformat;
                Objectformat = aliasObjectFormat;
                try
                {
                    for (int scriptIndex = 0; scriptIndex < aliasScriptCount; scriptIndex++)
                    {
                        ScriptStruct aliasScript = CreateScript(br, field);
                        aliasScript.AttachedAliasId = alias;
                        aliasScript.Source = ScriptSource.Alias;
                        Scripts.Add(aliasScript);
                    }
                }
                finally
                {
                    Objectformat = previousObjectFormat;
                }
            }
        }

		/// <summary>
		/// Reads a name, a status byte and a 16-bit property count, then that many properties. Id,
		/// FormID and Source are not set here.
		/// </summary>
		private ScriptStruct CreateScript(BinaryReader br, string field)
        {
            ScriptStruct script = new ScriptStruct();
            script.Scriptname = br.ReadLengthString(2);
            script.Status = br.ReadByte();
            script.Propertycount = br.ReadUInt16();

            script.Properties = new List<VmadPropertyStruct>();
            for (int j = 0; j < script.Propertycount; j++)
            {
                VmadPropertyStruct property = CreateProperty(br, field);
                script.Properties.Add(property);
            }

            return script;
        }

        /// <summary>
        /// Every property starts with its name, a type byte cast to VMADType and a status byte; the
        /// payload layout then depends on the type.
        /// </summary>
        private VmadPropertyStruct CreateProperty(BinaryReader br, string field)
        {
            VmadPropertyStruct outprop = new VmadPropertyStruct();
			outprop.Propertyname = br.ReadLengthString(2);
			outprop.Propertytype = (VMADType)br.ReadByte();
			outprop.Status = br.ReadByte();

			ProcessProperty(br, field, outprop);
			return outprop;
        }

        /// <summary>
        /// Fills only the PropertyDataStruct member that matches the type. Counts for arrays and
        /// nested structures are 32-bit unsigned values, and nested elements go back through
        /// CreateProperty, so structures can nest as deep as the data goes.
        /// </summary>
        private void ProcessProperty(BinaryReader br, string field, VmadPropertyStruct property)
        {
            switch (property.Propertytype)
            {
                case VMADType.Object:
                    // Both layouts span eight bytes. Format 1 stores the form ID, the alias and
                    // two skipped bytes; any other format stores two skipped bytes, the alias,
                    // then the form ID.
                    if (Objectformat == 1)
                    {
                        property.Data.ObjectData = new VMADObjectData
                        {
                            FormID = br.ReadUInt32(),
                            Alias = br.ReadInt16()
                        };
                        br.ReadBytes(2);
                    }
                    else
                    {
                        br.ReadBytes(2);
                        property.Data.ObjectData = new VMADObjectData
                        {
                            Alias = br.ReadInt16(),
                            FormID = br.ReadUInt32()
                        };
                    }
                    break;

                case VMADType.lenstring:
					property.Data.LenStringData = br.ReadLengthString(2);
					break;

				case VMADType.int32:
					property.Data.Int32Data = br.ReadInt32();
					break;

				case VMADType.floatvalue:
					property.Data.FloatData = br.ReadSingle();
					break;

				case VMADType.boolvalue:
					property.Data.BooleanData = br.ReadByte() > 0;
					break;

				// Both struct variants share one layout: a 32-bit count followed by that many full
				// properties.
				case VMADType.ScriptPropertyStruct1:
					property.Data.Properties = new List<VmadPropertyStruct>();
					{
                        uint count = br.ReadUInt32();
                        for (int i = 0; i < count; i++)
                        {
							property.Data.Properties.Add(CreateProperty(br, field));
                        }
                    }
                    break;

                case VMADType.ScriptPropertyStruct2:
					property.Data.Properties = new List<VmadPropertyStruct>();
					{
                        uint count = br.ReadUInt32();
                        for (int i = 0; i < count; i++)
                        {
                            property.Data.Properties.Add(CreateProperty(br, field));
                        }
                    }
                    break;

                case VMADType.ArrayofObjects:
                    {
                        uint count = br.ReadUInt32();
						property.Data.ObjectDataArray = new List<VMAD.VmadDataStruct>();
                        for (int i = 0; i < count; i++)
                        {
                            var prop = new VmadDataStruct();
                            // Unlike the single-object case, array elements are read only for
                            // formats 1 and 2. Any other format adds an element with default
                            // values and reads no bytes.
                            if (Objectformat == 1)
                            {
                                prop.FormID = br.ReadUInt32();
                                prop.Alias = br.ReadInt16();
                                br.ReadBytes(2);
                            }
                            else if (Objectformat == 2)
                            {
                                br.ReadBytes(2);
                                prop.Alias = br.ReadInt16();
                                prop.FormID = br.ReadUInt32();
                            }
							property.Data.ObjectDataArray.Add(prop);
                        }
                    }
                    break;

                case VMADType.Arrayoflenstrings:
                    {
                        uint count = br.ReadUInt32();
						property.Data.LenStringDataArray = new List<string>();
                        for (int i = 0; i < count; i++)
                        {
                            string data = br.ReadLengthString(2);
							property.Data.LenStringDataArray.Add(data);
                        }
                    }
                    break;

                case VMADType.Arrayofint32:
                    {
                        uint count = br.ReadUInt32();
						property.Data.Int32DataArray = new List<int>();
                        for (int i = 0; i < count; i++)
                        {
                            int data = br.ReadInt32();
							property.Data.Int32DataArray.Add(data);
                        }
                    }
                    break;

                case VMADType.Arrayoffloats:
                    {
                        uint count = br.ReadUInt32();
						property.Data.FloatDataArray = new List<float>();
                        for (int i = 0; i < count; i++)
                        {
                            float data = br.ReadSingle();
							property.Data.FloatDataArray.Add(data);
                        }
                    }
                    break;

                case VMADType.Arrayofbools:
                    {
                        uint count = br.ReadUInt32();
						property.Data.BooleanDataArray = new List<bool>();
                        for (int i = 0; i < count; i++)
                        {
                            bool data = br.ReadByte() > 0;
							property.Data.BooleanDataArray.Add(data);
                        }
                    }
                    break;

                // Each array element is its own 32-bit property count followed by that many
                // properties, stored as a ScriptpropertiesStruct.
                case VMADType.ArrayofScriptPropertyStructs:
                    {
                        uint count = br.ReadUInt32();
						property.Data.ScriptArray = new List<VMAD.ScriptpropertiesStruct>();
                        for (int i = 0; i < count; i++)
                        {
                            VMAD.ScriptpropertiesStruct scriptProperty = new VMAD.ScriptpropertiesStruct();
                            scriptProperty.Count = br.ReadUInt32();
                            scriptProperty.Properties = new List<VMAD.VmadPropertyStruct>();
                            for (int j = 0; j < scriptProperty.Count; j++)
                            {
                                scriptProperty.Properties.Add(CreateProperty(br, field));
                            }
							property.Data.ScriptArray.Add(scriptProperty);
                        }
                    }
                    break;

                // A type without a case reads no payload bytes.
                default:
                    break;
            }

            return;
        }
    }
}
