/*
 * Builds the signature tool's repositories and services from one application directory and exposes
 * its operations: saving the selected users, deploying signatures, checking Outlook, and
 * refreshing users from the directory. Every operation except CheckOutlook first demands a valid
 * license. The user list is checked against the licensed user count whenever it is saved or
 * loaded. Run combines the stored users, the current Windows SID and the Outlook accounts found in
 * the registry, writes the signature files, and then applies the matching Outlook registry
 * settings.
 */
using EasySignature.Core;
using System.Security.Principal;

namespace EasySignature.Windows;

public sealed class SignatureApplication
{
    public SignatureApplication(string applicationDirectory)
    {
        // Only this property is made absolute; the paths below are built from the argument as
        // given.
        ApplicationDirectory = Path.GetFullPath(applicationDirectory);
        SignatureDirectory = Path.Combine(applicationDirectory, "Signatures");
        // The roaming AppData Microsoft\Signatures folder is where Outlook keeps local signatures.
        DestinationDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft",
            "Signatures");
        Users = new UserRepository(Path.Combine(applicationDirectory, "Signatures"));
        Settings = new SettingsRepository(applicationDirectory);
        Templates = new TemplateRepository(applicationDirectory);
        Licensing = new LicenseService(Path.Combine(applicationDirectory, "Signatures"));
        DirectoryService = new ActiveDirectoryService();
    }

    public string ApplicationDirectory { get; }
    public string SignatureDirectory { get; }
    public string DestinationDirectory { get; }
    public UserRepository Users { get; }
    public SettingsRepository Settings { get; }
    public TemplateRepository Templates { get; }
    public LicenseService Licensing { get; }
    public ActiveDirectoryService DirectoryService { get; }

    public LicenseInfo RequireLicense()
    {
        var license = Licensing.Verify(Licensing.LoadKey());
        LicenseRules.RequireValid(license);
        return license;
    }

    public void SaveUsers(IEnumerable<UserSignatureData> users)
    {
        var license = RequireLicense();
        // Rows that UserFields.IsEmpty reports as empty are dropped first, so they neither count
        // toward the licensed user count nor get saved.
        var data = users.Where(u => !UserFields.IsEmpty(u)).Select(u => u.Copy()).ToList();
        UserFields.Validate(data, license.UserCount);
        foreach (var user in data)
        {
            // The SecurityIdentifier constructor throws ArgumentException for a malformed SID, so
            // this line serves only as a check.
            _ = new SecurityIdentifier(user.Sid);
            SafePaths.ValidateName(user.DisplayName);
        }
        Users.Save(data);
    }

    public DeploymentResult Run()
    {
        var license = RequireLicense();
        var settings = Settings.Load();
        var selected = Users.Load();
        // Each run checks the stored list against the license again, not only when it is saved.
        UserFields.Validate(selected, license.UserCount);
        using var identity = WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value
            ?? throw new InvalidOperationException("Die SID des aktuellen Benutzers ist nicht verfügbar.");
        // SingleOrDefault throws if two stored users share the current SID, which is compared
        // case-insensitively.
        UserSignatureData currentUser = selected.SingleOrDefault(u =>
            string.Equals(u.Sid, sid, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "Der aktuelle Benutzer ist nicht für Signaturen ausgewählt.");
        var outlook = new OutlookRegistryService();
        var accounts = outlook.ReadAccounts();
        // Adds mailboxes of other selected users whose addresses match accounts configured in this
        // Outlook profile.
        var mailboxUsers = SelectMailboxUsers(currentUser, selected, accounts);
        var result = new SignatureDeployment(RtfDocumentRenderer.Render).DeployMailboxes(
            SignatureDirectory, DestinationDirectory, currentUser, mailboxUsers, settings);
        var plan = OutlookSignaturePlanner.Create(accounts, result.Mailboxes,
            LocalOutlookSignatures.ReadCompleteNames(DestinationDirectory),
            settings.UserUpdateRegistrySignature);
        // ^1 picks the last entry of SignatureNames.
        outlook.Apply(plan, result.SignatureNames[^1],
            settings.UserUpdateRegistrySignature);
        // with replaces only Messages and returns a new record.
        return result with { Messages = plan.Messages.ToArray() };
    }

    public OutlookSignaturePlan CheckOutlook()
    {
        var accounts = new OutlookRegistryService().ReadAccounts();
        // Plans with no deployed mailboxes and the update flag forced to true; nothing is applied,
        // and no license is required.
        return OutlookSignaturePlanner.Create(accounts, Array.Empty<MailboxSignatures>(),
            LocalOutlookSignatures.ReadCompleteNames(DestinationDirectory), true);
    }

    public static IReadOnlyList<UserSignatureData> SelectMailboxUsers(
        UserSignatureData windowsUser,
        IReadOnlyList<UserSignatureData> users,
        IReadOnlyList<OutlookAccount> accounts)
    {
        var result = new List<UserSignatureData>();
        foreach (string email in accounts.Select(a => OutlookEmail.Normalize(a.EmailAddress))
            .Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            UserSignatureData[] matches = users
                .Where(u => OutlookEmail.Normalize(u.EmailAddress)
                    .Equals(email, StringComparison.OrdinalIgnoreCase)).ToArray();
            // More than one match is ambiguous and throws. No match skips the account. A match
            // with the Windows user's own SID is left out, since Run passes that user separately.
            if (matches.Length > 1) throw new InvalidDataException(
                $"Für das Outlook-Konto „{email}“ sind mehrere Benutzerdatensätze vorhanden. Bitte die E-Mailadressen eindeutig zuordnen.");
            if (matches.Length == 1 && !matches[0].Sid.Equals(windowsUser.Sid, StringComparison.OrdinalIgnoreCase))
                result.Add(matches[0]);
        }
        return result;
    }

    public async Task<int> RefreshSelectedUsersAsync(CancellationToken cancellationToken = default)
    {
        var license = RequireLicense();
        var selected = Users.Load();
        UserFields.Validate(selected, license.UserCount);
        var fresh = await Task.Run(() => DirectoryService.GetUsers(
            license.DomainName, license, cancellationToken), cancellationToken);
        var result = DirectoryUserData.RefreshSelected(selected, fresh);
        // Checked after the merge, so a cancelled refresh saves nothing.
        cancellationToken.ThrowIfCancellationRequested();
        // SaveUsers checks the license again, drops empty rows and validates the SIDs and display
        // names before writing.
        SaveUsers(result.Users);
        return result.UpdatedCount;
    }
}
