/*
 * Holds a record keyed by FormID with a loaded flag, ESM name list and cache version.
 */
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.Services.ServiceClasses;

public class CSVMetaDataTag
{
    [Key] public uint FormID { get; set; }

    public bool IsLoaded { get; set; }

    public List<string> LoadedESM { get; set; } = new();

    public int CacheVersion { get; set; }
}
