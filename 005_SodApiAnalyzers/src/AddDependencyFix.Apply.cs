using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace SodApi.Analyzers
{
    public sealed partial class AddDependencyFix
    {
        // SOD API's plugin guid, as the mods write it.
        const string SodApiGuid = "sodapi.core";

        static async Task<Document> Apply(Document doc, ClassDeclarationSyntax decl, CancellationToken ct)
        {
            var root = (await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false))!;
            // The first line ending in the file is reused, as InteropCastFix does; none gives CRLF.
            var nl = root.DescendantTrivia().FirstOrDefault(t => t.IsKind(SyntaxKind.EndOfLineTrivia));
            var eol = nl.IsKind(SyntaxKind.EndOfLineTrivia) ? nl : SyntaxFactory.CarriageReturnLineFeed;
            // The class's indentation is the whitespace right before its first token.
            var lead = decl.GetFirstToken().LeadingTrivia;
            var indent = lead.Count > 0 && lead.Last().IsKind(SyntaxKind.WhitespaceTrivia)
                ? SyntaxFactory.TriviaList(lead.Last()) : SyntaxFactory.TriviaList();
            var attribute = SyntaxFactory.AttributeList(SyntaxFactory.SingletonSeparatedList(
                SyntaxFactory.Attribute(SyntaxFactory.IdentifierName("BepInDependency"),
                    SyntaxFactory.AttributeArgumentList(SyntaxFactory.SingletonSeparatedList(
                        SyntaxFactory.AttributeArgument(SyntaxFactory.LiteralExpression(
                            SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(SodApiGuid))))))));
            var fixedDecl = decl;
            // A class with no attributes hands its leading trivia (comments, blank lines) to the new
            // list and keeps only the indentation.
            if (decl.AttributeLists.Count == 0)
            {
                attribute = attribute.WithLeadingTrivia(decl.GetLeadingTrivia());
                fixedDecl = decl.WithLeadingTrivia(indent);
            }
            else attribute = attribute.WithLeadingTrivia(indent);
            // Appended after the existing attribute lists, on a line of its own.
            fixedDecl = fixedDecl.AddAttributeLists(attribute.WithTrailingTrivia(eol));
            var newRoot = root.ReplaceNode(decl, fixedDecl);
            // The import check looks at the unmodified tree, where decl's ancestors still are.
            if (newRoot is CompilationUnitSyntax cu && !ImportsBepInEx(cu, decl))
                newRoot = AddUsing(cu, eol);
            return doc.WithSyntaxRoot(newRoot);
        }

        // `using BepInEx;` at file scope or in an enclosing namespace block, or code inside BepInEx.
        static bool ImportsBepInEx(CompilationUnitSyntax cu, SyntaxNode at) =>
            cu.Usings.Any(u => u.Name?.ToString() == "BepInEx" && u.Alias == null)
            || at.Ancestors().OfType<BaseNamespaceDeclarationSyntax>()
                .Any(n => n.Name.ToString() is var nm && (nm == "BepInEx" || nm.StartsWith("BepInEx.")
                          || n.Usings.Any(u => u.Name?.ToString() == "BepInEx" && u.Alias == null)));

        // Appended after the file-level usings; existing usings are not re-sorted.
        static CompilationUnitSyntax AddUsing(CompilationUnitSyntax cu, SyntaxTrivia eol) =>
            cu.AddUsings(SyntaxFactory.UsingDirective(SyntaxFactory.IdentifierName("BepInEx"))
                .NormalizeWhitespace().WithTrailingTrivia(eol));
    }
}
