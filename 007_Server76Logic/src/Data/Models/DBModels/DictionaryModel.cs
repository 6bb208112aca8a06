/*
 * Word row with an auto-numbered Id and an indexed Word column.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Data.Models.DBModels;

class DictionaryModel
{
    [PrimaryKey]
    [AutoIncrement]
    public uint Id { get; set; }
    [Index]
    public string Word { get; set; }
}
