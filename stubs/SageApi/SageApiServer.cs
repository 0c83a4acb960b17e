// Stands in for the Sage Business Cloud Accounting servers: the OAuth sign-in (authorize, token, revoke) and the API v3.1, on 127.0.0.1.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace SageApi;

public static class SageApiServer
{
    public const string DefaultUrl = "http://127.0.0.1:5090";
    public const string DefaultClientId = "stand-in-client";
    public const string DefaultClientSecret = "stand-in-secret";

    /// <summary>
    /// Builds and starts the stand-in on the given url (port 0 picks a free port; see the returned app's Urls), with its state in memory.
    /// Settings SageApi:ClientId / SageApi:ClientSecret come from the given configuration, else from the usual sources.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, CancellationToken ct = default, IConfiguration? configuration = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(SageApiServer).Assembly.GetName().Name });
        // A copy of the caller's SageApi settings: writing to a chained configuration would write to the caller's
        if (configuration != null)
            builder.Configuration.AddInMemoryCollection(configuration.GetSection("SageApi").AsEnumerable());
        builder.Logging.ClearProviders().AddSimpleConsole().AddFilter<ConsoleLoggerProvider>(null, LogLevel.Warning);
        builder.WebHost.UseUrls(url);

        var store = new SageStore(builder.Configuration["SageApi:ClientId"] ?? DefaultClientId, builder.Configuration["SageApi:ClientSecret"] ?? DefaultClientSecret);
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        app.Use((context, next) =>
        {
            context.Response.Headers["X-Request-Id"] = Guid.NewGuid().ToString("D");
            return next(context);
        });
        app.MapGet("/oauth2/auth/central", (HttpRequest request) => Authorize(store, request));
        app.MapPost("/token", async (HttpRequest request) => Token(store, await request.ReadFormAsync()));
        app.MapPost("/revoke", async (HttpRequest request) => Revoke(store, await request.ReadFormAsync()));
        app.Map("/v3.1/{**path}", async (HttpRequest request, string? path) => await ApiAsync(store, request, path ?? string.Empty));

        await app.StartAsync(ct);
        Log($"listening on {string.Join(", ", app.Urls)}; client id '{store.ClientId}', client secret '{store.ClientSecret}'; businesses: " +
            string.Join(", ", store.Businesses.Select(business => $"{business.Business["name"]} ({business.Business["country"]!["id"]}, {business.BaseCurrency}, id {business.Id})")));
        return app;
    }

    private static void Log(string message) => Console.WriteLine($"[SageApi] {message}");

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)).Replace('+', '-').Replace('/', '_');

    private static IResult Json(JsonNode? node, int status = StatusCodes.Status200OK) =>
        Results.Text(node?.ToJsonString() ?? string.Empty, "application/json", Encoding.UTF8, status);

    private static IResult OAuthError(string error, string description, int status = StatusCodes.Status400BadRequest) =>
        Json(new JsonObject { ["error"] = error, ["error_description"] = description }, status);

    private static IResult Errors(IEnumerable<SageError> errors, int status = StatusCodes.Status422UnprocessableEntity) =>
        Json(new JsonArray(errors.Select(error => (JsonNode)new JsonObject
        {
            ["$severity"] = "error", ["$dataCode"] = error.DataCode, ["$message"] = error.Message, ["$source"] = error.Source ?? string.Empty
        }).ToArray()), status);

    #region OAuth

    /// <summary>The sign-in page: approves at once and sends the browser back to redirect_uri with a code and the same state.</summary>
    private static IResult Authorize(SageStore store, HttpRequest request)
    {
        string? Q(string key) => request.Query[key].FirstOrDefault();
        var redirectUri = Q("redirect_uri");
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || (redirect.Scheme != Uri.UriSchemeHttp && redirect.Scheme != Uri.UriSchemeHttps))
            return Results.Text("The redirect_uri is missing or not an absolute http(s) address.", "text/plain", Encoding.UTF8, StatusCodes.Status400BadRequest);

        var query = new Dictionary<string, string?>();
        if (Q("client_id") != store.ClientId)
            (query["error"], query["error_description"]) = ("unauthorized_client", "The client id is not known to Sage");
        else if (Q("response_type") != "code")
            (query["error"], query["error_description"]) = ("unsupported_response_type", "Only response_type=code is supported");
        else if (Q("scope") is not ("full_access" or "readonly"))
            (query["error"], query["error_description"]) = ("invalid_scope", "The scope must be full_access or readonly");
        else
        {
            var code = NewToken();
            lock (store.Sync)
                store.Codes[code] = new SageCode(store.ClientId, redirectUri!, DateTime.UtcNow.AddMinutes(10));
            query["code"] = code;
            query["country"] = Q("country_id");
        }

        query["state"] = Q("state");
        Log($"authorize for {redirectUri}: {(query.ContainsKey("code") ? "approved" : query["error"])}");
        var parameters = string.Join("&", query.Where(item => !string.IsNullOrEmpty(item.Value)).Select(item => $"{item.Key}={Uri.EscapeDataString(item.Value!)}"));
        return Results.Redirect(redirectUri + (redirectUri!.Contains('?') ? "&" : "?") + parameters);
    }

    private static IResult Token(SageStore store, IFormCollection form)
    {
        if (form["client_id"] != store.ClientId || form["client_secret"] != store.ClientSecret)
            return OAuthError("invalid_client", "The client id or secret is wrong.", StatusCodes.Status401Unauthorized);

        lock (store.Sync)
        {
            var now = DateTime.UtcNow;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    var code = form["code"].ToString();
                    if (!store.Codes.Remove(code, out var issued) || issued.ExpiresUtc < now)
                        return OAuthError("invalid_grant", "The authorisation code is unknown, used or expired.");
                    if (issued.RedirectUri != form["redirect_uri"])
                        return OAuthError("invalid_grant", "The redirect_uri differs from the one the code was issued for.");
                    break;
                case "refresh_token":
                    var old = form["refresh_token"].ToString();
                    if (!store.RefreshTokens.TryGetValue(old, out var refresh) || refresh.Revoked || refresh.ReplacedBy != null || refresh.ExpiresUtc < now)
                        return OAuthError("invalid_grant", "The refresh token is unknown, revoked, replaced or expired.");
                    break;
                default:
                    return OAuthError("unsupported_grant_type", "The grant_type must be authorization_code or refresh_token.");
            }

            // Refresh tokens rotate: the one used is replaced by the new one
            var accessToken = NewToken();
            var refreshToken = NewToken();
            if (form["grant_type"] == "refresh_token")
                store.RefreshTokens[form["refresh_token"].ToString()].ReplacedBy = refreshToken;
            store.RefreshTokens[refreshToken] = new SageRefreshToken(store.ClientId, now.AddSeconds(SageStore.RefreshTokenSeconds));
            store.AccessTokens[accessToken] = new SageAccessToken(store.ClientId, refreshToken, now.AddSeconds(SageStore.AccessTokenSeconds));
            Log($"token ({form["grant_type"]}): access token issued, refresh token ...{refreshToken[^4..]}");

            // The scope is always reported as full_access, even for a code asked with readonly. No
            // scope is kept on the access token, so every request is then served in full. Sage
            // reports and enforces the scope it granted.
            return Json(new JsonObject
            {
                ["access_token"] = accessToken, ["expires_in"] = SageStore.AccessTokenSeconds, ["token_type"] = "bearer",
                ["refresh_token"] = refreshToken, ["refresh_token_expires_in"] = SageStore.RefreshTokenSeconds,
                ["scope"] = "full_access", ["requested_by_id"] = "stand-in-user"
            });
        }
    }

    /// <summary>Revokes a refresh token and the access tokens issued with it; an unknown token is no error.</summary>
    private static IResult Revoke(SageStore store, IFormCollection form)
    {
        if (form["client_id"] != store.ClientId || form["client_secret"] != store.ClientSecret)
            return OAuthError("invalid_client", "The client id or secret is wrong.", StatusCodes.Status401Unauthorized);

        var token = form["refresh_token"].FirstOrDefault() ?? form["token"].FirstOrDefault() ?? string.Empty;
        lock (store.Sync)
        {
            if (store.RefreshTokens.TryGetValue(token, out var refresh))
                refresh.Revoked = true;
            foreach (var access in store.AccessTokens.Where(item => item.Value.RefreshToken == token).Select(item => item.Key).ToList())
                store.AccessTokens.Remove(access);
            Log($"revoke: refresh token ...{(token.Length > 4 ? token[^4..] : token)} {(refresh != null ? "revoked" : "not known")}");
        }

        return Results.Ok();
    }

    #endregion

    #region API

    private static async Task<IResult> ApiAsync(SageStore store, HttpRequest request, string path)
    {
        var authorization = request.Headers.Authorization.ToString();
        var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization[7..].Trim() : string.Empty;
        var body = request.Method == HttpMethods.Post ? await new StreamReader(request.Body).ReadToEndAsync() : null;

        lock (store.Sync)
        {
            if (!store.AccessTokens.TryGetValue(token, out var access) || access.ExpiresUtc < DateTime.UtcNow)
                return Errors(new[] { new SageError("The access token is missing, unknown, revoked or expired.", null, "AuthenticationFailed") }, StatusCodes.Status401Unauthorized);

            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var resource = segments.FirstOrDefault() ?? string.Empty;
            var id = segments.Length > 1 ? segments[1] : null;
            var notFound = Errors(new[] { new SageError($"{path} was not found.", null, "RecordNotFound") }, StatusCodes.Status404NotFound);
            // Only GET, POST and DELETE are served, so a PUT gets a 404 RecordNotFound here. The
            // Sage API v3.1 takes PUT to update a record.
            if (segments.Length > 2 || (request.Method != HttpMethods.Get && request.Method != HttpMethods.Post && request.Method != HttpMethods.Delete))
                return notFound;

            if (resource == "businesses" && request.Method == HttpMethods.Get)
            {
                if (id == null)
                    return Page(request, resource, store.Businesses.Select(business => business.Business).ToList());
                return store.Business(id) is { } found ? Json(found.Business) : notFound;
            }

            // A missing X-Business header answers 400 here, whereas the Sage API then works on the
            // user's lead business.
            var businessId = request.Headers["X-Business"].ToString();
            var business = store.Business(businessId);
            if (business == null)
                return Errors(new[] { new SageError(string.IsNullOrWhiteSpace(businessId) ? "The X-Business header is missing." : $"The business '{businessId}' was not found.", "X-Business", "BusinessNotFound") },
                    string.IsNullOrWhiteSpace(businessId) ? StatusCodes.Status400BadRequest : StatusCodes.Status404NotFound);

            if (request.Method == HttpMethods.Get && id == null && resource == "financial_settings")
                return Json(business.FinancialSettings);
            if (request.Method == HttpMethods.Get && id == null && resource == "business_settings")
                return Json(business.BusinessSettings);
            if (!SageResources.Resources.TryGetValue(resource, out var wrapper))
                return notFound;

            var errors = new List<SageError>();
            if (request.Method == HttpMethods.Get)
                return id == null ? Page(request, resource, business.Of(resource)) : business.Find(resource, id) is { } item ? Json(item) : notFound;

            if (request.Method == HttpMethods.Delete)
            {
                // DELETE is served only for sales invoices, where it voids the invoice. Other
                // records answer 404 here, though the Sage API also deletes records such as
                // contacts.
                if (resource != "sales_invoices" || id == null || business.Find(resource, id) is not { } invoice)
                    return notFound;
                SageResources.VoidInvoice(business, invoice, request.Query["void_reason"].FirstOrDefault(), errors);
                Log($"{business.Business["name"]}: DELETE sales_invoices/{id}: {(errors.Count > 0 ? errors[0].Message : "done")}");
                return errors.Count > 0 ? Errors(errors) : Results.NoContent();
            }

            if (wrapper == null || id != null)
                return notFound;

            JsonObject? document;
            try
            {
                document = JsonNode.Parse(body ?? string.Empty) as JsonObject;
            }
            catch (System.Text.Json.JsonException exception)
            {
                return Errors(new[] { new SageError("The request body is not valid JSON: " + exception.Message, null, "InvalidJson") }, StatusCodes.Status400BadRequest);
            }

            if (document?[wrapper] is not JsonObject fields)
                return Errors(new[] { new SageError($"The request body has no '{wrapper}' object.", wrapper) });

            // A repeated idempotency id answers with what the first request created
            var idempotencyId = SageResources.Str(fields["idempotency_id"]);
            var key = $"{resource}|{idempotencyId}";
            if (!string.IsNullOrWhiteSpace(idempotencyId) && business.Idempotent.TryGetValue(key, out var created))
                return Json(created, StatusCodes.Status201Created);

            created = SageResources.Create(business, resource, fields, errors);
            Log($"{business.Business["name"]}: POST {resource}: {(created != null ? created["displayed_as"] : string.Join("; ", errors.Select(error => error.Message)))}");
            if (created == null)
                return Errors(errors);

            business.Of(resource).Add(created);
            if (!string.IsNullOrWhiteSpace(idempotencyId))
                business.Idempotent[key] = created;
            return Json(created, StatusCodes.Status201Created);
        }
    }

    /// <summary>A list page: the filtered, sorted items, with $next while more pages follow.</summary>
    private static IResult Page(HttpRequest request, string resource, List<JsonObject> all)
    {
        var query = request.Query;
        var perPage = Math.Clamp(int.TryParse(query["items_per_page"], out var size) ? size : 20, 1, 200);
        var page = Math.Max(1, int.TryParse(query["page"], out var number) ? number : 1);

        IEnumerable<JsonObject> items = all.Where(item => SageResources.Matches(resource, item, query));
        var orderBy = query["order_by"].ToString();
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            var field = orderBy.TrimStart('-');
            items = orderBy.StartsWith('-')
                ? items.OrderByDescending(item => SageResources.Str(item[field]), StringComparer.Ordinal)
                : items.OrderBy(item => SageResources.Str(item[field]), StringComparer.Ordinal);
        }

        var list = items.ToList();
        string? Link(int target) => target < 1 || (target - 1) * perPage >= list.Count ? null
            : $"v3.1/{resource}?" + string.Join("&", query.Where(item => item.Key != "page").Select(item => $"{item.Key}={Uri.EscapeDataString(item.Value.ToString())}").Append($"page={target}"));

        return Json(new JsonObject
        {
            ["$total"] = list.Count, ["$page"] = page, ["$next"] = Link(page + 1), ["$back"] = page > 1 ? Link(page - 1) : null, ["$itemsPerPage"] = perPage,
            ["$items"] = new JsonArray(list.Skip((page - 1) * perPage).Take(perPage).Select(item => item.DeepClone()).ToArray())
        });
    }

    #endregion
}
