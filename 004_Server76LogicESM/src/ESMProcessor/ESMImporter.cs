using System.Collections.Concurrent;
using Server76.Logic.Common;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>Collects the fields that the typed records do not read.</summary>
    public static class ESMImporter
    {
        /// <summary>Each field of each record type, as "RECORD.FIELD", with how often it was met.</summary>
        public static ConcurrentDictionary<string, int> MissingFields { get; } = new();

        /// <summary>Counts the field and logs it the first time it is met for its record type.</summary>
        public static void ReportMissingField(string fieldSignature, string recordSignature)
        {
            string key = recordSignature + "." + fieldSignature;
            if (MissingFields.AddOrUpdate(key, 1, (_, n) => n + 1) == 1)
                Logging.Write(LogLevel.Verbose, "ESM: field {0} of {1} is not read", fieldSignature, recordSignature);
        }
    }
}
