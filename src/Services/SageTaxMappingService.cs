/*
 * Stores Sage tax mappings and picks the one that applies to a store, a country, a state or
 * province and a tax category. Lists are ordered by DisplayOrder, then Id. Writes skip nopCommerce
 * entity events, and ResolveAsync holds the matching rule.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Tax mappings: Sage tax rate and ledger account by store, country, state or province and tax category
/// </summary>
public class SageTaxMappingService : ISageTaxMappingService
{
    private readonly IRepository<SageTaxMapping> _taxMappingRepository;

    public SageTaxMappingService(IRepository<SageTaxMapping> taxMappingRepository)
    {
        _taxMappingRepository = taxMappingRepository;
    }

    // -----------------------------------------------------------------

    public virtual async Task<IPagedList<SageTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Ordering by DisplayOrder, then Id, keeps the order stable across pages.
        return await _taxMappingRepository.Table
            .OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<SageTaxMapping?> GetByIdAsync(int id)
    {
        return await _taxMappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(SageTaxMapping mapping)
    {
        await _taxMappingRepository.InsertAsync(mapping, false);
    }

    public virtual async Task UpdateAsync(SageTaxMapping mapping)
    {
        await _taxMappingRepository.UpdateAsync(mapping, false);
    }

    public virtual async Task DeleteAsync(SageTaxMapping mapping)
    {
        await _taxMappingRepository.DeleteAsync(mapping, false);
    }

    /// <summary>
    /// Example: for store 1 and country 5, a mapping with store 1 and country 0 beats one with
    /// store 0 and country 5, because a set store is weighed first. Mappings that are equally
    /// specific fall to the lower DisplayOrder, then the lower Id. Null comes back when no row
    /// matches.
    /// </summary>
    public virtual async Task<SageTaxMapping?> ResolveAsync(int storeId, int countryId, int stateProvinceId, int taxCategoryId)
    {
        // 0 on a mapping means any; a set store outranks a set country, then state, then tax category
        return await _taxMappingRepository.Table
            .Where(mapping => (mapping.StoreId == 0 || mapping.StoreId == storeId)
                && (mapping.CountryId == 0 || mapping.CountryId == countryId)
                && (mapping.StateProvinceId == 0 || mapping.StateProvinceId == stateProvinceId)
                && (mapping.TaxCategoryId == 0 || mapping.TaxCategoryId == taxCategoryId))
            .OrderByDescending(mapping => mapping.StoreId != 0)
            .ThenByDescending(mapping => mapping.CountryId != 0)
            .ThenByDescending(mapping => mapping.StateProvinceId != 0)
            .ThenByDescending(mapping => mapping.TaxCategoryId != 0)
            .ThenBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id)
            .FirstOrDefaultAsync();
    }
}
