/*
 * Holds the outcome of one HTTP call, with its typed result, raw request and response text,
 * status, timing and error flags, and renders those details as readable text. Convert copies every
 * stored property except Data onto a response of another result type, so status and error flags
 * survive remapping. FormatDetails builds a multi-line report and pretty-prints any JSON bodies
 * through FormatJson.
 */
using Nop.Services.Logging;
using System;
using System.Net.Http;
using System.Text;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public class SageResponse<TResult>
{
    #region Properties

    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public string Body { get; set; }
    public TResult Data { get; set; }
    public string Error { get; set; }
    public string ErrorCode { get; set; }
    public string RequestId { get; set; }
    public bool IsValidationError { get; set; }
    public bool IsAuthorizationError { get; set; }
    public bool IsTimeout { get; set; }
    public bool IsRateLimited { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    /// <summary>
    /// True only for an authorization failure or a rate limit, not for timeouts or validation
    /// errors.
    /// </summary>
    public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited;
    /// <summary>
    /// Derived from StatusCode alone, independent of IsSuccess and the error flags.
    /// </summary>
    public bool IsFeatureUnavailable => StatusCode == 403 || StatusCode == 404;
    public int DurationMs { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// The computed flags need no copying because they follow from the copied fields.
    /// </summary>
    public SageResponse<TOther> Convert<TOther>(TOther data)
    {
        return new SageResponse<TOther>
        {
            IsSuccess = IsSuccess,
            StatusCode = StatusCode,
            Method = Method,
            Url = Url,
            RequestBody = RequestBody,
            Body = Body,
            Data = data,
            Error = Error,
            ErrorCode = ErrorCode,
            RequestId = RequestId,
            IsValidationError = IsValidationError,
            IsAuthorizationError = IsAuthorizationError,
            IsTimeout = IsTimeout,
            IsRateLimited = IsRateLimited,
            RetryAtUtc = RetryAtUtc,
            DurationMs = DurationMs
        };
    }

    public string FormatDetails()
    {
        var details = new StringBuilder();

        details.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
        {
            details.AppendLine(string.Empty);
            details.AppendLine(FormatJson(RequestBody));
        }

        details.AppendLine();
        // Produces a line such as "HTTP 200 · 153 ms · request_id: abc"; the request id part is
        // left out when RequestId is empty.
        details.AppendLine($"HTTP {StatusCode} · {DurationMs} ms{(string.IsNullOrEmpty(RequestId) ? string.Empty : $" · request_id: {RequestId}")}");

        if (!string.IsNullOrEmpty(Body))
            details.AppendLine(FormatJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            details.AppendLine();
            details.AppendLine($"Error: {Error}");
        }

        // TrimEnd drops the newline left by the final AppendLine.
        return details.ToString().TrimEnd();
    }

    /// <summary>
    /// Any parse failure returns the text unchanged, so bodies that are not JSON still print as
    /// they are.
    /// </summary>
    private static string FormatJson(string text)
    {
        try
        {
            return Newtonsoft.Json.Linq.JToken.Parse(text).ToString(Newtonsoft.Json.Formatting.Indented);
        }
        catch
        {
            return text;
        }
    }

    #endregion
}
