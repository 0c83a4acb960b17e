// Stands in for the nopCommerce host: Nop.Services.Common (addresses, generic attributes, misc plug-ins),
// Nop.Services.Customers, Nop.Services.Stores and Nop.Services.Tax.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Services.Common
{
    public partial interface IMiscPlugin : IPlugin
    {
    }

    public partial interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public partial class AddressService(IRepository<Address> addressRepository) : IAddressService
    {
        public virtual Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
    }

    public partial interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values kept per entity (key group = the entity's class name) and store</summary>
    public partial class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
    {
        /// <summary>
        /// This stub queries the table on every call; nopCommerce's service reads an entity's
        /// attributes through its cache.
        /// </summary>
        public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0,
            TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var keyGroup = entity.GetType().Name;
            var attribute = await genericAttributeRepository.Table.FirstOrDefaultAsync(a =>
                a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);

            return attribute == null || string.IsNullOrEmpty(attribute.Value)
                ? defaultValue
                : CommonHelper.To<TPropType>(attribute.Value);
        }

        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var keyGroup = entity.GetType().Name;
            var attribute = await genericAttributeRepository.Table.FirstOrDefaultAsync(a =>
                a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
            var valueStr = value == null ? null : CommonHelper.To<string>(value);

            if (attribute != null)
            {
                if (string.IsNullOrWhiteSpace(valueStr))
                    await genericAttributeRepository.DeleteAsync(attribute, false);
                else
                {
                    attribute.Value = valueStr;
                    attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                    await genericAttributeRepository.UpdateAsync(attribute, false);
                }
            }
            else if (!string.IsNullOrWhiteSpace(valueStr))
                await genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = keyGroup,
                    Key = key,
                    Value = valueStr,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                }, false);
        }
    }
}

namespace Nop.Services.Customers
{
    public partial interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }

    public partial class CustomerService(IRepository<Customer> customerRepository) : ICustomerService
    {
        public virtual Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);
    }
}

namespace Nop.Services.Stores
{
    public partial interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);

        Task<IList<Store>> GetAllStoresAsync();
    }

    public partial class StoreService(IRepository<Store> storeRepository) : IStoreService
    {
        public virtual Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);

        /// <summary>
        /// This stub queries the stores on every call; nopCommerce serves the store list from its
        /// cache.
        /// </summary>
        public virtual async Task<IList<Store>> GetAllStoresAsync() =>
            await storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();
    }
}

namespace Nop.Services.Tax
{
    public partial interface ITaxCategoryService
    {
        Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();

        Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
    }

    public partial class TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository) : ITaxCategoryService
    {
        /// <summary>
        /// This stub queries the tax categories on every call; nopCommerce caches this list.
        /// </summary>
        public virtual async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
            await taxCategoryRepository.Table.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToListAsync();

        public virtual Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => taxCategoryRepository.GetByIdAsync(taxCategoryId);
    }
}
