namespace Server76.Common.Storage;

/// <summary>
/// Names the table a type is stored in; without it the class name is used.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TableNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class AutoIncrementAttribute : Attribute
{
}

/// <summary>
/// The property is not a column.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class IgnoreAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class IndexAttribute(bool unique = false) : Attribute
{
    public bool Unique { get; set; } = unique;
}
