/*
 * Describes SWF patch operations as JSON data. Each operation carries an Op, a TagIndex and,
 * optionally, a tag list or a DeltaFile. Each tag carries a Code plus optional Data, BitmapFile
 * and CharacterId. Null strings and a zero CharacterId are omitted when writing.
 */
using System.Text.Json.Serialization;

namespace Server76.Logic.ModSupport;

public class SwfPatchTag
{
    public int Code { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Data { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string BitmapFile { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int CharacterId { get; set; }
}

public class SwfPatchOperation
{
    public SwfPatchOp Op { get; set; }
    public int TagIndex { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SwfPatchTag> Tags { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string DeltaFile { get; set; }
}
