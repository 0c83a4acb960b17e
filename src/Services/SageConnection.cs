namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Represents the Sage Accounting connection settings to use when accessing the API.
/// This includes OAuth2 credentials (client ID, secret, refresh token) and organization setup (business ID).
/// </summary>
public class SageConnection
{
    public int StoreId { get; set; }

    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public string RefreshToken { get; set; }

    public string BusinessId { get; set; }

    public Func<string, Task> SaveRefreshTokenAsync { get; set; }

    // -----------------------------------------------------------------

    public bool HasCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    public bool CanAuthorize => HasCredentials && !string.IsNullOrWhiteSpace(RefreshToken);
}
