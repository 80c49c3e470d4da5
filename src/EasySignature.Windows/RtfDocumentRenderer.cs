/*
 * Fills an RTF template for one user by loading it into a WinForms RichTextBox, removing
 * conditional spans and replacing placeholders, then returns the edited RTF. The control is used
 * on an STA thread: Render runs directly when the caller is already STA and otherwise starts a new
 * STA thread and waits for it.
 */
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using EasySignature.Core;

namespace EasySignature.Windows;

public static partial class RtfDocumentRenderer
{
    public static string Render(string content, UserSignatureData user)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return RenderOnSta(content, user);
        }

        string? result = null;
        Exception? failure = null;
        Thread thread = new(() =>
        {
            try { result = RenderOnSta(content, user); }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            // The failure from the worker thread is rethrown with its original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return result!;
    }

    private static string RenderOnSta(string content, UserSignatureData user)
    {
        using RichTextBox rtb = new() { Rtf = content };
        // Removals are applied in reverse of the returned order, so when they come in ascending
        // position, removing a later span does not shift earlier ones.
        foreach (TemplateRemoval removal in TemplateConditions.GetRemovals(rtb.Text, user).Reverse())
        {
            rtb.Select(removal.Start, removal.Length);
            rtb.SelectedText = "";
        }

        // Placeholders are uppercase letters in braces, such as {NAME}. They are replaced from
        // last to first, and one whose rendered text is unchanged is left untouched.
        foreach (Match match in Placeholder().Matches(rtb.Text).Cast<Match>().Reverse())
        {
            string value = SignatureRenderer.Text(match.Value, user);
            if (value != match.Value)
            {
                rtb.Select(match.Index, match.Length);
                rtb.SelectedText = value;
            }
        }
        return rtb.Rtf;
    }

    [GeneratedRegex(@"\{[A-Z]+\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();
}
