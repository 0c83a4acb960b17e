// Stands in for the Sage Business Cloud Accounting servers: the in-memory state of the sign-in and of every business.
using System.Text.Json.Nodes;

namespace SageApi;

/// <summary>One Sage business: its settings, its resources (by resource name) and its counters.</summary>
public sealed class SageBusinessData
{
    public required JsonObject Business { get; init; }
    public required JsonObject FinancialSettings { get; init; }
    public required JsonObject BusinessSettings { get; init; }
    public Dictionary<string, List<JsonObject>> Resources { get; } = new();
    public Dictionary<string, JsonObject> Idempotent { get; } = new();
    public int InvoiceNumber { get; set; }
    public int CreditNoteNumber { get; set; }
    public string Id => (string)Business["id"]!;
    public string BaseCurrency => (string)FinancialSettings["base_currency"]!["id"]!;

    public List<JsonObject> Of(string resource)
    {
        if (!Resources.TryGetValue(resource, out var list))
            Resources[resource] = list = new List<JsonObject>();
        return list;
    }

    public JsonObject? Find(string resource, string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : Of(resource).FirstOrDefault(item => string.Equals((string?)item["id"], id.Trim(), StringComparison.OrdinalIgnoreCase));
}

public sealed record SageCode(string ClientId, string RedirectUri, DateTime ExpiresUtc);
public sealed record SageAccessToken(string ClientId, string RefreshToken, DateTime ExpiresUtc);
public sealed record SageRefreshToken(string ClientId, DateTime ExpiresUtc)
{
    public bool Revoked { get; set; }
    public string? ReplacedBy { get; set; }
}

/// <summary>All state of the stand-in; every access holds <see cref="Sync"/>.</summary>
public sealed class SageStore
{
    public const int AccessTokenSeconds = 300;
    public const long RefreshTokenSeconds = 31L * 24 * 3600;

    public object Sync { get; } = new();
    public string ClientId { get; }
    public string ClientSecret { get; }
    public List<SageBusinessData> Businesses { get; } = new();
    public Dictionary<string, SageCode> Codes { get; } = new();
    public Dictionary<string, SageAccessToken> AccessTokens { get; } = new();
    public Dictionary<string, SageRefreshToken> RefreshTokens { get; } = new();

    /// <summary>Units of each currency per pound, used when a foreign document gives no exchange rate.</summary>
    public static readonly Dictionary<string, decimal> Rates = new() { ["GBP"] = 1m, ["EUR"] = 1.17m, ["USD"] = 1.27m, ["CAD"] = 1.74m };

    public SageStore(string clientId, string clientSecret)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
        // Each new store starts with the same two seeded businesses, which get fresh random ids
        // every time, whereas real Sage businesses and their ids persist between sessions.
        Businesses.Add(Seed("Melve Trading Ltd", "GB", "United Kingdom", "GBP", true, false,
            new[] { ("STANDARD", "Standard", 20m), ("LOWER", "Lower Rate", 5m), ("ZERO", "Zero", 0m), ("EXEMPT", "Exempt", 0m) },
            new[] { ("4000", "Sales Type A", "SALES"), ("4010", "Sales Type B", "SALES"), ("4905", "Carriage on sales", "SALES"), ("4900", "Miscellaneous income", "OTHER_INCOME"),
                ("5000", "Cost of sales - goods", "DIRECT_EXPENSES"), ("7900", "Bank charges and interest", "OVERHEADS"), ("1200", "Current", "BANK") },
            new[] { ("Current Account", "GBP"), ("Card Payments", "GBP"), ("Euro Account", "EUR") }));
        Businesses.Add(Seed("Melve Handel GmbH", "DE", "Germany", "EUR", false, true,
            new[] { ("STANDARD", "Regelsteuersatz", 19m), ("LOWER", "Ermäßigter Steuersatz", 7m), ("ZERO", "Steuerfrei", 0m) },
            new[] { ("8400", "Erlöse 19 % USt", "SALES"), ("8300", "Erlöse 7 % USt", "SALES"), ("8120", "Steuerfreie Umsätze", "SALES"),
                ("3400", "Wareneingang 19 % Vorsteuer", "DIRECT_EXPENSES"), ("1200", "Bank", "BANK") },
            new[] { ("Girokonto", "EUR"), ("PayPal", "EUR") }));
    }

    public SageBusinessData? Business(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : Businesses.FirstOrDefault(item => string.Equals(item.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static JsonObject Ref(string id, string? displayedAs, string? resource = null)
    {
        var item = new JsonObject { ["id"] = id, ["displayed_as"] = displayedAs };
        if (resource != null)
            item["$path"] = $"/{resource}/{id}";
        return item;
    }

    /// <summary>A reference to a stored object, as Sage nests it in other objects.</summary>
    public static JsonObject RefTo(JsonObject item, string resource) =>
        Ref((string)item["id"]!, (string?)item["displayed_as"], resource);

    private static SageBusinessData Seed(string name, string country, string countryName, string currency, bool multiCurrency, bool demo,
        (string Id, string Name, decimal Percentage)[] taxRates, (string Code, string Name, string Type)[] ledgerAccounts, (string Name, string Currency)[] bankAccounts)
    {
        // Every business in this stub gets a year_end_date of 31 December of the current UTC year,
        // whereas a real Sage business keeps whatever year end its own financial settings hold.
        var data = new SageBusinessData
        {
            Business = new JsonObject
            {
                ["id"] = NewId(), ["displayed_as"] = name, ["name"] = name, ["$path"] = null,
                ["country"] = Ref(country, countryName, "countries"), ["is_demo"] = demo,
                ["subscriptions"] = new JsonArray(new JsonObject { ["id"] = "accounting", ["displayed_as"] = "Accounting" })
            },
            FinancialSettings = new JsonObject
            {
                ["base_currency"] = Ref(currency, currency, "currencies"), ["multi_currency_enabled"] = multiCurrency,
                ["year_end_date"] = $"{DateTime.UtcNow.Year}-12-31"
            },
            BusinessSettings = new JsonObject()
        };
        data.Business["$path"] = "/businesses/" + data.Id;

        foreach (var (code, text) in new[] { ("GB", "United Kingdom"), ("DE", "Germany"), ("FR", "France"), ("IE", "Ireland"), ("ES", "Spain"), ("IT", "Italy"), ("NL", "Netherlands"), ("US", "United States"), ("CA", "Canada"), ("AU", "Australia") })
            data.Of("countries").Add(Ref(code, $"{text} ({code})", "countries"));
        foreach (var code in Rates.Keys.Where(code => code == currency || multiCurrency))
            data.Of("currencies").Add(Ref(code, code, "currencies"));
        foreach (var (id, text) in new[] { ("DELIVERY", "Delivery"), ("ACCOUNTS", "Accounts"), ("SALES", "Sales"), ("PURCHASING", "Purchasing") })
            data.Of("address_types").Add(Ref(id, text, "address_types"));
        foreach (var (id, text) in new[] { ("BANK_TRANSFER", "Bank Transfer"), ("CASH", "Cash"), ("CHECK", "Cheque"), ("CREDIT_DEBIT", "Credit/Debit Card") })
            data.Of("payment_methods").Add(Ref(id, text, "payment_methods"));
        foreach (var text in new[] { "Selling Price", "Trade" })
            data.Of("product_sales_price_types").Add(Ref(NewId(), text, "product_sales_price_types"));
        foreach (var (regionCountry, code, text) in new[] { ("GB", "ENG", "England"), ("GB", "SCT", "Scotland"), ("GB", "WLS", "Wales"), ("GB", "NIR", "Northern Ireland"),
            ("DE", "BY", "Bayern"), ("DE", "BE", "Berlin"), ("US", "CA", "California"), ("US", "NY", "New York"), ("CA", "QC", "Quebec"), ("CA", "ON", "Ontario") })
        {
            var region = Ref($"{regionCountry}-{code}", text, "address_regions");
            region["code"] = code;
            region["name"] = text;
            region["country"] = Ref(regionCountry, regionCountry, "countries");
            data.Of("address_regions").Add(region);
        }

        foreach (var (id, text, percentage) in taxRates)
        {
            var rate = Ref($"{country}_{id}", $"{text} {percentage:0.00}%", "tax_rates");
            rate["name"] = text;
            rate["percentage"] = percentage;
            rate["is_visible"] = true;
            rate["is_combined_rate"] = false;
            data.Of("tax_rates").Add(rate);
        }
        var hidden = Ref($"{country}_NO_TAX", "No tax", "tax_rates");
        hidden["name"] = "No tax";
        hidden["percentage"] = 0m;
        hidden["is_visible"] = false;
        hidden["is_combined_rate"] = false;
        data.Of("tax_rates").Add(hidden);

        foreach (var (code, text, type) in ledgerAccounts)
        {
            var account = Ref(NewId(), $"{text} ({code})", "ledger_accounts");
            account["name"] = text;
            account["display_name"] = text;
            account["nominal_code"] = code;
            account["ledger_account_type"] = Ref(type, type, "ledger_account_types");
            account["visible_in_sales"] = type is "SALES" or "OTHER_INCOME";
            account["included_in_chart"] = true;
            data.Of("ledger_accounts").Add(account);
        }
        var accounts = data.Of("ledger_accounts");
        var purchase = accounts.First(item => (string?)item["ledger_account_type"]!["id"] == "DIRECT_EXPENSES");
        data.BusinessSettings["default_ledger_accounts"] = new JsonObject
        {
            ["sales_ledger_account"] = RefTo(accounts[0], "ledger_accounts"),
            ["product_purchase_ledger_account"] = RefTo(purchase, "ledger_accounts"),
            ["purchase_ledger_account"] = RefTo(purchase, "ledger_accounts")
        };

        var bank = accounts.First(item => (string?)item["ledger_account_type"]!["id"] == "BANK");
        foreach (var (text, bankCurrency) in bankAccounts)
        {
            var account = Ref(NewId(), text, "bank_accounts");
            account["bank_account_type"] = Ref("CHECKING", "Current", "bank_account_types");
            account["ledger_account"] = RefTo(bank, "ledger_accounts");
            account["currency"] = Ref(bankCurrency, bankCurrency, "currencies");
            account["is_active"] = true;
            account["balance"] = 0m;
            data.Of("bank_accounts").Add(account);
        }

        var priceType = data.Of("product_sales_price_types")[0];
        var standard = data.Of("tax_rates")[0];
        // Stock the business already keeps, under item codes the demo shop uses as SKUs
        foreach (var (code, description, quantity, price) in new[] { ("MUG-01", "Coffee mug", 87m, 10m), ("TSHIRT-BLUE-M", "Blue T-shirt M", 15m, 12.5m), ("BOOK-01", "Paperback book", 33m, 9.49m) })
        {
            var item = Ref(NewId(), description, "stock_items");
            item["item_code"] = code;
            item["description"] = description;
            item["active"] = true;
            item["item_type"] = Ref("STOCK_ITEM", "Stock", "item_types");
            item["sales_ledger_account"] = RefTo(accounts[0], "ledger_accounts");
            item["sales_tax_rate"] = RefTo(standard, "tax_rates");
            item["quantity_in_stock"] = quantity;
            item["sales_prices"] = new JsonArray(new JsonObject
            {
                ["price_name"] = (string?)priceType["displayed_as"], ["price"] = price, ["price_includes_tax"] = false,
                ["product_sales_price_type"] = RefTo(priceType, "product_sales_price_types")
            });
            data.Of("stock_items").Add(item);
        }

        return data;
    }
}
