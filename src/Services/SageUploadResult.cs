using MelveVo.Plugin.Misc.SageAccounting.Domain;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Result of uploading one order (and its payment) to Sage
/// </summary>
public class SageUploadResult
{
    public enum UploadOutcome
    {
        Uploaded,
        AlreadyUploaded,
        Skipped,
        Failed
    }

    public UploadOutcome Outcome { get; set; }

    public string InvoiceId { get; set; }
    public string InvoiceNumber { get; set; }
    public string InvoiceStatus { get; set; }
    public decimal InvoiceTotal { get; set; }
    public decimal AmountDue { get; set; }
    public string CurrencyCode { get; set; }
    public string ContactId { get; set; }

    public string PaymentId { get; set; }
    public SagePaymentStatus PaymentStatus { get; set; }
    public string PaymentError { get; set; }
    public string PaymentErrorDetails { get; set; }

    public string ErrorMessage { get; set; }
    public string ErrorDetails { get; set; }
    public SageLogType FailedStep { get; set; }
    public string Sku { get; set; }
    public bool Retryable { get; set; }

    /// <summary>
    /// Gets or sets whether the run must stop (Sage unreachable, rate limited or not authorised)
    /// </summary>
    public bool StopRun { get; set; }

    public string RequestJson { get; set; }
    public string ResponseJson { get; set; }

    /// <summary>
    /// Gets or sets the warnings of the upload, one a line
    /// </summary>
    public string Warnings { get; set; }
}
