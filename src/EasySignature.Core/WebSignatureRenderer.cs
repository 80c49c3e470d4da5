/*
 * Turns a user's signature templates into Outlook web signatures. ForUser loads settings, resolves
 * the templates, fills each template's .htm and .txt files through SignatureRenderer and passes
 * the results to Render. Render parses the HTML, drops disallowed elements, attributes and CSS,
 * and gathers style blocks and inline styles into one stylesheet keyed to a per-signature scope
 * class. It points images at cid references, returns their data alongside, and rejects output over
 * the HTML length or image limits. The private helpers clean declarations, test selectors against
 * the body, rewrite root selectors onto the scope class and strip comments.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using AngleSharp.Css.Parser;
using AngleSharp.Css.Dom;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;

namespace EasySignature.Core;

/// <summary>
/// FileName is the name the rendered HTML refers to as "cid:" + FileName.
/// </summary>
public sealed record InlineSignatureImage(string FileName, string ContentType, string Base64);

public sealed record WebSignature(string Id, string Name, string Html, string Text, IReadOnlyList<InlineSignatureImage> Images);

public sealed record WebSignatureResponse(string EmailAddress, string DefaultId, IReadOnlyList<WebSignature> Signatures);

public static partial class WebSignatureRenderer
{
    /// <summary>
    /// Checked against the whole rendered string, including the generated style block.
    /// </summary>
    public const int MaximumHtmlCharacters = 30_000;
    /// <summary>
    /// Sum of the byte lengths of distinct images, counted once per file name.
    /// </summary>
    public const int MaximumTotalImageBytes = 20 * 1024 * 1024;

    public static WebSignatureResponse ForUser(string applicationDirectory, UserSignatureData user)
    {
        var settings = new SettingsRepository(applicationDirectory).Load();
        var signatures = TemplateResolver.Resolve(Path.Combine(applicationDirectory, "Signatures"), user, settings.DefaultSignatureName)
            .Select(template =>
            {
                var html = SafePaths.Child(template.DirectoryPath, template.SourceName + ".htm");
                var text = SafePaths.Child(template.DirectoryPath, template.SourceName + ".txt");
                SafePaths.RejectLink(html); SafePaths.RejectLink(text);
                // The id is the template directory's own folder name, and the display name is
                // DestinationName.
                return Render(Path.GetFileName(template.DirectoryPath), template.DestinationName,
                    SignatureRenderer.Html(TemplateText.Read(html), user, template.SourceName, template.SourceName),
                    SignatureRenderer.Text(TemplateText.Read(text), user), template.DirectoryPath);
            }).ToArray();
        // The last resolved template becomes the default. An empty result makes signatures[^1]
        // throw.
        return new(OutlookEmail.Normalize(user.EmailAddress), signatures[^1].Id, signatures);
    }

    public static WebSignature Render(string id, string name, string html, string text, string templateDirectory)
    {
        var document = new HtmlParser().ParseDocument(html);
        var body = document.Body ?? throw new InvalidDataException("Die HTML-Vorlage enthält keinen Nachrichteninhalt.");
        // Classes on the html element are copied to body, because only body content is emitted.
        foreach (var className in document.DocumentElement.ClassList) body.ClassList.Add(className);
        // Deterministic scope class: "es-" plus the first 16 hex characters of SHA-256 over id,
        // NUL and html. The same template always yields the same class.
        var scope = "es-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id + "\0" + html))).Substring(0, 16);
        var css = new StringBuilder();
        var parser = new CssParser();
        // Style blocks are read here, before the removal pass below deletes them from the body.
        foreach (var block in document.QuerySelectorAll("style"))
            foreach (var rule in parser.ParseStyleSheet(block.TextContent).Rules.OfType<ICssStyleRule>())
            {
                // Keeps only comma-separated selectors that match body, the html element or some
                // descendant, so rules for absent markup are dropped.
                var supported = rule.SelectorText.Split(',').Select(s => s.Trim()).Where(s => Matches(body, s)).ToArray();
                var declarations = CleanDeclarations(rule.Style);
                // A rule is emitted only when at least one selector and one cleaned declaration
                // survive.
                if (supported.Length > 0 && declarations.Length > 0)
                    css.AppendJoin(',', supported.Select(s => ScopedSelector(s, scope))).Append('{').Append(declarations).Append('}');
            }
        foreach (var element in body.QuerySelectorAll("script,style,meta,link,base,iframe,object,embed,xml,form,svg,math").ToArray())
            element.Remove();
        RemoveComments(body);
        var images = new Dictionary<string, SignatureImage>(StringComparer.Ordinal);
        long totalImageBytes = 0;
        var inlineStyleClasses = new Dictionary<string, string>(StringComparer.Ordinal);
        // Body and all descendants are snapshotted, so removals inside the loop don't disturb
        // iteration.
        foreach (var element in new[] { body }.Concat(body.QuerySelectorAll("*")).ToArray())
        {
            // Prefixed tags such as Office "o:p" elements are removed outright.
            if (element.TagName.Contains(':', StringComparison.Ordinal)) { element.Remove(); continue; }
            foreach (var attribute in element.Attributes.ToArray())
            {
                if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) || attribute.Name.Contains(':', StringComparison.Ordinal) ||
                    attribute.Name is "srcset" or "background") element.RemoveAttribute(attribute.Name);
            }
            // Keeps fragment links and absolute http, https, mailto and tel URLs. Relative hrefs
            // fail the absolute TryCreate and are removed.
            if (element.LocalName == "a" && element.GetAttribute("href") is { } href && !href.StartsWith('#') &&
                (!Uri.TryCreate(href, UriKind.Absolute, out var link) || link.Scheme is not ("https" or "http" or "mailto" or "tel")))
                element.RemoveAttribute("href");
            if (element.GetAttribute("style") is { } inlineStyle)
            {
                // The attribute is wrapped in a dummy ".x{…}" rule so the CSS parser yields a
                // declaration list.
                var inline = parser.ParseStyleSheet(".x{" + inlineStyle + "}").Rules.OfType<ICssStyleRule>().FirstOrDefault();
                var declarations = inline == null ? "" : CleanDeclarations(inline.Style);
                element.RemoveAttribute("style");
                if (declarations.Length > 0)
                {
                    // Identical cleaned declarations share one class, numbered by count: the first
                    // is es-inline-0, the next distinct one es-inline-1.
                    if (!inlineStyleClasses.TryGetValue(declarations, out var cssClass))
                    {
                        cssClass = "es-inline-" + inlineStyleClasses.Count;
                        inlineStyleClasses.Add(declarations, cssClass);
                        // Emits ".scope.cls,.scope .cls" so the rule applies whether the class
                        // sits on the body div itself or on a descendant.
                        css.Append('.').Append(scope).Append('.').Append(cssClass).Append(",.")
                           .Append(scope).Append(" .").Append(cssClass).Append('{').Append(declarations).Append('}');
                    }
                    element.ClassList.Add(cssClass);
                }
            }
            if (element.LocalName != "img") continue;
            var image = SignatureImages.ReadReference(element.GetAttribute("src") ?? "", templateDirectory);
            // TryAdd keeps the first image per file name, so repeated references add bytes only
            // once.
            if (images.TryAdd(image.FileName, image)) totalImageBytes += image.Bytes.Length;
            // Checked after each image: a 33rd distinct image or exceeding 20 MiB throws.
            if (images.Count > 32 || totalImageBytes > MaximumTotalImageBytes)
                throw new InvalidDataException("Eine Web-Signatur darf höchstens 32 unterschiedliche Bilder mit zusammen 20 MB enthalten.");
            element.SetAttribute("src", "cid:" + image.FileName);
        }
        body.ClassList.Add(scope);
        // Escaping "</" keeps style content from closing the style element early.
        var styles = css.ToString().Replace("</", "<\\/", StringComparison.Ordinal);
        // lang and dir come from body, falling back to the html element, and are HTML-encoded.
        var attributes = string.Concat(new[] { "lang", "dir" }.Select(attribute =>
            (body.GetAttribute(attribute) ?? document.DocumentElement.GetAttribute(attribute)) is { } value
                ? " " + attribute + "=\"" + System.Net.WebUtility.HtmlEncode(value) + "\"" : ""));
        var rendered = (styles.Length == 0 ? "" : "<style>" + styles + "</style>") +
            "<div class=\"" + System.Net.WebUtility.HtmlEncode(body.ClassName) + "\"" + attributes + ">" + body.InnerHtml + "</div>";
        if (rendered.Length > MaximumHtmlCharacters)
            throw new InvalidDataException($"Die aufbereitete Web-Signatur „{name}“ hat {rendered.Length:N0} Zeichen. Outlook erlaubt höchstens 30.000; bitte die Vorlage kürzen.");
        return new(id, name, rendered, text, images.Values.Select(i => new InlineSignatureImage(i.FileName, i.ContentType, i.Base64)).ToArray());
    }

    /// <summary>
    /// Flags values containing url(, expression( or javascript:, whitespace allowed before "(" or
    /// ":".
    /// </summary>
    [GeneratedRegex("(?:url|expression)\\s*\\(|javascript\\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnsafeCss();
    /// <summary>
    /// Matches a leading "body", "html body", "html" or ":root" selector part.
    /// </summary>
    [GeneratedRegex(@"^(?:html\s+)?body\b|^html\b|^:root\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RootSelector();

    /// <summary>
    /// Drops mso- properties, behavior, -moz-binding and flagged values, then serialises the rest
    /// as "name:value[!important];".
    /// </summary>
    private static string CleanDeclarations(ICssStyleDeclaration style) => string.Concat(style
        .Where(property => !property.Name.StartsWith("mso-", StringComparison.OrdinalIgnoreCase) &&
            property.Name is not ("behavior" or "-moz-binding") && !UnsafeCss().IsMatch(property.Value))
        .Select(property => property.Name + ":" + property.Value + (property.IsImportant ? "!important" : "") + ";"));

    private static bool Matches(IElement body, string selector)
    {
        try
        {
            // Eine Signatur hat keine Verlaufsinformation. Zustandsselektoren für Links
            // sind optional: blaue neben violetten Links bleiben anwendbar.
            var normalized = selector.Replace(":visited", "", StringComparison.OrdinalIgnoreCase).Replace(":link", "", StringComparison.OrdinalIgnoreCase);
            // Invalid selectors raise DomException and count as non-matching, so their rule is
            // dropped.
            return body.Matches(normalized) || body.Owner?.DocumentElement?.Matches(normalized) == true ||
                body.QuerySelector(normalized) != null;
        }
        catch (DomException) { return false; }
    }

    private static string ScopedSelector(string selector, string scope)
    {
        // Example: "body.sig" leaves ".sig" and becomes ".es-….sig"; "body p" leaves "p" and
        // becomes ".es-… p"; a non-root "p a" becomes ".es-… p a".
        var rest = RootSelector().Replace(selector, "").TrimStart();
        bool root = RootSelector().IsMatch(selector);
        return "." + scope + (root && (rest.Length == 0 || rest[0] is '#' or '.' or ':') ? "" : " ") + rest;
    }

    private static void RemoveComments(INode node)
    {
        // Depth-first removal; the child list is snapshotted before nodes are removed.
        foreach (var child in node.ChildNodes.ToArray())
        {
            if (child.NodeType == NodeType.Comment) node.RemoveChild(child);
            else RemoveComments(child);
        }
    }
}
