/*
 * Persisted per-order export record. It holds the Sage ids and numbers of the contact, invoice and
 * payment created for the order. It also holds the retry state (Attempts, LastError,
 * NextAttemptOnUtc) that the export updates after each failed upload. Status, payment status and
 * last source are stored as integers and read through the unmapped enum properties below.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

/// <summary>
/// Represents the export state of one order in Sage
/// </summary>
public class SageOrderSync : BaseEntity
{
    public int OrderId { get; set; }

    public int StoreId { get; set; }

    public int StatusId { get; set; }

    public int PaymentStatusId { get; set; }

    public int LastSourceId { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public string BusinessId { get; set; }

    public string ContactId { get; set; }

    public string ContactUrl { get; set; }

    public string InvoiceId { get; set; }

    public string InvoiceNumber { get; set; }

    public string InvoiceStatus { get; set; }

    public string InvoiceUrl { get; set; }

    public string CurrencyCode { get; set; }

    public decimal InvoiceTotal { get; set; }

    public decimal ExchangeRate { get; set; }

    public string PaymentId { get; set; }

    /// <summary>
    /// Semicolon-separated key=id pairs, read by ParseRedemptionIds and written by
    /// FormatRedemptionIds, which gives null when there are none.
    /// </summary>
    public string RedemptionPaymentIds { get; set; }

    /// <summary>
    /// RegisterFailedAttempt sets this to null when no further attempt is due.
    /// </summary>
    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? UploadedOnUtc { get; set; }

    public DateTime? PaymentCreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    [NotMapped]
    public SageSyncStatus Status
    {
        get => (SageSyncStatus)StatusId;
        set => StatusId = (int)value;
    }

    [NotMapped]
    public SagePaymentStatus PaymentStatus
    {
        get => (SagePaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    [NotMapped]
    public UploadSource LastSource
    {
        get => (UploadSource)LastSourceId;
        set => LastSourceId = (int)value;
    }
}
