/*
 * Keeps a JSON record, stored in the game directory, of changes made by mod installs: installed
 * files with a CRC and backup path, test file slots, and archive list entries. Load reads the
 * record or starts an empty one, callers add entries through Files and the Record methods, and
 * Save writes the whole object back under the same file name. Lookups and duplicate checks compare
 * strings ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Server76.Common;

namespace Server76.Logic.ModSupport
{
	public class ModInstallManifest
	{
		public const string ManifestFileName = "Server76.ModInstalls.json";

		public List<InstalledFileEntry>  Files { get; set; } = new List<InstalledFileEntry>();
		public List<TestFileSlotEntry>  TestFileSlots { get; set; } = new List<TestFileSlotEntry>();
		public List<ArchiveListEntry>  ArchiveListEntries { get; set; } = new List<ArchiveListEntry>();

		public static ModInstallManifest Load(string gameDirectory)
		{
			var path = Path.Combine(gameDirectory, ManifestFileName);
			if (File.Exists(path))
			{
				var manifest = Json.Deserialize<ModInstallManifest>(File.ReadAllText(path));
				if (manifest != null)
				{
					// Lists that are missing or null in the JSON become empty lists, so callers
					// can use them without null checks.
					if (manifest.Files == null) manifest.Files = new List<InstalledFileEntry>();
					if (manifest.TestFileSlots == null) manifest.TestFileSlots = new List<TestFileSlotEntry>();
					if (manifest.ArchiveListEntries == null) manifest.ArchiveListEntries = new List<ArchiveListEntry>();
					return manifest;
				}
			}
			// A missing file or a null deserialization result both give an empty manifest.
			return new ModInstallManifest();
		}

		public void Save(string gameDirectory)
		{
			// Overwrites any existing manifest with the full current state.
			File.WriteAllText(Path.Combine(gameDirectory, ManifestFileName), Json.Serialize(this));
		}

		/// <summary>
		/// Returns null when no entry's path matches.
		/// </summary>
		public InstalledFileEntry FileFor(string relativePath) =>
			Files.FirstOrDefault(f => string.Equals(f.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));

		public void RecordTestFileSlot(string mod, string key, string value)
		{
			// Slots are matched by Value alone, so recording the same value again, in any letter
			// case, reassigns its Mod and Key instead of adding a second slot.
			var existing = TestFileSlots.FirstOrDefault(s => string.Equals(s.Value, value, StringComparison.OrdinalIgnoreCase));
			if (existing == null)
				TestFileSlots.Add(new TestFileSlotEntry { Mod = mod, Key = key, Value = value });
			else
			{
				existing.Mod = mod;
				existing.Key = key;
			}
		}

		public void RecordArchiveListEntry(string mod, string category, string key, string value)
		{
			// Mod is not compared, so the first mod to record a given category, key and value
			// keeps that entry.
			if (!ArchiveListEntries.Any(a => string.Equals(a.Category, category, StringComparison.OrdinalIgnoreCase)
			                                 && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)
			                                 && string.Equals(a.Value, value, StringComparison.OrdinalIgnoreCase)))
				ArchiveListEntries.Add(new ArchiveListEntry { Mod = mod, Category = category, Key = key, Value = value });
		}
	}

	public class InstalledFileEntry
	{
		public string Mod { get; set; }
		public string RelativePath { get; set; }
		public uint CRC { get; set; }
		public string BackupPath { get; set; }
	}

	public class TestFileSlotEntry
	{
		public string Mod { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public class ArchiveListEntry
	{
		public string Mod { get; set; }
		public string Category { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}
}
