namespace Server76.Logic.ESM.Signatures
{
    [Flags]
    public enum ESMActorValueFlags : uint
    {
    }

    public enum ESMActorValueType : uint
    {
    }

    [Flags]
    public enum ESMActorValueNetworkingFlags : uint
    {
    }
}
