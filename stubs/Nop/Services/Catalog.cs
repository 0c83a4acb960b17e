// Stands in for the nopCommerce host: Nop.Services.Catalog (products, attribute combinations, attributes XML, stock history).
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    /// <returns>the first product (not deleted) with the SKU</returns>
    Task<Product> GetProductBySkuAsync(string sku);

    Task UpdateProductAsync(Product product);

    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0,
        string message = "", int? combinationId = null);

    /// <summary>The SKU of the product, or of its attribute combination when the attributes select one that has a SKU</summary>
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);

    Task<string> FormatMpnAsync(Product product, string attributesXml = null);

    Task<string> FormatGtinAsync(Product product, string attributesXml = null);
}

public partial class ProductService(IRepository<Product> productRepository, IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
    IProductAttributeParser productAttributeParser) : IProductService
{
    public virtual Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();
        return await productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
    }

    public virtual Task UpdateProductAsync(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        return productRepository.UpdateAsync(product);
    }

    public virtual async Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (quantityAdjustment == 0)
            return;

        await stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId > 0 ? warehouseId : null,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    protected virtual async Task<(string Sku, string Mpn, string Gtin)> GetSkuMpnGtinAsync(Product product, string attributesXml)
    {
        ArgumentNullException.ThrowIfNull(product);
        string sku = null, mpn = null, gtin = null;
        if (!string.IsNullOrEmpty(attributesXml) && await productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml)
                is { } combination)
        {
            sku = combination.Sku;
            mpn = combination.ManufacturerPartNumber;
            gtin = combination.Gtin;
        }

        return (string.IsNullOrEmpty(sku) ? product.Sku : sku,
            string.IsNullOrEmpty(mpn) ? product.ManufacturerPartNumber : mpn,
            string.IsNullOrEmpty(gtin) ? product.Gtin : gtin);
    }

    public virtual async Task<string> FormatSkuAsync(Product product, string attributesXml = null) =>
        (await GetSkuMpnGtinAsync(product, attributesXml)).Sku;

    public virtual async Task<string> FormatMpnAsync(Product product, string attributesXml = null) =>
        (await GetSkuMpnGtinAsync(product, attributesXml)).Mpn;

    public virtual async Task<string> FormatGtinAsync(Product product, string attributesXml = null) =>
        (await GetSkuMpnGtinAsync(product, attributesXml)).Gtin;
}

public partial interface IProductAttributeService
{
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);

    /// <returns>the combination with the SKU, of a product that is not deleted</returns>
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);

    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
}

public partial class ProductAttributeService(IRepository<ProductAttributeCombination> combinationRepository,
    IRepository<Product> productRepository) : IProductAttributeService
{
    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        productId == 0 ? new List<ProductAttributeCombination>()
            : await combinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();
        return await (from c in combinationRepository.Table
                join p in productRepository.Table on c.ProductId equals p.Id
                where !p.Deleted && c.Sku == sku
                orderby c.Id
                select c).FirstOrDefaultAsync();
    }

    public virtual Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination)
    {
        ArgumentNullException.ThrowIfNull(combination);
        return combinationRepository.UpdateAsync(combination);
    }
}

public partial interface IProductAttributeParser
{
    /// <returns>the product's combination whose attributes XML selects the same attribute values</returns>
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml,
        bool ignoreNonCombinableAttributes = true);
}

public partial class ProductAttributeParser(IProductAttributeService productAttributeService) : IProductAttributeParser
{
    /// <summary>&lt;Attributes&gt;&lt;ProductAttribute ID="1"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;2&lt;/Value&gt;… → {1: [2]}</summary>
    protected static IDictionary<string, string> ParseValues(string attributesXml)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(attributesXml))
            return result;

        try
        {
            foreach (var attribute in XDocument.Parse(attributesXml).Descendants("ProductAttribute"))
            {
                var values = attribute.Elements("ProductAttributeValue").Select(v => (v.Element("Value")?.Value ?? string.Empty).Trim())
                    .OrderBy(v => v, StringComparer.Ordinal);
                result[(string)attribute.Attribute("ID") ?? string.Empty] = string.Join("|", values);
            }
        }
        catch (System.Xml.XmlException)
        {
            // not attributes XML: matches nothing
            result[string.Empty] = attributesXml;
        }

        return result;
    }

    /// <summary>
    /// ignoreNonCombinableAttributes is not used, so every attribute in the XML must match. The
    /// nopCommerce parser leaves out attributes that are not combinable before it compares.
    /// </summary>
    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml,
        bool ignoreNonCombinableAttributes = true)
    {
        ArgumentNullException.ThrowIfNull(product);
        var wanted = ParseValues(attributesXml);
        if (wanted.Count == 0)
            return null;

        return (await productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
            .FirstOrDefault(c => ParseValues(c.AttributesXml).SequenceEqual(wanted));
    }
}
