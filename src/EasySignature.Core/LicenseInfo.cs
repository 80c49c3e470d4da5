/*
 * Turns an already verified license payload into a LicenseInfo and guards operations that need a
 * valid license. ParseVerifiedInfo reports problems as Invalid results instead of throwing, and
 * RequireValid turns such a result into an exception carrying its message.
 */
namespace EasySignature.Core;

/// <summary>
/// Verified license information.
/// </summary>
public sealed record LicenseInfo(
    bool IsValid,
    int UserCount,
    string DomainName,
    DateTime? Expires,
    bool IsNotForResale,
    string CompanyName,
    string Message)
{
    public static LicenseInfo Invalid(string message) =>
        new(false, 0, string.Empty, null, false, string.Empty, message);
}

/// <summary>
/// License rules (expiry, NFR and the <c>%</c>-separated userinfo format) so the
/// signature store can enforce a limit.
/// </summary>
public static class LicenseRules
{
    public static LicenseInfo ParseVerifiedInfo(string info, DateTime? expires, DateTime today)
    {
        // Only dates are compared, so a license expiring today is still valid, and a null expiry
        // never expires.
        if (expires?.Date < today.Date)
            return LicenseInfo.Invalid("Die Lizenz ist abgelaufen.");

        // The split happens at the first % only, so "50%example.local" yields 50 users for the
        // domain example.local.
        var parts = info.Split('%', 2);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]))
            return LicenseInfo.Invalid("Die Lizenz enthält keine gültigen Benutzer- und Domänenangaben.");

        // An NFR license is fixed at 25 users, and its second part is taken as the company name
        // instead of a domain.
        if (parts[0] == "NFR")
            return new LicenseInfo(true, 25, string.Empty, expires, true, parts[1], "Gültige NFR-Lizenz");

        if (!int.TryParse(parts[0], out var users) || users <= 0)
            return LicenseInfo.Invalid("Die lizenzierte Benutzeranzahl ist ungültig.");

        return new LicenseInfo(true, users, parts[1], expires, false, string.Empty, "Lizenz gültig");
    }

    public static void RequireValid(LicenseInfo license)
    {
        if (!license.IsValid || license.UserCount <= 0)
            throw new InvalidOperationException(license.Message);
    }
}
