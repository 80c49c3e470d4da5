namespace EasySignature.Core;

/// <summary>
/// Non-secret application settings shared by administration and delivery.
/// </summary>
public sealed class AppSettings
{
    public string DefaultSignatureName { get; set; } = "default";

    /// <summary>
    /// Enables writing generated signatures to the registry signature settings.
    /// Default off.
    /// </summary>
    public bool UserUpdateRegistrySignature { get; set; }

    public void Validate() => SafePaths.ValidateName(DefaultSignatureName);
}
