/*
 * Persisted record of one refund sent to Sage for an order, holding the credit note, allocation
 * and refund payment ids Sage returns and the same retry fields as the order record. Before a
 * manual resend, SendRefundManuallyAsync sets Status to Pending and zeroes Attempts unless the
 * record had Failed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core;

namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

/// <summary>
/// Represents the export state of one refund (credit note or void) in Sage
/// </summary>
public class SageRefundSync : BaseEntity
{
    public int OrderId { get; set; }

    public int StoreId { get; set; }

    public int StatusId { get; set; }

    public int RefundTypeId { get; set; }

    public decimal Amount { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public string BusinessId { get; set; }

    public string CreditNoteId { get; set; }

    public string CreditNoteNumber { get; set; }

    public string CreditNoteUrl { get; set; }

    public string AllocationId { get; set; }

    public string RefundPaymentId { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? CompletedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Unmapped view of StatusId; only the integer is persisted.
    /// </summary>
    [NotMapped]
    public SageRefundStatus Status
    {
        get => (SageRefundStatus)StatusId;
        set => StatusId = (int)value;
    }

    [NotMapped]
    public SageRefundType RefundType
    {
        get => (SageRefundType)RefundTypeId;
        set => RefundTypeId = (int)value;
    }
}
