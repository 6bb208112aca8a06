namespace Server76.Common.Attributes;

/// <summary>
/// Leaves a property out of ObjectToString's dump.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false)]
public class ToStringExclude : Attribute
{
}
