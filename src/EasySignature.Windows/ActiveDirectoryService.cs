/*
 * Reads the user accounts of an Active Directory domain over LDAP and turns each into signature
 * data. The license is checked and the domain name screened before any query runs. Results without
 * a binary objectSid are skipped. The rest are built by DirectoryUserData.FromAttributes from
 * their SID string and first attribute values, then sorted by display name.
 */
using System.DirectoryServices;
using System.IO;
using System.Security.Principal;
using EasySignature.Core;

namespace EasySignature.Windows;

public sealed class ActiveDirectoryService
{
    public List<UserSignatureData> GetUsers(
        string domainName,
        LicenseInfo license,
        CancellationToken cancellationToken = default)
    {
        LicenseRules.RequireValid(license);
        // The name is concatenated into the LDAP path, so whitespace and the characters / \ : < >
        // are rejected; "corp.local" passes, "corp/x" throws.
        if (string.IsNullOrWhiteSpace(domainName) ||
            domainName.Any(c => char.IsWhiteSpace(c) || @"/\:<>".Contains(c)))
        {
            throw new InvalidDataException("Bitte einen gültigen Domänennamen angeben.");
        }

        // Unless the license is marked not for resale, the domain must equal the licensed one
        // ignoring case, so "CORP.local" matches "corp.local".
        if (!license.IsNotForResale &&
            !string.Equals(domainName, license.DomainName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Die Domäne stimmt nicht mit der Lizenz überein.");
        }

        using DirectoryEntry root = new("LDAP://" + domainName);
        using DirectorySearcher searcher = new(root)
        {
            Filter = "(&(objectCategory=person)(objectClass=user))",
            PageSize = 500,
            ClientTimeout = TimeSpan.FromSeconds(30),
            ServerTimeLimit = TimeSpan.FromSeconds(30)
        };
        // objectSid is loaded alongside the attributes that DirectoryUserData reads, because the
        // SID becomes each user's identifier.
        searcher.PropertiesToLoad.AddRange(["objectSid", .. DirectoryUserData.Attributes]);
        using SearchResultCollection results = searcher.FindAll();

        List<UserSignatureData> users = [];
        foreach (SearchResult result in results)
        {
            // Cancellation is checked once per result, so it stops between results but not during
            // FindAll.
            cancellationToken.ThrowIfCancellationRequested();
            if (result.Properties["objectSid"].Count == 0 ||
                result.Properties["objectSid"][0] is not byte[] sid)
            {
                continue;
            }

            // The lambda returns a property's first value as text, or "" when it is absent or
            // null, so FromAttributes never receives null.
            users.Add(DirectoryUserData.FromAttributes(
                new SecurityIdentifier(sid, 0).Value,
                property => result.Properties[property].Count > 0
                    ? result.Properties[property][0]?.ToString() ?? ""
                    : ""));
        }

        return users.OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
