namespace Server76.Logic.World.Classes
{
    /// <summary>
    /// A song the radio can play: its sound form and its length in seconds.
    /// </summary>
    public class RadioSongObj
    {
        public uint song { get; set; }
        public uint length { get; set; }
    }
}
