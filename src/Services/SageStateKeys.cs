namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Names of the values kept by the state service
/// </summary>
public static class SageStateKeys
{
    public const string RefreshToken = SageAccountingDefaults.RefreshTokenStateName;
}
