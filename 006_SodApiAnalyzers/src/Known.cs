using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers;

// Symbol, assembly and operation helpers shared by the analyzers.
internal static class Known
{
    internal const string Il2CppObjectBase = "Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase";

    /// <summary>
    /// Compared with the first BepInDependency constructor argument, ignoring case.
    /// </summary>
    internal const string SodApiGuid = "sodapi.core";

    internal static bool Same(ISymbol? a, ISymbol? b)
        => a is not null
           && b is not null
           // Original definitions so that a constructed generic counts as its definition.
           && SymbolEqualityComparer.Default.Equals(a.OriginalDefinition, b.OriginalDefinition);

    internal static bool DerivesFrom(ITypeSymbol? type, INamedTypeSymbol? baseType)
    {
        if (type is null || baseType is null)
        {
            return false;
        }

        // The walk starts at the type itself, so a type derives from itself. An interface has no
        // base type, so it matches only itself.
        for (var candidate = type; candidate is not null; candidate = candidate.BaseType)
        {
            if (Same(candidate, baseType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A managed mirror of an IL2CPP type: a class that derives from the interop base type.
    /// </summary>
    internal static bool IsInterop(ITypeSymbol? type, INamedTypeSymbol il2cppBase)
        => type is not null && type.TypeKind == TypeKind.Class && DerivesFrom(type, il2cppBase);

    /// <summary>The assemblies the game itself ships, as opposed to the BepInEx or NuGet ones that land in the same folder.</summary>
    internal static bool IsGameAssembly(IAssemblySymbol? a)
    {
        var name = a?.Name;
        // Exact, case-sensitive names, so a renamed or differently cased assembly is not a game
        // assembly.
        return name is not null && (name.Equals("Assembly-CSharp", StringComparison.Ordinal)
                                    || name.Equals("Assembly-CSharp-firstpass", StringComparison.Ordinal));
    }

    internal static bool IsUnityAssembly(IAssemblySymbol? a)
    {
        var name = a?.Name;
        // Prefix matches. "UnityEngine" covers the split modules. "Unity." needs the dot, so a
        // name that only starts with "Unity" is not matched.
        return name is not null && (name.StartsWith("UnityEngine", StringComparison.Ordinal)
                                    || name.StartsWith("Unity.", StringComparison.Ordinal));
    }

    /// <summary>The operation underneath implicit conversions, delegate creations and parentheses.</summary>
    internal static IOperation Unwrap(IOperation op)
    {
        while (true)
        {
            switch (op)
            {
                // An explicit cast stops the unwrapping and is returned as is.
                case IConversionOperation { IsImplicit: true } conversion:
                    op = conversion.Operand;
                    break;
                case IDelegateCreationOperation delegateCreation:
                    // For new Action(() => ...), Target is the lambda itself.
                    op = delegateCreation.Target;
                    break;
                case IParenthesizedOperation parenthesized:
                    op = parenthesized.Operand;
                    break;
                default:
                    return op;
            }
        }
    }

    /// <summary>The call a lambda is handed to, together with the parameter it is handed as.</summary>
    internal static IInvocationOperation? InvocationTaking(IAnonymousFunctionOperation lambda, out IParameterSymbol? parameter)
    {
        parameter = null;

        var parent = lambda.Parent;
        // An explicit cast between the lambda and the argument stops the climb, and null is
        // returned.
        while (parent is IDelegateCreationOperation or IConversionOperation { IsImplicit: true })
        {
            parent = parent.Parent;
        }

        // Only invocation arguments count. A lambda passed to a constructor, as in new
        // Thread(...), gets null here.
        if (parent is IArgumentOperation argument && argument.Parent is IInvocationOperation call)
        {
            parameter = argument.Parameter;
            return call;
        }

        return null;
    }

    /// <summary>
    /// A field reference that is a constant, or that the compiler folds to a constant value.
    /// </summary>
    internal static bool IsConstant(IFieldReferenceOperation field) => field.Field.IsConst || field.ConstantValue.HasValue;
}
