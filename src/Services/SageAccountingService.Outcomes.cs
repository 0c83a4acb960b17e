using System.Collections.Concurrent;
using System.Net.Mail;
using System.Threading;
using Microsoft.AspNetCore.Http;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Outcomes of the Sage calls, and the per-store locks.
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> StoreLocks = new();

    /// <summary>
    /// Outcome of pushing a single payment to Sage Accounting.
    /// </summary>
    protected class PaymentOutcome
    {
        /// <summary>
        /// Gets or sets the Sage payment identifier.
        /// </summary>
        public string PaymentId { get; set; }

        /// <summary>
        /// Gets or sets a brief error summary describing why the sync failed.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the diagnostic blob (Sage response body and request payload).
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="SagePaymentStatus"/> to persist.
        /// </summary>
        public SagePaymentStatus Status { get; set; } = SagePaymentStatus.Failed;

        /// <summary>
        /// Gets or sets whether the entire run should be aborted after this side effect.
        /// </summary>
        public bool StopRun { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp at which the next automatic retry should be attempted.
        /// </summary>
        public DateTime? RetryAtUtc { get; set; }
    }

    /// <summary>
    /// Outcome of ensuring a Sage contact exists for a nopCommerce customer.
    /// </summary>
    protected class ContactOutcome
    {
        /// <summary>
        /// Gets or sets the Sage contact identifier.
        /// </summary>
        public string ContactId { get; set; }

        /// <summary>
        /// Gets or sets the Sage contact URL.
        /// </summary>
        public string ContactUrl { get; set; }

        /// <summary>
        /// Gets or sets a brief error summary describing why resolution failed.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the diagnostic blob (Sage response body and request payload).
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets whether the entire run should be aborted after this side effect.
        /// </summary>
        public bool StopRun { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp at which the next automatic retry should be attempted.
        /// </summary>
        public DateTime? RetryAtUtc { get; set; }

        /// <summary>
        /// Gets or sets the cache key used to store the resolved Sage contact for the current run.
        /// </summary>
        public string CacheKey { get; set; }
    }

    /// <summary>
    /// Result of looking up an existing Sage invoice for an order.
    /// </summary>
    protected class InvoiceLookup
    {
        /// <summary>
        /// Gets or sets the matched Sage sales invoice; <c>null</c> when no invoice matched.
        /// </summary>
        public SageSalesInvoice Match { get; set; }

        /// <summary>
        /// Gets or sets the Sage error message when the lookup request failed; <c>null</c> on a successful search.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the full request and response diagnostic when the lookup request failed.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets whether the run must stop after this lookup.
        /// </summary>
        public bool StopRun { get; set; }

        /// <summary>
        /// Gets or sets the UTC timestamp at which the next automatic retry should be attempted.
        /// </summary>
        public DateTime? RetryAtUtc { get; set; }
    }

    /// <summary>
    /// Result of resolving the Sage invoice currency, including skip, retry, and failure metadata.
    /// </summary>
    protected class CurrencyOutcome
    {
        /// <summary>
        /// Gets or sets the resolved invoice currency, or <c>null</c> when a skip or failure was returned.
        /// </summary>
        public SageInvoiceCurrency Currency { get; set; }

        /// <summary>
        /// Gets or sets the warning about the currency chosen (the primary currency as fallback, or a missing exchange rate); <c>null</c> otherwise.
        /// </summary>
        public string Warning { get; set; }

        /// <summary>
        /// Gets or sets the error message; <c>null</c> on success and skip paths.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the full diagnostic for the failure response; <c>null</c> on success and skip paths.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets whether the run must stop after this outcome.
        /// </summary>
        public bool StopRun { get; set; }

        /// <summary>
        /// Gets or sets whether the failure is transient and should be retried on a later run.
        /// </summary>
        public bool Retryable { get; set; } = true;

        /// <summary>
        /// Gets or sets the UTC timestamp at which the next automatic retry should be attempted.
        /// </summary>
        public DateTime? RetryAtUtc { get; set; }
    }
}
