namespace EasySignature.Core;
/// <summary>Identifies one mail profile/account pair with typed fields instead of shallow tuples.</summary>
public sealed record OutlookAccount(string ProfileName, string KeyName, string EmailAddress,
    string NewSignature, string ReplySignature);

/// <summary>Signature names available for one normalized SMTP mailbox address.</summary>
public sealed record MailboxSignatures(string EmailAddress, IReadOnlyList<string> SignatureNames);

/// <summary>The COM-free result of applying policy to one Outlook account.</summary>
public sealed record OutlookSignatureAssignment(OutlookAccount Account, string? NewSignature,
    string? ReplySignature, bool WriteNew, bool WriteReply, bool IsManaged, IReadOnlyList<string> Messages);

/// <summary>A deterministic write plan, keeping planning and COM interop in different layers.</summary>
public sealed record OutlookSignaturePlan(IReadOnlyList<OutlookSignatureAssignment> Accounts)
{
    /// <summary>
    /// Defaults to empty so a plan built without this initializer still exposes a list instead of
    /// null.
    /// </summary>
    public IReadOnlyList<string> AvailableSignatures { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Prefixes each account message with profile and address. It is evaluated lazily, so
    /// enumerating it twice formats the messages again.
    /// </summary>
    public IEnumerable<string> Messages => Accounts.SelectMany(a => a.Messages.Select(m => $"{a.Account.ProfileName} / {a.Account.EmailAddress}: {m}"));
}
