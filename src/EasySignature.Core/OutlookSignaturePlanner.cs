/*
 * Turns Outlook accounts, generated mailbox signatures and the set of complete local signature
 * names into a write plan without calling Outlook. Managed mailboxes are validated and indexed by
 * normalized address first. Then each account is matched by its own normalized address, and its
 * new-message and reply signatures are picked by one shared rule that also collects German
 * warnings.
 */
namespace EasySignature.Core;
/// <summary>Pure policy decisions for profile/account signature assignment.</summary>
public static class OutlookSignaturePlanner
{
    public static OutlookSignaturePlan Create(IReadOnlyList<OutlookAccount> accounts,
        IReadOnlyList<MailboxSignatures> managedMailboxes,
        IEnumerable<string> completeSignatureNames, bool setDefault)
    {
        var available = new HashSet<string>(completeSignatureNames, StringComparer.OrdinalIgnoreCase);
        var managed = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (MailboxSignatures mailbox in managedMailboxes)
        {
            string email = OutlookEmail.Normalize(mailbox.EmailAddress);
            if (email.Length == 0) continue;

            IReadOnlyList<string> names = mailbox.SignatureNames;
            // Every generated name must be in the complete set, so an empty list or a missing part
            // throws instead of producing a partial plan.
            if (names.Count == 0 || names.Any(n => !available.Contains(n)))
                throw new InvalidDataException("Die erzeugten Signaturen für „" + email + "“ sind unvollständig.");
            if (!managed.TryAdd(email, names))
                throw new InvalidDataException("Für „" + email + "“ sind mehrere Benutzerdatensätze vorhanden.");
        }

        return new OutlookSignaturePlan(accounts.Select(account =>
        {
            string email = OutlookEmail.Normalize(account.EmailAddress);
            bool isManaged = managed.TryGetValue(email, out var generated);
            string[] candidates = available.Where(name => email.Length > 0
                && name.EndsWith(" (" + email + ")", StringComparison.OrdinalIgnoreCase)).ToArray();
            var warnings = new List<string>();
            if (email.Length == 0) warnings.Add("Die SMTP-Adresse konnte nicht ermittelt werden; Zuordnung bleibt erhalten.");
            else if (candidates.Length > 1 && !isManaged)
                warnings.Add("Mehrere kontobezogene Signaturen vorhanden; bitte die gewünschte Signatur in Outlook auswählen.");
            string? Choose(string? current, string caption)
            {
                // For managed accounts without setDefault, the current assignment is kept.
                if (isManaged && !setDefault) return current;
                // For unmanaged accounts an explicit "" means no signature is wanted and is kept.
                // Null means nothing is set yet.
                if (current == "" && !isManaged) return current;
                if (!string.IsNullOrEmpty(current) && available.Contains(current)) return current;
                if (!string.IsNullOrEmpty(current)) warnings.Add(caption + ": Signatur „" + current + "“ fehlt oder ist unvollständig.");
                // With setDefault, a managed account gets the last generated name. An unmanaged
                // account gets a candidate only if exactly one exists. Without setDefault, nothing
                // is chosen.
                string? chosen = setDefault ? isManaged ? generated![^1] : candidates.Length == 1 ? candidates[0] : null : null;
                if (chosen != null) return chosen;
                if (current is null || current == "") warnings.Add(caption + ": keine Standardsignatur zugeordnet.");
                return current;
            }
            // Both calls append to the same warnings list, so new-message warnings come before
            // reply warnings.
            string? newSignature = Choose(account.NewSignature, "Neue Nachrichten");
            string? replySignature = Choose(account.ReplySignature, "Antworten/Weiterleitungen");
            if (!isManaged && email.Length > 0 && candidates.Length == 0 && (newSignature is null || replySignature is null))
                warnings.Add("Keine eindeutige kontobezogene Signatur gefunden. Eine vorhandene lokale Signatur kann in Outlook diesem Konto zugeordnet werden.");
            // The write flags compare against the account's original values, so a kept assignment
            // is never rewritten.
            return new OutlookSignatureAssignment(account, newSignature, replySignature,
                newSignature != account.NewSignature, replySignature != account.ReplySignature, isManaged, warnings);
        }).ToArray()) { AvailableSignatures = available.Order(StringComparer.OrdinalIgnoreCase).ToArray() };
    }
}
