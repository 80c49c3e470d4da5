// Stand-in for the maker's licence-key verification, which this code does not hold. It confirms no
// key: every key that reaches it is refused, so the licence check stays in force.
namespace EasySignature.Core;

internal static class LicenseKeyVerification
{
    /// <summary>
    /// Confirms a key and hands out its verified user info (the <c>%</c>-separated form) and its
    /// expiry. The stand-in confirms none.
    /// </summary>
    internal static bool TryVerify(string key, out string info, out DateTime? expires)
    {
        info = string.Empty;
        expires = null;
        return false;
    }
}
