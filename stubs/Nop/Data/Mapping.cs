// Stands in for the nopCommerce host: Nop.Data.Mapping (table/column names and the entity → table mapping that the
// repositories (linq2db) and the migrations (FluentMigrator, TableFor<T>) share).
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using LinqToDB.Mapping;

namespace Nop.Data.Mapping;

public static partial class NameCompatibilityManager
{
    /// <summary>The table of an entity: its class name</summary>
    public static string GetTableName(Type type) => type.Name;

    /// <summary>The column of a property: its name</summary>
    public static string GetColumnName(Type type, string propertyName) => propertyName;
}

/// <summary>Which properties of an entity are columns: public read/write properties of a simple type, not [NotMapped]</summary>
public static partial class EntityMapping
{
    public static bool IsMapped(PropertyInfo property) =>
        property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
        && property.GetSetMethod() != null && !property.IsDefined(typeof(NotMappedAttribute), true)
        && IsSimpleType(property.PropertyType);

    public static bool IsSimpleType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
               || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(TimeSpan);
    }

    public static bool IsNullable(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

    public static IList<PropertyInfo> GetColumns(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(IsMapped)
            .OrderBy(p => p.Name == nameof(Core.BaseEntity.Id) ? 0 : 1).ToList();

    private static readonly ConcurrentDictionary<Type, bool> _mapped = new();
    private static readonly object _lock = new();

    /// <summary>Maps the entity for linq2db once: table name, Id identity primary key, columns, the rest not mapped</summary>
    public static void EnsureMapped(MappingSchema mappingSchema, Type type)
    {
        if (_mapped.ContainsKey(type))
            return;

        lock (_lock)
        {
            if (_mapped.ContainsKey(type))
                return;

            var builder = new FluentMappingBuilder(mappingSchema);
            builder.HasAttribute(type, new LinqToDB.Mapping.TableAttribute(NameCompatibilityManager.GetTableName(type)));
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!IsMapped(property))
                {
                    builder.HasAttribute(property, new NotColumnAttribute());
                    continue;
                }

                builder.HasAttribute(property, new LinqToDB.Mapping.ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
                {
                    CanBeNull = IsNullable(property.PropertyType)
                });
                if (property.Name == nameof(Core.BaseEntity.Id))
                {
                    builder.HasAttribute(property, new PrimaryKeyAttribute());
                    builder.HasAttribute(property, new IdentityAttribute());
                }
            }

            builder.Build();
            _mapped[type] = true;
        }
    }
}
