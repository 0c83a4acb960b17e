// Stands in for the nopCommerce host: Nop.Services.Directory (countries, states, currencies) and Nop.Services.Helpers
// (date and time in the store's time zone).
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory
{
    public partial interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);

        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }

    public partial class CountryService(IRepository<Country> countryRepository) : ICountryService
    {
        public virtual Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

        /// <summary>
        /// languageId is ignored here, so countries are always ordered by their stored Name.
        /// nopCommerce orders them by their localized name when languageId is above zero.
        /// </summary>
        public virtual async Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
            await countryRepository.Table.Where(c => showHidden || c.Published)
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToListAsync();
    }

    public partial interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);

        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public partial class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
    {
        public virtual Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) =>
            stateProvinceRepository.GetByIdAsync(stateProvinceId);

        /// <summary>
        /// languageId is ignored here as well. nopCommerce sorts the states by their localized name
        /// when it is above zero.
        /// </summary>
        public virtual async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0,
            bool showHidden = false) =>
            await stateProvinceRepository.Table.Where(s => s.CountryId == countryId && (showHidden || s.Published))
                .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ToListAsync();
    }

    public partial interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);

        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    }

    public partial class CurrencyService(IRepository<Currency> currencyRepository) : ICurrencyService
    {
        public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);

        public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            string.IsNullOrEmpty(currencyCode) ? null
                : (await currencyRepository.Table.ToListAsync())
                .FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.InvariantCultureIgnoreCase));
    }
}

namespace Nop.Services.Helpers
{
    public partial interface IDateTimeHelper
    {
        /// <summary>The store's time zone (setting "DateTimeSettings.DefaultStoreTimeZoneId", else the machine's)</summary>
        TimeZoneInfo DefaultStoreTimeZone { get; }

        DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone);

        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    public partial class DateTimeHelper(Configuration.ISettingService settingService) : IDateTimeHelper
    {
        public virtual TimeZoneInfo DefaultStoreTimeZone
        {
            get
            {
                var id = settingService.GetSettingByKeyAsync("datetimesettings.defaultstoretimezoneid", string.Empty).GetAwaiter().GetResult();
                try
                {
                    return string.IsNullOrEmpty(id) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (TimeZoneNotFoundException)
                {
                    return TimeZoneInfo.Local;
                }
            }
        }

        public virtual DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone)
        {
            if (sourceTimeZone.IsInvalidTime(dt))
                return dt;

            // The date is first given the kind that matches the source zone. A Utc or Local date
            // with some other source zone is therefore converted here, whereas nopCommerce passes
            // it on unchanged and TimeZoneInfo.ConvertTime throws.
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceTimeZone == TimeZoneInfo.Utc ? DateTimeKind.Utc
                : sourceTimeZone == TimeZoneInfo.Local ? DateTimeKind.Local : DateTimeKind.Unspecified), sourceTimeZone, destinationTimeZone);
        }

        /// <summary>The admin's time zone is the store's</summary>
        public virtual Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
                return Task.FromResult(dt);

            return Task.FromResult(TimeZoneInfo.ConvertTime(dt, DefaultStoreTimeZone));
        }
    }
}
