/*
 * Builds the plugin's base schema by first queuing creation of four entity tables and then the
 * lookup indexes on three of them. Every step checks the live database before queuing anything, so
 * running Up where some objects already exist adds only the missing ones. The table-name helpers
 * and the index-name constants are shared by those checks and by the create calls, so the two
 * always refer to the same objects. Because the existence checks query the database immediately
 * but Create only queues expressions, an index on a table queued in the same run is not found and
 * is queued as well.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.SageAccounting.Domain;

namespace MelveVo.Plugin.Misc.SageAccounting.Data;

/// <summary>
/// FluentMigrator schema for MelveVo.SageAccounting — base schema.
///
/// Creates the order/refund sync tables, the event log and the tax mapping table,
/// together with their lookup indexes.
/// </summary>
[NopMigration(
    "2026/10/22 18:23:41:3571004",
    "MelveVo.SageAccounting base schema",
    MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Constants

    /// <summary>
    /// Each name is used both to test whether the index exists and to create it. Renaming one would
    /// make the check miss an index already stored under the old name, and Up would then try to
    /// create a second one.
    /// </summary>
    private const string OrderSyncOrderIdIndexName = "IX_ZENDATRA_SAGE_OrderSync_OrderId";
    private const string OrderSyncStoreIdStatusIdIndexName = "IX_ZENDATRA_SAGE_OrderSync_StoreId_StatusId";
    private const string OrderSyncStoreIdPaymentStatusIdIndexName = "IX_ZENDATRA_SAGE_OrderSync_StoreId_PaymentStatusId";
    private const string OrderSyncInvoiceIdIndexName = "IX_ZENDATRA_SAGE_OrderSync_InvoiceId";
    private const string OrderSyncInvoiceNumberIndexName = "IX_ZENDATRA_SAGE_OrderSync_InvoiceNumber";
    private const string RefundSyncOrderIdIndexName = "IX_ZENDATRA_SAGE_RefundSync_OrderId";
    private const string RefundSyncStoreIdStatusIdIndexName = "IX_ZENDATRA_SAGE_RefundSync_StoreId_StatusId";
    private const string LogCreatedOnUtcIndexName = "IX_ZENDATRA_SAGE_Log_CreatedOnUtc";
    private const string LogOrderIdIndexName = "IX_ZENDATRA_SAGE_Log_OrderId";

    #endregion

    #region Helpers

    /// <summary>
    /// The name is resolved through NameCompatibilityManager so that the existence checks and index
    /// targets match the table that TableFor creates for the same entity type.
    /// </summary>
    private static string SyncTableName => NameCompatibilityManager.GetTableName(typeof(SageOrderSync));

    private static string RefundSyncTableName => NameCompatibilityManager.GetTableName(typeof(SageRefundSync));

    private static string LogTableName => NameCompatibilityManager.GetTableName(typeof(SageLog));

    private static string TaxMappingTableName => NameCompatibilityManager.GetTableName(typeof(SageTaxMapping));

    #endregion

    #region Methods

    /// <summary>
    /// Collects the UP migration expressions.
    /// </summary>
    public override void Up()
    {
        // Tables are queued before any index, because every index below targets one of these
        // tables.
        if (!Schema.Table(SyncTableName).Exists())
            Create.TableFor<SageOrderSync>();

        if (!Schema.Table(RefundSyncTableName).Exists())
            Create.TableFor<SageRefundSync>();

        if (!Schema.Table(LogTableName).Exists())
            Create.TableFor<SageLog>();

        if (!Schema.Table(TaxMappingTableName).Exists())
            Create.TableFor<SageTaxMapping>();

        if (!Schema.Table(SyncTableName).Index(OrderSyncOrderIdIndexName).Exists())
        {
            // The unique option lets the sync table hold at most one row per OrderId. The database
            // rejects a second insert for the same order.
            Create.Index(OrderSyncOrderIdIndexName)
                .OnTable(SyncTableName)
                .OnColumn(nameof(SageOrderSync.OrderId))
                .Ascending()
                .WithOptions().Unique()
                .WithOptions().NonClustered();
        }

        // StoreId is the leading column, so this index serves filters on the store alone as well
        // as on store plus status.
        if (!Schema.Table(SyncTableName).Index(OrderSyncStoreIdStatusIdIndexName).Exists())
        {
            Create.Index(OrderSyncStoreIdStatusIdIndexName)
                .OnTable(SyncTableName)
                .OnColumn(nameof(SageOrderSync.StoreId))
                .Ascending()
                .OnColumn(nameof(SageOrderSync.StatusId))
                .Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(SyncTableName).Index(OrderSyncStoreIdPaymentStatusIdIndexName).Exists())
        {
            Create.Index(OrderSyncStoreIdPaymentStatusIdIndexName)
                .OnTable(SyncTableName)
                .OnColumn(nameof(SageOrderSync.StoreId))
                .Ascending()
                .OnColumn(nameof(SageOrderSync.PaymentStatusId))
                .Ascending()
                .WithOptions().NonClustered();
        }

        // This index and the InvoiceNumber index are not unique, so duplicate invoice values are
        // allowed.
        if (!Schema.Table(SyncTableName).Index(OrderSyncInvoiceIdIndexName).Exists())
        {
            Create.Index(OrderSyncInvoiceIdIndexName)
                .OnTable(SyncTableName)
                .OnColumn(nameof(SageOrderSync.InvoiceId))
                .Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(SyncTableName).Index(OrderSyncInvoiceNumberIndexName).Exists())
        {
            Create.Index(OrderSyncInvoiceNumberIndexName)
                .OnTable(SyncTableName)
                .OnColumn(nameof(SageOrderSync.InvoiceNumber))
                .Ascending()
                .WithOptions().NonClustered();
        }

        // Unlike the order sync index, this one is not unique, so one order can have several
        // refund rows.
        if (!Schema.Table(RefundSyncTableName).Index(RefundSyncOrderIdIndexName).Exists())
        {
            Create.Index(RefundSyncOrderIdIndexName)
                .OnTable(RefundSyncTableName)
                .OnColumn(nameof(SageRefundSync.OrderId))
                .Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(RefundSyncTableName).Index(RefundSyncStoreIdStatusIdIndexName).Exists())
        {
            Create.Index(RefundSyncStoreIdStatusIdIndexName)
                .OnTable(RefundSyncTableName)
                .OnColumn(nameof(SageRefundSync.StoreId))
                .Ascending()
                .OnColumn(nameof(SageRefundSync.StatusId))
                .Ascending()
                .WithOptions().NonClustered();
        }

        //Cleanup & time-ordered log listing
        if (!Schema.Table(LogTableName).Index(LogCreatedOnUtcIndexName).Exists())
        {
            // The descending order matches reads that start from the newest entries.
            Create.Index(LogCreatedOnUtcIndexName)
                .OnTable(LogTableName)
                .OnColumn(nameof(SageLog.CreatedOnUtc))
                .Descending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(LogTableName).Index(LogOrderIdIndexName).Exists())
        {
            Create.Index(LogOrderIdIndexName)
                .OnTable(LogTableName)
                .OnColumn(nameof(SageLog.OrderId))
                .Ascending()
                .WithOptions().NonClustered();
        }
    }

    /// <summary>
    /// Collects the DOWN migration expressions.
    ///
    /// Down drops the log and tax mapping tables; the order and refund sync tables are kept.
    /// </summary>
    public override void Down()
    {
        // Dropping a table also drops its indexes, so none are deleted separately. Each drop is
        // guarded so that Down also runs when the table is already gone.
        if (Schema.Table(LogTableName).Exists())
            Delete.Table(LogTableName);

        if (Schema.Table(TaxMappingTableName).Exists())
            Delete.Table(TaxMappingTableName);
    }

    #endregion
}
