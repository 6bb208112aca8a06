using SharpBSABA2;

namespace Server76.Logic.Data.Models.DBModels;

/// <summary>Where an archived file sits: its hashes, path and archive, and for audio its length.</summary>
public class BA2HashXRef
{
    public long NameHash { get; set; }
    public long DirectoryHash { get; set; }
    public string Filename { get; set; }
    public string ArchiveName { get; set; }
    /// <summary>Seconds; 0 until the audio length is worked out.</summary>
    public double AudioDuration { get; set; }

    public BA2HashXRef()
    {
    }

    public BA2HashXRef(ArchiveEntry file, Archive archive)
    {
        NameHash = file.nameHash;
        DirectoryHash = file.dirHash;
        Filename = file.FullPath;
        ArchiveName = archive.FileName;
    }
}
