namespace Server76.Logic.Data.Models.DBModels;

/// <summary>One entry of a localized strings table read from an archive.</summary>
public class BA2String
{
    public uint FormID { get; set; }
    /// <summary>Offset of the text from the end of the table's directory.</summary>
    public uint Offset { get; set; }
    public string Locale { get; set; }
    public bool IsNW { get; set; }
    public string ArchiveName { get; set; }
    public string Text { get; set; }
}
