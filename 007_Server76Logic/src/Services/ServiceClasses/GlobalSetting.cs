/*
 * A storage record that pairs an auto-incremented key with an integer, a text and a float value.
 */
using Server76.Common.Storage;

namespace Server76.Logic.Services.ServiceClasses
{
    public class GlobalSetting
    {
        [PrimaryKey][AutoIncrement]
        public uint Id { get; set; }

        public uint Value { get; set; }
        public string Text { get; set; }

        public float GameValue { get; set; }
    }
}
