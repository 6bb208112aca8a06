/*
 * Storage record pairing a filename with a numeric Id that the storage layer auto-increments.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Server76.Common.Storage;

namespace Server76.Logic.ESM.BA2;

public class HKXEntry
{
    [Key]
    [AutoIncrement]
    public uint Id { get; set; }

    public string Filename { get; internal set; }
}
