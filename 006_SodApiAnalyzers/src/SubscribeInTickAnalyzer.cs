using System.Collections.Concurrent;
using System.Collections.Immutable;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace SodApi.Analyzers {
    /// <summary>
    /// Flags adding a subscription or a tick from the code that Mod.Ticks and Sod.Time run every frame or every few seconds.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class SubscribeInTickAnalyzer : DiagnosticAnalyzer {
        /// <inheritdoc />
        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics {
            get { return ImmutableArray.Create(Rules.SubscribeInTick); }
        }

        /// <inheritdoc />
        public override void Initialize(AnalysisContext context) {
            // Generated code is neither analyzed nor reported.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            // Callbacks may run in parallel, which is why the per-type collections below are
            // concurrent.
            context.EnableConcurrentExecution();
            context.RegisterCompilationStartAction(delegate(CompilationStartAnalysisContext start) {
                Compilation compilation = start.Compilation;
                // GetTypeByMetadataName yields null for a type this compilation cannot resolve.
                // "Sod+Time" is the metadata spelling of the nested type Sod.Time.
                Types known = new Types {
                    Event = compilation.GetTypeByMetadataName("SodApi.SodEvent`1"),
                    Ticks = compilation.GetTypeByMetadataName("SodApi.ModTicks"),
                    Time = compilation.GetTypeByMetadataName("SodApi.Sod+Time"),
                    Patcher = compilation.GetTypeByMetadataName("SodApi.ModPatcher")
                };
                // Every report names a tick from Ticks or Time, so with neither present no
                // diagnostic can ever be produced. The object casts keep the test a plain
                // reference comparison.
                if ((object) known.Ticks == null && (object) known.Time == null) {
                    return; // the compilation does not use the tick API, nothing to find
                }
                // Both collections live for one named type. A method only counts as a tick method
                // when it is handed to a tick inside the same type.
                start.RegisterSymbolStartAction(delegate(SymbolStartAnalysisContext symbolStart) {
                    // Keys are original definitions, so every construction of a generic method
                    // maps to one entry. TryAdd keeps the first tick name seen for the message.
                    ConcurrentDictionary<ISymbol, string> tickMethods = new ConcurrentDictionary<ISymbol, string>(SymbolEqualityComparer.Default);
                    ConcurrentBag<Found> pending = new ConcurrentBag<Found>();
                    symbolStart.RegisterOperationAction(delegate(OperationAnalysisContext op) {
                        IInvocationOperation call = (IInvocationOperation) op.Operation;
                        string host = TickName(known, call.TargetMethod);

                        // Remember the methods handed to a tick: `Mod.Ticks.Update(Tick)` subscribes
                        // `Tick`, so a subscription inside that method runs as often as a subscription inside
                        // the lambda built at the call site. Delegate invocations carry no method.
                        if (host != null) {
                            foreach (IArgumentOperation argument in call.Arguments) {
                                IMethodReferenceOperation method = Known.Unwrap(argument.Value) as IMethodReferenceOperation;
                                if (method != null) {
                                    tickMethods.TryAdd(method.Method.OriginalDefinition, host);
                                }
                            }
                        }
                        // A tick call can itself be the thing added, e.g. Mod.Ticks.Update inside
                        // another tick.
                        Consider(op, call, known, pending);
                    }, OperationKind.Invocation);
                    symbolStart.RegisterOperationAction(delegate(OperationAnalysisContext op) {
                        Consider(op, op.Operation, known, pending);
                    }, OperationKind.CompoundAssignment, OperationKind.EventAssignment);
                    // This runs after every operation of the type has been seen. A subscription in
                    // Tick is matched even when it comes before the Update(Tick) call that makes
                    // Tick repeat.
                    symbolStart.RegisterSymbolEndAction(delegate(SymbolAnalysisContext end) {
                        foreach (Found found in pending) {
                            string host;
                            if (found.Method != null && tickMethods.TryGetValue(found.Method.OriginalDefinition, out host)) {
                                end.ReportDiagnostic(Diagnostic.Create(Rules.SubscribeInTick, found.Location,
                                    found.What, host, found.Adds));
                            }
                        }
                    });
                }, SymbolKind.NamedType);
            });
        }

        // Either reports the operation right away, because it already runs from a tick lambda within this method,
        // or remembers it: the enclosing method may still be handed to a tick further down.
        private static void Consider(OperationAnalysisContext ctx, IOperation op, Types known, ConcurrentBag<Found> pending) {
            string what, adds;
            if (!Describe(op, known, out what, out adds)) {
                return;
            }
            ISymbol method = ctx.ContainingSymbol;
            bool inLambda = false;
            // Walks outward from the nearest enclosing lambda. A lambda nested inside a tick
            // lambda still reports through the outer one.
            for (IOperation walk = op.Parent; walk != null; walk = walk.Parent) {
                IAnonymousFunctionOperation anonymous = walk as IAnonymousFunctionOperation;
                if (anonymous != null) {
                    inLambda = true;
                    IParameterSymbol parameter;
                    IInvocationOperation host = Known.InvocationTaking(anonymous, out parameter);
                    string tick = host == null ? null : TickName(known, host.TargetMethod);
                    if (tick != null) {
                        ctx.ReportDiagnostic(Diagnostic.Create(Rules.SubscribeInTick, op.Syntax.GetLocation(),
                            what, tick, adds));
                        return;
                    }
                    continue;
                }
                ILocalFunctionOperation local = walk as ILocalFunctionOperation;
                // A local function only stands in for the method when no lambda lies in between.
                // This way Mod.Ticks.Update(LocalTick) matches subscriptions inside LocalTick.
                if (local != null && !inLambda) {
                    method = local.Symbol;
                    break;
                }
            }
            // Code inside a lambda that is not handed to a tick is never deferred, even if the
            // enclosing method later turns out to be a tick method.
            if (!inLambda) {
                pending.Add(new Found {
                    Method = method,
                    Location = op.Syntax.GetLocation(),
                    What = what,
                    Adds = adds
                });
            }
        }

        // Describes what `op` adds for the message; false when `op` is not one that adds a subscription.
        private static bool Describe(IOperation op, Types known, out string what, out string adds) {
            what = adds = null;
            switch (op.Kind) {
                case OperationKind.CompoundAssignment: {
                    ICompoundAssignmentOperation compound = (ICompoundAssignmentOperation) op;
                    // Only the SodEvent<T> user-defined += counts. Ordinary C# events arrive as
                    // EventAssignment instead.
                    if (compound.OperatorKind != BinaryOperatorKind.Add || compound.OperatorMethod == null
                        || !Known.Same(compound.OperatorMethod.ContainingType, known.Event)) {
                        return false; // an event subscription is `event += handler`; anything else is unrelated
                    }
                    what = "'+=' on " + Name(compound.Target);
                    adds = "handler";
                    return true;
                }
                case OperationKind.EventAssignment: {
                    IEventAssignmentOperation assignment = (IEventAssignmentOperation) op;
                    // -= removes a handler, so it is never flagged.
                    if (!assignment.Adds) {
                        return false;
                    }
                    what = "'+=' on event " + Name(assignment.EventReference);
                    adds = "handler";
                    return true;
                }
                case OperationKind.Invocation: {
                    IInvocationOperation invocation = (IInvocationOperation) op;
                    if (!(invocation.Parent is IExpressionStatementOperation)) {
                        // assigned, returned, passed along ... the result is used (e.g. kept as a handle), so
                        // calling this inside a tick is how code stops adding work
                        return false;
                    }
                    IMethodSymbol method = invocation.TargetMethod;
                    // Matched by name, so every overload of Subscribe and Once counts.
                    if (Known.Same(method.ContainingType, known.Event)
                        && (method.Name == "Subscribe" || method.Name == "Once")) {
                        what = method.Name + " on " + Name(invocation.Instance);
                        adds = "subscription";
                        return true;
                    }
                    string tick = TickName(known, method);
                    if (tick != null) {
                        what = tick;
                        adds = "repeating callback";
                        return true;
                    }
                    if (Known.Same(method.ContainingType, known.Patcher)
                        && (method.Name == "Before" || method.Name == "After")) {
                        // a second detour per frame instead of one: every caller runs it again
                        what = "Mod.Patch." + method.Name;
                        adds = "hook";
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }

        // The repeating API, spelled as the user would, or null when `m` is not one of its methods.
        private static string TickName(Types known, IMethodSymbol m) {
            if (Known.Same(m.ContainingType, known.Ticks)
                && (m.Name == "Update" || m.Name == "LateUpdate" || m.Name == "Every")) {
                return "Mod.Ticks." + m.Name;
            }
            if (Known.Same(m.ContainingType, known.Time) && m.Name == "Every") {
                return "Sod.Time.Every";
            }
            return null;
        }

        // The subscribed event or delegate, for the message.
        private static string Name(IOperation target) {
            // Instance is null for a static call.
            if (target == null) {
                return "an event";
            }
            switch (target.Kind) {
                case OperationKind.PropertyReference: {
                    IPropertyReferenceOperation property = (IPropertyReferenceOperation) target;
                    // Properties are shown as Type.Property. Fields, events and locals are shown
                    // by their bare name.
                    return property.Property.ContainingType.Name + "." + property.Property.Name;
                }
                case OperationKind.FieldReference: return ((IFieldReferenceOperation) target).Field.Name;
                case OperationKind.EventReference: return ((IEventReferenceOperation) target).Event.Name;
                case OperationKind.LocalReference: return ((ILocalReferenceOperation) target).Local.Name;
                default: return "an event";
            }
        }

        /// <summary>
        /// Any of these is null when the compilation lacks that type.
        /// </summary>
        private sealed class Types {
            public INamedTypeSymbol Event; // SodApi.SodEvent<T>
            public INamedTypeSymbol Ticks; // SodApi.ModTicks
            public INamedTypeSymbol Time; // SodApi.Sod.Time
            public INamedTypeSymbol Patcher; // SodApi.ModPatcher
        }

        /// <summary>
        /// A candidate that is reported only if its method is found handed to a tick before the
        /// type's analysis ends.
        /// </summary>
        private sealed class Found {
            public ISymbol Method;
            public Microsoft.CodeAnalysis.Location Location;
            public string What;
            public string Adds;
        }
    }
}
