/*
 * Names the three template formats: RTF, HTML and plain text.
 */
namespace EasySignature.Core;

public enum TemplateFormat { Rtf, Html, Text }
