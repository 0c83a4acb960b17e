// Stands in for the vendor's separate licence helper plug-in (TestDataPlugin), with only the members the plug-in calls.
// The trial runs for TrialDays from the plug-in's install and then blocks; its licence server always refuses, so nothing
// renews the trial or registers a serial number.
using System.Globalization;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// Licence helper: trial period and registration
/// </summary>
public class TestDataPlugin
{
    /// <summary>Length of the trial period</summary>
    public const int TrialDays = 30;

    /// <summary>Setting that keeps when the trial started (UTC, round-trip format); it outlives the plug-in's uninstall</summary>
    public const string TrialStartSettingKey = "testdataplugin.trialstartutc";

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();

    public TestDataPlugin(ISettingService settingService, IStoreContext storeContext)
    {
        _settingService = settingService;
        _storeContext = storeContext;
    }

    /// <summary>
    /// Starts the trial when the plug-in is installed; a trial that has started once is kept
    /// </summary>
    public async Task StartTrialAsync()
    {
        var stored = await _settingService.GetSettingByKeyAsync(TrialStartSettingKey, string.Empty, 0, false);
        if (string.IsNullOrEmpty(stored))
            await _settingService.SetSettingAsync(TrialStartSettingKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), 0, false);
    }

    private async Task<DateTime?> GetTrialEndAsync()
    {
        var stored = await _settingService.GetSettingByKeyAsync(TrialStartSettingKey, string.Empty, 0, false);
        if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start))
            return null;

        //a start in the future is no trial
        return start <= DateTime.UtcNow ? start.AddDays(TrialDays) : null;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var end = await GetTrialEndAsync();
        return end > DateTime.UtcNow ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var end = await GetTrialEndAsync();
        if (end > DateTime.UtcNow)
            return $"Trial period: {Math.Ceiling((end.Value - DateTime.UtcNow).TotalDays)} day(s) left, it ends on {end.Value:yyyy-MM-dd}.";

        return end.HasValue
            ? $"The {TrialDays}-day trial period ended on {end.Value:yyyy-MM-dd}. Exports to Sage are stopped."
            : "No valid trial period is recorded. Exports to Sage are stopped.";
    }

    /// <summary>
    /// Sends the stored serial number to the licence server, which refuses it
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<SageAccountingSettings>()).SerialNumber?.Trim();
        if (!string.IsNullOrEmpty(serialNumber))
            _errors.Add($"The licence server refused the serial number '{serialNumber}'.");
    }

    /// <summary>
    /// Asks the licence server for a new trial period, which it refuses
    /// </summary>
    public Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Add("The licence server refused to renew the trial period.");
        return Task.FromResult(false);
    }

    public bool HasErrors() => _errors.Any();

    public IList<string> GetErrors() => _errors;

    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync())?.Url;
    }

    public string GetTrialPeriodEnd()
    {
        return GetTrialEndAsync().GetAwaiter().GetResult()?.ToString("yyyy-MM-dd") ?? string.Empty;
    }
}
