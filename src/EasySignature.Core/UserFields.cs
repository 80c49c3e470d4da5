namespace EasySignature.Core;

/// <summary>
/// One editable property of <see cref="UserSignatureData"/> with its German caption.
/// </summary>
public sealed class UserField(string propertyName, string caption, Func<UserSignatureData, string> read, Action<UserSignatureData, string> write)
{
    public string PropertyName { get; } = propertyName;
    public string Caption { get; } = caption;
    public string Read(UserSignatureData user) => read(user);
    public void Write(UserSignatureData user, string text) => write(user, text);
}

public static class UserFields
{
    /// <summary>
    /// Each property exactly once, in the column order of the grids and the CSV file.
    /// </summary>
    public static IReadOnlyList<UserField> All { get; } = Array.AsReadOnly(new UserField[]
    {
        new(nameof(UserSignatureData.Sid), "SID", u => u.Sid, (u, v) => u.Sid = v),
        new(nameof(UserSignatureData.DisplayName), "Loginname", u => u.DisplayName, (u, v) => u.DisplayName = v),
        new(nameof(UserSignatureData.Title), "Titel", u => u.Title, (u, v) => u.Title = v),
        new(nameof(UserSignatureData.FirstName), "Vorname", u => u.FirstName, (u, v) => u.FirstName = v),
        new(nameof(UserSignatureData.LastName), "Nachname", u => u.LastName, (u, v) => u.LastName = v),
        new(nameof(UserSignatureData.Position), "Position", u => u.Position, (u, v) => u.Position = v),
        new(nameof(UserSignatureData.Department), "Abteilung", u => u.Department, (u, v) => u.Department = v),
        new(nameof(UserSignatureData.Company), "Firma", u => u.Company, (u, v) => u.Company = v),
        new(nameof(UserSignatureData.EmailAddress), "E-Mailadresse", u => u.EmailAddress, (u, v) => u.EmailAddress = v),
        new(nameof(UserSignatureData.PhoneNumber), "Telefon", u => u.PhoneNumber, (u, v) => u.PhoneNumber = v),
        new(nameof(UserSignatureData.MobileNumber), "Mobil", u => u.MobileNumber, (u, v) => u.MobileNumber = v),
        new(nameof(UserSignatureData.FaxNumber), "Fax", u => u.FaxNumber, (u, v) => u.FaxNumber = v),
        new(nameof(UserSignatureData.PostalCode), "PLZ", u => u.PostalCode, (u, v) => u.PostalCode = v),
        new(nameof(UserSignatureData.City), "Ort", u => u.City, (u, v) => u.City = v),
        new(nameof(UserSignatureData.State), "Bundesland", u => u.State, (u, v) => u.State = v),
        new(nameof(UserSignatureData.Country), "Land", u => u.Country, (u, v) => u.Country = v)
    });

    public static bool IsEmpty(UserSignatureData user) => All.All(field => string.IsNullOrWhiteSpace(field.Read(user)));

    /// <summary>
    /// Every user needs a SID and a Loginname, no SID may occur twice (ignoring case), and the list
    /// may not hold more users than the licence allows. Empty rows are the caller's to drop.
    /// </summary>
    public static void Validate(IEnumerable<UserSignatureData> users, int maximum)
    {
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        foreach (var user in users)
        {
            count++;
            if (string.IsNullOrWhiteSpace(user.Sid) || string.IsNullOrWhiteSpace(user.DisplayName))
                throw new InvalidDataException($"Benutzer {count} („{user.DisplayName}“): SID und Loginname sind Pflichtfelder.");
            if (!sids.Add(user.Sid.Trim()))
                throw new InvalidDataException($"Die SID „{user.Sid}“ ist mehrfach in der Benutzerliste vorhanden.");
        }
        if (count > maximum)
            throw new InvalidDataException($"Die Benutzerliste enthält {count} Benutzer; lizenziert sind {maximum}.");
    }
}
