namespace CoreControl.Services;

/// <summary>
/// Connection settings the services share: the server they talk to and the access key the user
/// signed in with.
/// </summary>
public class ConfigService
{
    /// <summary>Server base URL; the brand's server unless a caller points it elsewhere.</summary>
    public string ServerUrl { get; set; } = BrandConfig.ServerUrl;

    /// <summary>Token from sign-in; null until a caller stores one.</summary>
    public string? AccessKey { get; set; }

    /// <summary>This device's id, sent with every report.</summary>
    public string DeviceId { get; set; } = Environment.MachineName;

    /// <summary>True while an access key is held.</summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessKey);
}
