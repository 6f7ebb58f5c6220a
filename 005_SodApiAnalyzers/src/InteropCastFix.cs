/*
 * Rewrites SOD0002 diagnostics into generic method calls on the value. Each diagnostic's "kind"
 * property picks which syntax to look for around its span: an `as` or `is` binary expression, a
 * cast, or a type pattern inside an is-pattern expression. Call builds `value.Method<T>()` and
 * parenthesises any operand that isn't primary. Replace swaps the old node for the new call and,
 * when asked, adds `using SodApi;` if that name isn't already in scope. Every offered fix except
 * .Cast asks for that using, and syntax that doesn't have the expected shape is skipped.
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
    // SOD0002: rewrite a raw cast, `as`, `is` or type pattern into the .As/.Cast/.Is calls, and add
    // the using to the file if it isn't there yet. A cast gets both .As and .Cast offered.
    [ExportCodeFixProvider(LanguageNames.CSharp, Name = "InteropCastFix")]
    [Shared]
    public sealed class InteropCastFix : CodeFixProvider
    {
        public override ImmutableArray<string> FixableDiagnosticIds => ImmutableArray.Create("SOD0002");
        public override FixAllProvider GetFixAllProvider() => WellKnownFixAllProviders.BatchFixer;

        public override async Task RegisterCodeFixesAsync(CodeFixContext context)
        {
            var root = await context.Document.GetSyntaxRootAsync(context.CancellationToken).ConfigureAwait(false);
            if (root == null) return;
            foreach (var d in context.Diagnostics)
            {
                // A diagnostic without a kind is skipped, and a kind that matches no case falls
                // through the switch and registers nothing.
                if (!d.Properties.TryGetValue("kind", out var kind)) continue;
                var node = root.FindNode(d.Location.SourceSpan);
                switch (kind)
                {
                    case "as":
                    case "is":
                    {
                        // The predicate ties the node kind to the diagnostic kind, so an `as`
                        // diagnostic nested inside an `is` expression finds its own `as`
                        // expression rather than the outer one.
                        var e = node.FirstAncestorOrSelf<BinaryExpressionSyntax>(b =>
                            kind == "as" ? b.IsKind(SyntaxKind.AsExpression) : b.IsKind(SyntaxKind.IsExpression));
                        // Only a type on the right can become a type argument, and `continue` here
                        // continues the foreach loop, not the switch.
                        if (e == null || e.Right is not TypeSyntax t) continue;
                        Register(context, d, e, e.Left, kind == "as" ? "As" : "Is", t, true);
                        break;
                    }
                    case "cast":
                    {
                        var whole = node.FirstAncestorOrSelf<CastExpressionSyntax>();
                        if (whole == null) continue;
                        // Both actions replace the whole cast under different equivalence keys, so
                        // the user can pick either one, and only the .As action asks for the
                        // using.
                        Register(context, d, whole, whole.Expression, "As", whole.Type, true);
                        Register(context, d, whole, whole.Expression, "Cast", whole.Type, false);
                        break;
                    }
                    case "pattern":
                    {
                        var isPattern = node.FirstAncestorOrSelf<IsPatternExpressionSyntax>();
                        var type = PatternType(node);
                        // Directly rejects a diagnosed pattern that is only part of the whole
                        // pattern, such as one side of `and`/`or` or a property subpattern.
                        if (isPattern == null || type == null || !Directly(isPattern.Pattern, node)) continue;
                        // Only the operand is replaced and the pattern is kept, so `obj is Foo f`
                        // becomes `obj.As<Foo>() is Foo f`.
                        context.RegisterCodeFix(CodeAction.Create(
                            $"Use .As<{type}>() before the pattern",
                            ct => Replace(context.Document, isPattern.Expression,
                                Call(isPattern.Expression, "As", type).WithTriviaFrom(isPattern.Expression), true, ct),
                            equivalenceKey: $"SOD0002.pattern"), d);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// needsSodApi is passed through unchanged, so Replace decides from it whether to check for
        /// the using.
        /// </summary>
        static void Register(CodeFixContext context, Diagnostic d, ExpressionSyntax whole, ExpressionSyntax value,
            string method, TypeSyntax type, bool needsSodApi)
        {
            context.RegisterCodeFix(CodeAction.Create(
                $"Use .{method}<{type}>()",
                ct => Replace(context.Document, whole,
                    Call(value, method, type).WithTriviaFrom(whole), needsSodApi, ct),
                equivalenceKey: $"SOD0002.{method}"), d);
        }

        // value.Method<T>(), parenthesised when it isn't already a primary expression
        static InvocationExpressionSyntax Call(ExpressionSyntax value, string method, TypeSyntax type)
        {
            // Trivia is stripped here and restored by the caller's WithTriviaFrom on the replaced
            // node, so spacing and comments around the original expression stay where they were.
            var e = value.WithoutTrivia();
            // For the cast `(Foo)await t`, the operand is an await expression, which is not in the
            // primary list, so the result is `(await t).As<Foo>()`.
            if (NeedsParentheses(e)) e = SyntaxFactory.ParenthesizedExpression(e);
            var g = SyntaxFactory.GenericName(SyntaxFactory.Identifier(method),
                SyntaxFactory.TypeArgumentList(SyntaxFactory.SingletonSeparatedList(type.WithoutTrivia())));
            return SyntaxFactory.InvocationExpression(
                SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, e, g));
        }

        // without tracking the precedence of every node type, anything that isn't
        // clearly a primary expression gets the parentheses
        static bool NeedsParentheses(ExpressionSyntax e) => e is not
            (IdentifierNameSyntax or GenericNameSyntax or MemberAccessExpressionSyntax
             or InvocationExpressionSyntax or ElementAccessExpressionSyntax
             or ParenthesizedExpressionSyntax or ThisExpressionSyntax or BaseExpressionSyntax);

        // the type a pattern names, whether spelled as a declaration, a type pattern or the
        // recursive form
        static TypeSyntax PatternType(SyntaxNode node) => node switch
        {
            DeclarationPatternSyntax d => d.Type,
            TypePatternSyntax         t => t.Type,
            RecursivePatternSyntax    r => r.Type,
            _ => null,
        };

        // whether node is the whole pattern, looking through `not` and then parentheses
        static bool Directly(PatternSyntax top, SyntaxNode node)
        {
            // For `not (Foo f)`, this loop steps past `not` and the next one removes the
            // parentheses. A parenthesised `not`, as in `(not Foo)`, is not unwrapped, because the
            // two loops run in this order.
            while (top is UnaryPatternSyntax { Pattern: var p })
                top = p;
            while (top is ParenthesizedPatternSyntax { Pattern: var p })
                top = p;
            // This is reference equality on syntax nodes, so the diagnosed node must be that exact
            // pattern instance.
            return top == node;
        }

        static async Task<Document> Replace(Document doc, SyntaxNode old, SyntaxNode replacement,
            bool needsSodApi, CancellationToken ct)
        {
            // The root is fetched again for the document given to the action, and `old` has to
            // belong to that same tree for ReplaceNode to find it.
            var root = (await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false)).ReplaceNode(old, replacement);
            // ImportsSodApi walks `old`'s ancestors, which still reach its original namespace
            // declarations. A root that is not a compilation unit gets no using.
            if (needsSodApi && root is CompilationUnitSyntax cu && !ImportsSodApi(cu, old))
                root = AddUsing(cu);
            return doc.WithSyntaxRoot(root);
        }

        // `using SodApi;` at file scope or in any enclosing namespace block, or code already inside
        // SodApi. Explicit aliases don't count - they bind a different name.
        static bool ImportsSodApi(CompilationUnitSyntax cu, SyntaxNode at) =>
            cu.Usings.Any(u => u.Name.ToString() == "SodApi" && u.Alias == null)
            || at.Ancestors().OfType<BaseNamespaceDeclarationSyntax>()
                .Any(n => n.Name.ToString() is var nm && (nm == "SodApi" || nm.StartsWith("SodApi.")
                          || n.Usings.Any(u => u.Name.ToString() == "SodApi" && u.Alias == null)));

        static CompilationUnitSyntax AddUsing(CompilationUnitSyntax cu)
        {
            // The first end-of-line trivia in the file is reused so the new using matches the
            // file's line endings, and a file with none falls back to CRLF.
            var nl = cu.DescendantTrivia().FirstOrDefault(t => t.IsKind(SyntaxKind.EndOfLineTrivia));
            var trivia = nl.IsKind(SyntaxKind.EndOfLineTrivia) ? nl : SyntaxFactory.CarriageReturnLineFeed;
            var u = SyntaxFactory.UsingDirective(SyntaxFactory.IdentifierName("SodApi"))
                .NormalizeWhitespace().WithTrailingTrivia(trivia);
            // AddUsings appends after the file-scope usings, at compilation-unit level, even when
            // the edited code sits inside a namespace block.
            return cu.AddUsings(u);
        }
    }
}
