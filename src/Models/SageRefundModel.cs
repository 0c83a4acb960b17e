/*
 * Holds one refund's sync state for an admin view as plain settable properties with no logic of
 * its own. Status comes both as a numeric id and as display text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a Sage refund model
/// </summary>
public record SageRefundModel : BaseNopEntityModel
{
    #region Properties

    public string RefundType { get; set; }

    public int StatusId { get; set; }

    public string Status { get; set; }

    public string Amount { get; set; }

    public string CreditNoteNumber { get; set; }

    public string CreditNoteUrl { get; set; }

    public string RefundPaymentId { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Null when no further attempt is scheduled.
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }

    public DateTime CreatedOn { get; set; }

    public DateTime? CompletedOn { get; set; }

    public bool CanSend { get; set; }
    #endregion
}
