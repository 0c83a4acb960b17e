/*
 * Creates the runtime-state table and a unique index on Name and StoreId, which limits each name
 * to one row per store. Both steps check the live database first, so a rerun adds only what is
 * missing.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.SageAccounting.Domain;

namespace MelveVo.Plugin.Misc.SageAccounting.Data;

/// <summary>
/// Creates the <see cref="SageAccountingState"/> runtime-state table.
/// </summary>
[NopMigration(
    "2026/11/12 20:31:07:9614582",
    "MelveVo.SageAccounting runtime state table",
    MigrationProcessType.NoMatter)]
public class StateMigration : Migration
{
    private const string StateNameStoreIdIndexName = "IX_ZENDATRA_SAGE_State_Name_StoreId";

    private static string StateTableName =>
        NameCompatibilityManager.GetTableName(typeof(SageAccountingState));

    public override void Up()
    {
        if (!Schema.Table(StateTableName).Exists())
            Create.TableFor<SageAccountingState>();

        if (!Schema.Table(StateTableName).Index(StateNameStoreIdIndexName).Exists())
        {
            // Name comes first, so this index also serves lookups by name alone. A duplicate Name
            // and StoreId pair fails at insert.
            Create.Index(StateNameStoreIdIndexName)
                .OnTable(StateTableName)
                .OnColumn(nameof(SageAccountingState.Name))
                .Ascending()
                .OnColumn(nameof(SageAccountingState.StoreId))
                .Ascending()
                .WithOptions().Unique()
                .WithOptions().NonClustered();
        }
    }

    /// <summary>
    /// Removing the table also removes its index, so Down needs only this one guarded drop.
    /// </summary>
    public override void Down()
    {
        if (Schema.Table(StateTableName).Exists())
            Delete.Table(StateTableName);
    }
}
