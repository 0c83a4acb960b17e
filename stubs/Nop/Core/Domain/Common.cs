// Stands in for the nopCommerce host: Nop.Core.Domain.Common, .Customers, .Stores, .Vendors, .Configuration.
namespace Nop.Core.Domain.Common
{
    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>A value kept for an entity under a key (e.g. a customer's admin store scope)</summary>
    public partial class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public partial class Customer : BaseEntity
    {
        /// <summary>
        /// Only a few customer columns are kept; nopCommerce's Customer also has Deleted,
        /// IsSystemAccount, activity dates and more.
        /// </summary>
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public string SystemName { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class RewardPointsHistory : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int Points { get; set; }
        public decimal UsedAmount { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public partial class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hosts { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public partial class Vendor : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public partial class Setting : BaseEntity
    {
        public Setting() { }

        public Setting(string name, string value, int storeId = 0)
        {
            Name = name;
            Value = value;
            StoreId = storeId;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }

        public override string ToString() => Name;
    }
}
