/*
 * Turns a raw Outlook address value into a lowercase SMTP address, dropping any "SMTP:" prefix, or
 * returns "" otherwise.
 */
using System.Net.Mail;
namespace EasySignature.Core;
public static class OutlookEmail
{
    public static string Normalize(string? value)
    {
        string n = value?.Trim().TrimEnd('\0') ?? "";
        if (n.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase)) n = n[5..];
        return MailAddress.TryCreate(n, out var a) && a.Address.Contains('@') ? a.Address.ToLowerInvariant() : "";
    }
}
