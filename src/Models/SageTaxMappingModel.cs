using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.SageAccounting.Models
{
    /// <summary>
    /// Represents a Sage tax mapping model (single mapping configuration)
    /// </summary>
    public record SageTaxMappingModel : BaseNopEntityModel
    {
        #region Ctor

        public SageTaxMappingModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableCountries = new List<SelectListItem>();
            AvailableStates = new List<SelectListItem>();
            AvailableTaxCategories = new List<SelectListItem>();
            AvailableTaxRates = new List<SelectListItem>();
            AvailableAccounts = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the store identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.Store")]
        public int StoreId { get; set; }
        public string StoreName { get; set; }

        /// <summary>
        /// Gets or sets the country identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.Country")]
        public int CountryId { get; set; }
        public string CountryName { get; set; }

        /// <summary>
        /// Gets or sets the state/province identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.StateProvince")]
        public int StateProvinceId { get; set; }
        public string StateProvinceName { get; set; }

        /// <summary>
        /// Gets or sets the tax category identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.TaxCategory")]
        public int TaxCategoryId { get; set; }
        public string TaxCategoryName { get; set; }

        /// <summary>
        /// Gets or sets the Sage tax rate ID
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.TaxRateId")]
        public string TaxRateId { get; set; }
        public string TaxName { get; set; } // For display in grid

        /// <summary>
        /// Gets or sets the Sage account ID (nullable)
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.AccountId")]
        public string AccountId { get; set; }
        public string AccountName { get; set; } // For display in grid

        /// <summary>
        /// Gets or sets the display order
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        #endregion

        #region Custom Properties for UI

        /// <summary>
        /// Available stores for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// Available countries for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableCountries { get; set; }

        /// <summary>
        /// Available states for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableStates { get; set; }

        /// <summary>
        /// Available tax categories for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableTaxCategories { get; set; }

        /// <summary>
        /// Available Sage tax rates for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableTaxRates { get; set; }

        /// <summary>
        /// Available Sage sales accounts for dropdown
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }

        #endregion
    }
}
