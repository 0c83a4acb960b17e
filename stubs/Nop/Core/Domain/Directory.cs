// Stands in for the nopCommerce host: Nop.Core.Domain.Directory and .Tax (countries, states, currencies, tax).
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory
{
    public partial class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxBasedOn
    {
        BillingAddress = 1,
        ShippingAddress = 2,
        DefaultAddress = 3
    }

    public partial class TaxCategory : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class TaxSettings : ISettings
    {
        /// <summary>
        /// A new instance here starts on BillingAddress; nopCommerce's class sets no default of its
        /// own, so there the installed setting supplies the value.
        /// </summary>
        public TaxBasedOn TaxBasedOn { get; set; } = TaxBasedOn.BillingAddress;
        public bool TaxBasedOnPickupPointAddress { get; set; }
        public int DefaultTaxAddressId { get; set; }
        public int ShippingTaxClassId { get; set; }
        public int PaymentMethodAdditionalFeeTaxClassId { get; set; }
    }
}
