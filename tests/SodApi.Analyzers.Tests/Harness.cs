/*
 * Gives the analyzer tests one way to compile a mod source, collect its SOD diagnostics and apply
 * a code action. Document builds a fresh workspace over references made once: framework assemblies
 * from the running runtime plus two assemblies compiled in memory, the game one compiled against
 * the first. Diagnose fails the test on any compile error or analyzer crash before returning the
 * SOD diagnostics. Fix takes the first of those the provider handles, gathers its actions in
 * registration order and returns the document text after the chosen one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

namespace SodApi.Analyzers.Tests
{
    // Runs the analyzers and fixes the way a compiler and an IDE do, on a mod source compiled against
    // two small assemblies: "Stubs" with the BepInEx, Harmony, Il2CppInterop and SOD API names the
    // rules look for, and "Assembly-CSharp" with a few game types.
    static class Harness
    {
        /// <summary>
        /// Only compiled, never run: members return null or default, and the As, Is and Cast
        /// helpers are constrained to Il2CppObjectBase so they resolve only on types derived from
        /// it. BepInDependency and HarmonyPatch allow several uses on one target.
        /// </summary>
        const string StubsSource = @"
using System;
namespace Il2CppInterop.Runtime.InteropTypes { public class Il2CppObjectBase { public T Cast<T>() where T : Il2CppObjectBase => null; } }
namespace BepInEx {
    public class BepInPlugin : Attribute { public BepInPlugin(string guid, string name, string version) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : Attribute { public BepInDependency(string guid) { } }
}
namespace HarmonyLib {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class HarmonyPatch : Attribute {
        public HarmonyPatch(Type declaringType) { }
        public HarmonyPatch(string methodName) { }
        public HarmonyPatch(Type declaringType, string methodName) { }
        public HarmonyPatch(Type declaringType, string methodName, params Type[] argumentTypes) { }
    }
}
namespace SodApi {
    using Il2CppInterop.Runtime.InteropTypes;
    public abstract class SodPlugin { }
    public static class Sod {
        public static void Register(object plugin) { }
        public static class Background { public static void Run(Action work) { } public static IDisposable AttachThread() => null; }
        public static class MainThread { public static void Post(Action work) { } }
        public static class Time { public static object Every(double seconds, Action tick) => null; }
    }
    public static class InteropExtensions {
        public static T As<T>(this Il2CppObjectBase o) where T : Il2CppObjectBase => null;
        public static bool Is<T>(this Il2CppObjectBase o) where T : Il2CppObjectBase => false;
    }
    public class SodEvent<T> { public object Subscribe(Action<T> handler) => null; }
    public class ModTicks { public object Update(string name, Action tick) => null; }
    public class ModSave { public T Slot<T>(string key, T initial) => initial; }
    public class ModNet { public void Message<T>(string name, Action<T> handler) { } }
    public class ModPatcher {
        public object Before(Type type, string method, Action<object> callback, params string[] withParams) => null;
        public object After(Type type, string method, Action<object> callback, params string[] withParams) => null;
    }
}";

        /// <summary>
        /// Every game type derives from Il2CppObjectBase, so the interop helpers apply to them;
        /// Human carries ref-parameter overloads and an async method, and CityData a static
        /// Instance field.
        /// </summary>
        const string GameSource = @"
using Il2CppInterop.Runtime.InteropTypes;
public class Actor : Il2CppObjectBase { }
public class Human : Actor {
    public string name;
    public void Swap(ref Actor other) { }
    public void Swap(ref Actor other, bool loud) { }
    public bool Count(ref int n) => true;
    public async System.Threading.Tasks.Task LoadAsync() { await System.Threading.Tasks.Task.Yield(); }
}
public class CityData : Il2CppObjectBase { public static CityData Instance; public string cityName; }";

        // The usings every test source starts with.
        public const string Usings = "using System; using System.Threading.Tasks; using HarmonyLib; using SodApi;\n";

        /// <summary>
        /// Lazy makes the framework scan and both emits happen once per test run, on the first
        /// Document call, and the default Lazy is thread-safe when tests run in parallel; an
        /// exception thrown while building is cached, so every later test fails the same way.
        /// </summary>
        static readonly Lazy<MetadataReference[]> References = new Lazy<MetadataReference[]>(() =>
        {
            // TRUSTED_PLATFORM_ASSEMBLIES lists the running runtime's assembly paths separated by
            // the platform path separator; only System.*, netstandard.dll and mscorlib.dll are
            // kept.
            var framework = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Where(p => Path.GetFileName(p) is var f && (f.StartsWith("System.") || f is "netstandard.dll" or "mscorlib.dll"))
                .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
            var stubs = Emit("Stubs", StubsSource, framework);
            // The game source needs Stubs, since Actor derives from Il2CppObjectBase there; Append
            // returns a new sequence, leaving framework unchanged.
            var game = Emit("Assembly-CSharp", GameSource, framework.Append(stubs));
            return framework.Append(stubs).Append(game).ToArray();
        });

        /// <summary>
        /// Compiles one source to a DLL in memory; a stub source that fails to compile stops the
        /// run here, with the compiler's diagnostics as the message.
        /// </summary>
        static MetadataReference Emit(string name, string source, IEnumerable<MetadataReference> references)
        {
            var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            var result = compilation.Emit(image);
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            // ToArray copies the bytes, so the reference stays valid after the stream is disposed.
            return MetadataReference.CreateFromImage(image.ToArray());
        }

        /// <summary>
        /// Every concrete DiagnosticAnalyzer in the Rules assembly is created by reflection, so a
        /// new analyzer is picked up with no list to update, provided it has a public parameterless
        /// constructor.
        /// </summary>
        static readonly ImmutableArray<DiagnosticAnalyzer> Analyzers = typeof(Rules).Assembly.GetTypes()
            .Where(t => typeof(DiagnosticAnalyzer).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (DiagnosticAnalyzer)Activator.CreateInstance(t)).ToImmutableArray();

        /// <summary>
        /// A new AdhocWorkspace per call keeps tests from sharing solution state; the project is a
        /// DLL named Mod with the shared references and one file, Mod.cs.
        /// </summary>
        public static Document Document(string source) => new AdhocWorkspace().CurrentSolution
            .AddProject("Mod", "Mod", LanguageNames.CSharp)
            .WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .WithMetadataReferences(References.Value)
            .AddDocument("Mod.cs", source);

        // Every analyzer diagnostic; the source itself must compile and no analyzer may throw (AD0001).
        public static async Task<ImmutableArray<Diagnostic>> Diagnose(Document document)
        {
            var compilation = await document.Project.GetCompilationAsync();
            var all = await compilation.WithAnalyzers(Analyzers).GetAllDiagnosticsAsync();
            // Warnings are allowed through; compiler errors and AD0001, reported when an analyzer
            // throws, fail the test.
            Assert.Empty(all.Where(d => d.Severity == DiagnosticSeverity.Error || d.Id == "AD0001"));
            // Only diagnostics whose ID starts with SOD are returned, dropping compiler warnings
            // and any other analyzer's reports.
            return all.Where(d => d.Id.StartsWith("SOD")).ToImmutableArray();
        }

        // The text after the fix's action number `action` for the first diagnostic it fixes.
        public static async Task<string> Fix(CodeFixProvider fix, string source, int action = 0)
        {
            var document = Document(source);
            // First throws when nothing the provider can handle was reported, which fails the
            // test.
            var diagnostic = (await Diagnose(document)).First(d => fix.FixableDiagnosticIds.Contains(d.Id));
            var actions = new List<CodeAction>();
            // The callback keeps actions in the order the provider registers them, and that order
            // is what the action index counts.
            await fix.RegisterCodeFixesAsync(new CodeFixContext(document, diagnostic, (a, _) => actions.Add(a), CancellationToken.None));
            // The chosen action must produce exactly one ApplyChangesOperation, or Single throws.
            var operation = (await actions[action].GetOperationsAsync(CancellationToken.None)).OfType<ApplyChangesOperation>().Single();
            // The edited document is looked up by the original ID in the changed solution.
            return (await operation.ChangedSolution.GetDocument(document.Id).GetTextAsync()).ToString();
        }
    }
}
