namespace Server76.Logic.World.Attributes
{
    /// <summary>How a method marked with <see cref="FunctionFormAttribute"/> is reached.</summary>
    public enum ListType
    {
        /// <summary>Called on an instance (an actor or object).</summary>
        Member,
    }

    /// <summary>
    /// Names a method under the function form it stands for (for example "Respawn" on an actor).
    /// Nothing reads it at run time; it documents which form a method serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class FunctionFormAttribute : Attribute
    {
        public string Form { get; set; } = string.Empty;
        public ListType ListType { get; set; } = ListType.Member;
    }
}
