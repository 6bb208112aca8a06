namespace Server76.Logic.World.Classes
{
    /// <summary>
    /// The DJ lines spoken around a song: the song form with its intro and outro forms.
    /// </summary>
    public class RadioDJ
    {
        public uint song { get; set; }
        public uint intro { get; set; }
        public uint outro { get; set; }
    }
}
