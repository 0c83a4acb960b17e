/*
 * Talks to the Sage accounting API over one injected HttpClient. It covers OAuth code exchange,
 * refresh and revocation against the token endpoints, and JSON requests against the versioned API
 * paths. Every API call goes through SendAsync, which gets a bearer token from
 * GetAccessTokenAsync, adds the business header, and retries after a 401, a rejected idempotency
 * identifier, rate limiting, server errors and timeouts. Cached access tokens, refresh-token
 * rotations and rate-limit windows live in static dictionaries, so all instances in the process
 * share them, and one static semaphore serializes token refreshes. GetAllPagesAsync follows
 * next-page links through SendAsync, and the shortcut methods map each resource onto SendApiAsync
 * or GetAllPagesAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Logger;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Represents Sage One Business API v3.1 client
/// </summary>
public class SageHttpClient
{
    #region Fields

    /// <summary>
    /// Used both to serialize request bodies and to deserialize responses. Null properties are left
    /// out of bodies, date strings stay strings instead of becoming DateTime, and floating-point
    /// numbers parse as decimal so that amounts aren't rounded through double.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    /// <summary>
    /// OAuth access tokens cached per client id and refresh token
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string AccessToken, DateTime ExpiresAtUtc, DateTime RenewedAtUtc, string RefreshToken)> _accessTokens = new();

    /// <summary>
    /// Serializes OAuth token refreshes
    /// </summary>
    private static readonly SemaphoreSlim _refreshSemaphore = new(1, 1);

    /// <summary>
    /// Maps a rotated refresh token to the refresh token that replaced it
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _rotatedRefreshTokens = new();

    /// <summary>
    /// Sage business identifiers with an active rate limit, with the time the limit expires
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _rateLimited = new();

    /// <summary>
    /// Receives the traces from LogMessageAsync and from the per-attempt log in SendAsync, and both
    /// write only when IsDebugEnabledAsync returns true.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Shared by the token, revocation and API calls, and the constructor changes its defaults.
    /// </summary>
    protected readonly HttpClient _httpClient;
    /// <summary>
    /// Used only to report that both attempts to persist a rotated refresh token failed.
    /// </summary>
    protected readonly ILogger _logger;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Loaded lazily on the first check and then kept for the life of this instance, so a later
    /// change to showDebugInfo isn't seen by an existing instance.
    /// </summary>
    private bool? _debugEnabled;
    /// <summary>
    /// Static and process-wide. Once any request sees Sage reject idempotency_id, every later
    /// SendAsync strips the identifier before its first attempt. Nothing in this class sets it back
    /// to false, and ClearAccessTokens leaves it alone.
    /// </summary>
    private static volatile bool _preferStrippedIdempotencyBodies;

    #endregion

    #region Ctor

    /// <summary>
    /// Changes the defaults of the injected HttpClient, so every request sent through it carries
    /// the user agent and the JSON Accept header.
    /// </summary>
    public SageHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ILogger logger, ISettingService settingService)
    {
        // Each call supplies its own cancellation timeout: 30 seconds for token calls and
        // RequestTimeoutSeconds per API attempt. The client-wide timeout is disabled so that it
        // can't cut those calls short first.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("MelveVo.Plugin.Misc.SageAccounting");
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _logger = logger;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Keeps the last four characters only when the secret is longer than 12 characters. For
    /// example, a 40-character token ending in "abcd" becomes "***abcd", while an 8-character value
    /// becomes just "***". Null or empty input gives an empty string.
    /// </summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        // The 12-character threshold means at most a third of a 13-character secret is shown, and
        // nothing of a shorter one.
        return secret.Length > 12 ? "***" + secret[^4..] : "***";
    }

    /// <summary>
    /// Produces the uppercase hex SHA-256 of the UTF-8 text, with null hashed as the empty string.
    /// The static dictionaries are keyed by these hashes rather than by the raw tokens.
    /// </summary>
    protected static string GetHash(string text)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)));
    }

    protected static string GetAccessTokenKey(SageConnection connection, string refreshToken)
    {
        // The client id and refresh token are trimmed and joined with the unit-separator
        // character, so that pairs such as "ab"+"c" and "a"+"bc" produce different keys.
        return GetHash($"{connection.ClientId?.Trim()}\u001f{refreshToken?.Trim()}");
    }

    /// <summary>
    /// Reads the plugin settings once per instance and caches the showDebugInfo flag in
    /// _debugEnabled.
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        _debugEnabled ??= (await _settingService.LoadSettingAsync<SageAccountingSettings>()).showDebugInfo;

        return _debugEnabled.Value;
    }

    /// <summary>
    /// Writes to the trace logger only when debug output is enabled, and otherwise does nothing.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Tries each header name in SageAccountingDefaults.RequestIdHeaders in order and returns the
    /// first non-blank value, trimmed. It returns null for a null response or when no listed header
    /// has a value.
    /// </summary>
    protected static string ReadRequestId(HttpResponseMessage response)
    {
        if (response is null)
            return null;

        foreach (var header in SageAccountingDefaults.RequestIdHeaders)
        {
            if (!response.Headers.TryGetValues(header, out var values))
                continue;

            var value = values.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Converts a Retry-After header into a wait time. A positive delta such as "120" gives two
    /// minutes, and a date form gives the time left until that date. A missing header, a zero delta
    /// or a past date gives null, which SendAsync treats as having no server hint.
    /// </summary>
    protected static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        var headerValue = response?.Headers.RetryAfter;

        if (headerValue?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta;

        if (headerValue?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        return null;
    }

    /// <summary>
    /// Drops parameters whose value is null or empty and escapes each value, but not the key. For
    /// example, [("search","a b"), ("contact_id", null)] gives "?search=a%20b". When nothing is
    /// left, the result is an empty string rather than a lone "?".
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")
            .ToList();

        if (parameters is null || !parameters.Any())
            return string.Empty;

        return "?" + string.Join("&", parameters);
    }

    /// <summary>
    /// Posts one form to the token endpoint and returns either the deserialized token, or an error
    /// message together with the OAuth error code from ParseError. Callers use that code to choose
    /// a hint for the user.
    /// </summary>
    protected virtual async Task<(SageTokenResponse Token, string ErrorMessage, string ErrorCode)> RequestTokenAsync(string clientId, string clientSecret, IList<KeyValuePair<string, string>> form)
    {
        var values = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId?.Trim()),
            new("client_secret", clientSecret?.Trim())
        };
        // Every grant sends the client credentials first, followed by the grant-specific fields
        // passed in by the caller.
        values.AddRange(form);

        using var request = new HttpRequestMessage(HttpMethod.Post, SageAccountingDefaults.TokenUrl)
        {
            Content = new FormUrlEncodedContent(values)
        };

        // A single 30-second budget covers both sending the request and reading the response body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The grant type is read back only so that it can appear in the log lines.
        var grantType = form.FirstOrDefault(field => field.Key == "grant_type").Value;

        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);

            if (!response.IsSuccessStatusCode)
            {
                // For an OAuth error document, errorCode holds the value of its error field, for
                // example the code that ExchangeCodeAsync and GetAccessTokenAsync compare against
                // InvalidClientErrorCode.
                var (errorMessage, errorCode) = ParseError((int)response.StatusCode, body);
                await LogMessageAsync($"Sage | {grantType} | POST {SageAccountingDefaults.TokenUrl} | Client={clientId} " + Environment.NewLine + $"Error={errorMessage}");

                return (null, errorMessage, errorCode);
            }

            var token = JsonConvert.DeserializeObject<SageTokenResponse>(body, SerializerSettings);
            // A success status whose body has no access token is treated as a failure, without an
            // error code.
            if (string.IsNullOrEmpty(token?.AccessToken))
                return (null, "The token response didn't contain an access token", null);

            // Both tokens are passed through Mask, so the log shows at most their last four
            // characters.
            await LogMessageAsync($"Sage | {grantType} | POST {SageAccountingDefaults.TokenUrl} | Client={clientId} | AccessToken={Mask(token.AccessToken)} | Expires={token.ExpiresIn} | RefreshToken={Mask(token.RefreshToken)} | RefreshExpires={token.RefreshTokenExpiresIn} | Scopes={token.Scope}");

            return (token, null, null);
        }
        catch (OperationCanceledException)
        {
            // The timeout source cancels the send or the read, and that cancellation surfaces here
            // as OperationCanceledException.
            return (null, "The request to the token endpoint timed out", null);
        }
        catch (HttpRequestException exception)
        {
            return (null, "The request to the token endpoint failed: " + exception.Message, null);
        }
    }

    protected static string GetRotationKey(SageConnection connection, string refreshToken)
    {
        // The "rot" prefix keeps rotation keys apart from the access-token keys built from the
        // same client id and refresh token.
        return GetHash($"rot\u001f{connection.ClientId?.Trim()}\u001f{refreshToken?.Trim()}");
    }

    /// <summary>
    /// Follows the chain of replacements in _rotatedRefreshTokens from the given refresh token. It
    /// stops when there is no entry, the entry is blank, or a token maps to itself. For example,
    /// with A→B and B→C recorded, starting from A returns C. The 100,000-step cap ends the walk
    /// even if the entries ever form a loop. Blank input returns the trimmed input unchanged.
    /// </summary>
    protected static string GetNewestRefreshToken(SageConnection connection, string refreshToken)
    {
        var current = refreshToken?.Trim();

        for (var index = 0; index < 100_000 && !string.IsNullOrEmpty(current); index++)
        {
            if (!_rotatedRefreshTokens.TryGetValue(GetRotationKey(connection, current), out var next) || string.IsNullOrEmpty(next) || next == current)
                break;

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Persists a new refresh token through the connection's callback and does nothing when no
    /// callback is set. A failure is logged but not thrown, so the token refresh still succeeds.
    /// Within this process, later calls still find the new token through _rotatedRefreshTokens.
    /// </summary>
    protected virtual async Task SaveRotatedRefreshTokenAsync(SageConnection connection, string refreshToken)
    {
        if (connection.SaveRefreshTokenAsync is null)
            return;

        // Makes at most two attempts, and an error is logged only when the second attempt also
        // throws.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await connection.SaveRefreshTokenAsync(refreshToken);
                await LogMessageAsync($"Sage | Store={connection.StoreId} | rotated refresh token saved [{Mask(refreshToken)}]");
                break;
            }
            catch (Exception exception)
            {
                if (attempt == 2)
                    await _logger.ErrorAsync($"Sage | Store={connection.StoreId} | failed to save rotated refresh token", exception);
            }
        }
    }

    /// <summary>
    /// An ordinal substring test on the serialized JSON, with no parsing. SendAsync uses it to
    /// decide whether a POST may be repeated and whether a validation error concerns the
    /// identifier.
    /// </summary>
    protected static bool HasIdempotencyId(string json)
    {
        return !string.IsNullOrEmpty(json) && json.Contains("idempotency_id", StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes idempotency_id from the top-level object and from each object one level down. That
    /// depth matches bodies built by Wrap, such as {"sales_invoice":{…,"idempotency_id":…}}. Deeper
    /// occurrences are left in place. A body that isn't a JSON object, or doesn't parse, is
    /// returned unchanged.
    /// </summary>
    protected static string StripIdempotencyId(string json)
    {
        if (!HasIdempotencyId(json))
            return json;

        try
        {
            if (JToken.Parse(json) is not JObject document)
                return json;

            document.Remove("idempotency_id");

            foreach (var property in document.Properties())
            {
                if (property.Value is JObject model)
                    model.Remove("idempotency_id");
            }

            // The body is re-serialized compactly, matching the Formatting.None used by
            // SerializerSettings.
            return document.ToString(Formatting.None);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Turns the next-page value from a Sage page into a URL for SendAsync, or returns null to end
    /// paging. Absolute http(s) links are kept only if they are https on the same host as BaseUrl.
    /// A relative link that already starts with the API version gets a leading slash. Any other
    /// link is prefixed with the version, so "contacts?page=2" becomes
    /// "{Version}/contacts?page=2&amp;order_by=-date&amp;items_per_page={ItemsPerPage}".
    /// </summary>
    protected static string GetNextPageUrl(string next)
    {
        if (string.IsNullOrWhiteSpace(next))
            return null;

        next = next.Trim();

        string url;
        if (Uri.TryCreate(next, UriKind.Absolute, out var absoluteUrl) && (absoluteUrl.Scheme == Uri.UriSchemeHttps || absoluteUrl.Scheme == Uri.UriSchemeHttp))
        {
            // Only send credentials to the known Sage host
            if (absoluteUrl.Scheme != Uri.UriSchemeHttps || !string.Equals(absoluteUrl.Host, new Uri(SageAccountingDefaults.BaseUrl).Host, StringComparison.InvariantCultureIgnoreCase))
                return null;

            // An accepted absolute URL is passed through as is and then gets the same sort and
            // page-size parameters as a relative link.
            url = next;
        }
        else if (next.StartsWith(SageAccountingDefaults.Version, StringComparison.InvariantCultureIgnoreCase))
        {
            url = "/" + next;
        }
        else
        {
            url = SageAccountingDefaults.Version + "/" + next.TrimStart('/');
        }

        // Keep the sort order and the page size on every page request
        if (!url.Contains("order_by", StringComparison.InvariantCultureIgnoreCase))
            url += (url.Contains('?') ? "&" : "?") + "order_by=-date";

        // Uses "&" because the order_by step above either found order_by already in the URL or
        // added it with its own separator.
        if (!url.Contains("items_per_page", StringComparison.InvariantCultureIgnoreCase))
            url += "&items_per_page=" + SageAccountingDefaults.ItemsPerPage.ToString(CultureInfo.InvariantCulture);

        return url;
    }

    /// <summary>
    /// Sage expects the entity under its JSON name, for example {"contact": {…}}.
    /// StripIdempotencyId relies on this single level of nesting.
    /// </summary>
    protected static Dictionary<string, object> Wrap(string entity, object value)
    {
        return new Dictionary<string, object> { [entity] = value };
    }

    /// <summary>
    /// Builds a readable message and an optional error code from a failed response. It handles a
    /// bare array of errors, an object with an "$items" array, or a single object. An OAuth-style
    /// object with an error field wins first. Otherwise the distinct messages are joined with "; ",
    /// each with its source if it has one. For a 400 whose only item has the message "Name is
    /// required" and the source "name", the result is "HTTP 400: Name is required (Source=name)".
    /// </summary>
    public static (string ErrorMessage, string ErrorCode) ParseError(int statusCode, string body)
    {
        // A status code of 0 or below means no HTTP response was received, so the prefix reads
        // "Network error" instead of an HTTP status.
        var message = statusCode > 0 ? $"HTTP {statusCode}" : "Network error";

        if (string.IsNullOrWhiteSpace(body))
            return (message, null);

        try
        {
            var token = JToken.Parse(body);

            var items = token switch
            {
                JArray array => array.OfType<JObject>().ToList(),
                JObject document when document["$items"] is JArray notifications => notifications.OfType<JObject>().ToList(),
                JObject document => new List<JObject> { document },
                _ => new List<JObject>()
            };

            // ToObject can throw when an item doesn't match SageApiError, and the catch below then
            // falls back to the raw body.
            var errors = items.Select(item => item.ToObject<SageApiError>()).Where(item => item is not null).ToList();

            // OAuth errors are reported as a single flat object
            var first = errors.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Error));
            if (first is not null)
                return ($"{message}: {first.Error}. {first.ErrorDescription}".TrimEnd(), first.Error);

            var messages = errors.Where(item => !string.IsNullOrWhiteSpace(item.Message))
                .Select(item => string.IsNullOrWhiteSpace(item.Source) ? item.Message.Trim() : $"{item.Message.Trim()} (Source={item.Source.Trim()})")
                .Distinct()
                .ToList();

            if (messages.Any())
                return ($"{message}: {string.Join("; ", messages)}", errors.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.DataCode))?.DataCode);

            var code = errors.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.DataCode))?.DataCode;
            if (!string.IsNullOrWhiteSpace(code))
                return ($"{message}: {code}", code);
        }
        catch
        {
            // The body wasn't a recognised error document
        }

        // Used when the body is empty of known fields or isn't JSON. At most 500 characters of the
        // raw body are kept, plus the truncation marker.
        return ($"{message}: {Truncate(body, 500)}", null);
    }

    public static string FormatDate(DateTime date)
    {
        // Gives a two-digit day, a two-digit month and a four-digit year, separated by dashes,
        // whatever the server culture. FindContactPaymentsAsync sends its from_date in this form.
        return date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    public static string CreateState()
    {
        // 24 random bytes encode to exactly 32 base64 characters. Replacing "+" and "/" makes the
        // value URL-safe for the OAuth state parameter that BuildAuthorizationUrl sends.
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Creates a new idempotency identifier
    /// </summary>
    public static string NewIdempotencyId()
    {
        // The "D" format gives the 36-character hyphenated form. When this value is in a POST
        // body, SendAsync treats the POST as safe to repeat.
        return Guid.NewGuid().ToString("D");
    }

    public static string NormalizeCountry(string country)
    {
        // The country is trimmed and lowercased before being compared with the known codes. Null,
        // blank or unknown input falls back to DefaultAuthorizationCountry.
        var code = country?.Trim().ToLowerInvariant();

        return SageAccountingDefaults.AuthorizationCountries.Any(item => item.Code == code) ? code : SageAccountingDefaults.DefaultAuthorizationCountry;
    }

    /// <summary>
    /// Builds the OAuth authorize URL. prompt=login asks Sage to show its login page, and the
    /// country goes through NormalizeCountry. BuildQuery drops any blank value, so a null state or
    /// redirect URI leaves that parameter out.
    /// </summary>
    public static string BuildAuthorizationUrl(string clientId, string redirectUri, string state, string country)
    {
        var query = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("prompt", "login"),
            new("client_id", clientId?.Trim()),
            new("redirect_uri", redirectUri),
            new("scope", SageAccountingDefaults.Scope),
            new("state", state),
            new("country_id", NormalizeCountry(country))
        };

        return SageAccountingDefaults.AuthorizeUrl + BuildQuery(query);
    }

    /// <summary>
    /// Determines whether a Sage business is currently rate limited
    /// </summary>
    public static bool IsRateLimited(string businessId)
    {
        // Checking also removes an expired entry for the business as a side effect, through
        // GetRateLimitedUntil.
        return GetRateLimitedUntil(businessId) is not null;
    }

    /// <summary>
    /// Returns the end of the stored rate-limit window for the trimmed business id while it is
    /// still in the future. An expired entry is removed here and null is returned. A blank id is
    /// never limited.
    /// </summary>
    public static DateTime? GetRateLimitedUntil(string businessId)
    {
        if (string.IsNullOrWhiteSpace(businessId) || !_rateLimited.TryGetValue(businessId.Trim(), out var until))
            return null;

        if (until > DateTime.UtcNow)
            return until;

        _rateLimited.TryRemove(businessId.Trim(), out _);

        return null;
    }

    /// <summary>
    /// Gets the newest known refresh token of a connection, following the refresh tokens that were rotated since
    /// </summary>
    public static string GetCurrentRefreshToken(SageConnection connection)
    {
        // Follows the in-memory rotation chain only, and doesn't save anything back or change the
        // connection.
        return connection is null ? null : GetNewestRefreshToken(connection, connection.RefreshToken);
    }

    /// <summary>
    /// Drops all cached access tokens and rate-limit windows. The rotation map and the
    /// idempotency-stripping flag are kept, so an old refresh token can still be traced to its
    /// replacement.
    /// </summary>
    public static void ClearAccessTokens()
    {
        _accessTokens.Clear();
        _rateLimited.Clear();
    }

    public static string Truncate(string text, int maxLength)
    {
        // Null, empty and short text is returned unchanged.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        // The marker is added after maxLength characters, so the output can be up to 12 characters
        // longer than maxLength. For example, 600 characters with a limit of 500 gives 500
        // characters plus " (truncated)".
        return text[..maxLength] + " (truncated)";
    }

    #endregion

    #region OAuth

    /// <summary>
    /// Exchanges an authorisation code for a token pair
    /// </summary>
    public virtual async Task<(SageTokenResponse Token, string ErrorMessage)> ExchangeCodeAsync(string clientId, string clientSecret, string code, string redirectUri)
    {
        // Checked before any network call, so a missing credential returns at once without
        // contacting Sage.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (null, "Client id and client secret are required");

        var (token, errorMessage, errorCode) = await RequestTokenAsync(clientId, clientSecret, new List<KeyValuePair<string, string>>
        {
            new("grant_type", SageAccountingDefaults.GrantTypeAuthorizationCode),
            new("code", code),
            new("redirect_uri", redirectUri)
        });

        if (token is null)
        {
            // An invalid_client error at this step is shown with a hint about the selected region.
            return string.Equals(errorCode, SageAccountingDefaults.InvalidClientErrorCode, StringComparison.InvariantCultureIgnoreCase)
                ? (null, "Ensure that the selected region is the correct region for this Sage app subscription. " + errorMessage)
                : (null, errorMessage);
        }

        // A token without a refresh token is rejected, because GetAccessTokenAsync can't renew
        // access without one.
        if (string.IsNullOrWhiteSpace(token.RefreshToken))
            return (null, "The token response didn't contain a refresh token");

        return (token, null);
    }

    /// <summary>
    /// Gets an access token using the stored refresh token
    /// </summary>
    /// <param name="connection">Sage connection</param>
    /// <param name="renew">Whether to fetch a brand new access token even if the current one is still cached - used after the API rejects one</param>
    /// <returns>Access token</returns>
    public virtual async Task<(string AccessToken, string ErrorMessage)> GetAccessTokenAsync(SageConnection connection, bool renew = false)
    {
        // Returns a cached access token when possible, and otherwise refreshes it under the shared
        // semaphore. A rotated refresh token is saved onto the connection and persisted. The renew
        // flag makes SendAsync skip a cached token that Sage has just rejected.
        if (connection is null || !connection.HasCredentials)
            return (null, "Sage One Business API client id / secret aren't configured");

        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
            return (null, "Sage One Business API isn't connected. Authorise the connection in the admin");

        // A stored refresh token can have been rotated since the caller built the connection
        var current = GetNewestRefreshToken(connection, connection.RefreshToken);

        // A rotation found before taking the lock is copied onto the connection and persisted, so
        // the caller's stored copy catches up.
        if (!string.IsNullOrEmpty(current) && current != connection.RefreshToken.Trim())
        {
            connection.RefreshToken = current;
            await SaveRotatedRefreshTokenAsync(connection, current);
        }

        var key = GetAccessTokenKey(connection, connection.RefreshToken);

        // Fast path that skips the semaphore when a cached token is still inside its lifetime and
        // no renewal was asked for.
        if (!renew && _accessTokens.TryGetValue(key, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
            return (cached.AccessToken, null);

        // The semaphore is static, so refreshes for every connection and every instance wait on
        // each other, not only those for the same client.
        await _refreshSemaphore.WaitAsync();
        try
        {
            // Checked again after the wait, because a refresh that finished while this call waited
            // may have rotated the token.
            connection.RefreshToken = GetNewestRefreshToken(connection, connection.RefreshToken);
            key = GetAccessTokenKey(connection, connection.RefreshToken);

            // The cache is checked a second time inside the lock. With renew set, a cached token
            // is reused only if it was issued within RecentTokenWindow. When several requests hit
            // a 401 together, the first one refreshes and the others reuse its token instead of
            // spending the refresh token again.
            if (_accessTokens.TryGetValue(key, out cached) && cached.ExpiresAtUtc > DateTime.UtcNow && (!renew || cached.RenewedAtUtc > DateTime.UtcNow.Subtract(SageAccountingDefaults.RecentTokenWindow)))
                return (cached.AccessToken, null);

            // The same GrantTypeRefreshToken constant serves as both the grant_type value and the
            // name of the field that carries the token.
            var (token, errorMessage, errorCode) = await RequestTokenAsync(connection.ClientId, connection.ClientSecret, new List<KeyValuePair<string, string>>
            {
                new("grant_type", SageAccountingDefaults.GrantTypeRefreshToken),
                new(SageAccountingDefaults.GrantTypeRefreshToken, connection.RefreshToken.Trim())
            });

            if (token is null)
            {
                // Maps invalid_grant to a prompt to reauthorize and invalid_client to a region
                // hint. Any other failure gets a generic message that also advises reauthorizing.
                return string.Equals(errorCode, SageAccountingDefaults.InvalidGrantErrorCode, StringComparison.InvariantCultureIgnoreCase)
                    ? (null, "Authorise the Sage connection again to issue a new refresh token. " + errorMessage)
                    : string.Equals(errorCode, SageAccountingDefaults.InvalidClientErrorCode, StringComparison.InvariantCultureIgnoreCase)
                        ? (null, "The client id doesn't belong to the selected region / environment. " + errorMessage)
                        : (null, "The access token couldn't be renewed: " + errorMessage + ". Authorise the Sage connection again to issue a new refresh token");
            }

            var now = DateTime.UtcNow;
            var expiresAtUtc = now.Add(GetTokenLifetime(token));
            var previousRefreshToken = connection.RefreshToken.Trim();
            // When Sage returns no new refresh token, the previous one stays in use.
            var newRefreshToken = string.IsNullOrWhiteSpace(token.RefreshToken) ? previousRefreshToken : token.RefreshToken.Trim();

            // The new access token is cached under the key of the refresh token that will be used
            // from now on.
            _accessTokens[GetAccessTokenKey(connection, newRefreshToken)] = (token.AccessToken, expiresAtUtc, now, newRefreshToken);

            // Runs only when Sage rotated the refresh token in this response.
            if (newRefreshToken != previousRefreshToken)
            {
                // Remember which replacement Sage issued so that a request holding the old one can migrate itself
                _rotatedRefreshTokens[GetRotationKey(connection, previousRefreshToken)] = newRefreshToken;
                // The entry cached under the old refresh token is dropped, because it would no
                // longer be looked up.
                _accessTokens.TryRemove(GetAccessTokenKey(connection, previousRefreshToken), out _);

                connection.RefreshToken = newRefreshToken;
                // The new refresh token is persisted while the semaphore is still held, so a save
                // that takes time delays every other refresh waiting on it.
                await SaveRotatedRefreshTokenAsync(connection, newRefreshToken);
            }

            return (token.AccessToken, null);
        }
        finally
        {
            // Released in finally, so an early return or an exception never leaves the lock held
            // for later refreshes.
            _refreshSemaphore.Release();
        }
    }

    /// <summary>
    /// Gets how long an access token is cached: its lifetime (300 seconds when not given) less the renewal margin,
    /// but at least 30 seconds
    /// </summary>
    protected static TimeSpan GetTokenLifetime(SageTokenResponse token)
    {
        // The expires_in value from Sage is used when positive, otherwise 300 seconds, and
        // AccessTokenRenewalMargin is subtracted from it. If the result is under 30 seconds it is
        // raised to 30, so a very short token is still cached briefly.
        var lifetime = TimeSpan.FromSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 300) - SageAccountingDefaults.AccessTokenRenewalMargin;

        return lifetime < TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : lifetime;
    }

    /// <summary>
    /// Remembers an access token that was just issued for a connection
    /// </summary>
    public static void RememberAccessToken(SageConnection connection, SageTokenResponse token)
    {
        // The cache key is built from connection.RefreshToken, so that property must already hold
        // the refresh token issued with this access token. Null or blank input is ignored.
        if (connection is null || string.IsNullOrEmpty(token?.AccessToken))
            return;

        var now = DateTime.UtcNow;

        _accessTokens[GetAccessTokenKey(connection, connection.RefreshToken)] = (token.AccessToken, now.Add(GetTokenLifetime(token)), now, connection.RefreshToken?.Trim());
    }

    /// <summary>
    /// Revokes a refresh token
    /// </summary>
    public virtual async Task<string> RevokeRefreshTokenAsync(string clientId, string clientSecret, string refreshToken)
    {
        // A blank refresh token means there is nothing to revoke, and null is returned, the same
        // value as a successful revoke.
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Post, SageAccountingDefaults.RevocationUrl)
        {
            Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new("client_id", clientId?.Trim()),
                new("client_secret", clientSecret?.Trim()),
                new("refresh_token", refreshToken.Trim())
            })
        };

        // The same 30-second budget as token requests, covering both the send and the read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            // A successful revoke returns null, so callers test for a non-null message to detect
            // an error.
            if (response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadAsStringAsync(timeout.Token);

            // Only the message is kept, and the OAuth error code is discarded.
            return ParseError((int)response.StatusCode, body).ErrorMessage;
        }
        catch (OperationCanceledException)
        {
            return "The request to the token endpoint timed out";
        }
        catch (HttpRequestException exception)
        {
            return "The request to the token endpoint failed: " + exception.Message;
        }
    }

    #endregion

    #region Send

    /// <summary>
    /// Sends a request to an absolute Sage One Business API url, with retries for timeouts / server errors / rate limiting
    /// </summary>
    /// <typeparam name="TResult">Response model type</typeparam>
    /// <param name="connection">Sage connection</param>
    /// <param name="method">HTTP method</param>
    /// <param name="url">Absolute API url</param>
    /// <param name="body">Request body</param>
    /// <param name="sendBusiness">Whether to send the X-Business header</param>
    /// <returns>Sage response</returns>
    public virtual async Task<SageResponse<TResult>> SendAsync<TResult>(SageConnection connection, HttpMethod method, string url, object body = null, bool sendBusiness = true)
    {
        // Serialized once. Later attempts reuse this string unless the idempotency identifier is
        // stripped from it.
        var json = body is not null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;

        // Set process-wide after an earlier rejection, so this request is stripped before it is
        // ever sent.
        if (_preferStrippedIdempotencyBodies)
            json = StripIdempotencyId(json);

        // The access token is renewed at most once per request
        var tokenRenewed = false;
        // The idempotency identifier is dropped at most once per request
        var idempotencyRetried = false;

        // For an absolute URL only its path is kept, for use in the 403 message.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var absoluteUrl) ? absoluteUrl.AbsolutePath : url;

        // Each pass builds and sends one attempt. The pass after a 401 counts toward
        // MaxAttemptsPerRequest, while the pass after stripping the idempotency identifier does
        // not, because of the attempt-- below.
        for (var attempt = 1; ; attempt++)
        {
            // A POST is only repeated when it carries an idempotency identifier
            var canRepeat = method != HttpMethod.Post || HasIdempotencyId(json);

            // Each attempt gets a fresh result, and only the result of the final attempt is
            // returned.
            var result = new SageResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json
            };

            // Without the business header, businessId stays null, so such calls skip the
            // rate-limit check below.
            var businessId = sendBusiness ? connection?.BusinessId?.Trim() : null;

            // Retrying the requests of a store which is already rate limited only deepens the block
            if (GetRateLimitedUntil(businessId) is { } limitedUntil)
            {
                // Checked before every attempt, so a window recorded by another request while this
                // one waited between retries also stops this one.
                result.IsRateLimited = true;
                result.RetryAtUtc = limitedUntil;
                result.Error = $"The Sage account is rate limited until {limitedUntil:O}";

                return result;
            }

            // A renewal is asked for only after a 401 has set tokenRenewed.
            var (token, accessTokenError) = await GetAccessTokenAsync(connection, tokenRenewed);

            // A token failure is reported as an authorization error without sending the request.
            if (string.IsNullOrEmpty(token))
            {
                result.Error = accessTokenError;
                result.IsAuthorizationError = true;

                return result;
            }

            // The business id is checked only after a token has been obtained, so a token failure
            // is reported first.
            if (sendBusiness && string.IsNullOrWhiteSpace(businessId))
            {
                result.Error = "Sage connection doesn't have a business configured";
                result.IsAuthorizationError = true;

                return result;
            }

            // A new message is built for each attempt, because HttpClient won't send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(method, url);

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // TryAddWithoutValidation adds the header without HttpClient's format checks.
            if (sendBusiness)
                request.Headers.TryAddWithoutValidation(SageAccountingDefaults.BusinessHeader, businessId);

            if (json is not null)
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Each attempt times out after 60 seconds
            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(SageAccountingDefaults.RequestTimeoutSeconds));

            HttpResponseMessage response = null;
            var retry = false;
            var delay = TimeSpan.Zero;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var content = await response.Content.ReadAsStringAsync(requestTimeout.Token);

                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = content;
                result.IsSuccess = response.IsSuccessStatusCode;
                result.RequestId = ReadRequestId(response);

                // A 401 is retried once with a fresh token. If the second attempt also returns
                // 401, the code falls through to the error path and marks IsAuthorizationError.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !tokenRenewed)
                {
                    tokenRenewed = true;

                    await LogMessageAsync($"Sage | {method.Method} | {url} | Sage rejected the access token [{Mask(token)}]. Fetching a new one and retrying");

                    // Disposed here because the continue below skips the dispose after the logging
                    // step.
                    response.Dispose();

                    continue;
                }

                if (result.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        try
                        {
                            // A body that fails to deserialize turns the result into a failure
                            // while StatusCode still shows the 2xx status.
                            result.Data = JsonConvert.DeserializeObject<TResult>(content, SerializerSettings);
                        }
                        catch (Exception exception)
                        {
                            result.IsSuccess = false;
                            result.Error = "The Sage response couldn't be parsed: " + exception.Message;
                        }
                    }

                    // An empty success response (for example, a successful void) leaves Data null with IsSuccess true
                }
                else
                {
                    (result.Error, result.ErrorCode) = ParseError(result.StatusCode, content);
                    // A 400 or 422 counts as a validation error, which is also the condition for
                    // the idempotency retry below.
                    result.IsValidationError = response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.UnprocessableEntity;
                    result.IsAuthorizationError = response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden;

                    // A 403 message is extended with the request path so that the missing
                    // subscription feature can be identified.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                        result.Error = result.Error + " (the subscription level required for " + path + " isn't enabled on this Sage Accounting subscription)";

                    // Sage rejected the idempotency identifier: retry once without it and strip it from every later body
                    if (result.IsValidationError && !idempotencyRetried && HasIdempotencyId(json) &&
                        content?.Contains("idempotency_id", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // Reached only when the request had an identifier, the response body
                        // mentions idempotency_id, and no strip retry has happened yet in this
                        // call. Setting the static flag makes all later requests send stripped
                        // bodies from their first attempt.
                        idempotencyRetried = true;
                        _preferStrippedIdempotencyBodies = true;
                        json = StripIdempotencyId(json);

                        await LogMessageAsync($"Sage | {method.Method} | {url} | Sage's service doesn't accept idempotency identifiers ({result.Error}). Retrying without the identifier");

                        response.Dispose();
                        // The attempt number is reset so that the resend without the identifier
                        // doesn't use one of the MaxAttemptsPerRequest attempts.
                        attempt--;

                        continue;
                    }

                    // Treated as rate limiting when the status is 429 or when Sage's error code
                    // equals RateLimitErrorCode under any status.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests || string.Equals(result.ErrorCode, SageAccountingDefaults.RateLimitErrorCode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var retryAfter = GetRetryAfter(response);

                        if (retryAfter is not null)
                        {
                            delay = retryAfter.Value;
                            // A Retry-After within MaxRetryDelay is waited out inside this call. A
                            // longer one ends the call and records RetryAtUtc for every request to
                            // this business.
                            retry = delay <= SageAccountingDefaults.MaxRetryDelay;

                            // Too long to wait inside a single request - propagate the window so that the whole
                            // process stops until then instead of hammering a locked account
                            if (!retry)
                                result.RetryAtUtc = DateTime.UtcNow.Add(delay);
                        }
                        else if (string.Equals(result.ErrorCode, SageAccountingDefaults.RateLimitErrorCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The rate-limit error code without a Retry-After header isn't retried
                            // here. It blocks the business for RateLimitFallback.
                            result.RetryAtUtc = DateTime.UtcNow.Add(SageAccountingDefaults.RateLimitFallback);
                        }
                        else
                        {
                            // A 429 without a Retry-After header backs off exponentially: 1 second
                            // after attempt 1, then 2 seconds, then 4 seconds, and so on.
                            delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                            retry = true;
                        }

                        result.IsRateLimited = true;
                    }
                    else if (result.StatusCode >= 500)
                    {
                        // Server errors can be transient. Only retry when the request is safe to repeat
                        retry = canRepeat;
                        // Uses the same exponential backoff, 2^(attempt−1) seconds.
                        delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation here comes from the per-attempt timeout, so it is reported as a
                // timeout and retried only when canRepeat allows it.
                stopwatch.Stop();

                result.Error = "The request to the Sage API timed out after 60 seconds";
                result.IsTimeout = true;
                retry = canRepeat;
                delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            }
            catch (HttpRequestException exception)
            {
                // Network failures leave StatusCode unset and are retried only when the request is
                // safe to repeat.
                stopwatch.Stop();

                result.Error = "The request to the Sage API failed: " + exception.Message;
                retry = canRepeat;
                delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
            }

            // The timer covers the send and the body read, so DurationMs includes reading the
            // body.
            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            // Each attempt is logged separately when debug output is enabled, with the token
            // masked and the bodies cut to 20,000 characters.
            if (await IsDebugEnabledAsync())
            {
                await _zendatraLogger.LogMessageAsync($"Sage | Attempt={attempt} | {method.Method} | {url} | Status={result.StatusCode} | Duration={result.DurationMs}ms | Token={Mask(token)} | Business={businessId} | RequestId={result.RequestId}" + Environment.NewLine +
                    $"Request={Truncate(json, 20000)}" + Environment.NewLine +
                    $"Response={Truncate(result.Body, 20000)}" + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error=" + result.Error));
            }

            // Disposed here because the response is declared outside the try block and so isn't
            // covered by a using.
            response?.Dispose();

            // Ends the loop when no retry is wanted or the attempts are used up. A rate-limited
            // outcome is recorded for the business, so later calls fail fast. For example, a third
            // 429 with MaxAttemptsPerRequest at 3 stores UtcNow plus RateLimitFallback.
            if (!retry || attempt >= SageAccountingDefaults.MaxAttemptsPerRequest)
            {
                // Remember the rate limit so that later requests for this business fail fast
                if (result.IsRateLimited)
                {
                    // Keeps a RetryAtUtc already taken from a long Retry-After, and otherwise uses
                    // the fallback window.
                    result.RetryAtUtc ??= DateTime.UtcNow.Add(SageAccountingDefaults.RateLimitFallback);

                    // A business-less call can still be rate limited, but nothing is recorded
                    // because there is no id to store it under.
                    if (!string.IsNullOrWhiteSpace(businessId))
                        _rateLimited[businessId] = result.RetryAtUtc.Value;

                    result.Error = $"{result.Error} - The Sage account is rate limited until {result.RetryAtUtc:O}";
                }

                return result;
            }

            // Server errors, timeouts and network failures always have a positive delay, so every
            // retry waits before the next attempt.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }
    }

    /// <summary>
    /// Sends a request to an API url
    /// </summary>
    /// <typeparam name="TResult">Response model type</typeparam>
    /// <param name="connection">Sage connection</param>
    /// <param name="method">HTTP method</param>
    /// <param name="path">API path without the api version, for example: contacts</param>
    /// <param name="query">Query string parameters</param>
    /// <param name="body">Request body</param>
    /// <param name="sendBusiness">Whether to send the X-Business header</param>
    /// <returns>Sage response</returns>
    public virtual async Task<SageResponse<TResult>> SendApiAsync<TResult>(SageConnection connection, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> query = null, object body = null, bool sendBusiness = true)
    {
        // Builds a path relative to the API version, "{Version}/{path}{query}". The path itself
        // isn't escaped here, so the shortcuts escape ids before passing them in.
        return await SendAsync<TResult>(connection, method, SageAccountingDefaults.Version + "/" + path + BuildQuery(query), body, sendBusiness);
    }

    /// <summary>
    /// Gets all pages of a collection, following the next page url returned by Sage
    /// </summary>
    public virtual async Task<SageResponse<List<TItem>>> GetAllPagesAsync<TItem>(SageConnection connection, string path, IEnumerable<KeyValuePair<string, string>> query = null, int maxPages = SageAccountingDefaults.MaxPages, bool sendBusiness = true)
    {
        // Caller-supplied items_per_page and order_by are removed, so each page uses ItemsPerPage
        // and sorts newest date first.
        var parameters = (query ?? Array.Empty<KeyValuePair<string, string>>()).Where(parameter => parameter.Key != "items_per_page" && parameter.Key != "order_by").ToList();

        parameters.Add(new KeyValuePair<string, string>("items_per_page", SageAccountingDefaults.ItemsPerPage.ToString(CultureInfo.InvariantCulture)));
        parameters.Add(new KeyValuePair<string, string>("order_by", "-date"));

        var url = SageAccountingDefaults.Version + "/" + path + BuildQuery(parameters);
        var items = new List<TItem>();

        SageResponse<SagePage<TItem>> last = null;

        // A maxPages of zero or less still fetches one page. Paging stops early when
        // GetNextPageUrl returns null, either because there is no next link or because the link
        // was rejected.
        for (var page = 1; page <= Math.Max(1, maxPages) && !string.IsNullOrEmpty(url); page++)
        {
            last = await SendAsync<SagePage<TItem>>(connection, HttpMethod.Get, url, null, sendBusiness);

            // The first failed page ends paging, and the items gathered from earlier pages are not
            // returned.
            if (!last.IsSuccess)
                return last.Convert<List<TItem>>(null);

            // Null entries in a page are skipped.
            if (last.Data?.Items is not null)
                items.AddRange(last.Data.Items.Where(item => item is not null));

            // Each next link is normalized, so it keeps the sort and page size set above.
            url = GetNextPageUrl(last.Data?.Next);
        }

        // last is never null here, because the first URL is never empty and so the loop runs at
        // least once.
        return last.Convert(items);
    }

    #region Shortcuts

    /// <summary>
    /// Sent without the business header, so it works before a business id is configured and is
    /// never blocked by a rate-limit window.
    /// </summary>
    public virtual Task<SageResponse<List<SageBusiness>>> GetBusinessesAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageBusiness>(connection, SageAccountingDefaults.BusinessesResource, null, SageAccountingDefaults.MaxPages, false);
    }

    public virtual Task<SageResponse<SageBusiness>> GetBusinessAsync(SageConnection connection)
    {
        // A null business id becomes an empty segment, so the path ends with a slash.
        return SendApiAsync<SageBusiness>(connection, HttpMethod.Get, SageAccountingDefaults.BusinessesResource + "/" + Uri.EscapeDataString(connection.BusinessId?.Trim() ?? string.Empty));
    }

    public virtual Task<SageResponse<SageFinancialSettings>> GetFinancialSettingsAsync(SageConnection connection)
    {
        return SendApiAsync<SageFinancialSettings>(connection, HttpMethod.Get, SageAccountingDefaults.FinancialSettingsResource);
    }

    /// <summary>
    /// Gets the business settings
    /// </summary>
    public virtual Task<SageResponse<SageBusinessSettings>> GetBusinessSettingsAsync(SageConnection connection)
    {
        return SendApiAsync<SageBusinessSettings>(connection, HttpMethod.Get, SageAccountingDefaults.BusinessSettingsResource);
    }

    public virtual Task<SageResponse<List<SageLedgerAccount>>> GetLedgerAccountsAsync(SageConnection connection, bool salesOnly)
    {
        // bool.TrueString is "True", and that exact spelling is sent as the filter value.
        var query = salesOnly ? new List<KeyValuePair<string, string>> { new("show_sales_accounts_only", bool.TrueString) } : null;

        return GetAllPagesAsync<SageLedgerAccount>(connection, SageAccountingDefaults.LedgerAccountsResource, query);
    }

    public virtual Task<SageResponse<List<SageBankAccount>>> GetBankAccountsAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageBankAccount>(connection, SageAccountingDefaults.BankAccountsResource);
    }

    public virtual Task<SageResponse<List<SageTaxRate>>> GetTaxRatesAsync(SageConnection connection)
    {
        // Hidden tax rates are excluded from the list.
        return GetAllPagesAsync<SageTaxRate>(connection, SageAccountingDefaults.TaxRatesResource, new List<KeyValuePair<string, string>> { new("show_hidden", "false") });
    }

    public virtual Task<SageResponse<List<SageRef>>> GetCurrenciesAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageRef>(connection, SageAccountingDefaults.CurrenciesResource);
    }

    public virtual Task<SageResponse<List<SageRef>>> GetCountriesAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageRef>(connection, SageAccountingDefaults.CountriesResource);
    }

    public virtual Task<SageResponse<List<SageRef>>> GetAddressTypesAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageRef>(connection, SageAccountingDefaults.AddressTypesResource);
    }

    public virtual Task<SageResponse<List<SageRef>>> GetPaymentMethodsAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageRef>(connection, SageAccountingDefaults.PaymentMethodsResource);
    }

    public virtual Task<SageResponse<List<SageRef>>> GetProductSalesPriceTypesAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageRef>(connection, SageAccountingDefaults.ProductSalesPriceTypesResource);
    }

    public virtual Task<SageResponse<List<SageAddressRegion>>> GetAddressRegionsAsync(SageConnection connection, string countryId)
    {
        // A null countryId is dropped by BuildQuery, so that call isn't filtered by country.
        return GetAllPagesAsync<SageAddressRegion>(connection, SageAccountingDefaults.AddressRegionsResource, new List<KeyValuePair<string, string>> { new("country_id", countryId) });
    }

    public virtual Task<SageResponse<List<SageContact>>> FindContactsByEmailAsync(SageConnection connection, string email)
    {
        // Limited to one page, so only the first ItemsPerPage matches, newest first, are returned.
        // Inactive contacts are included, and only customers are matched.
        return GetAllPagesAsync<SageContact>(connection, SageAccountingDefaults.ContactsResource, new List<KeyValuePair<string, string>>
        {
            new("email", email),
            new("is_customer", "true"),
            new("show_inactive", "true")
        }, 1);
    }

    /// <summary>
    /// Searches contacts
    /// </summary>
    public virtual Task<SageResponse<List<SageContact>>> SearchContactsAsync(SageConnection connection, string search)
    {
        // Limited to a single page of matches, with hidden contacts included.
        return GetAllPagesAsync<SageContact>(connection, SageAccountingDefaults.ContactsResource, new List<KeyValuePair<string, string>>
        {
            new("search", search),
            new("show_hidden", bool.TrueString)
        }, 1);
    }

    public virtual Task<SageResponse<SageContact>> CreateContactAsync(SageConnection connection, SageContactRequest contact)
    {
        // Like every create shortcut, this POST is retried after server errors or timeouts only if
        // the request model puts an idempotency_id into the body.
        return SendApiAsync<SageContact>(connection, HttpMethod.Post, SageAccountingDefaults.ContactsResource, null, Wrap("contact", contact));
    }

    public virtual Task<SageResponse<List<SageItem>>> GetProductsAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageItem>(connection, SageAccountingDefaults.ProductsResource);
    }

    public virtual Task<SageResponse<List<SageItem>>> GetStockItemsAsync(SageConnection connection)
    {
        return GetAllPagesAsync<SageItem>(connection, SageAccountingDefaults.StockItemsResource);
    }

    public virtual Task<SageResponse<SageItem>> CreateProductAsync(SageConnection connection, SageProductRequest product)
    {
        return SendApiAsync<SageItem>(connection, HttpMethod.Post, SageAccountingDefaults.ProductsResource, null, Wrap("product", product));
    }

    public virtual Task<SageResponse<SageSalesInvoice>> CreateSalesInvoiceAsync(SageConnection connection, SageSalesInvoiceRequest invoice)
    {
        // The invoice is sent under the "sales_invoice" key, the nesting that StripIdempotencyId
        // expects.
        return SendApiAsync<SageSalesInvoice>(connection, HttpMethod.Post, SageAccountingDefaults.SalesInvoicesResource, null, Wrap("sales_invoice", invoice));
    }

    public virtual Task<SageResponse<List<SageSalesInvoice>>> FindSalesInvoicesAsync(SageConnection connection, string search, string contactId)
    {
        // Limited to one page. A null search or contact id is left out of the query.
        return GetAllPagesAsync<SageSalesInvoice>(connection, SageAccountingDefaults.SalesInvoicesResource, new List<KeyValuePair<string, string>>
        {
            new("search", search),
            new("contact_id", contactId)
        }, 1);
    }

    public virtual Task<SageResponse<SageSalesInvoice>> GetSalesInvoiceAsync(SageConnection connection, string invoiceId)
    {
        // Asks for the full view together with the invoice's allowed actions.
        return SendApiAsync<SageSalesInvoice>(connection, HttpMethod.Get, SageAccountingDefaults.SalesInvoicesResource + "/" + Uri.EscapeDataString(invoiceId), new List<KeyValuePair<string, string>>
        {
            new("attributes", "allowedActions{}"),
            new("view", "full")
        });
    }

    /// <summary>
    /// Voids a sales invoice
    /// </summary>
    public virtual Task<SageResponse<JToken>> VoidSalesInvoiceAsync(SageConnection connection, string invoiceId, string voidReason)
    {
        // A DELETE on the invoice voids it, with the reason sent in the query string only when it
        // isn't blank. The result is a JToken because an empty success response leaves Data null.
        return SendApiAsync<JToken>(connection, HttpMethod.Delete, SageAccountingDefaults.SalesInvoicesResource + "/" + Uri.EscapeDataString(invoiceId), string.IsNullOrWhiteSpace(voidReason) ? null : new List<KeyValuePair<string, string>> { new("void_reason", voidReason) });
    }

    public virtual Task<SageResponse<SageSalesCreditNote>> CreateSalesCreditNoteAsync(SageConnection connection, SageSalesCreditNoteRequest creditNote)
    {
        // The credit note is nested under "sales_credit_note", and retries follow the same
        // idempotency rule as the other creates.
        return SendApiAsync<SageSalesCreditNote>(connection, HttpMethod.Post, SageAccountingDefaults.SalesCreditNotesResource, null, Wrap("sales_credit_note", creditNote));
    }

    public virtual Task<SageResponse<List<SageSalesCreditNote>>> FindSalesCreditNotesAsync(SageConnection connection, string search, string contactId)
    {
        // Limited to one page, the same as the invoice search.
        return GetAllPagesAsync<SageSalesCreditNote>(connection, SageAccountingDefaults.SalesCreditNotesResource, new List<KeyValuePair<string, string>>
        {
            new("search", search),
            new("contact_id", contactId)
        }, 1);
    }

    public virtual Task<SageResponse<SageSalesCreditNote>> GetSalesCreditNoteAsync(SageConnection connection, string creditNoteId)
    {
        // Asks for the full view of one credit note, with its id escaped into the path.
        return SendApiAsync<SageSalesCreditNote>(connection, HttpMethod.Get, SageAccountingDefaults.SalesCreditNotesResource + "/" + Uri.EscapeDataString(creditNoteId), new List<KeyValuePair<string, string>>
        {
            new("view", "full")
        });
    }

    public virtual Task<SageResponse<SageContactPayment>> CreateContactPaymentAsync(SageConnection connection, SageContactPaymentRequest payment)
    {
        // The payment is nested under "contact_payment", and retries follow the same idempotency
        // rule as the other creates.
        return SendApiAsync<SageContactPayment>(connection, HttpMethod.Post, SageAccountingDefaults.ContactPaymentsResource, null, Wrap("contact_payment", payment));
    }

    public virtual Task<SageResponse<List<SageContactPayment>>> FindContactPaymentsAsync(SageConnection connection, string contactId, string transactionTypeId, DateTime fromDate)
    {
        // The from date is sent in FormatDate's day-month-year form, and only the first page of
        // matches is returned.
        return GetAllPagesAsync<SageContactPayment>(connection, SageAccountingDefaults.ContactPaymentsResource, new List<KeyValuePair<string, string>>
        {
            new("contact_id", contactId),
            new("transaction_type_id", transactionTypeId),
            new("from_date", FormatDate(fromDate))
        }, 1);
    }

    public virtual Task<SageResponse<SageContactAllocation>> CreateContactAllocationAsync(SageConnection connection, SageContactAllocationRequest allocation)
    {
        // The allocation is nested under "contact_allocation" and sent as a single POST.
        return SendApiAsync<SageContactAllocation>(connection, HttpMethod.Post, SageAccountingDefaults.ContactAllocationsResource, null, Wrap("contact_allocation", allocation));
    }

    #endregion

    #endregion
}
