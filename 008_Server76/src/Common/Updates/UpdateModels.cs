namespace Server76.Common.Updates
{
    public enum ProductKind
    {
        Launcher,
        Server,
    }

    /// <summary>
    /// Implicit values 0 to 5, so the default is Download; reordering changes every value.
    /// </summary>
    public enum UpdatePhase
    {
        Download,
        Extract,
        Stage,
        Done,
        Failed,
        Installing,
    }
}
