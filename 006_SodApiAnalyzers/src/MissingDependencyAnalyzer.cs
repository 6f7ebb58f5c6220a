/*
 * Reports BepInEx plugin classes that use SodApi without a BepInDependency on its GUID. At
 * compilation start it resolves the BepInEx and SodApi types, and registers per-type actions only
 * when they are present. Each concrete class that carries BepInPlugin but lacks the dependency is
 * handled in one of two ways. If it derives SodPlugin, it is reported at symbol end. Otherwise its
 * operations are scanned for a Sod.Register call, and a per-type flag carries the result to the
 * symbol-end action that reports it.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers;

// A plugin with no declared dependency on sodapi.core still builds, and the failure is BepInEx
// loading it before SodApi exists. Two shapes are reported:
//
//   - it derives SodPlugin; or
//   - it is a plain BepInPlugin and calls Sod.Register() directly.
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class MissingDependencyAnalyzer : DiagnosticAnalyzer
{
    public override System.Collections.Immutable.ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
        => System.Collections.Immutable.ImmutableArray.Create(Rules.MissingDependency);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();

        context.RegisterCompilationStartAction(start =>
        {
            var compilation = start.Compilation;
            var plugin = compilation.GetTypeByMetadataName("BepInEx.BepInPlugin");
            var dependency = compilation.GetTypeByMetadataName("BepInEx.BepInDependency");
            var sodPlugin = compilation.GetTypeByMetadataName("SodApi.SodPlugin");
            var sod = compilation.GetTypeByMetadataName("SodApi.Sod");
            // Both BepInEx attribute types must resolve, plus at least one of the two SodApi
            // types; otherwise nothing is registered for this compilation.
            if (plugin is not null && dependency is not null && (sodPlugin is not null || sod is not null))
            {
                start.RegisterSymbolStartAction(symbolStart =>
                {
                    var type = (INamedTypeSymbol)symbolStart.Symbol;
                    if (type.TypeKind != TypeKind.Class || type.IsAbstract || !Has(type, plugin) || DependsOnSodApi(type, dependency))
                    {
                        return;
                    }

                    // Starting from the base type means SodPlugin itself is never reported. When
                    // sodPlugin is null, DerivesFrom returns false and the type falls through to
                    // the Register search.
                    if (Known.DerivesFrom(type.BaseType, sodPlugin))
                    {
                        symbolStart.RegisterSymbolEndAction(end => Report(end.ReportDiagnostic, type));
                        return;
                    }

                    // Without Sod in scope there is no Register call to find.
                    if (sod is null)
                    {
                        return;
                    }

                    // Operation actions for one type may run concurrently, so the flag is written
                    // with Interlocked and read with Volatile; it only ever goes from 0 to 1.
                    var registers = 0;
                    symbolStart.RegisterOperationAction(op =>
                    {
                        var invocation = (IInvocationOperation)op.Operation;
                        // Any overload named Register on Sod counts.
                        if (invocation.TargetMethod.Name == "Register" && Known.Same(invocation.TargetMethod.ContainingType, sod))
                        {
                            Interlocked.Exchange(ref registers, 1);
                        }
                    }, OperationKind.Invocation);
                    symbolStart.RegisterSymbolEndAction(end =>
                    {
                        if (Volatile.Read(ref registers) != 0)
                        {
                            Report(end.ReportDiagnostic, type);
                        }
                    });
                }, SymbolKind.NamedType);
            }
        });
    }

    private static void Report(System.Action<Diagnostic> report, INamedTypeSymbol type)
    {
        // A type whose first location is not in source, such as one from metadata, produces no
        // diagnostic.
        if (type.Locations.Length == 0 || !type.Locations[0].IsInSource)
        {
            return;
        }

        report(Diagnostic.Create(Rules.MissingDependency, type.Locations[0], type.Name));
    }

    private static bool Has(INamedTypeSymbol type, INamedTypeSymbol attribute)
    {
        foreach (var data in type.GetAttributes())
        {
            // Only an exact attribute class match counts; an attribute class derived from
            // BepInPlugin would not.
            if (Known.Same(data.AttributeClass, attribute))
            {
                return true;
            }
        }

        return false;
    }

    private static bool DependsOnSodApi(INamedTypeSymbol type, INamedTypeSymbol dependency)
    {
        foreach (var data in type.GetAttributes())
        {
            // The GUID compares case-insensitively, so "SodApi.Core" also satisfies it. A
            // dependency with no constructor arguments or with a non-string first argument does
            // not.
            if (Known.Same(data.AttributeClass, dependency)
                && data.ConstructorArguments.Length > 0
                && data.ConstructorArguments[0].Value is string guid
                && string.Equals(guid, Known.SodApiGuid, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
