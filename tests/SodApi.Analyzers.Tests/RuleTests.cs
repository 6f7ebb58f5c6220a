using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SodApi.Analyzers.Tests
{
    public class RuleTests
    {
        // Each source is compiled after Harness.Usings plus `using BepInEx;`; `count` is how often the rule fires.
        [Theory]
        // SOD0001: a SodPlugin or a plugin calling Sod.Register without the dependency; the guid is compared ignoring case.
        [InlineData("SOD0001", 1, "[BepInPlugin(\"a\", \"A\", \"1\")] public class P : SodPlugin { }")]
        [InlineData("SOD0001", 1, "[BepInPlugin(\"a\", \"A\", \"1\")] public class P { void Load() { Sod.Register(this); } }")]
        [InlineData("SOD0001", 0, "[BepInPlugin(\"a\", \"A\", \"1\"), BepInDependency(\"SodApi.Core\")] public class P : SodPlugin { }")]
        [InlineData("SOD0001", 0, "[BepInPlugin(\"a\", \"A\", \"1\")] public class P { }")]
        // SOD0002: downcasts between interop types in every form; upcasts and the .As/.Is calls pass.
        [InlineData("SOD0002", 4, "class C { void M(Actor a, Actor[] all) { var h = a as Human; var g = (Human)a; if (a is Human) { } foreach (Human x in all) { } } }")]
        [InlineData("SOD0002", 1, "class C { bool M(Actor a) => a is Human { name: null }; }")]
        [InlineData("SOD0002", 0, "class C { void M(Human h, Actor a) { var x = (Actor)h; var y = a.As<Human>(); } }")]
        // SOD0003: a game chain inside Task.Run is reported once; a body posted back to the main thread is not.
        [InlineData("SOD0003", 1, "class C { void M() { Task.Run(() => { var n = CityData.Instance.cityName; }); } }")]
        [InlineData("SOD0003", 1, "class C { void M(Human h) { Sod.Background.Run(() => { var n = h.name; }); } }")]
        [InlineData("SOD0003", 0, "class C { void M() { Task.Run(() => Sod.MainThread.Post(() => { var n = CityData.Instance.cityName; })); } }")]
        // SOD0004: a game object held directly or through a member of a source type; plain values pass.
        [InlineData("SOD0004", 1, "class C { void M(ModSave s) { s.Slot<Human>(\"who\", null); } }")]
        [InlineData("SOD0004", 1, "public class Box { public Human[] People; } class C { void M(ModNet n) { n.Message<Box>(\"box\", b => { }); } }")]
        [InlineData("SOD0004", 0, "public class Box { [System.Text.Json.Serialization.JsonIgnore] public Human Who; public int Id; } class C { void M(ModSave s) { s.Slot(\"n\", new Box()); } }")]
        // SOD0005: subscriptions added from a tick lambda or a tick method; a kept handle passes.
        [InlineData("SOD0005", 1, "class C { SodEvent<int> e; void M(ModTicks t) { t.Update(\"poll\", () => { e.Subscribe(x => { }); }); } }")]
        [InlineData("SOD0005", 1, "class C { event Action Changed; void M(ModTicks t) { t.Update(\"poll\", Tick); } void Tick() { Changed += () => { }; } }")]
        [InlineData("SOD0005", 0, "class C { SodEvent<int> e; object h; void M(ModTicks t) { t.Update(\"poll\", () => { h ??= e.Subscribe(x => { }); }); } }")]
        // SOD0006: ref/out of a reference type on an IL2CPP target, or an async target, in either naming form.
        [InlineData("SOD0006", 1, "[HarmonyPatch(typeof(Human), \"Swap\", typeof(Actor))] class P { }")]
        [InlineData("SOD0006", 1, "[HarmonyPatch(typeof(Human))] class P { [HarmonyPatch(\"LoadAsync\")] static void Prefix() { } }")]
        [InlineData("SOD0006", 1, "class C { void M(ModPatcher p) { p.Before(typeof(Human), \"Swap\", a => { }, \"loud\"); } }")]
        [InlineData("SOD0006", 0, "[HarmonyPatch(typeof(Human), \"Count\")] class P { }")]
        [InlineData("SOD0006", 0, "class C { void M(ModPatcher p) { p.After(typeof(C), \"Own\", a => { }); } static void Own(ref string s) { } }")]
        // SOD0007: a clock seed for new Random; a fixed seed or none passes.
        [InlineData("SOD0007", 1, "class C { Random r = new Random(DateTime.Now.Millisecond); }")]
        [InlineData("SOD0007", 1, "class C { Random r = new Random((int)System.Diagnostics.Stopwatch.GetTimestamp()); }")]
        [InlineData("SOD0007", 0, "class C { Random r = new Random(42), s = new Random(); }")]
        public async Task Rule_fires_on_its_form_only(string id, int count, string source)
        {
            var found = await Harness.Diagnose(Harness.Document(Harness.Usings + "using BepInEx;\n" + source));
            Assert.Equal(count, found.Count(d => d.Id == id));
            // Each source targets one rule only.
            Assert.All(found, d => Assert.Equal(id, d.Id));
        }
    }
}
