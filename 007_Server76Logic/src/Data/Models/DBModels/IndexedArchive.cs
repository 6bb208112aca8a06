/*
 * Row keyed by archive name that holds the archive's recorded file size and last-write time in
 * ticks.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models.DBModels;

public class IndexedArchive
{
    [PrimaryKey]
    public string ArchiveName { get; set; } = "";
    public long FileSize { get; set; }
    public long LastWriteTicks { get; set; }
}
