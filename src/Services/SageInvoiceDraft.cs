using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Sales invoice built from an order, with what the export needs around it
/// </summary>
public class SageInvoiceDraft
{
    public SageSalesInvoiceRequest Invoice { get; set; }

    public SageInvoiceCurrency Currency { get; set; }

    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Gets or sets the lines that can be linked to a Sage item by their code
    /// </summary>
    public List<SageItemCandidate> ItemCandidates { get; set; } = new();

    /// <summary>
    /// Gets or sets the gift card and reward point redemptions paid into a bank account
    /// </summary>
    public List<SageRedemption> Redemptions { get; set; } = new();

    /// <summary>
    /// Gets or sets the invoice total expected, in the invoice currency
    /// </summary>
    public decimal ExpectedTotal { get; set; }

    /// <summary>
    /// Gets or sets the invoice total expected, in the primary store currency
    /// </summary>
    public decimal ExpectedPrimaryTotal { get; set; }

    public bool HasTax { get; set; }
    public string MainTaxRateId { get; set; }

    public string TaxAddressCountryCode { get; set; }
    public (string Code, string Name) TaxAddressState { get; set; }

    /// <summary>
    /// Gets or sets the error that stopped the build; null when the draft is complete
    /// </summary>
    public string Error { get; set; }
    public SageLogType FailedStep { get; set; } = SageLogType.OrderUpload;
    public bool Retryable { get; set; } = true;
    public string Sku { get; set; }
}

/// <summary>
/// Invoice line that can be linked to a Sage item
/// </summary>
public class SageItemCandidate
{
    public SageLineRequest Line { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// Gift card or reward points amount redeemed on an order
/// </summary>
public class SageRedemption
{
    /// <summary>
    /// Gets or sets the key the receipt of the redemption is stored under
    /// </summary>
    public string Key { get; set; }
    public string Reference { get; set; }
    public string BankAccountId { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Currency an invoice is written in
/// </summary>
public class SageInvoiceCurrency
{
    public string Code { get; set; }

    /// <summary>
    /// Gets or sets the rate of the currency per primary store currency
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>
    /// Gets or sets whether the currency differs from the Sage business currency
    /// </summary>
    public bool IsForeign { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal? InverseExchangeRate { get; set; }
}
