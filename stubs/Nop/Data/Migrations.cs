// Stands in for the nopCommerce host: Nop.Data.Migrations and Nop.Data.Extensions (NopMigration, TableFor<T>, and the
// runner that applies a plug-in's FluentMigrator migrations to the SQLite file on install / uninstall).
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.VersionTableInfo;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A FluentMigrator migration whose version is its date (ticks of "yyyy/MM/dd HH:mm:ss:fffffff")</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public partial class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(GetVersion(dateTime), description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }

        /// <summary>
        /// Only this one layout is accepted, and any other throws a FormatException; nopCommerce's
        /// attribute also accepts dash- and dot-separated dates and dates without fractional
        /// seconds.
        /// </summary>
        private static long GetVersion(string dateTime) =>
            DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
    }

    public partial interface IMigrationManager
    {
        /// <summary>Runs Up of every migration of the assembly not applied yet</summary>
        void ApplyUpMigrations(Assembly assembly);

        /// <summary>Runs Down of every applied migration of the assembly, newest first, and forgets them</summary>
        void ApplyDownMigrations(Assembly assembly);
    }

    public partial class MigrationManager(NopDataProvider dataProvider) : IMigrationManager
    {
        protected virtual ServiceProvider CreateRunnerServices(Assembly assembly) => new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite()
                .WithGlobalConnectionString(dataProvider.ConnectionString)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);

        public virtual void ApplyUpMigrations(Assembly assembly)
        {
            using var services = CreateRunnerServices(assembly);
            using var scope = services.CreateScope();
            // Runs every pending migration whatever its TargetMigrationProcess; nopCommerce's
            // manager takes a process type and skips migrations aimed at the other one.
            scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        public virtual void ApplyDownMigrations(Assembly assembly)
        {
            using var services = CreateRunnerServices(assembly);
            using var scope = services.CreateScope();
            var runner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
            var versionLoader = scope.ServiceProvider.GetRequiredService<IVersionLoader>();
            var migrations = scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations();
            foreach (var migration in migrations.Values.OrderByDescending(m => m.Version))
            {
                if (!versionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                    continue;

                runner.Down(migration.Migration);
                versionLoader.DeleteVersion(migration.Version);
            }
        }
    }
}

namespace Nop.Data.Extensions
{
    public static partial class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: Id identity primary key, one column per mapped property (enums as int,
        /// nullable where the property is)</summary>
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            // Columns come only from the property types; nopCommerce's version also applies the
            // entity's builder class, so column lengths and foreign keys declared there have no
            // counterpart here.
            var type = typeof(TEntity);
            var table = expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            foreach (var property in EntityMapping.GetColumns(type))
            {
                var column = table.WithColumn(NameCompatibilityManager.GetColumnName(type, property.Name));
                if (property.Name == nameof(BaseEntity.Id))
                {
                    column.AsInt32().NotNullable().PrimaryKey().Identity();
                    continue;
                }

                var options = SetType(column, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                if (EntityMapping.IsNullable(property.PropertyType))
                    options.Nullable();
                else
                    options.NotNullable();
            }

            return table;
        }

        private static ICreateTableColumnOptionOrWithColumnSyntax SetType(ICreateTableColumnAsTypeSyntax column, Type type)
        {
            if (type.IsEnum)
                type = Enum.GetUnderlyingType(type);

            return type switch
            {
                _ when type == typeof(int) => column.AsInt32(),
                _ when type == typeof(long) => column.AsInt64(),
                _ when type == typeof(short) => column.AsInt16(),
                _ when type == typeof(byte) => column.AsByte(),
                _ when type == typeof(bool) => column.AsBoolean(),
                _ when type == typeof(decimal) => column.AsDecimal(18, 4),
                _ when type == typeof(double) => column.AsDouble(),
                _ when type == typeof(float) => column.AsFloat(),
                _ when type == typeof(DateTime) => column.AsDateTime2(),
                _ when type == typeof(DateTimeOffset) => column.AsDateTimeOffset(),
                _ when type == typeof(Guid) => column.AsGuid(),
                _ when type == typeof(byte[]) => column.AsBinary(int.MaxValue),
                _ when type == typeof(TimeSpan) => column.AsTime(),
                _ => column.AsString(int.MaxValue)
            };
        }
    }
}
