namespace EasySignature.Core;

/// <summary>
/// Keeps the licence key in the Signatures folder and turns it into the LicenseInfo it grants.
/// </summary>
public sealed class LicenseService(string signatureDirectory) : ILicenseVerifier
{
    public string FilePath { get; } = Path.Combine(signatureDirectory, "license.key");

    /// <summary>
    /// Returns "" when no key is stored.
    /// </summary>
    public string LoadKey() => File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : string.Empty;

    public void SaveKey(string key) => AtomicFile.WriteText(FilePath, key.Trim());

    /// <summary>
    /// A key counts only once the maker's verification confirms it; its verified user info and
    /// expiry then decide through LicenseRules.
    /// </summary>
    public LicenseInfo Verify(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return LicenseInfo.Invalid("Kein Lizenzschlüssel hinterlegt.");
        if (!LicenseKeyVerification.TryVerify(key.Trim(), out var info, out var expires))
            return LicenseInfo.Invalid("Der Lizenzschlüssel ist ungültig.");
        return LicenseRules.ParseVerifiedInfo(info, expires, DateTime.Today);
    }
}
