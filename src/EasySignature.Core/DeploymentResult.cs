/*
 * Immutable deployment outcome: signature names written, plus per-mailbox name lists and messages,
 * both defaulting to empty.
 */
namespace EasySignature.Core;

public sealed record DeploymentResult(IReadOnlyList<string> SignatureNames)
{
    public IReadOnlyList<MailboxSignatures> Mailboxes { get; init; } = [];
    public IReadOnlyList<string> Messages { get; init; } = [];
}
