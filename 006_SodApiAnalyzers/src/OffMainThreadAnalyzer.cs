using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers;

// The rule itself: off the main thread, anything backed by the running game is off limits, and the
// failure mode is a hard crash rather than an exception. Two ways off it are reported:
//
//   - a lambda handed to Sod.Background.Run — the delegate is the off-thread entry point; and
//   - a lambda handed to any other starter (a new Thread, Task.Run, TaskFactory.StartNew,
//     ThreadPool, Parallel).
//
// It cannot know that a method is always called off the main thread, and it does not try: a
// "proved off-thread" branch would need interprocedural reasoning this analyzer is
// deliberately free of, and a wrong one would be a worse guess than none at all.
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class OffMainThreadAnalyzer : DiagnosticAnalyzer
{
    public override System.Collections.Immutable.ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
        => System.Collections.Immutable.ImmutableArray.Create(Rules.OffMainThread);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
        context.EnableConcurrentExecution();

        context.RegisterCompilationStartAction(start =>
        {
            var compilation = start.Compilation;
            // Any of these is null when its type is not referenced. Same() is false on null, so
            // that starter or exemption never matches.
            var t = new Types
            {
                Il2Cpp = compilation.GetTypeByMetadataName(Known.Il2CppObjectBase),
                Background = compilation.GetTypeByMetadataName("SodApi.Sod+Background"),
                MainThread = compilation.GetTypeByMetadataName("SodApi.Sod+MainThread"),
                Game = compilation.GetTypeByMetadataName("SodApi.Sod+Game"),
                Task = compilation.GetTypeByMetadataName("System.Threading.Tasks.Task"),
                TaskFactory = compilation.GetTypeByMetadataName("System.Threading.Tasks.TaskFactory"),
                ThreadPool = compilation.GetTypeByMetadataName("System.Threading.ThreadPool"),
                Thread = compilation.GetTypeByMetadataName("System.Threading.Thread"),
                Parallel = compilation.GetTypeByMetadataName("System.Threading.Tasks.Parallel"),
                UnityDebug = compilation.GetTypeByMetadataName("UnityEngine.Debug"),
            };

            // Without the IL2CPP base type in scope this is not an IL2CPP mod, and nothing is checked.
            if (t.Il2Cpp is null)
            {
                return;
            }

            start.RegisterOperationAction(op =>
            {
                var invocation = (IInvocationOperation)op.Operation;
                // Every argument is scanned, so the delegate is found wherever it sits in the
                // overload.
                if (Starter(t, invocation.TargetMethod) is { } starter)
                {
                    foreach (var argument in invocation.Arguments)
                    {
                        Scan(op.ReportDiagnostic, t, argument.Value, starter);
                    }
                }
            }, OperationKind.Invocation);

            start.RegisterOperationAction(op =>
            {
                var creation = (IObjectCreationOperation)op.Operation;
                if (!Known.Same(creation.Type, t.Thread))
                {
                    return;
                }

                foreach (var argument in creation.Arguments)
                {
                    // Reported at construction, whether or not the thread is ever started.
                    Scan(op.ReportDiagnostic, t, argument.Value, "a new Thread");
                }
            }, OperationKind.ObjectCreation);
        });
    }

    private static string? Starter(Types t, IMethodSymbol m)
    {
        var on = m.ContainingType;
        // Sod.Background.Run attaches its thread to IL2CPP.
        if (Known.Same(on, t.Background) && m.Name == "Run")
        {
            return "Sod.Background.Run";
        }

        if (Known.Same(on, t.Task) && m.Name == "Run")
        {
            return "Task.Run";
        }

        if (Known.Same(on, t.TaskFactory) && m.Name == "StartNew")
        {
            return "Task.Factory.StartNew";
        }

        if (Known.Same(on, t.ThreadPool) && m.Name is "QueueUserWorkItem" or "UnsafeQueueUserWorkItem")
        {
            return "ThreadPool." + m.Name;
        }

        if (Known.Same(on, t.Parallel) && m.Name is "For" or "ForEach" or "Invoke")
        {
            return "Parallel." + m.Name;
        }

        return null;
    }

    // Only an anonymous function says where the statements are; an identifier names a method whose
    // body is somewhere this analyzer does not look. A Sod.Background.Run body starts out attached.
    private static void Scan(System.Action<Diagnostic> report, Types t, IOperation value, string where)
    {
        if (Known.Unwrap(value) is not IAnonymousFunctionOperation lambda)
        {
            return;
        }

        // A Run body starts attached. This hides only IL2CPP objects. Game and Unity members are
        // still reported.
        var attached = where == "Sod.Background.Run";
        // One flagged set per scanned lambda, so receivers are shared only within one body.
        Walk(lambda.Body, report, t, where, attached, new HashSet<IOperation>());
    }

    // Walks the body, switching to attached after a using of Sod.Background.AttachThread(), and
    // reports each member that belongs to the game, to Unity or, while unattached, to IL2CPP.
    private static void Walk(IOperation? op, System.Action<Diagnostic> report, Types t, string where, bool attached,
        HashSet<IOperation> flagged)
    {
        if (op is null)
        {
            return;
        }

        // A nested lambda that is handed to something running it elsewhere is not part of this body.
        if (op is IAnonymousFunctionOperation lambda && RunsElsewhere(t, lambda))
        {
            return;
        }

        // A nested starter is scanned on its own.
        if (op is IInvocationOperation call && Starter(t, call.TargetMethod) is not null)
        {
            return;
        }

        // The resources are walked unattached because AttachThread runs before the thread is
        // attached. Only the body counts as attached.
        if (!attached && op is IUsingOperation { Resources: { } scope } @using && Attaches(t, scope))
        {
            Walk(scope, report, t, where, false, flagged);
            Walk(@using.Body, report, t, where, true, flagged);
            return;
        }

        // A using declaration attaches from the following statement to the end of the block.
        // Earlier statements, and the declaration itself, stay unattached.
        if (!attached && op is IBlockOperation block)
        {
            var isAttached = false;
            foreach (var s in block.Operations)
            {
                Walk(s, report, t, where, isAttached, flagged);
                if (s is IUsingDeclarationOperation declaration && Attaches(t, declaration.DeclarationGroup))
                {
                    isAttached = true;
                }
            }
            return;
        }

        // Children come first, so a receiver is flagged before the member reached through it. A
        // chain a.B.C then gives one diagnostic, at its innermost reported receiver.
        foreach (var child in op.Children)
        {
            Walk(child, report, t, where, attached, flagged);
        }

        ISymbol? member = null;
        ITypeSymbol? owner = null;
        IOperation? instance = null;
        switch (op)
        {
            case IInvocationOperation i: member = i.TargetMethod; owner = i.TargetMethod.ContainingType; instance = i.Instance; break;
            case IPropertyReferenceOperation p: member = p.Property; owner = p.Property.ContainingType; instance = p.Instance; break;
            // Const fields are inlined as literals and touch nothing at run time.
            case IFieldReferenceOperation f when !Known.IsConstant(f): member = f.Field; owner = f.Field.ContainingType; instance = f.Instance; break;
            case IEventReferenceOperation e: member = e.Event; owner = e.Event.ContainingType; instance = e.Instance; break;
            // A creation has no receiver, and its owner is the created type.
            case IObjectCreationOperation c: member = c.Constructor; owner = c.Type; break;
        }

        if (member is null)
        {
            return;
        }

        // A member reached through a receiver that is already flagged is flagged with it, not reported again.
        if (instance is not null && flagged.Contains(Strip(instance)))
        {
            flagged.Add(op);
            return;
        }

        var kind = Kind(t, owner, attached);
        if (kind is null)
        {
            return;
        }

        flagged.Add(op);

        var advice = kind == "an IL2CPP object"
            ? "run the work with Sod.Background.Run, which attaches its thread to IL2CPP"
            : "copy the values you need on the main thread first, or move this into Sod.MainThread.Post";
        // Constructors read "new Type", and other members read "Owner.Member".
        var callee = member is IMethodSymbol { MethodKind: MethodKind.Constructor } ctor
            ? "new " + owner!.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat)
            : owner!.Name + "." + member.Name;
        report(Diagnostic.Create(Rules.OffMainThread, op.Syntax.GetLocation(), callee, kind, where, advice));
    }

    // Whether the operation is or contains a call to Sod.Background.AttachThread().
    private static bool Attaches(Types t, IOperation? resources)
    {
        if (resources is null)
        {
            return false;
        }

        // Matched by name, so any AttachThread overload attaches.
        if (resources is IInvocationOperation i
            && Known.Same(i.TargetMethod.ContainingType, t.Background)
            && i.TargetMethod.Name == "AttachThread")
        {
            return true;
        }

        // Searched recursively, so the call is found inside a declaration and its initializer, not
        // only as the bare resource.
        foreach (var child in resources.Children)
        {
            if (Attaches(t, child))
            {
                return true;
            }
        }

        return false;
    }

    private static IOperation Strip(IOperation op)
    {
        while (op is IConversionOperation { IsImplicit: true } conversion)
        {
            op = conversion.Operand;
        }

        return op;
    }

    // null means "say nothing". The answer comes from the owner's assembly or its IL2CPP base type
    // rather than from a list of types, so a new game class needs no list change.
    private static string? Kind(Types t, ITypeSymbol? owner, bool attached)
    {
        // Value types and enums are never reported, including Unity structs.
        if (owner is null || owner.IsValueType || owner.TypeKind == TypeKind.Enum)
        {
            return null;
        }

        var assembly = owner.ContainingAssembly;
        // Checked before the IL2CPP base, so a game type is still reported inside an attached
        // body.
        if (Known.IsGameAssembly(assembly))
        {
            return "a game API";
        }

        if (Known.IsUnityAssembly(assembly))
        {
            // Logging is the one thing Unity permits off the main thread.
            return Known.Same(owner, t.UnityDebug) ? null : "a Unity API";
        }

        // Attachment lifts only this kind.
        if (!attached && Known.DerivesFrom(owner, t.Il2Cpp))
        {
            return "an IL2CPP object";
        }

        return null;
    }

    // A lambda handed to Sod.MainThread, to Sod.Game.WhenWorldReady or to another starter does not
    // run as part of the body that contains it.
    private static bool RunsElsewhere(Types t, IAnonymousFunctionOperation lambda)
    {
        var call = Known.InvocationTaking(lambda, out _);
        if (call is null)
        {
            return false;
        }

        var target = call.TargetMethod;

        var on = target.ContainingType;
        // Any method on Sod.MainThread counts, not just Post.
        if (Known.Same(on, t.MainThread))
        {
            return true;
        }

        if (Known.Same(on, t.Game) && target.Name == "WhenWorldReady")
        {
            return true;
        }

        // A lambda handed to a starter is a second thread itself; reporting its body as one would ask twice.
        return Starter(t, target) is not null;
    }

    private sealed class Types
    {
        public INamedTypeSymbol? Il2Cpp;
        public INamedTypeSymbol? Background;
        public INamedTypeSymbol? MainThread;
        public INamedTypeSymbol? Game;
        public INamedTypeSymbol? Task;
        public INamedTypeSymbol? TaskFactory;
        public INamedTypeSymbol? ThreadPool;
        public INamedTypeSymbol? Thread;
        public INamedTypeSymbol? Parallel;
        public INamedTypeSymbol? UnityDebug;
    }
}
