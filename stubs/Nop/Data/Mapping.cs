// Stands in for the nopCommerce host: Nop.Data.Mapping (table/column names and the entity → table mapping that the
// repositories (linq2db) and the migrations (FluentMigrator, TableFor<T>) share).
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;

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
}

/// <summary>linq2db mapping of every entity: table name, Id identity primary key, the mapped properties as columns
/// (enums as int, nullable where the property is), every other property not a column</summary>
public partial class EntityMetadataReader : IMetadataReader
{
    private static bool IsEntity(Type type) => typeof(Core.BaseEntity).IsAssignableFrom(type) && !type.IsAbstract;

    public MappingAttribute[] GetAttributes(Type type) =>
        IsEntity(type) ? [new LinqToDB.Mapping.TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

    public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
    {
        if (!IsEntity(type) || memberInfo is not PropertyInfo)
            return [];

        var property = type.GetProperty(memberInfo.Name, BindingFlags.Public | BindingFlags.Instance);
        if (property == null || !EntityMapping.IsMapped(property))
            return [new NotColumnAttribute()];

        var column = new LinqToDB.Mapping.ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
        {
            CanBeNull = EntityMapping.IsNullable(property.PropertyType)
        };
        return property.Name == nameof(Core.BaseEntity.Id)
            ? [column, new PrimaryKeyAttribute(), new IdentityAttribute()]
            : [column];
    }

    public MemberInfo[] GetDynamicColumns(Type type) => [];

    public string GetObjectID() => nameof(EntityMetadataReader);
}
