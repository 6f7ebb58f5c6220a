/*
 * Offers one code fix per SOD0001 request: it finds the class declaration that encloses the start
 * of the diagnostic's span and registers a single action titled for the missing attribute, which
 * passes the document, that class and the cancellation token to Apply when invoked.
 */
using System.Collections.Immutable;
using System.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace SodApi.Analyzers
{
    // SOD0001: add the missing [BepInDependency(SodApiInfo.Guid)] to the plugin class.
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = "AddDependencyFix")]
    [Shared]
    public sealed partial class AddDependencyFix : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create("SOD0001");
        /// <summary>
        /// The batch fixer can apply every SOD0001 fix in one pass because each action shares one
        /// equivalence key.
        /// </summary>
        public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;
            // The innermost class around the diagnostic's first token is taken, and a diagnostic
            // outside any class gets no fix.
            var decl = root.FindToken(context.Span.Start).Parent
                ?.AncestorsAndSelf().OfType<ClassDeclarationSyntax>().FirstOrDefault();
            if (decl == null) return;
            context.RegisterCodeFix(
                CodeAction.Create(
                    "Add [BepInDependency(SodApiInfo.Guid)]",
                    ct => Apply(context.Document, decl, ct),
                    equivalenceKey: "AddDependencyFix"),
                context.Diagnostics);
        }
    }
}
