using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers;

// The compile-time side of the check Hooks.Check makes before a detour: a target on an IL2CPP type
// with a ref/out parameter of a reference type (PatchOutcome.ByRefArgument), or an async stub
// (PatchOutcome.AsyncStubRefused). Two ways of naming a target are read:
//
//   - [HarmonyPatch(typeof(X), "M")] on a patch class or method (the type may come from the class); and
//   - Mod.Patch.Before/After(typeof(X), "M", ...), resolved the way Sod.Reflect.Method does.
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class UnsafePatchTargetAnalyzer : DiagnosticAnalyzer
{
    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(Rules.UnsafePatchTarget);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            var compilation = start.Compilation;
            var harmonyPatch = compilation.GetTypeByMetadataName("HarmonyLib.HarmonyPatch");
            var patcher = compilation.GetTypeByMetadataName("SodApi.ModPatcher");
            var il2cpp = compilation.GetTypeByMetadataName(Known.Il2CppObjectBase);
            var asyncMachine = compilation.GetTypeByMetadataName("System.Runtime.CompilerServices.AsyncStateMachineAttribute");

            if (harmonyPatch is not null)
            {
                start.RegisterSymbolAction(symbolContext =>
                {
                    var symbol = symbolContext.Symbol;
                    foreach (var data in symbol.GetAttributes())
                    {
                        if (!Known.Same(data.AttributeClass, harmonyPatch))
                        {
                            continue;
                        }

                        Read(data, out var type, out var name, out var types);
                        // A method-level [HarmonyPatch("M")] takes its type from the patch class.
                        if (type is null && symbol is IMethodSymbol && symbol.ContainingType is { } holder)
                        {
                            foreach (var outer in holder.GetAttributes())
                            {
                                if (type is null && Known.Same(outer.AttributeClass, harmonyPatch))
                                {
                                    Read(outer, out type, out _, out _);
                                }
                            }
                        }

                        if (type is null || name is null || data.ApplicationSyntaxReference is null)
                        {
                            continue;
                        }

                        // Like AccessTools.Method: the argument types pick the overload; without them
                        // the only method of that name, or else the parameterless one.
                        var target = Resolve(type, name, candidates => types is null
                            ? candidates.Count == 1 ? candidates[0] : candidates.FirstOrDefault(m => m.Parameters.Length == 0)
                            : candidates.FirstOrDefault(m => m.Parameters.Length == types.Count
                                && m.Parameters.Select(p => p.Type).Zip(types, Known.Same).All(same => same)));
                        Check(symbolContext.ReportDiagnostic, target, il2cpp, asyncMachine,
                            data.ApplicationSyntaxReference.GetSyntax(symbolContext.CancellationToken).GetLocation());
                    }
                }, SymbolKind.NamedType, SymbolKind.Method);
            }

            if (patcher is not null)
            {
                start.RegisterOperationAction(op =>
                {
                    var invocation = (IInvocationOperation)op.Operation;
                    // Only the (Type, string, ...) overloads name their target in the call.
                    if (!Known.Same(invocation.TargetMethod.ContainingType, patcher)
                        || invocation.TargetMethod.Name is not ("Before" or "After")
                        || invocation.Arguments.Length < 2
                        || Known.Unwrap(invocation.Arguments[0].Value) is not ITypeOfOperation { TypeOperand: INamedTypeSymbol type }
                        || invocation.Arguments[1].Value.ConstantValue is not { HasValue: true, Value: string name })
                    {
                        return;
                    }

                    var withParams = new List<string>();
                    foreach (var argument in invocation.Arguments)
                    {
                        if (argument.Parameter?.Name != "withParams")
                        {
                            continue;
                        }

                        // A name only known at run time leaves the overload unknown.
                        if (argument.Value is not IArrayCreationOperation { Initializer: { } init })
                        {
                            return;
                        }

                        foreach (var element in init.ElementValues)
                        {
                            if (element.ConstantValue is not { HasValue: true, Value: string param })
                            {
                                return;
                            }

                            withParams.Add(param);
                        }
                    }

                    // Sod.Reflect.Method: with names, the fewest-parameter overload having them all
                    // (ignoring case); without, the overload with the most parameters.
                    var target = Resolve(type, name, candidates => withParams.Count == 0
                        ? candidates.OrderByDescending(m => m.Parameters.Length).First()
                        : candidates.Where(m => withParams.All(w => m.Parameters.Any(p => string.Equals(p.Name, w, System.StringComparison.OrdinalIgnoreCase))))
                            .OrderBy(m => m.Parameters.Length).FirstOrDefault());
                    Check(op.ReportDiagnostic, target, il2cpp, asyncMachine, invocation.Syntax.GetLocation());
                }, OperationKind.Invocation);
            }
        });
    }

    // The target type, method name and argument types of one HarmonyPatch attribute. The last string
    // is the method name; types stays null when no Type[] is given.
    private static void Read(AttributeData data, out INamedTypeSymbol? type, out string? name, out List<ITypeSymbol?>? types)
    {
        type = null;
        name = null;
        types = null;
        foreach (var argument in data.ConstructorArguments)
        {
            if (argument.Kind == TypedConstantKind.Type)
            {
                type ??= argument.Value as INamedTypeSymbol;
            }
            else if (argument.Kind == TypedConstantKind.Primitive && argument.Value is string text)
            {
                name = text;
            }
            else if (argument.Kind == TypedConstantKind.Array && argument.Type is IArrayTypeSymbol { ElementType.Name: "Type" })
            {
                types = argument.Values.Select(v => v.Value as ITypeSymbol).ToList();
            }
        }
    }

    // Methods of that name declared on the type, or on the nearest base type that has any.
    private static IMethodSymbol? Resolve(INamedTypeSymbol type, string name, System.Func<List<IMethodSymbol>, IMethodSymbol?> pick)
    {
        for (var t = type; t is not null; t = t.BaseType)
        {
            var candidates = t.GetMembers(name).OfType<IMethodSymbol>().Where(m => m.MethodKind == MethodKind.Ordinary).ToList();
            if (candidates.Count > 0)
            {
                return pick(candidates);
            }
        }

        return null;
    }

    private static void Check(System.Action<Diagnostic> report, IMethodSymbol? target, INamedTypeSymbol? il2cpp,
        INamedTypeSymbol? asyncMachine, Location location)
    {
        if (target is null)
        {
            return;
        }

        string? why = null;
        // As at run time, the by-ref check applies to IL2CPP targets only and stops at the first
        // offending parameter; a by-ref to a value type (or an unconstrained generic) passes.
        if (Known.DerivesFrom(target.ContainingType, il2cpp))
        {
            why = target.Parameters.Where(p => p.RefKind != RefKind.None && p.Type.IsReferenceType)
                .Select(p => "parameter '" + p.Name + "' is ref/out " + p.Type.Name + ", and the trampoline would return default")
                .FirstOrDefault();
        }

        // A source method says async itself; a referenced one carries the state machine attribute.
        if (why is null && (target.IsAsync || target.GetAttributes().Any(a => Known.Same(a.AttributeClass, asyncMachine))))
        {
            why = "it is an async stub whose real body runs in its state machine";
        }

        if (why is not null)
        {
            report(Diagnostic.Create(Rules.UnsafePatchTarget, location, target.ContainingType.Name + "." + target.Name, why));
        }
    }
}
