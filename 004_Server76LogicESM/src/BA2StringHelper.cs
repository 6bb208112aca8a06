/*
 * Holds string table text keyed by form ID in a sorted dictionary, built from an existing map or
 * from imported BA2String records. Duplicate IDs keep the last value seen, and lookups of missing
 * IDs return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Data.Models.DBModels;

namespace Server76.Logic.ESM
{
    public class BA2StringHelper
    {
        private readonly SortedDictionary<UInt32, string> strings = new();

        public BA2StringHelper()
        {
        }

        public BA2StringHelper(IDictionary<UInt32, string> source)
        {
            foreach (var kvp in source)
            {
                strings[kvp.Key] = kvp.Value;
            }
        }

        public BA2StringHelper(List<BA2String> inputStrings)
        {
            // Only records whose locale equals the configured locale are kept, so a mismatch
            // leaves the helper empty.
            var validStrings = inputStrings.Where(item => item.Locale == Settings.Instance.Locale);

            foreach (var str in validStrings)
            {
                // A repeated form ID overwrites the earlier text, so the last record in input
                // order wins.
                if (!strings.ContainsKey(str.FormID))
                {
                    strings.Add(str.FormID, str.Text);
                }
                else
                {
                    strings[str.FormID] = str.Text;
                }
            }
        }

        public string GetString(uint id, string locale = "en")
        {
            return strings.TryGetValue(id, out var text) ? text : "";
        }
    }
}
