// Stands in for the nopCommerce host: Nop.Core work and store contexts (the current user is the admin).
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Core;

public partial interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    /// <returns>the vendor the current customer belongs to; null for the admin</returns>
    Task<Vendor> GetCurrentVendorAsync();
}

public partial interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    /// <returns>0 (all stores) when there are fewer than 2 stores, else the admin's chosen store scope</returns>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public partial class WorkContext(IRepository<Customer> customerRepository) : IWorkContext
{
    public const string AdminUsername = "admin";

    private Customer _cachedCustomer;

    /// <summary>
    /// The stub always returns the customer whose system name is "admin", unlike nopCommerce, which
    /// resolves the customer from the request's authentication.
    /// </summary>
    public virtual async Task<Customer> GetCurrentCustomerAsync() =>
        _cachedCustomer ??= await customerRepository.Table.FirstOrDefaultAsync(c => c.SystemName == AdminUsername);

    /// <summary>
    /// Always null in this stub, unlike nopCommerce, which returns the vendor of a vendor customer.
    /// </summary>
    public virtual Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);
}

public partial class StoreContext(IRepository<Store> storeRepository, IRepository<GenericAttribute> genericAttributeRepository,
    IWorkContext workContext, IHttpContextAccessor httpContextAccessor) : IStoreContext
{
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        var stores = await storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();
        var host = httpContextAccessor.HttpContext?.Request.Host.Host;
        return stores.FirstOrDefault(s => !string.IsNullOrEmpty(host) && (s.Hosts ?? string.Empty)
                   .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Contains(host, StringComparer.OrdinalIgnoreCase))
               ?? stores.FirstOrDefault();
    }

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        if (storeRepository.Table.Count() < 2)
            return 0;

        var customer = await workContext.GetCurrentCustomerAsync();
        if (customer == null)
            return 0;

        var attribute = await genericAttributeRepository.Table.FirstOrDefaultAsync(a =>
            a.EntityId == customer.Id && a.KeyGroup == nameof(Customer) && a.Key == StoreScopeAttribute);
        var storeId = int.TryParse(attribute?.Value, out var id) ? id : 0;

        return storeId > 0 && await storeRepository.GetByIdAsync(storeId) != null ? storeId : 0;
    }
}
