using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace EasySignature.Build;

/// <summary>
/// net48 kennt weder GeneratedRegexAttribute noch den Generator des SDK. Dieser Generator liefert das
/// Attribut und gibt jeder Methode <c>static partial Regex X()</c> einen Rumpf, der Muster und Optionen
/// aus ihrem Attribut liest und die Regex einmal erzeugt.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class RegexGenerator : IIncrementalGenerator
{
    private const string AttributeName = "System.Text.RegularExpressions.GeneratedRegexAttribute";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // The attribute is added as post-initialization source, so user code can apply it and
        // ForAttributeWithMetadataName can find it in the same compilation.
        context.RegisterPostInitializationOutput(output => output.AddSource("GeneratedRegexAttribute.g.cs", """
            namespace System.Text.RegularExpressions
            {
                [global::System.AttributeUsage(global::System.AttributeTargets.Method | global::System.AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
                internal sealed class GeneratedRegexAttribute : global::System.Attribute
                {
                    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }
                    public GeneratedRegexAttribute(string pattern, RegexOptions options) { Pattern = pattern; Options = options; }
                    public string Pattern { get; }
                    public RegexOptions Options { get; }
                }
            }
            """));

        // Only methods get a body, although AttributeUsage also allows properties. Attributes[0]
        // is enough because AllowMultiple is false.
        var methods = context.SyntaxProvider.ForAttributeWithMetadataName(AttributeName,
            static (node, _) => node is MethodDeclarationSyntax,
            static (attributeContext, _) => Emit((IMethodSymbol)attributeContext.TargetSymbol, attributeContext.Attributes[0]));
        // The sources are collected so that each gets its own numbered hint name. AddSource
        // rejects a hint name that is used twice.
        context.RegisterSourceOutput(methods.Collect(), static (output, sources) =>
        {
            var index = 0;
            foreach (var source in sources) output.AddSource($"GeneratedRegex{index++}.g.cs", source);
        });
    }

    private static string Emit(IMethodSymbol method, AttributeData attribute)
    {
        var arguments = attribute.ConstructorArguments;
        var pattern = (string?)arguments[0].Value ?? "";
        // An enum constructor argument arrives as its underlying int. Without a second argument
        // the options are 0, that is RegexOptions.None.
        var options = arguments.Length > 1 && arguments[1].Value is int value ? value : 0;
        var types = ImmutableArray.CreateBuilder<INamedTypeSymbol>();
        // Insert(0) puts the outermost type first, so nested types are opened from Outer to Inner.
        for (var type = method.ContainingType; type is not null; type = type.ContainingType) types.Insert(0, type);

        var code = new StringBuilder("#nullable enable\n");
        if (!method.ContainingNamespace.IsGlobalNamespace)
            code.Append("namespace ").Append(method.ContainingNamespace.ToDisplayString()).Append(" {\n");
        foreach (var type in types)
            code.Append("partial ").Append(type.IsRecord ? "record " : "").Append(type.TypeKind == TypeKind.Struct ? "struct " : "class ").Append(type.Name).Append(" {\n");
        // For example, a method Email gets the field __EmailRegex.
        var field = "__" + method.Name + "Regex";
        // ??= builds the Regex on the first call and reuses it after that. Two first calls at the
        // same time may each build one, and the last assignment stays.
        code.Append("private static global::System.Text.RegularExpressions.Regex? ").Append(field).Append(";\n")
            .Append(SyntaxFacts.GetText(method.DeclaredAccessibility)).Append(method.IsStatic ? " static" : "")
            .Append(" partial global::System.Text.RegularExpressions.Regex ").Append(method.Name).Append("() => ")
            .Append(field).Append(" ??= new global::System.Text.RegularExpressions.Regex(")
            .Append(SymbolDisplay.FormatLiteral(pattern, quote: true))
            .Append(", (global::System.Text.RegularExpressions.RegexOptions)").Append(options).Append(");\n");
        // Closes every type that was opened, then the namespace if one was opened.
        code.Append('}', types.Count);
        if (!method.ContainingNamespace.IsGlobalNamespace) code.Append('}');
        return code.Append('\n').ToString();
    }
}
