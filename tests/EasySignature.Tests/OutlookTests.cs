using System.Text;
using EasySignature.Core;
using EasySignature.Windows;
using Microsoft.Win32;

namespace EasySignature.Tests;

/// <summary>
/// Outlook's keys in a registry key of the test's own, handed to OutlookRegistryService as its roots.
/// </summary>
public sealed class OutlookTests : IDisposable
{
    /// <summary>
    /// Accounts are created as subkeys of Section in a profile below this path.
    /// </summary>
    private const string Profiles = @"Software\Microsoft\Office\16.0\Outlook\Profiles";
    private const string Section = "9375CFF0413111d3B88A00104B2A6676";
    /// <summary>
    /// A fresh key per test instance keeps parallel tests apart; Dispose deletes the whole tree.
    /// </summary>
    private readonly string keyPath = @"Software\EasySignatureTests\" + Guid.NewGuid().ToString("N");
    private readonly RegistryKey user;
    private readonly RegistryKey classes;

    public OutlookTests()
    {
        user = Registry.CurrentUser.CreateSubKey(keyPath);
        classes = user.CreateSubKey("Classes");
        using var curVer = classes.CreateSubKey(@"Outlook.Application\CurVer");
        // This CurVer value lets ReadAccounts find classic Outlook.
        // MissingOutlookAndAmbiguousMailboxesStopTheRun deletes it to show the failure.
        curVer.SetValue(null, "Outlook.Application.16");
    }

    public void Dispose()
    {
        classes.Dispose();
        user.Dispose();
        // false means no error if the tree is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
    }

    private OutlookRegistryService Service => new(user, classes);

    private RegistryKey Account(string key, string profile = "Outlook") => user.CreateSubKey($@"{Profiles}\{profile}\{Section}\{key}");

    /// <summary>
    /// Binary values hold UTF-16 text with a terminating NUL. Value decodes both the binary and the
    /// string form.
    /// </summary>
    private static byte[] Binary(string text) => Encoding.Unicode.GetBytes(text + "\0");

    /// <summary>
    /// Account creates the key when it is missing, so a value that was never written reads as null.
    /// </summary>
    private string? Value(string key, string name) => Account(key).GetValue(name) switch
    {
        byte[] bytes => Encoding.Unicode.GetString(bytes).TrimEnd('\0'),
        var other => (string?)other
    };

    [Fact]
    public void CheckReadsTheAccountsAndPlansTheirSignatures()
    {
        // Account 1 has a binary address in mixed case. Accounts 2 and 3 belong to non-mail
        // services, and account 4 has no address. Account 5 carries an SMTP: prefix and a trailing
        // NUL. Only 1 and 5 are expected back, lowercased and without prefix or NUL.
        using (var key = Account("00000001")) key.SetValue("Email", Binary("Anna@Example.com"), RegistryValueKind.Binary);
        using (var key = Account("00000002")) key.SetValue("Service Name", "CONTAB");
        using (var key = Account("00000003")) { key.SetValue("Service Name", "MSPST MS"); key.SetValue("Email", "pst@example.com"); }
        using (var key = Account("00000004")) key.SetValue("Display Name", "ohne Adresse");
        using (var key = Account("00000005")) { key.SetValue("SMTP Address", "SMTP:bernd@example.com\0"); key.SetValue("New Signature", "Alt"); }
        using var folder = new TempFolder();
        // A local signature counts as complete only when all three formats exist.
        foreach (var extension in new[] { ".htm", ".rtf", ".txt" }) folder.Write("anna (anna@example.com)" + extension, "x");

        var accounts = Service.ReadAccounts();
        var plan = OutlookSignaturePlanner.Create(accounts, Array.Empty<MailboxSignatures>(), LocalOutlookSignatures.ReadCompleteNames(folder.Path), true);

        Assert.Equal(new[] { "anna@example.com", "bernd@example.com" }, accounts.Select(a => a.EmailAddress));
        Assert.Equal(("anna (anna@example.com)", "anna (anna@example.com)"), (plan.Accounts[0].NewSignature, plan.Accounts[0].ReplySignature));
        // The existing "Alt" is kept even though it is missing locally, and a note reports that.
        Assert.Equal("Alt", plan.Accounts[1].NewSignature);
        Assert.Contains(plan.Messages, m => m.StartsWith("Outlook / bernd@example.com: Neue Nachrichten: Signatur „Alt“ fehlt", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(new[] { "anna (anna@example.com)" }, plan.AvailableSignatures);
    }

    [Fact]
    public void RunDeploysTheMailboxesAndAssignsThemInOutlook()
    {
        using (var key = Account("00000001")) key.SetValue("Email", Binary("anna@example.com"), RegistryValueKind.Binary);
        using (var key = Account("00000002")) { key.SetValue("Email", "bernd@example.com"); key.SetValue("Reply-Forward Signature", "Alt"); }
        using (var key = Account("00000003")) key.SetValue("Email", "fremd@example.com");
        using var folder = new TempFolder();
        TestData.Template(folder, "Signatures", "default");
        var destination = Path.Combine(folder.Path, "Signatures-Ziel");
        var anna = TestData.User("S-1-5-21-1-2-3-1001", "anna", "anna@example.com");
        var users = new[] { anna, TestData.User("S-1-5-21-1-2-3-1002", "bernd", "Bernd@example.com"), TestData.User("S-1-5-21-1-2-3-1003", "carl", "carl@example.com") };
        var settings = new AppSettings { UserUpdateRegistrySignature = true };

        var accounts = Service.ReadAccounts();
        // The signed-in user is not a shared mailbox, carl has no account, and bernd matches
        // although the case of his address differs.
        var mailboxes = SignatureApplication.SelectMailboxUsers(anna, users, accounts);
        var result = new SignatureDeployment(RtfDocumentRenderer.Render).DeployMailboxes(Path.Combine(folder.Path, "Signatures"), destination, anna, mailboxes, settings);
        var plan = OutlookSignaturePlanner.Create(accounts, result.Mailboxes, LocalOutlookSignatures.ReadCompleteNames(destination), settings.UserUpdateRegistrySignature);
        // The last signature name is passed as the default.
        Service.Apply(plan, result.SignatureNames[^1], settings.UserUpdateRegistrySignature);

        Assert.Equal(new[] { "bernd" }, mailboxes.Select(u => u.DisplayName));
        Assert.Equal(new[] { "anna", "anna (anna@example.com)", "bernd (bernd@example.com)" }, LocalOutlookSignatures.ReadCompleteNames(destination));
        // Each value keeps its registry kind: the binary account is written in binary, the string
        // account in string form. The old "Alt" is replaced.
        Assert.Equal(Binary("anna (anna@example.com)"), Account("00000001").GetValue("New Signature"));
        Assert.Equal(RegistryValueKind.Binary, Account("00000001").GetValueKind("Reply-Forward Signature"));
        Assert.Equal("bernd (bernd@example.com)", Value("00000002", "New Signature"));
        Assert.Equal(RegistryValueKind.String, Account("00000002").GetValueKind("Reply-Forward Signature"));
        Assert.Equal("bernd (bernd@example.com)", Account("00000002").GetValue("Reply-Forward Signature"));
        // An account without a matching user gets no signature, only a note.
        Assert.Null(Value("00000003", "New Signature"));
        Assert.Contains(plan.Messages, m => m.Contains("fremd@example.com") && m.Contains("keine Standardsignatur"));
    }

    [Fact]
    public void ApplyStopsWithNothingWrittenWhenAValueChangedSinceTheCheck()
    {
        using (var key = Account("00000001")) key.SetValue("Email", "anna@example.com");
        using (var key = Account("00000002")) key.SetValue("Email", "bernd@example.com");
        using (var key = user.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\MailSettings")) key.SetValue("NewSignature", "Global");
        var mailboxes = new[] { new MailboxSignatures("anna@example.com", new[] { "A" }), new MailboxSignatures("bernd@example.com", new[] { "B" }) };
        var plan = OutlookSignaturePlanner.Create(Service.ReadAccounts(), mailboxes, new[] { "A", "B" }, true);
        // A value changed after the plan was made causes Apply to refuse. Neither the accounts nor
        // the global MailSettings are written.
        using (var key = Account("00000002")) key.SetValue("New Signature", "von Hand");

        Assert.Contains("seit der Prüfung geändert", Assert.Throws<InvalidOperationException>(() => Service.Apply(plan, "A", true)).Message);

        Assert.Null(Value("00000001", "New Signature"));
        Assert.Equal("Global", user.OpenSubKey(@"Software\Microsoft\Office\16.0\Common\MailSettings")!.GetValue("NewSignature"));
    }

    [Fact]
    public void GlobalDefaultsAreSetWithoutAccountsAndRemovedForManagedOnesThatKeepTheirOwn()
    {
        const string mail = @"Software\Microsoft\Office\16.0\Outlook\Options\Mail";
        // With no accounts at all, the default goes to the global mail options.
        Service.Apply(new OutlookSignaturePlan(Array.Empty<OutlookSignatureAssignment>()), "anna", true);
        Assert.Equal("anna", user.OpenSubKey(mail)!.GetValue("ReplySignature"));

        using (var key = Account("00000001")) { key.SetValue("Email", "anna@example.com"); key.SetValue("New Signature", "Alt"); }
        // With updating off, the account keeps its own "Alt", and the global defaults are removed.
        var plan = OutlookSignaturePlanner.Create(Service.ReadAccounts(), new[] { new MailboxSignatures("anna@example.com", new[] { "anna" }) }, new[] { "anna" }, false);
        Service.Apply(plan, "anna", false);

        Assert.Equal("Alt", Value("00000001", "New Signature"));

        Assert.Null(user.OpenSubKey(mail)!.GetValue("ReplySignature"));
        Assert.Null(user.OpenSubKey(mail)!.GetValue("NewSignature"));
    }

    [Fact]
    public void MissingOutlookAndAmbiguousMailboxesStopTheRun()
    {
        // Without the CurVer key ReadAccounts stops.
        classes.DeleteSubKeyTree("Outlook.Application");
        Assert.Contains("Klassisches Outlook wurde nicht gefunden", Assert.Throws<InvalidOperationException>(() => Service.ReadAccounts()).Message);

        var anna = TestData.User("S-1", "anna", "anna@example.com");
        var accounts = new[] { new OutlookAccount("Outlook", "1", "SMTP:Team@example.com", "", "") };
        // Two users whose addresses differ only in case make the mailbox ambiguous.
        Assert.Throws<InvalidDataException>(() => SignatureApplication.SelectMailboxUsers(anna, new[] { anna, TestData.User("S-2", "team", "team@example.com"), TestData.User("S-3", "team2", "TEAM@example.com") }, accounts));
    }
}
