/*
 * Turns directory attribute values into UserSignatureData and refreshes a chosen set of users
 * against a freshly read set. Attributes lists the names a caller should request, and
 * FromAttributes pulls each value through the supplied reader. RefreshSelected matches the
 * selected users to the fresh set by SID alone.
 */
namespace EasySignature.Core;

/// <summary>
/// UpdatedCount counts the selected users found in the fresh set, not the length of Users.
/// </summary>
public sealed record DirectoryRefreshResult(
    IReadOnlyList<UserSignatureData> Users,
    int UpdatedCount);

/// <summary>
/// Maps actual Active Directory values to neutral administration data.
/// </summary>
public static class DirectoryUserData
{
    public static IReadOnlyList<string> Attributes { get; } = Array.AsReadOnly([
        "cn",
        "givenName",
        "sn",
        "title",
        "company",
        "st",
        "l",
        "co",
        "postalCode",
        "telephoneNumber",
        "mail",
        "mobile",
        "facsimileTelephoneNumber",
        "department"
    ]);

    /// <summary>
    /// The reader is called once per property, and "title" is read twice, so Title and Position
    /// always receive the same value.
    /// </summary>
    public static UserSignatureData FromAttributes(string sid, Func<string, string> read) => new()
    {
        Sid = sid,
        DisplayName = read("cn"),
        FirstName = read("givenName"),
        LastName = read("sn"),
        Title = read("title"),
        Position = read("title"),
        Company = read("company"),
        State = read("st"),
        City = read("l"),
        Country = read("co"),
        PostalCode = read("postalCode"),
        PhoneNumber = read("telephoneNumber"),
        EmailAddress = read("mail"),
        MobileNumber = read("mobile"),
        FaxNumber = read("facsimileTelephoneNumber"),
        Department = read("department")
    };

    public static DirectoryRefreshResult RefreshSelected(
        IEnumerable<UserSignatureData> selected,
        IEnumerable<UserSignatureData> current)
    {
        // Nutzer werden ausschließlich über die SID aufgelöst:
        // kein UPN-/sAMAccountName-Fallback und damit keine zweite Schlüsselmenge.
        var currentBySid = new Dictionary<string, UserSignatureData>(StringComparer.OrdinalIgnoreCase);
        // Every fresh user needs a SID, and SIDs must be unique ignoring case, otherwise the whole
        // refresh throws before any selected user is processed.
        foreach (var user in current)
        {
            if (string.IsNullOrWhiteSpace(user.Sid))
                throw new InvalidDataException("Ein gelesener AD-Benutzer besitzt keine SID.");
            if (!currentBySid.TryAdd(user.Sid, user))
                throw new InvalidDataException($"Die AD-Abfrage enthält die SID für „{user.DisplayName}“ mehrfach.");
        }

        var updated = new List<UserSignatureData>();
        var count = 0;
        foreach (var user in selected)
        {
            // Selected users keep their order: a matched user becomes a copy of the fresh record
            // and an unmatched user becomes a copy of itself. Example: 3 selected users with 2 of
            // them found gives 3 users and UpdatedCount 2.
            if (currentBySid.TryGetValue(user.Sid, out var fresh))
            {
                updated.Add(fresh.Copy());
                count++;
            }
            else
            {
                updated.Add(user.Copy());
            }
        }

        return new DirectoryRefreshResult(updated, count);
    }
}
