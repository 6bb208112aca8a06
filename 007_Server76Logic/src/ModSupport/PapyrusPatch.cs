using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Server76.Logic.ModSupport
{
  /// <summary>
  /// how the asm bytes are encoded on the wire. <see cref="Raw"/> means the
  /// bytes are there verbatim.
  /// </summary>
  public enum PatchCodec : byte
  {
    /// <summary>
    /// The enum is byte-backed, so codec values must stay within 0 to 255 and keep their numbers.
    /// </summary>
    Raw = 0,
    Swf = 1,
  }

  /// <summary>
  /// how a patch combines with the game asm it is patching.
  /// </summary>
  [JsonConverter(typeof(JsonStringEnumConverter<SwfPatchOp>))]
  public enum SwfPatchOp
  {
    /// <summary>
    /// Serialized to JSON by member name, so renaming a member breaks existing patch data.
    /// </summary>
    Replace = 0,
    InsertAfter = 1,
    Delta = 2,
  }
}
