/*
 * Contract for editing tax mappings and for picking one for a store, country, state or province,
 * and tax category. ResolveAsync returns null when no mapping applies.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public interface ISageTaxMappingService
{
    Task<IPagedList<SageTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);
    Task<SageTaxMapping?> GetByIdAsync(int id);
    Task InsertAsync(SageTaxMapping mapping);
    Task UpdateAsync(SageTaxMapping mapping);
    Task DeleteAsync(SageTaxMapping mapping);
    Task<SageTaxMapping?> ResolveAsync(int storeId, int countryId, int stateProvinceId, int taxCategoryId);
}
