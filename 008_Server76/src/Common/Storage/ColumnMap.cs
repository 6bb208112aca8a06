using System.Reflection;

namespace Server76.Common.Storage;

/// <summary>
/// One property's table and column layout: its name, indexes, compiled
/// accessors, and value converters. Built once per property in
/// <see cref="TableMap" /> from reflection metadata, so every later access
/// is a compiled delegate call.
/// </summary>
public sealed class ColumnMap
{
    /// <summary>
    /// The unquoted property name, which is also the key for TableMap.Column.
    /// </summary>
    public required string Name { get; init; }
    public required PropertyInfo Property { get; init; }
    public required Type ClrType { get; init; }
    /// <summary>
    /// Set by either PrimaryKeyAttribute or KeyAttribute.
    /// </summary>
    public bool IsPrimaryKey { get; init; }
    public bool IsAutoIncrement { get; init; }
    public bool IsIndexed { get; init; }
    /// <summary>
    /// Never true unless IsIndexed is also true.
    /// </summary>
    public bool IsUnique { get; init; }

    /// <summary>The SQLite column type this property is stored as.</summary>
    public required string SqlType { get; init; }

    /// <summary>The column name, already quoted.</summary>
    public required string Quoted { get; init; }

    /// <summary>The query parameter name for this property, @-prefixed.</summary>
    public required string Parameter { get; init; }

    /// <summary>
    /// Get and Set carry raw property values; ToDb and FromDb are the SqlValue converters for this
    /// same ClrType.
    /// </summary>
    public required Func<object, object?> Get { get; init; }
    public required Action<object, object?> Set { get; init; }
    public required Func<object?, object?> ToDb { get; init; }
    public required Func<object?, object?> FromDb { get; init; }

    /// <summary>Gets this property's value from an entity, already converted for SQLite.</summary>
    public object? GetDbValue(object entity) => ToDb(Get(entity));

    /// <summary>Sets this property on an entity from a SQLite value.</summary>
    public void SetFromDb(object entity, object? dbValue) => Set(entity, FromDb(dbValue));
}
