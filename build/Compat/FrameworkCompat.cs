using System.Net.Mail;
using System.Text;

namespace EasySignature.Core;

/// <summary>
/// Members of newer .NET versions that the code calls and that neither net48 nor the Polyfill
/// package offers. As extension members, the calling lines stay as written.
/// </summary>
internal static class FrameworkCompat
{
    extension(MailAddress)
    {
        /// <summary>Like the constructor, but reports a malformed address as false instead of throwing.</summary>
        public static bool TryCreate(string? address, out MailAddress result)
        {
            result = null!;
            if (string.IsNullOrEmpty(address)) return false;
            try { result = new MailAddress(address); return true; }
            catch (FormatException) { return false; }
        }
    }

    extension(string text)
    {
        /// <summary>Replaces every occurrence of oldValue, found with the given comparison, from left to right.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("Der zu ersetzende Text darf nicht leer sein.", nameof(oldValue));
            var index = text.IndexOf(oldValue, comparisonType);
            if (index < 0) return text;
            var result = new StringBuilder(text.Length);
            var start = 0;
            for (; index >= 0; index = text.IndexOf(oldValue, start, comparisonType))
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
