using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers;

/// <summary>
/// Reports an 'as', 'is', cast, type pattern or foreach conversion from an Il2CppInterop type down to a type derived from it;
/// such conversions should go through .As, .Is or .Cast instead.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class InteropCastAnalyzer : DiagnosticAnalyzer
{
    /// <summary>The diagnostic property key holding the conversion kind: "as", "is", "cast", "pattern" or "foreach".</summary>
    public const string KindKey = "kind";

    /// <summary>
    /// Check passes four message arguments to this single descriptor: the conversion wording, the
    /// source type, the target type and the suggested replacement.
    /// </summary>
    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(Rules.InteropCast);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is neither analyzed nor reported on.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            // Resolved once per compilation. When this symbol is not found, no operation action is
            // registered, so nothing in that compilation is reported.
            var il2cpp = start.Compilation.GetTypeByMetadataName(Known.Il2CppObjectBase);
            if (il2cpp is null)
            {
                return;
            }

            start.RegisterOperationAction(op =>
            {
                var conversion = (IConversionOperation)op.Operation;
                // Implicit conversions are skipped, including conversions the compiler inserts,
                // such as an upcast to a base type.
                if (conversion.IsImplicit)
                {
                    return;
                }

                // IsTryCast marks 'x as T' and a CastExpressionSyntax marks '(T)x'. Any other
                // explicit conversion gets a null kind and is not reported here. Type tests,
                // patterns and foreach are handled by the other actions.
                var kind = conversion.IsTryCast ? "as" : conversion.Syntax is CastExpressionSyntax ? "cast" : null;
                if (kind is not null)
                {
                    // The operand type can be null, for example for a null literal. Check then
                    // returns early.
                    Check(op.ReportDiagnostic, il2cpp, conversion.Operand?.Type, conversion.Type, conversion.Syntax, kind);
                }
            }, OperationKind.Conversion);

            start.RegisterOperationAction(op =>
            {
                var test = (IIsTypeOperation)op.Operation;
                // Tests whose IsNegated flag is set are not reported.
                if (test.IsNegated)
                {
                    return;
                }

                // For 'x is T', the static type of x is the source and T is the target.
                Check(op.ReportDiagnostic, il2cpp, test.ValueOperand?.Type, test.TypeOperand, test.Syntax, "is");
            }, OperationKind.IsType);

            start.RegisterOperationAction(op =>
            {
                // Each of the three registered pattern kinds exposes MatchedType on its own
                // interface. Any other kind leaves matched null, so Check returns early. For 'x is
                // Human h', the declaration pattern matches Human against the static type of x.
                ITypeSymbol? matched = op.Operation switch { IDeclarationPatternOperation declaration => declaration.MatchedType, ITypePatternOperation typed => typed.MatchedType, IRecursivePatternOperation recursive => recursive.MatchedType, _ => null };
                // InputType lives on the shared IPatternOperation interface, so this cast holds
                // for all three registered kinds.
                var pattern = (IPatternOperation)op.Operation;
                Check(op.ReportDiagnostic, il2cpp, pattern.InputType, matched, pattern.Syntax, "pattern");
            }, OperationKind.DeclarationPattern, OperationKind.TypePattern, OperationKind.RecursivePattern);

            start.RegisterOperationAction(op =>
            {
                // OperationKind.Loop also delivers for, while and do loops. Only foreach
                // statements of ForEachStatementSyntax go on, which leaves out the deconstructing
                // 'foreach (var (a, b) in ...)' form.
                if (op.Operation is not IForEachLoopOperation { Syntax: ForEachStatementSyntax syntax } loop)
                {
                    return;
                }

                // The foreach info gives the collection's element type and the conversion from it
                // to the declared iteration variable type.
                var info = loop.SemanticModel?.GetForEachStatementInfo(syntax) ?? default;
                // 'foreach (Human h in items)' over items of a base type carries a hidden explicit
                // downcast. 'var' or the exact element type does not.
                if (!info.ElementConversion.IsExplicit)
                {
                    return;
                }

                // The type as written in the loop header is the target. The diagnostic is placed
                // on that type syntax rather than on the whole loop.
                var declared = loop.SemanticModel!.GetTypeInfo(syntax.Type, default).Type;
                Check(op.ReportDiagnostic, il2cpp, info.ElementType, declared, syntax.Type, "foreach");
            }, OperationKind.Loop);
        });
    }

    /// <summary>
    /// All five kinds share this filter. It reports only when both types pass Known.IsInterop and
    /// the target derives from the source. A written upcast, such as casting a subclass to its
    /// base, fails the DerivesFrom test and is not reported.
    /// </summary>
    private static void Check(Action<Diagnostic> report, INamedTypeSymbol il2cpp, ITypeSymbol? from, ITypeSymbol? to, SyntaxNode syntax, string kind)
    {
        // A missing type, or a conversion to the same type, leaves nothing to report.
        if (from is null || to is null || Known.Same(from, to))
        {
            return;
        }

        if (!Known.IsInterop(from, il2cpp) || !Known.IsInterop(to, il2cpp))
        {
            return;
        }

        // The source's OriginalDefinition is used, so a constructed generic source is compared
        // through its generic definition.
        if (!Known.DerivesFrom(to, (INamedTypeSymbol)from.OriginalDefinition))
        {
            return;
        }

        // The fix text uses the minimally qualified name. The message shows both types in full
        // display form.
        var name = to.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        // The discard arm covers "pattern", the only other kind passed in.
        var (what, fix) = kind switch
        {
            "as" => ("'as'", $".As<{name}>()"),
            "is" => ("'is'", $".Is<{name}>()"),
            "cast" => ("A cast", $".As<{name}>() (null when it is not one) or .Cast<{name}>()"),
            "foreach" => ("The foreach cast", $"a loop over the declared element type and .As<{name}>()"),
            _ => ("A type pattern", $".As<{name}>() and a null check"),
        };

        // The kind is stored as a diagnostic property, so whatever consumes the diagnostic can
        // tell which rewrite applies without re-reading the syntax.
        var properties = ImmutableDictionary<string, string>.Empty.Add(KindKey, kind);
        report(Diagnostic.Create(Rules.InteropCast, syntax.GetLocation(), properties,
            what, from.ToDisplayString(), to.ToDisplayString(), fix));
    }
}

/// <summary>
/// Reports a save slot or net payload whose type holds an Il2CppInterop object, directly, as an element or type argument,
/// or through a public member of a type declared in source.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class GameObjectPayloadAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// Maps an unqualified global-namespace type name to the SOD API ref suggested in its place.
    /// Suggest tries the offending type and then each base type against this table. Both NewAddress
    /// and NewGameLocation map to an AddressRef.
    /// </summary>
    private static readonly (string Type, string Use)[] RefFor =
    {
        ("Human", "a CitizenRef"), ("NewRoom", "a RoomRef"),
        ("NewAddress", "an AddressRef"), ("NewGameLocation", "an AddressRef"),
        ("NewBuilding", "a BuildingRef"), ("NewFloor", "a FloorRef"),
        ("StreetController", "a StreetRef"), ("DistrictController", "a DistrictRef"),
        ("Company", "a CompanyRef"), ("NewDoor", "a DoorRef"), ("Interactable", "an InteractableRef"),
    };

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(Rules.GameObjectPayload);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            var compilation = start.Compilation;
            var il2cpp = compilation.GetTypeByMetadataName(Known.Il2CppObjectBase);
            var save = compilation.GetTypeByMetadataName("SodApi.ModSave");
            var net = compilation.GetTypeByMetadataName("SodApi.ModNet");
            var jsonIgnore = compilation.GetTypeByMetadataName("System.Text.Json.Serialization.JsonIgnoreAttribute");
            // Analysis needs the Il2CppInterop base and at least one of ModSave or ModNet.
            // JsonIgnoreAttribute is optional; without it, no member counts as ignored.
            if (il2cpp is null || (save is null && net is null))
            {
                return;
            }

            start.RegisterOperationAction(op =>
            {
                var invocation = (IInvocationOperation)op.Operation;
                var method = invocation.TargetMethod;
                string sink;
                if (Known.Same(method.ContainingType, save) && method.Name == "Slot")
                {
                    sink = "Save slot";
                }
                else if (Known.Same(method.ContainingType, net))
                {
                    // Only Message, Command, Var, Set and Map on ModNet are sinks. The last three
                    // are lower-cased into the message, as in "Net var". Any other name yields
                    // null and the call is skipped.
                    sink = method.Name switch { "Message" => "Net message", "Command" => "Net command", "Var" or "Set" or "Map" => "Net " + method.Name.ToLowerInvariant(), _ => null! };
                    if (sink is null)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                // The key is shown only when a parameter named key or name receives a compile-time
                // constant. If several match, the last one wins. A non-string constant gives null
                // through 'as'.
                string? key = null;
                foreach (var argument in invocation.Arguments)
                {
                    if (argument.Parameter?.Name is ("key" or "name") && argument.Value.ConstantValue is { HasValue: true } constant)
                    {
                        key = constant.Value as string;
                    }
                }

                // For example, a Slot call whose key argument is the constant "progress" gives
                // "Save slot 'progress'".
                string where = key is null ? sink : sink + " '" + key + "'";

                // Only the method's generic type arguments are inspected, not the static types of
                // the argument values.
                foreach (ITypeSymbol argument in method.TypeArguments)
                {
                    // path is filled by Find only when the interop type is reached through a
                    // member of a source type.
                    string path = null!;
                    // Each type argument gets a fresh visited set. After the first finding, the
                    // loop breaks, so an invocation is reported at most once.
                    if (Find(argument, il2cpp, jsonIgnore, new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default), 0, ref path) is { } bad)
                    {
                        string via = path is null ? string.Empty : " (in " + path + ")";
                        op.ReportDiagnostic(Diagnostic.Create(Rules.GameObjectPayload, invocation.Syntax.GetLocation(),
                            where, bad.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat), via, Suggest(bad)));
                        break;
                    }
                }
            }, OperationKind.Invocation);
        });
    }

    /// <summary>
    /// Depth-first search that returns the first Il2CppInterop type it reaches. It tests the type
    /// itself, then an array's element type, then generic type arguments, and then the public
    /// instance fields and properties of classes and structs declared in source.
    /// </summary>
    private static ITypeSymbol? Find(ITypeSymbol? type, INamedTypeSymbol il2cpp, INamedTypeSymbol? jsonIgnore, HashSet<ITypeSymbol> seen, int depth, ref string path)
    {
        // Recursion stops past depth 4. The seen set stops cycles, such as a class with a public
        // property of its own type. It also skips any type already visited through another branch
        // of the same search.
        if (type is null || depth > 4 || !seen.Add(type))
        {
            return null;
        }

        if (Known.IsInterop(type, il2cpp))
        {
            return type;
        }

        if (type is IArrayTypeSymbol array)
        {
            return Find(array.ElementType, il2cpp, jsonIgnore, seen, depth + 1, ref path);
        }

        if (type is not INamedTypeSymbol named)
        {
            return null;
        }

        // For List<Human>, Human is found here through the type argument, before List's own
        // members would ever be considered.
        foreach (ITypeSymbol argument in named.TypeArguments)
        {
            if (Find(argument, il2cpp, jsonIgnore, seen, depth + 1, ref path) is { } bad)
            {
                return bad;
            }
        }

        // Only types declared in source have their members walked. Metadata types such as List<T>
        // are searched only through their type arguments. Interfaces and enums stop here.
        if (named.Locations.IsEmpty || !named.Locations[0].IsInSource
            || (named.TypeKind != TypeKind.Class && named.TypeKind != TypeKind.Struct))
        {
            return null;
        }

        foreach (ISymbol member in named.GetMembers())
        {
            // Static members, non-public members and members marked with JsonIgnore are not
            // searched.
            if (member.IsStatic || member.DeclaredAccessibility != Accessibility.Public || IsIgnored(member, jsonIgnore))
            {
                continue;
            }

            // Indexers, write-only properties, constants, methods and events yield no type and are
            // passed over.
            ITypeSymbol? memberType = member switch
            {
                IPropertySymbol { GetMethod: not null, Parameters.Length: 0 } property => property.Type,
                IFieldSymbol { IsConst: false } field => field.Type,
                _ => null,
            };

            if (memberType is not null && Find(memberType, il2cpp, jsonIgnore, seen, depth + 1, ref path) is { } deeper)
            {
                // The innermost frame sets path first as the recursion unwinds, and outer frames
                // keep that value. For Outer.Inner whose type has a Human field Owner, the path is
                // "Inner.Owner" and not "Outer.Inner".
                path ??= named.Name + "." + member.Name;
                return deeper;
            }
        }

        return null;
    }

    /// <summary>
    /// Any JsonIgnore attribute counts, whatever its Condition argument, because only the attribute
    /// class is compared.
    /// </summary>
    private static bool IsIgnored(ISymbol member, INamedTypeSymbol? jsonIgnore)
    {
        if (jsonIgnore is null)
        {
            return false;
        }

        foreach (AttributeData attribute in member.GetAttributes())
        {
            if (Known.Same(attribute.AttributeClass, jsonIgnore))
            {
                return true;
            }
        }

        return false;
    }

    private static string Suggest(ITypeSymbol bad)
    {
        // Walking BaseType lets a subclass of Human still get a CitizenRef suggestion. Only names
        // in the global namespace match.
        for (ITypeSymbol? type = bad; type is not null; type = type.BaseType)
        {
            foreach ((string Type, string Use) in RefFor)
            {
                if (type.Name == Type && type.ContainingNamespace is { IsGlobalNamespace: true })
                {
                    return Use;
                }
            }
        }

        return "an id or a SOD API ref (CitizenRef, RoomRef, InteractableRef, ...)";
    }
}

/// <summary>
/// Reports a System.Random constructor or UnityEngine.Random.InitState call whose seed is built from a clock read.
/// </summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class ClockSeedAnalyzer : DiagnosticAnalyzer
{
    /// <summary>The diagnostic property key holding the seeding kind: "ctor" or "initstate".</summary>
    public const string KindKey = "kind";

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(Rules.ClockSeed);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(start =>
        {
            var compilation = start.Compilation;
            // Any of these lookups may be null. The clocks array keeps those nulls and Clock
            // compares against each entry.
            var random = compilation.GetTypeByMetadataName("System.Random");
            var unityRandom = compilation.GetTypeByMetadataName("UnityEngine.Random");
            var clocks = new[]
            {
                compilation.GetTypeByMetadataName("System.DateTime"),
                compilation.GetTypeByMetadataName("System.DateTimeOffset"),
                compilation.GetTypeByMetadataName("System.Environment"),
                compilation.GetTypeByMetadataName("System.Diagnostics.Stopwatch"),
            };

            start.RegisterOperationAction(op =>
            {
                var creation = (IObjectCreationOperation)op.Operation;
                // Only the one-argument seeded constructor is examined. 'new Random()' is not
                // reported.
                if (!Known.Same(creation.Type, random) || creation.Arguments.Length != 1)
                {
                    return;
                }

                // The whole argument tree is searched, so '(int)DateTime.Now.Ticks' and
                // 'Environment.TickCount ^ 42' are both caught.
                var clock = Clock(creation.Arguments[0].Value, clocks);
                if (clock is not null)
                {
                    op.ReportDiagnostic(Diagnostic.Create(Rules.ClockSeed, creation.Syntax.GetLocation(),
                        ImmutableDictionary<string, string>.Empty.Add(KindKey, "ctor"), "new System.Random", clock));
                }
            }, OperationKind.ObjectCreation);

            // InitState is only watched when UnityEngine.Random resolves in this compilation.
            if (unityRandom is not null)
            {
                start.RegisterOperationAction(op =>
                {
                    var invocation = (IInvocationOperation)op.Operation;
                    if (!Known.Same(invocation.TargetMethod.ContainingType, unityRandom)
                        || invocation.TargetMethod.Name != "InitState"
                        || invocation.Arguments.Length != 1)
                    {
                        return;
                    }

                    var clock = Clock(invocation.Arguments[0].Value, clocks);
                    if (clock is not null)
                    {
                        op.ReportDiagnostic(Diagnostic.Create(Rules.ClockSeed, invocation.Syntax.GetLocation(),
                            ImmutableDictionary<string, string>.Empty.Add(KindKey, "initstate"), "UnityEngine.Random.InitState (the game's own generator)", clock));
                    }
                }, OperationKind.Invocation);
            }
        });
    }

    /// <summary>The clock member read in the seed expression, or null.</summary>
    private static string? Clock(IOperation? seed, INamedTypeSymbol?[] clocks)
    {
        if (seed is null)
        {
            return null;
        }

        // Only static accesses count, such as the DateTime.Now property or a
        // Stopwatch.GetTimestamp() call. Instance members like Ticks are not matched themselves,
        // but their receiver is visited as a child below, which is how DateTime.Now.Ticks is
        // found.
        ISymbol? symbol = seed switch
        {
            IPropertyReferenceOperation { Instance: null } property => property.Property,
            IInvocationOperation { Instance: null } invocation => invocation.TargetMethod,
            _ => null,
        };

        if (symbol is not null)
        {
            foreach (INamedTypeSymbol? clock in clocks)
            {
                // The member must also be named in IsClockMember, so a call such as DateTime.Parse
                // does not count.
                if (Known.Same(symbol.ContainingType, clock) && IsClockMember(symbol.Name))
                {
                    // The result, such as "DateTime.UtcNow", is passed into the diagnostic
                    // message.
                    return symbol.ContainingType.Name + "." + symbol.Name;
                }
            }
        }

        // Children are searched depth-first in order with no depth limit. The first clock read
        // found is returned.
        foreach (IOperation child in seed.Children)
        {
            if (Clock(child, clocks) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The names cover the static clock properties and the GetTimestamp method. They only count
    /// when Clock finds them on one of the resolved clock types.
    /// </summary>
    private static bool IsClockMember(string name) =>
        name is "Now" or "UtcNow" or "Today" or "TickCount" or "TickCount64" or "GetTimestamp";
}
