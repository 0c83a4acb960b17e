namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Counts of one export run over the stores
/// </summary>
public class SageRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int PaymentsCreated { get; set; }
    public int PaymentsFailed { get; set; }
    public int RefundsCreated { get; set; }
    public int RefundsFailed { get; set; }

    /// <summary>
    /// Gets or sets whether another run held a store's lock
    /// </summary>
    public bool IsBusy { get; set; }

    public bool RateLimitReached { get; set; }

    public IList<string> Errors { get; set; } = new List<string>();
}
