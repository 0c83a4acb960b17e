/*
 * Holds the JSON shapes exchanged with the accounting API for payment allocations, sales credit
 * notes, contact payments and contact allocations. Request classes are what the add-on sends and
 * are flat, naming related records by id string. Response classes are what comes back, where
 * related records arrive as SageRef objects and links. Money fields on responses go through
 * SageDecimalConverter, while request amounts use the default Newtonsoft.Json decimal handling.
 * The JsonIgnore helpers on SageSalesCreditNote derive values from the parsed fields and are never
 * sent or read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SageAccounting.Api;

public class SagePaymentAllocation
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    [JsonProperty("type")]
    public JToken? Type { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Amount { get; set; }

    [JsonProperty("discount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Discount { get; set; }
}

/// <summary>
/// Request body for creating a sales credit note; its lines reuse SageLineRequest, the same line
/// type the other requests use.
/// </summary>
public class SageSalesCreditNoteRequest
{
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    [JsonProperty("contact_id")]
    public string? ContactId { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    [JsonProperty("original_invoice_date")]
    public string? OriginalInvoiceDate { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("notes")]
    public string? Notes { get; set; }

    [JsonProperty("currency_id")]
    public string? CurrencyId { get; set; }

    /// <summary>
    /// Exchange rate and inverse rate are separate properties, and nothing here keeps one the
    /// reciprocal of the other.
    /// </summary>
    [JsonProperty("exchange_rate")]
    public decimal? ExchangeRate { get; set; }

    [JsonProperty("inverse_exchange_rate")]
    public decimal? InverseExchangeRate { get; set; }

    [JsonProperty("tax_address_region_id")]
    public string? TaxAddressRegionId { get; set; }

    [JsonProperty("credit_note_lines")]
    public List<SageLineRequest>? CreditNoteLines { get; set; }
}

public class SageSalesCreditNote
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    [JsonProperty("credit_note_number")]
    public string? CreditNoteNumber { get; set; }

    [JsonProperty("credit_note_number_prefix")]
    public string? CreditNoteNumberPrefix { get; set; }

    [JsonProperty("status")]
    public SageRef? Status { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("contact")]
    public SageRef? Contact { get; set; }

    [JsonProperty("total_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TotalAmount { get; set; }

    [JsonProperty("outstanding_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? OutstandingAmount { get; set; }

    [JsonProperty("currency")]
    public SageRef? Currency { get; set; }

    [JsonProperty("links")]
    public List<SageLink>? Links { get; set; }

    /// <summary>
    /// A missing status or id gives an empty string, and trimming plus upper-casing makes
    /// comparisons ignore case and padding, so " draft " becomes "DRAFT".
    /// </summary>
    [JsonIgnore]
    public string StatusId => (Status?.Id ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Falls back in order: trimmed CreditNoteNumber if it is not blank, else trimmed DisplayedAs,
    /// else Id as is, which can be null; a blank number with DisplayedAs "SCN-7 " yields "SCN-7".
    /// </summary>
    [JsonIgnore]
    public string Number => string.IsNullOrWhiteSpace(CreditNoteNumber)
        ? (!string.IsNullOrWhiteSpace(DisplayedAs) ? DisplayedAs.Trim() : Id)
        : CreditNoteNumber.Trim();
}

/// <summary>
/// Names one artefact by id and the amount to set against it; Amount is not nullable, so it is
/// always written and is 0 when left unset.
/// </summary>
public class SageAllocatedArtefactRequest
{
    [JsonProperty("artefact_id")]
    public string? ArtefactId { get; set; }

    [JsonProperty("amount")]
    public decimal Amount { get; set; }
}

/// <summary>
/// Response form of an allocated artefact, where the artefact comes back as a SageRef and the
/// amount is nullable and passes through SageDecimalConverter.
/// </summary>
public class SageAllocatedArtefact
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("artefact")]
    public SageRef? Artefact { get; set; }

    [JsonProperty("amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Amount { get; set; }
}

public class SageContactPaymentRequest
{
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    [JsonProperty("transaction_type_id")]
    public string? TransactionTypeId { get; set; }

    [JsonProperty("contact_id")]
    public string? ContactId { get; set; }

    [JsonProperty("bank_account_id")]
    public string? BankAccountId { get; set; }

    [JsonProperty("payment_method_id")]
    public string? PaymentMethodId { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    /// <summary>
    /// Not nullable, so a total is always sent, and it is 0 if the caller never sets it.
    /// </summary>
    [JsonProperty("total_amount")]
    public decimal TotalAmount { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("currency_id")]
    public string? CurrencyId { get; set; }

    [JsonProperty("exchange_rate")]
    public decimal? ExchangeRate { get; set; }

    /// <summary>
    /// Each entry splits part of the payment onto one artefact, identified by artefact_id.
    /// </summary>
    [JsonProperty("allocated_artefacts")]
    public List<SageAllocatedArtefactRequest>? AllocatedArtefacts { get; set; }
}

public class SageContactPayment
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("total_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TotalAmount { get; set; }

    [JsonProperty("transaction_type")]
    public SageRef? TransactionType { get; set; }

    [JsonProperty("allocated_artefacts")]
    public List<SageAllocatedArtefact>? AllocatedArtefacts { get; set; }

    [JsonProperty("links")]
    public List<SageLink>? Links { get; set; }
}

/// <summary>
/// Allocates between existing artefacts of a contact without a bank account, payment method or
/// total, only the list of artefacts and amounts.
/// </summary>
public class SageContactAllocationRequest
{
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    [JsonProperty("transaction_type_id")]
    public string? TransactionTypeId { get; set; }

    [JsonProperty("contact_id")]
    public string? ContactId { get; set; }

    [JsonProperty("date")]
    public string? Date { get; set; }

    [JsonProperty("allocated_artefacts")]
    public List<SageAllocatedArtefactRequest>? AllocatedArtefacts { get; set; }
}

public class SageContactAllocation
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    [JsonProperty("allocated_artefacts")]
    public List<SageAllocatedArtefact>? AllocatedArtefacts { get; set; }
}
