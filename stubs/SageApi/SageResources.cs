// Stands in for the Sage Business Cloud Accounting servers: the rules of the API v3.1 resources (lists, creates, voids, allocations).
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace SageApi;

public sealed record SageError(string Message, string? Source, string DataCode = "RecordInvalid");

public static class SageResources
{
    /// <summary>The resources a business holds, with the wrapper key a create request carries (null: read only).</summary>
    public static readonly Dictionary<string, string?> Resources = new()
    {
        ["ledger_accounts"] = null, ["bank_accounts"] = null, ["tax_rates"] = null, ["currencies"] = null, ["countries"] = null,
        ["address_types"] = null, ["address_regions"] = null, ["payment_methods"] = null, ["product_sales_price_types"] = null,
        ["stock_items"] = null, ["contacts"] = "contact", ["products"] = "product", ["sales_invoices"] = "sales_invoice",
        ["sales_credit_notes"] = "sales_credit_note", ["contact_payments"] = "contact_payment", ["contact_allocations"] = "contact_allocation"
    };

    private static readonly string[] SearchFields = { "name", "reference", "displayed_as", "email", "invoice_number", "credit_note_number", "item_code", "description" };

    private static readonly Dictionary<string, string> StatusNames = new()
    {
        ["DRAFT"] = "Draft", ["UNPAID"] = "Unpaid", ["PART_PAID"] = "Part Paid", ["PAID"] = "Paid", ["VOID"] = "Void"
    };

    #region Values

    public static string? Str(JsonNode? node) =>
        node is JsonValue value ? (value.TryGetValue<string>(out var text) ? text : value.ToJsonString()) : null;

    public static decimal? Dec(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<decimal>(out var number))
            return number;
        return decimal.TryParse(Str(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : null;
    }

    public static bool? Bool(JsonNode? node) =>
        node is JsonValue value ? (value.TryGetValue<bool>(out var flag) ? flag : bool.TryParse(Str(value), out flag) ? flag : null) : null;

    public static bool IsTrue(string? text) => string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads a date sent as dd-MM-yyyy or yyyy-MM-dd.</summary>
    public static DateTime? ParseDate(string? text) =>
        DateTime.TryParseExact(text?.Trim(), new[] { "dd-MM-yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date : null;

    public static string Iso(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static bool Blank(string? text) => string.IsNullOrWhiteSpace(text);

    private static JsonObject Status(string id) => SageStore.Ref(id, StatusNames[id]);

    #endregion

    #region Lists

    /// <summary>Whether an item passes the list filters of the query.</summary>
    public static bool Matches(string resource, JsonObject item, IQueryCollection query)
    {
        string? Q(string key) => query.TryGetValue(key, out var value) && !Blank(value.ToString()) ? value.ToString().Trim() : null;
        bool Same(string? left, string? right) => string.Equals(left?.Trim(), right, StringComparison.OrdinalIgnoreCase);

        if (resource == "ledger_accounts" && IsTrue(Q("show_sales_accounts_only")) && Bool(item["visible_in_sales"]) != true)
            return false;
        if (resource == "tax_rates" && Q("show_hidden") is { } showHidden && !IsTrue(showHidden) && Bool(item["is_visible"]) == false)
            return false;
        if (resource == "address_regions" && Q("country_id") is { } country && !Same(Str(item["country"]?["id"]), country))
            return false;
        if (resource == "contacts")
        {
            if (Q("email") is { } email && !Same(Str(item["email"]), email) && !Same(Str(item["main_contact_person"]?["email"]), email))
                return false;
            if (IsTrue(Q("is_customer")) && item["contact_types"]?.AsArray().Any(type => Same(Str(type?["id"]), "CUSTOMER")) != true)
                return false;
            if (!IsTrue(Q("show_inactive")) && Bool(item["is_active"]) == false)
                return false;
        }

        if (Q("contact_id") is { } contact && !Same(Str(item["contact"]?["id"]), contact))
            return false;
        if (Q("transaction_type_id") is { } type && !Same(Str(item["transaction_type"]?["id"]), type))
            return false;
        if (Q("status_id") is { } status && !Same(Str(item["status"]?["id"]), status))
            return false;

        var date = ParseDate(Str(item["date"]));
        if (ParseDate(Q("from_date")) is { } from && (date is null || date < from))
            return false;
        if (ParseDate(Q("to_date")) is { } to && (date is null || date > to))
            return false;

        if (Q("search") is { } search)
        {
            var texts = SearchFields.Select(field => Str(item[field])).Append(Str(item["contact"]?["displayed_as"]));
            if (!texts.Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                return false;
        }

        return true;
    }

    #endregion

    #region Creates

    public static JsonObject? Create(SageBusinessData business, string resource, JsonObject request, List<SageError> errors) => resource switch
    {
        "contacts" => CreateContact(business, request, errors),
        "products" => CreateProduct(business, request, errors),
        "sales_invoices" => CreateDocument(business, request, errors, true),
        "sales_credit_notes" => CreateDocument(business, request, errors, false),
        "contact_payments" => CreatePayment(business, request, errors),
        "contact_allocations" => CreateAllocation(business, request, errors),
        _ => null
    };

    /// <summary>Looks up a record named by id in the request; adds an error when it is required and missing, or named and unknown.</summary>
    private static JsonObject? Lookup(SageBusinessData business, string resource, JsonObject request, string field, List<SageError> errors, bool required, string? source = null)
    {
        var id = Str(request[field]);
        if (Blank(id))
        {
            if (required)
                errors.Add(new SageError($"{field} can't be blank", source ?? field));
            return null;
        }

        var found = business.Find(resource, id);
        if (found == null)
            errors.Add(new SageError($"{field} '{id}' is not valid: no such record in {resource}", source ?? field, "RecordNotFound"));
        return found;
    }

    private static JsonObject? Address(SageBusinessData business, JsonNode? node, string source, List<SageError> errors)
    {
        if (node is not JsonObject request)
            return null;

        var address = new JsonObject();
        foreach (var field in new[] { "address_line_1", "address_line_2", "city", "postal_code", "region", "is_main_address" })
            address[field] = request[field]?.DeepClone();
        if (Lookup(business, "address_types", request, "address_type_id", errors, false, source + ".address_type_id") is { } type)
            address["address_type"] = SageStore.RefTo(type, "address_types");
        if (Lookup(business, "countries", request, "country_id", errors, false, source + ".country_id") is { } country)
            address["country"] = SageStore.RefTo(country, "countries");
        return address;
    }

    private static JsonObject? CreateContact(SageBusinessData business, JsonObject request, List<SageError> errors)
    {
        var name = Str(request["name"])?.Trim();
        if (Blank(name))
            errors.Add(new SageError("name can't be blank", "name"));

        var types = (request["contact_type_ids"] as JsonArray)?.Select(Str).Where(type => !Blank(type)).Select(type => type!.Trim().ToUpperInvariant()).Distinct().ToList() ?? new List<string>();
        if (types.Count == 0)
            errors.Add(new SageError("contact_type_ids can't be blank", "contact_type_ids"));
        foreach (var type in types.Where(type => type is not ("CUSTOMER" or "VENDOR")))
            errors.Add(new SageError($"contact type '{type}' is not valid", "contact_type_ids"));

        var mainAddress = Address(business, request["main_address"], "main_address", errors);
        var deliveryAddress = Address(business, request["delivery_address"], "delivery_address", errors);
        if (errors.Count > 0)
            return null;

        var reference = Str(request["reference"])?.Trim();
        if (Blank(reference))
        {
            var prefix = new string(name!.Where(char.IsLetterOrDigit).Take(6).ToArray()).ToUpperInvariant();
            var number = business.Of("contacts").Count + 1;
            while (business.Of("contacts").Any(contact => Str(contact["reference"]) == $"{prefix}{number:000}"))
                number++;
            reference = $"{prefix}{number:000}";
        }

        var person = request["main_contact_person"]?.DeepClone() as JsonObject;
        var item = SageStore.Ref(SageStore.NewId(), $"{name} ({reference})", "contacts");
        item["name"] = name;
        item["reference"] = reference;
        item["contact_types"] = new JsonArray(types.Select(type => (JsonNode)SageStore.Ref(type, type == "CUSTOMER" ? "Customer" : "Supplier", "contact_types")).ToArray());
        item["tax_number"] = Str(request["tax_number"]);
        item["email"] = Str(person?["email"]);
        item["main_contact_person"] = person;
        item["main_address"] = mainAddress;
        item["delivery_address"] = deliveryAddress;
        item["currency"] = SageStore.Ref(business.BaseCurrency, business.BaseCurrency, "currencies");
        item["balance"] = 0m;
        item["is_active"] = true;
        item["gdpr_obfuscated"] = false;
        return item;
    }

    private static JsonObject? CreateProduct(SageBusinessData business, JsonObject request, List<SageError> errors)
    {
        var code = Str(request["item_code"])?.Trim();
        var description = Str(request["description"])?.Trim();
        if (Blank(description))
            errors.Add(new SageError("description can't be blank", "description"));
        if (!Blank(code) && business.Of("products").Concat(business.Of("stock_items")).Any(item => string.Equals(Str(item["item_code"]), code, StringComparison.OrdinalIgnoreCase)))
            errors.Add(new SageError($"item_code '{code}' has already been taken", "item_code"));

        var defaults = business.BusinessSettings["default_ledger_accounts"]!;
        var sales = Blank(Str(request["sales_ledger_account_id"])) ? business.Find("ledger_accounts", Str(defaults["sales_ledger_account"]?["id"]))
            : Lookup(business, "ledger_accounts", request, "sales_ledger_account_id", errors, true);
        var purchase = Blank(Str(request["purchase_ledger_account_id"])) ? business.Find("ledger_accounts", Str(defaults["product_purchase_ledger_account"]?["id"]))
            : Lookup(business, "ledger_accounts", request, "purchase_ledger_account_id", errors, true);
        var taxRate = Lookup(business, "tax_rates", request, "sales_tax_rate_id", errors, false);

        var prices = new JsonArray();
        foreach (var (price, index) in (request["sales_prices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select((price, index) => (price, index)))
        {
            var type = Lookup(business, "product_sales_price_types", price, "product_sales_price_type_id", errors, false, $"sales_prices[{index}].product_sales_price_type_id");
            if (Dec(price["price"]) is not { } amount || amount < 0)
                errors.Add(new SageError("price must be a number not below 0", $"sales_prices[{index}].price"));
            prices.Add(new JsonObject
            {
                ["price_name"] = Str(price["price_name"]) ?? Str(type?["displayed_as"]), ["price"] = Dec(price["price"]),
                ["price_includes_tax"] = Bool(price["price_includes_tax"]) ?? false,
                ["product_sales_price_type"] = type == null ? null : SageStore.RefTo(type, "product_sales_price_types")
            });
        }

        if (errors.Count > 0)
            return null;

        var item = SageStore.Ref(SageStore.NewId(), description, "products");
        item["item_code"] = code;
        item["description"] = description;
        item["active"] = Bool(request["active"]) ?? true;
        item["item_type"] = SageStore.Ref("NON_STOCK_ITEM", "Non-stock", "item_types");
        item["sales_ledger_account"] = sales == null ? null : SageStore.RefTo(sales, "ledger_accounts");
        item["purchase_ledger_account"] = purchase == null ? null : SageStore.RefTo(purchase, "ledger_accounts");
        item["sales_tax_rate"] = taxRate == null ? null : SageStore.RefTo(taxRate, "tax_rates");
        item["sales_prices"] = prices;
        return item;
    }

    /// <summary>Creates a sales invoice or a sales credit note from its lines, with net, tax, total and outstanding amounts.</summary>
    private static JsonObject? CreateDocument(SageBusinessData business, JsonObject request, List<SageError> errors, bool invoice)
    {
        var linesKey = invoice ? "invoice_lines" : "credit_note_lines";
        var contact = Lookup(business, "contacts", request, "contact_id", errors, true);
        if (contact != null && contact["contact_types"]?.AsArray().Any(type => Str(type?["id"]) == "CUSTOMER") != true)
            errors.Add(new SageError("contact_id must be a customer", "contact_id"));

        var date = ParseDate(Str(request["date"]));
        if (date == null)
            errors.Add(new SageError("date is missing or not a valid date", "date"));
        // With no due_date given, the due date is fixed at 30 days after the document date here,
        // where Sage works it out from the contact's or business's credit terms.
        var dueDate = Blank(Str(request["due_date"])) ? date?.AddDays(30) : ParseDate(Str(request["due_date"]));
        if (invoice && dueDate == null && date != null)
            errors.Add(new SageError("due_date is not a valid date", "due_date"));
        if (dueDate < date)
            errors.Add(new SageError("due_date can't be before date", "due_date"));

        var status = invoice ? Str(request["status_id"])?.Trim().ToUpperInvariant() ?? "UNPAID" : "UNPAID";
        if (status is not ("DRAFT" or "UNPAID"))
            errors.Add(new SageError($"status_id '{status}' is not valid", "status_id"));

        var currency = Str(request["currency_id"])?.Trim().ToUpperInvariant() ?? business.BaseCurrency;
        var foreign = currency != business.BaseCurrency;
        if (business.Find("currencies", currency) == null || (foreign && Bool(business.FinancialSettings["multi_currency_enabled"]) != true))
            errors.Add(new SageError($"currency_id '{currency}' is not enabled for this business", "currency_id"));
        // Units of the document currency per unit of the base currency
        var given = Dec(request["exchange_rate"]);
        var inverse = Dec(request["inverse_exchange_rate"]);
        var rate = !foreign ? 1m : given > 0 ? given.Value : inverse > 0 ? Math.Round(1m / inverse.Value, 6)
            : SageStore.Rates.GetValueOrDefault(currency, 1m) / SageStore.Rates.GetValueOrDefault(business.BaseCurrency, 1m);
        var region = Lookup(business, "address_regions", request, "tax_address_region_id", errors, false);
        var mainAddress = Address(business, request["main_address"], "main_address", errors);
        var deliveryAddress = Address(business, request["delivery_address"], "delivery_address", errors);

        var lines = new JsonArray();
        var requestLines = (request[linesKey] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        if (requestLines.Count == 0)
            errors.Add(new SageError($"{linesKey} must have at least one line", linesKey));
        decimal net = 0, tax = 0;
        foreach (var (line, index) in requestLines.Select((line, index) => (line, index)))
        {
            var source = $"{linesKey}[{index}]";
            var product = Blank(Str(line["product_id"])) ? null
                : business.Find("products", Str(line["product_id"])) ?? Lookup(business, "stock_items", line, "product_id", errors, false, source + ".product_id");
            var description = Str(line["description"]) ?? Str(product?["description"]);
            if (Blank(description))
                errors.Add(new SageError("description can't be blank", source + ".description"));
            var ledger = Blank(Str(line["ledger_account_id"])) ? business.Find("ledger_accounts", Str(product?["sales_ledger_account"]?["id"]))
                : Lookup(business, "ledger_accounts", line, "ledger_account_id", errors, true, source + ".ledger_account_id");
            if (ledger == null && Blank(Str(line["ledger_account_id"])))
                errors.Add(new SageError("ledger_account_id can't be blank", source + ".ledger_account_id"));
            var taxRate = Blank(Str(line["tax_rate_id"])) ? business.Find("tax_rates", Str(product?["sales_tax_rate"]?["id"]))
                : Lookup(business, "tax_rates", line, "tax_rate_id", errors, true, source + ".tax_rate_id");

            var quantity = Dec(line["quantity"]) ?? 1m;
            var unitPrice = Dec(line["unit_price"]) ?? 0m;
            var includesTax = Bool(line["unit_price_includes_tax"]) ?? false;
            var discount = Dec(line["discount_amount"]) ?? 0m;
            var percentage = Dec(taxRate?["percentage"]) ?? 0m;
            var gross = Round(quantity * unitPrice) - discount;
            var lineTax = Dec(line["tax_amount"]) ?? Round(includesTax ? gross - gross / (1 + percentage / 100) : gross * percentage / 100);
            var lineNet = includesTax ? gross - lineTax : gross;
            net += lineNet;
            tax += lineTax;

            lines.Add(new JsonObject
            {
                ["id"] = SageStore.NewId(), ["displayed_as"] = description, ["description"] = description,
                ["product"] = product == null ? null : SageStore.RefTo(product, "products"),
                ["ledger_account"] = ledger == null ? null : SageStore.RefTo(ledger, "ledger_accounts"),
                ["quantity"] = quantity, ["unit_price"] = unitPrice, ["unit_price_includes_tax"] = includesTax,
                ["net_amount"] = lineNet, ["discount_amount"] = discount,
                ["tax_rate"] = taxRate == null ? null : SageStore.RefTo(taxRate, "tax_rates"),
                ["tax_amount"] = lineTax, ["total_amount"] = lineNet + lineTax
            });
        }

        if (errors.Count > 0)
            return null;

        var prefix = invoice ? "SI-" : "SCN-";
        var number = prefix + (invoice ? ++business.InvoiceNumber : ++business.CreditNoteNumber);
        var item = SageStore.Ref(SageStore.NewId(), number, invoice ? "sales_invoices" : "sales_credit_notes");
        item[invoice ? "invoice_number" : "credit_note_number"] = number;
        item[invoice ? "invoice_number_prefix" : "credit_note_number_prefix"] = prefix;
        item["contact"] = SageStore.RefTo(contact!, "contacts");
        item["date"] = Iso(date!.Value);
        if (invoice)
            item["due_date"] = Iso(dueDate!.Value);
        else
            item["original_invoice_date"] = ParseDate(Str(request["original_invoice_date"])) is { } original ? Iso(original) : null;
        item["reference"] = Str(request["reference"]);
        item["notes"] = Str(request["notes"]);
        item["status"] = Status(status);
        item["currency"] = SageStore.Ref(currency, currency, "currencies");
        item["exchange_rate"] = rate;
        item["inverse_exchange_rate"] = Math.Round(1m / rate, 6);
        item["net_amount"] = net;
        item["tax_amount"] = tax;
        item["total_amount"] = net + tax;
        item["total_paid"] = 0m;
        item["outstanding_amount"] = net + tax;
        item["base_currency_net_amount"] = Round(net / rate);
        item["base_currency_tax_amount"] = Round(tax / rate);
        item["base_currency_total_amount"] = Round((net + tax) / rate);
        item["tax_address_region"] = region == null ? null : SageStore.RefTo(region, "address_regions");
        item["delivery_performance_date"] = ParseDate(Str(request["delivery_performance_date"])) is { } performed ? Iso(performed) : null;
        item["main_address"] = mainAddress;
        item["delivery_address"] = deliveryAddress;
        item[linesKey] = lines;
        item["payments_allocations"] = new JsonArray();
        item["void_reason"] = null;
        item["editable"] = true;
        return item;
    }

    /// <summary>Sets an amount against an invoice or credit note: its outstanding amount drops and its status follows.</summary>
    private static void Allocate(JsonObject document, string id, string date, string type, string? reference, decimal amount)
    {
        var outstanding = (Dec(document["outstanding_amount"]) ?? 0m) - amount;
        document["outstanding_amount"] = outstanding;
        document["total_paid"] = (Dec(document["total_paid"]) ?? 0m) + amount;
        document["status"] = Status(outstanding <= 0 ? "PAID" : "PART_PAID");
        document["editable"] = false;
        document["payments_allocations"]!.AsArray().Add(new JsonObject
        {
            ["id"] = id, ["date"] = date, ["type"] = SageStore.Ref(type, type), ["reference"] = reference, ["amount"] = amount, ["discount"] = 0m
        });
    }

    /// <summary>Checks one allocated artefact: a posted invoice or credit note of the contact with enough outstanding.</summary>
    private static JsonObject? Artefact(SageBusinessData business, string resource, string? contactId, string? id, decimal amount, string source, List<SageError> errors)
    {
        var document = business.Find(resource, id);
        if (document == null)
            errors.Add(new SageError($"artefact_id '{id}' is not a {resource[..^1].Replace('_', ' ')}", source + ".artefact_id", "RecordNotFound"));
        else if (!string.Equals(Str(document["contact"]?["id"]), contactId, StringComparison.OrdinalIgnoreCase))
            errors.Add(new SageError($"artefact '{id}' belongs to another contact", source + ".artefact_id"));
        else if (Str(document["status"]?["id"]) is "DRAFT" or "VOID")
            errors.Add(new SageError($"artefact '{id}' is {Str(document["status"]?["id"])} and can't be allocated", source + ".artefact_id"));
        else if (amount <= 0 || amount > (Dec(document["outstanding_amount"]) ?? 0m) + 0.005m)
            errors.Add(new SageError($"amount {amount} must be above 0 and not above the outstanding amount {Dec(document["outstanding_amount"])}", source + ".amount"));
        else
            return document;
        return null;
    }

    private static JsonObject? CreatePayment(SageBusinessData business, JsonObject request, List<SageError> errors)
    {
        var type = Str(request["transaction_type_id"])?.Trim().ToUpperInvariant();
        if (type is not ("CUSTOMER_RECEIPT" or "CUSTOMER_REFUND"))
            errors.Add(new SageError($"transaction_type_id '{type}' is not valid", "transaction_type_id"));
        var contact = Lookup(business, "contacts", request, "contact_id", errors, true);
        var bank = Lookup(business, "bank_accounts", request, "bank_account_id", errors, true);
        var method = Lookup(business, "payment_methods", request, "payment_method_id", errors, false);
        var date = ParseDate(Str(request["date"]));
        if (date == null)
            errors.Add(new SageError("date is missing or not a valid date", "date"));
        var total = Dec(request["total_amount"]) ?? 0m;
        if (total <= 0)
            errors.Add(new SageError("total_amount must be above 0", "total_amount"));
        var currency = Str(request["currency_id"])?.Trim().ToUpperInvariant() ?? business.BaseCurrency;
        if (business.Find("currencies", currency) == null)
            errors.Add(new SageError($"currency_id '{currency}' is not enabled for this business", "currency_id"));

        var allocations = new List<(JsonObject Document, decimal Amount)>();
        foreach (var (artefact, index) in (request["allocated_artefacts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select((artefact, index) => (artefact, index)))
        {
            var amount = Dec(artefact["amount"]) ?? 0m;
            var document = Artefact(business, type == "CUSTOMER_REFUND" ? "sales_credit_notes" : "sales_invoices", Str(contact?["id"]), Str(artefact["artefact_id"]), amount, $"allocated_artefacts[{index}]", errors);
            if (document != null && !string.Equals(Str(document["currency"]?["id"]), currency, StringComparison.OrdinalIgnoreCase))
                errors.Add(new SageError($"artefact currency {Str(document["currency"]?["id"])} differs from the payment currency {currency}", $"allocated_artefacts[{index}].artefact_id"));
            else if (document != null)
                allocations.Add((document, amount));
        }
        if (allocations.Sum(allocation => allocation.Amount) > total + 0.005m)
            errors.Add(new SageError("the allocated amounts exceed total_amount", "allocated_artefacts"));
        if (errors.Count > 0)
            return null;

        var reference = Str(request["reference"]);
        var item = SageStore.Ref(SageStore.NewId(), reference ?? (type == "CUSTOMER_RECEIPT" ? "Customer Receipt" : "Customer Refund"), "contact_payments");
        item["transaction_type"] = SageStore.Ref(type!, type == "CUSTOMER_RECEIPT" ? "Customer Receipt" : "Customer Refund");
        item["contact"] = SageStore.RefTo(contact!, "contacts");
        item["bank_account"] = SageStore.RefTo(bank!, "bank_accounts");
        item["payment_method"] = method == null ? null : SageStore.RefTo(method, "payment_methods");
        item["date"] = Iso(date!.Value);
        item["reference"] = reference;
        item["total_amount"] = total;
        item["currency"] = SageStore.Ref(currency, currency, "currencies");
        item["exchange_rate"] = Dec(request["exchange_rate"]) ?? 1m;
        item["allocated_artefacts"] = Apply(item, allocations, type!, reference);
        bank!["balance"] = (Dec(bank["balance"]) ?? 0m) + (type == "CUSTOMER_RECEIPT" ? total : -total);
        return item;
    }

    private static JsonArray Apply(JsonObject item, List<(JsonObject Document, decimal Amount)> allocations, string type, string? reference)
    {
        var result = new JsonArray();
        foreach (var (document, amount) in allocations)
        {
            Allocate(document, (string)item["id"]!, (string)item["date"]!, type, reference, Math.Abs(amount));
            var resource = document.ContainsKey("invoice_number") ? "sales_invoices" : "sales_credit_notes";
            result.Add(new JsonObject { ["id"] = SageStore.NewId(), ["artefact"] = SageStore.RefTo(document, resource), ["amount"] = amount });
        }
        return result;
    }

    private static JsonObject? CreateAllocation(SageBusinessData business, JsonObject request, List<SageError> errors)
    {
        var type = Str(request["transaction_type_id"])?.Trim().ToUpperInvariant();
        if (type != "CUSTOMER_ALLOCATION")
            errors.Add(new SageError($"transaction_type_id '{type}' is not valid", "transaction_type_id"));
        var contact = Lookup(business, "contacts", request, "contact_id", errors, true);
        var date = Blank(Str(request["date"])) ? DateTime.UtcNow.Date : ParseDate(Str(request["date"]));
        if (date == null)
            errors.Add(new SageError("date is not a valid date", "date"));

        var allocations = new List<(JsonObject Document, decimal Amount)>();
        var artefacts = (request["allocated_artefacts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (artefacts.Count < 2)
            errors.Add(new SageError("allocated_artefacts needs at least two artefacts", "allocated_artefacts"));
        foreach (var (artefact, index) in artefacts.Select((artefact, index) => (artefact, index)))
        {
            // Invoices are allocated with a positive amount, credit notes with a negative one
            var amount = Dec(artefact["amount"]) ?? 0m;
            var document = Artefact(business, amount >= 0 ? "sales_invoices" : "sales_credit_notes", Str(contact?["id"]), Str(artefact["artefact_id"]), Math.Abs(amount), $"allocated_artefacts[{index}]", errors);
            if (document != null)
                allocations.Add((document, amount));
        }
        if (Math.Abs(allocations.Sum(allocation => allocation.Amount)) > 0.005m)
            errors.Add(new SageError("the allocated amounts must add up to 0", "allocated_artefacts"));
        if (errors.Count > 0)
            return null;

        var item = SageStore.Ref(SageStore.NewId(), "Customer Allocation", "contact_allocations");
        item["transaction_type"] = SageStore.Ref(type!, "Customer Allocation");
        item["contact"] = SageStore.RefTo(contact!, "contacts");
        item["date"] = Iso(date!.Value);
        item["allocated_artefacts"] = Apply(item, allocations, type!, null);
        return item;
    }

    #endregion

    /// <summary>DELETE of a sales invoice: a draft is deleted, a posted invoice without payments is voided with the given reason.</summary>
    public static void VoidInvoice(SageBusinessData business, JsonObject invoice, string? reason, List<SageError> errors)
    {
        var status = Str(invoice["status"]?["id"]);
        if (status == "DRAFT")
        {
            business.Of("sales_invoices").Remove(invoice);
            return;
        }

        if (status == "VOID")
            errors.Add(new SageError("the invoice is already void", "id"));
        else if ((Dec(invoice["total_paid"]) ?? 0m) != 0m || invoice["payments_allocations"]?.AsArray().Count > 0)
            errors.Add(new SageError("an invoice with payments or credit notes allocated can't be voided", "id"));
        else if (Blank(reason))
            errors.Add(new SageError("void_reason can't be blank", "void_reason"));
        if (errors.Count > 0)
            return;

        invoice["status"] = Status("VOID");
        invoice["void_reason"] = reason!.Trim();
        invoice["outstanding_amount"] = 0m;
        invoice["editable"] = false;
    }
}
