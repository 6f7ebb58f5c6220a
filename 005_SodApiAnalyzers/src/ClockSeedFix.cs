/*
 * Handles SOD0007 diagnostics whose "kind" property is "ctor" by offering to empty the argument
 * list of the enclosing object creation, so a call like `new Random(seed)` becomes `new Random()`.
 * Diagnostics with another kind or no kind get no fix, and so do creations without exactly one
 * argument. The edited tree is built from the root fetched here at registration time, and each fix
 * is registered against its own diagnostic.
 */
using System;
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
    // SOD0007: drop the clock-based seed argument so the generator seeds itself.
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = "ClockSeedFix")]
    [Shared]
    public sealed class ClockSeedFix : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create("SOD0007");
        public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;
            foreach (var d in context.Diagnostics)
            {
                if (!d.Properties.TryGetValue("kind", out var kind) || kind != "ctor") continue;
                // BaseObjectCreationExpressionSyntax covers both `new T(x)` and the target-typed
                // `new(x)`, so both forms are matched.
                var creation = root.FindNode(d.Location.SourceSpan).AncestorsAndSelf()
                    .OfType<BaseObjectCreationExpressionSyntax>().FirstOrDefault();
                // Requiring exactly one argument limits the fix to the single-seed form, and
                // `continue` moves on to the next diagnostic.
                if (creation?.ArgumentList is not { } args || args.Arguments.Count != 1) continue;
                // The shared "SOD0007.entropy" key lets fix-all group these actions across
                // diagnostics.
                context.RegisterCodeFix(CodeAction.Create(
                    "Seed from the OS instead of the clock",
                    _ => Task.FromResult(context.Document.WithSyntaxRoot(
                        root.ReplaceNode(args, args.WithArguments(SyntaxFactory.SeparatedList<ArgumentSyntax>())))),
                    equivalenceKey: "SOD0007.entropy"), d);
            }
        }
    }
}
