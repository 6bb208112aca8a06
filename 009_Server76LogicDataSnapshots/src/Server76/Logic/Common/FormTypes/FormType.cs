namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// Kind of a TESForm. None is what the parameterless TESForm constructor leaves.
    /// </summary>
    public enum FormType : uint
    {
        None,
        ActorValueInfo,
    }
}
