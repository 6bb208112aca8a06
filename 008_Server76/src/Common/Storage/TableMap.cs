/*
 * Builds and caches, per entity type, the table layout that storage code reads and writes rows
 * through. For returns the one shared map for a type; the constructor walks the public instance
 * properties, keeps those IsPersistable accepts, and gives each a ColumnMap with its SQLite type,
 * quoted name, parameter name, getter and setter, and SqlValue converters in both directions. From
 * that column array it then derives the key, the insert and update column sets, the SELECT list
 * and a by-name lookup, so callers never reflect per row. Accessors are compiled expression trees
 * where the declaring type and accessor are public, and plain reflection otherwise.
 */
using System.Reflection;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Server76.Common.Storage;

/// <summary>
/// A persisted entity's class layout: its table and columns, with compiled
/// accessors and converters built once and reused for every row read,
/// written, or inserted.
/// </summary>
public sealed class TableMap
{
    /// <summary>
    /// Keyed by entity type. GetOrAdd may run the constructor more than once under a race, but only
    /// one map is stored and handed to every caller.
    /// </summary>
    static readonly ConcurrentDictionary<Type, TableMap> Cache = new();

    public Type EntityType { get; }
    public string TableName { get; }
    public string Quoted { get; }
    public ColumnMap[] Columns { get; }
    public Func<object?> New { get; }
    public ColumnMap? PrimaryKey { get; }

    /// <summary>All columns except the auto-increment key, which the database assigns.</summary>
    public ColumnMap[] InsertColumns { get; }
    /// <summary>All columns except the key, used by UPDATE's SET list.</summary>
    public ColumnMap[] UpdateColumns { get; }
    /// <summary>The quoted, comma-space-separated projection list SELECT uses, in Columns order.</summary>
    public string SelectList { get; }

    public static TableMap For(Type type) => Cache.GetOrAdd(type, static t => new TableMap(t));
    public static TableMap For<T>() => For(typeof(T));

    TableMap(Type type)
    {
        EntityType = type;
        // Without a TableName attribute the table takes the simple class name, with no namespace.
        TableName = type.GetCustomAttribute<TableNameAttribute>()?.Name ?? type.Name;
        Quoted = Quote(TableName);

        var columns = new List<ColumnMap>();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!IsPersistable(property)) continue;

            // Either this project's PrimaryKey attribute or DataAnnotations' Key marks a key, and
            // inherited attributes count too.
            bool isKey = property.IsDefined(typeof(PrimaryKeyAttribute), inherit: true)
                      || property.IsDefined(typeof(System.ComponentModel.DataAnnotations.KeyAttribute), inherit: true);
            var index = property.GetCustomAttribute<IndexAttribute>(inherit: true);

            columns.Add(new ColumnMap
            {
                Name = property.Name,
                Quoted = Quote(property.Name),
                Parameter = "@" + property.Name,
                Property = property,
                ClrType = property.PropertyType,
                IsPrimaryKey = isKey,
                IsAutoIncrement = property.IsDefined(typeof(AutoIncrementAttribute), inherit: true),
                IsIndexed = index != null,
                IsUnique = index?.Unique ?? false,
                SqlType = SqlValue.SqlTypeFor(property.PropertyType),
                Get = CompileGetter(property),
                Set = CompileSetter(property),
                ToDb = SqlValue.ToDbConverter(property.PropertyType),
                FromDb = SqlValue.FromDbConverter(property.PropertyType)
            });
        }

        Columns = columns.ToArray();
        New = CompileFactory(type);

        // Only the first key-marked column becomes PrimaryKey, but UpdateColumns still leaves out
        // every column marked as a key.
        PrimaryKey = Columns.FirstOrDefault(c => c.IsPrimaryKey);
        // Auto-increment is judged by its own flag, so a key without AutoIncrement is still
        // inserted with the entity's value.
        InsertColumns = Columns.Where(c => !c.IsAutoIncrement).ToArray();
        UpdateColumns = Columns.Where(c => !c.IsPrimaryKey).ToArray();
        SelectList = string.Join(", ", Columns.Select(c => c.Quoted));
        // Lookup is ordinal and case-sensitive: Column("id") does not find a property named Id,
        // and an unknown name gives null.
        byPropertyName = Columns.ToDictionary(c => c.Name, StringComparer.Ordinal);
    }

    readonly Dictionary<string, ColumnMap> byPropertyName;

    public ColumnMap? Column(string propertyName) => byPropertyName.GetValueOrDefault(propertyName);

    static bool IsPersistable(PropertyInfo property)
    {
        if (property.GetIndexParameters().Length != 0) return false;
        // The getter must be public and instance-level, while any instance setter qualifies, so a
        // private or init-only setter still lets rows be loaded into the property.
        if (property.GetMethod is not { IsPublic: true, IsStatic: false }) return false;
        if (property.SetMethod is not { IsStatic: false }) return false;

        return !property.IsDefined(typeof(IgnoreAttribute), inherit: true);
    }
    
    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    // ---------------------------------------------------------------------
    // Compiled accessors
    //
    // PropertyInfo.GetValue/SetValue re-validates and unboxes on every call.
    // Compiled wrappers, built once per property here, keep the hot path
    // cheap. Non-public declaring types or accessors fall back to plain
    // reflection instead.
    // ---------------------------------------------------------------------

    static bool CanCompile(PropertyInfo property, MethodInfo accessor)
        => accessor.IsPublic && property.DeclaringType!.IsVisible;

    static Func<object?> CompileFactory(Type type)
    {
        // Private and protected parameterless constructors are found too; a type without one fails
        // here, when its map is first requested.
        var ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)
                   ?? throw new InvalidOperationException($"{type.Name} needs a parameterless constructor to be persisted.");
        // Expressions are compiled only for a public type with a public constructor; otherwise
        // Activator creates each instance with non-public access.
        if (!type.IsVisible || !ctor.IsPublic)
            return () => Activator.CreateInstance(type, nonPublic: true);
        return Expression.Lambda<Func<object?>>(Expression.Convert(Expression.New(ctor), typeof(object))).Compile();
    }

    static Func<object?, object?> CompileGetter(PropertyInfo property)
    {
        if (!CanCompile(property, property.GetMethod!)) return property.GetValue;

        var instance = Expression.Parameter(typeof(object), "instance");
        var typed = Expression.Convert(instance, property.DeclaringType!);
        var read = Expression.Property(typed, property);
        // The outer Convert boxes value-typed properties, so an int property comes back as a boxed
        // int.
        return Expression.Lambda<Func<object?, object?>>(Expression.Convert(read, typeof(object)), instance).Compile();
    }

    static Action<object?, object?> CompileSetter(PropertyInfo property)
    {
        if (!CanCompile(property, property.SetMethod!)) return (instance, value) => property.SetValue(instance, value);

        var instance = Expression.Parameter(typeof(object), "instance");
        var value = Expression.Parameter(typeof(object), "value");
        var typed = Expression.Convert(instance, property.DeclaringType!);
        // The incoming value is cast to the exact property type, so it must already be of that
        // type, or null for a reference or nullable property; SetFromDb passes FromDb's output,
        // built for the same property type.
        var assign = Expression.Assign(Expression.Property(typed, property), Expression.Convert(value, property.PropertyType));
        return Expression.Lambda<Action<object?, object?>>(assign, instance, value).Compile();
    }
}
