/*
 * Enums for settings and stored state, with explicit numbers. Declaration order often differs from
 * numeric order, so any sorting or range check on the stored numbers follows the values, not the
 * order listed here.
 */
namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

public enum ExportTrigger
{
    Manual = 0,
    OrderPlaced = 20,
    /// <summary>
    /// OrderPaid is 10 and OrderPlaced is 20, so the numbers do not follow the order the members
    /// are listed in.
    /// </summary>
    OrderPaid = 10
}

public enum InvoiceDateSource
{
    OrderCreated = 0,
    OrderPaid = 10
}

public enum UploadSource
{
    None = 0,
    Scheduled = 10,
    Manual = 20,
    Bulk = 30,
    Event = 40
}

/// <summary>
/// No member is 0, so default(SageSyncStatus) matches no named status.
/// </summary>
public enum SageSyncStatus
{
    Pending = 10,
    Uploaded = 20,
    Failed = 30,
    Abandoned = 40,
    Skipped = 70,
    /// <summary>
    /// Voided is 50 yet listed after Skipped at 70.
    /// </summary>
    Voided = 50
}

public enum SagePaymentStatus
{
    None = 0,
    Pending = 10,
    Created = 20,
    Failed = 30,
    Abandoned = 40,
    Skipped = 70
}

public enum SageInvoiceStatus
{
    Draft = 10,
    /// <summary>
    /// Posted is 0, so an unset SageInvoiceStatus reads as Posted, not Draft.
    /// </summary>
    Posted = 0
}

public enum LineAmountMode
{
    Exclusive = 0,
    Inclusive = 10
}

public enum ContactMode
{
    PerCustomer = 0,
    SingleContact = 10
}

public enum ItemSyncMode
{
    DescriptionOnly = 0,
    MatchExisting = 10,
    MatchAndCreate = 20
}

public enum ProductKey
{
    Sku = 0,
    Id = 10,
    Gtin = 20,
    ManufacturerPartNumber = 30
}

public enum SageRefundType
{
    Partial = 10,
    Full = 20,
    Void = 30
}

public enum SageRefundStatus
{
    Pending = 10,
    Created = 20,
    Failed = 30,
    Abandoned = 40,
    Skipped = 70
}

public enum SageLogLevel
{
    Success = 10,
    Warning = 20,
    Error = 30
}

public enum SageLogType
{
    Connection = 10,
    OrderUpload = 20,
    Payment = 30,
    Contact = 40,
    Item = 50,
    CreditNote = 60,
    Stock = 70,
    Tax = 80
}

public enum IntegrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}
