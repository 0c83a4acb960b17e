using Nop.Core;

namespace MelveVo.Plugin.Misc.SageAccounting.Domain;

/// <summary>
/// Maps a store, country, state/province and tax category (0 = any) to a Sage tax rate and ledger account
/// </summary>
public class SageTaxMapping : BaseEntity
{
    public int StoreId { get; set; }

    public int CountryId { get; set; }

    public int StateProvinceId { get; set; }

    public int TaxCategoryId { get; set; }

    public string TaxRateId { get; set; }

    public string TaxName { get; set; }

    public string AccountId { get; set; }

    public int DisplayOrder { get; set; }
}
