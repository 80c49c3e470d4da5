/*
 * Reads classic Outlook mail accounts from the user registry and writes their signature names back
 * in one batch that is undone if a step fails. The Office version is read from
 * Outlook.Application\CurVer under the classes root, and it selects the profiles path.
 * ReadAccounts walks the profiles and their account subkeys. Apply compares each account's current
 * signature values with those captured in the plan, queues RegistryWrite records that carry the
 * previous values, and hands them to Commit. Both roots can be passed to the constructor and
 * otherwise default to HKEY_CURRENT_USER and HKEY_CLASSES_ROOT.
 */
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using EasySignature.Core;

namespace EasySignature.Windows;

public sealed class OutlookRegistryService(
    RegistryKey? userRoot = null,
    RegistryKey? classesRoot = null)
{
    private RegistryKey UserRoot => userRoot ?? Registry.CurrentUser;
    private RegistryKey ClassesRoot => classesRoot ?? Registry.ClassesRoot;
    /// <summary>
    /// Name of the subkey under each profile that holds one subkey per account; ReadAccounts and
    /// Apply both build their paths with it.
    /// </summary>
    private const string AccountSection = "9375CFF0413111d3B88A00104B2A6676";

    /// <summary>
    /// Returns an empty list when the profiles key is missing. Profiles and accounts are visited in
    /// case-insensitive ordinal name order, so the result order is stable between calls.
    /// </summary>
    public IReadOnlyList<OutlookAccount> ReadAccounts()
    {
        string office = OfficePath();
        using RegistryKey? profiles = UserRoot.OpenSubKey(ProfilePath(office));
        if (profiles is null)
        {
            return [];
        }

        List<OutlookAccount> accounts = [];
        foreach (string profile in profiles.GetSubKeyNames().Order(StringComparer.OrdinalIgnoreCase))
        {
            using RegistryKey? section = profiles.OpenSubKey($"{profile}\\{AccountSection}");
            if (section is null)
            {
                continue;
            }

            foreach (string accountKey in section.GetSubKeyNames().Order(StringComparer.OrdinalIgnoreCase))
            {
                using RegistryKey? account = section.OpenSubKey(accountKey);
                if (account is null)
                {
                    continue;
                }

                string service = ReadText(account, "Service Name") ?? "";
                // Accounts whose service is CONTAB, or whose service name contains PST in any
                // case, are left out.
                if (service.Equals("CONTAB", StringComparison.OrdinalIgnoreCase) ||
                    service.Contains("PST", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first of the four value names that yields a non-empty address after
                // OutlookEmail.Normalize wins; if "Email" is empty and "SMTP Address" holds an
                // address, that address is used.
                string email = new[] { "Email", "SMTP Email Address", "SMTP Address", "Account Name" }
                    .Select(name => OutlookEmail.Normalize(ReadText(account, name)))
                    .FirstOrDefault(value => value.Length > 0) ?? "";
                // An account without an address is kept only when it has an Account UID value or
                // its service is MSEMS.
                if (email.Length == 0 &&
                    account.GetValue("Account UID") is null &&
                    !service.Equals("MSEMS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The current New and Reply-Forward signature names are kept so that Apply can
                // later confirm they have not changed.
                accounts.Add(new OutlookAccount(
                    profile,
                    accountKey,
                    email,
                    ReadText(account, "New Signature"),
                    ReadText(account, "Reply-Forward Signature")));
            }
        }

        return accounts;
    }

    /// <summary>
    /// Nothing is written until Commit at the end, so a failed name check, a vanished account key
    /// or a changed signature throws before the registry is touched.
    /// </summary>
    public void Apply(OutlookSignaturePlan plan, string fallbackSignature, bool setDefault)
    {
        SafePaths.ValidateName(fallbackSignature);
        string office = OfficePath();
        string profiles = ProfilePath(office);
        List<RegistryWrite> writes = [];
        foreach (OutlookSignatureAssignment assignment in plan.Accounts)
        {
            // Assignments that write neither value are skipped, so their account key does not have
            // to exist.
            if (!assignment.WriteNew && !assignment.WriteReply)
            {
                continue;
            }

            // Profile and key names become path segments, so they are checked before they are
            // joined into the path.
            ValidateSegment(assignment.Account.ProfileName);
            ValidateSegment(assignment.Account.KeyName);
            string path = $"{profiles}\\{assignment.Account.ProfileName}\\{AccountSection}\\{assignment.Account.KeyName}";
            using RegistryKey account = UserRoot.OpenSubKey(path) ??
                throw new InvalidOperationException("Ein geprüftes Outlook-Konto ist nicht mehr vorhanden. Bitte erneut prüfen.");
            // ReplaceText throws when the stored value no longer equals the one captured in the
            // plan.
            ReplaceText("New Signature", assignment.Account.NewSignature, assignment.NewSignature,
                assignment.WriteNew, writes, account, path);
            ReplaceText("Reply-Forward Signature", assignment.Account.ReplySignature, assignment.ReplySignature,
                assignment.WriteReply, writes, account, path);
        }

        // The default values are changed only when the plan has no accounts or some assignment is
        // managed or writes.
        if (plan.Accounts.Count == 0 || plan.Accounts.Any(a => a.IsManaged || a.WriteNew || a.WriteReply))
        {
            foreach (string path in new[]
            {
                office + "\\Common\\MailSettings",
                office + "\\Outlook\\Options\\Mail"
            })
            {
                using RegistryKey? key = UserRoot.OpenSubKey(path);
                foreach (string name in new[] { "NewSignature", "ReplySignature" })
                {
                    object? previous = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // With no accounts and setDefault, both values are set to fallbackSignature
                    // under both paths. In every other case next is null, which deletes the value,
                    // and a write is queued only where the value exists.
                    object? next = plan.Accounts.Count == 0 && setDefault ? fallbackSignature : null;
                    if (previous is not null || next is not null)
                    {
                        // AllowCreate is true, so Commit may create a missing key for these
                        // writes. The kind of the old value is recorded so that rollback restores
                        // it with the same type.
                        writes.Add(new(path, name, next, RegistryValueKind.String,
                            previous, previous is null ? RegistryValueKind.String : key!.GetValueKind(name), true));
                    }
                }
            }
        }

        Commit(writes);
    }

    /// <summary>
    /// Applies the writes in order. On failure it undoes every write it started, in reverse, using
    /// the stored previous values. If a rollback step also fails, it throws an AggregateException
    /// whose first entry is the original error; otherwise it rethrows the original error.
    /// </summary>
    private void Commit(IReadOnlyList<RegistryWrite> writes)
    {
        List<RegistryWrite> completed = [];
        try
        {
            foreach (RegistryWrite write in writes)
            {
                using RegistryKey? key = write.AllowCreate && write.Value is not null
                    ? UserRoot.CreateSubKey(write.Path)
                    : UserRoot.OpenSubKey(write.Path, true);
                // A missing account key aborts the batch, while a missing key for a default value
                // is skipped.
                if (key is null)
                {
                    if (!write.AllowCreate)
                    {
                        throw new InvalidOperationException("Das geprüfte Outlook-Konto ist nicht mehr vorhanden.");
                    }

                    continue;
                }

                // The write is recorded before it runs, so a SetValue that throws is still
                // restored during rollback.
                completed.Add(write);
                if (write.Value is null)
                {
                    key.DeleteValue(write.Name, false);
                }
                else
                {
                    key.SetValue(write.Name, write.Value, write.Kind);
                }
            }
        }
        catch (Exception writeFailure)
        {
            List<Exception> failures = [writeFailure];
            // Reverse order restores the state that was in place before each write.
            foreach (RegistryWrite write in completed.AsEnumerable().Reverse())
            {
                try
                {
                    using RegistryKey? key = UserRoot.OpenSubKey(write.Path, true);
                    if (key is null)
                    {
                        continue;
                    }

                    if (write.Previous is null)
                    {
                        key.DeleteValue(write.Name, false);
                    }
                    else
                    {
                        key.SetValue(write.Name, write.Previous, write.PreviousKind);
                    }
                }
                catch (Exception rollbackFailure)
                {
                    failures.Add(rollbackFailure);
                }
            }

            // More than one entry means at least one rollback step failed as well.
            if (failures.Count > 1)
            {
                throw new AggregateException("Die Outlook-Zuordnung konnte nicht vollständig wiederhergestellt werden.", failures);
            }

            throw;
        }
    }

    private string OfficePath()
    {
        using RegistryKey? current = ClassesRoot.OpenSubKey("Outlook.Application\\CurVer");
        string? value = current?.GetValue(null) as string;
        // The last dot-separated part of CurVer must parse as a positive integer;
        // NumberStyles.None rejects signs and spaces. "Outlook.Application.16" gives
        // "Software\Microsoft\Office\16.0".
        if (!int.TryParse(value?.Split('.').LastOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out int version) || version <= 0)
        {
            throw new InvalidOperationException("Klassisches Outlook wurde nicht gefunden. Die Outlook-Konten konnten nicht geprüft werden.");
        }
        return $"Software\\Microsoft\\Office\\{version}.0";
    }

    private string ProfilePath(string office)
    {
        // For version 14.0 the Windows Messaging Subsystem profiles key is used when it exists;
        // otherwise the version's Outlook\Profiles key is used.
        if (office.EndsWith("\\14.0", StringComparison.Ordinal))
        {
            using RegistryKey? legacy = UserRoot.OpenSubKey(
                "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles");
            if (legacy is not null)
            {
                return "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows Messaging Subsystem\\Profiles";
            }
        }
        return office + "\\Outlook\\Profiles";
    }

    /// <summary>
    /// Strings and even-length byte arrays are read as text, the bytes decoded as UTF-16, with
    /// trailing nulls removed; bytes 41 00 00 00 give "A". Odd-length arrays and other types throw.
    /// </summary>
    private static string? ReadText(RegistryKey key, string name) => key.GetValue(name, null,
        RegistryValueOptions.DoNotExpandEnvironmentNames) switch
        {
            null => null,
            string text => text.TrimEnd('\0'),
            byte[] bytes when bytes.Length % 2 == 0 => Encoding.Unicode.GetString(bytes).TrimEnd('\0'),
            _ => throw new InvalidDataException("Der Outlook-Wert „" + name + "“ hat einen unerwarteten Datentyp.")
        };

    /// <summary>
    /// Rejects empty or whitespace names, either slash and control characters.
    /// </summary>
    private static void ValidateSegment(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\\') ||
            name.Contains('/') || name.Any(char.IsControl))
        {
            throw new InvalidDataException("Der Outlook-Profil- oder Kontoschlüssel ist ungültig.");
        }
    }

    /// <summary>
    /// Queues one signature write only when write is set. The stored value must still equal
    /// expected, and a non-null next must pass SafePaths.ValidateName.
    /// </summary>
    private static void ReplaceText(
        string name,
        string? expected,
        string? next,
        bool write,
        List<RegistryWrite> writes,
        RegistryKey account,
        string path)
    {
        if (!write)
        {
            return;
        }

        if (ReadText(account, name) != expected)
        {
            throw new InvalidOperationException("Die Outlook-Signaturauswahl wurde seit der Prüfung geändert. Bitte erneut ausführen.");
        }

        if (next is not null)
        {
            SafePaths.ValidateName(next);
        }

        object? previous = account.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing value is treated as Binary, so a new name is stored as null-terminated UTF-16
        // bytes, which ReadText decodes. An existing String or ExpandString value keeps its kind.
        RegistryValueKind kind = previous is null ? RegistryValueKind.Binary : account.GetValueKind(name);
        if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString or RegistryValueKind.Binary))
        {
            throw new InvalidDataException("Der vorhandene Outlook-Wert „" + name + "“ hat einen unerwarteten Datentyp.");
        }

        // A null next queues deletion of the value.
        object? value = next is null
            ? null
            : kind == RegistryValueKind.Binary
                ? Encoding.Unicode.GetBytes(next + "\0")
                : next;
        // AllowCreate is false, so Commit fails if the account key disappears before it runs.
        writes.Add(new(path, name, value, kind, previous, kind, false));
    }

    /// <summary>
    /// One pending value change: the new value and kind, the previous value and kind used by
    /// rollback, and whether a missing key may be created.
    /// </summary>
    private sealed record RegistryWrite(
        string Path,
        string Name,
        object? Value,
        RegistryValueKind Kind,
        object? Previous,
        RegistryValueKind PreviousKind,
        bool AllowCreate);
}
