namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Names and values of the settings kept outside SageAccountingSettings
/// </summary>
public static class SageSettingsDefaults
{
    /// <summary>
    /// Prefix of the setting that maps a payment method (by system name) to a Sage bank account
    /// </summary>
    public const string PaymentBankAccountIdSettingPrefix = SageAccountingDefaults.PaymentAccountSettingPrefix;

    /// <summary>
    /// Value of the "no bank account" choice
    /// </summary>
    public const string NoPaymentBankAccountId = "";
}
