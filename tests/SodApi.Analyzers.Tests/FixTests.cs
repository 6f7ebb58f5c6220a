/*
 * Runs each code action on a small mod source through Harness.Fix and compares the whole resulting
 * text, so placement of added lines, usings and comments is checked along with the rewrite. The
 * actions covered add the dependency attribute to a plugin class, rewrite interop casts and drop a
 * clock seed from Random.
 */
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CodeFixes;
using Xunit;

namespace SodApi.Analyzers.Tests
{
    public class FixTests
    {
        [Fact]
        public async Task AddDependency_adds_the_attribute_and_the_using()
        {
            const string before = "using SodApi;\n\nnamespace Mod\n{\n    // The plugin.\n    [BepInEx.BepInPlugin(\"a\", \"A\", \"1\")]\n    public class P : SodPlugin { }\n}\n";
            // BepInPlugin is written qualified, so using BepInEx is added after the existing
            // using, and the new attribute goes below the existing one, still under the leading
            // comment.
            const string after = "using SodApi;\nusing BepInEx;\n\nnamespace Mod\n{\n    // The plugin.\n    [BepInEx.BepInPlugin(\"a\", \"A\", \"1\")]\n    [BepInDependency(\"sodapi.core\")]\n    public class P : SodPlugin { }\n}\n";
            Assert.Equal(after, await Harness.Fix(new AddDependencyFix(), before));
        }

        [Fact]
        public async Task AddDependency_goes_first_on_a_partial_without_attributes()
        {
            // The diagnostic sits on the first declaration, which here carries no attribute.
            const string before = "using BepInEx;\nusing SodApi;\n// Half one.\npartial class P { }\n[BepInPlugin(\"a\", \"A\", \"1\")]\npartial class P : SodPlugin { }\n";
            // The attribute lands between the comment and the first half, and no using is added
            // because BepInEx is already imported.
            const string after = "using BepInEx;\nusing SodApi;\n// Half one.\n[BepInDependency(\"sodapi.core\")]\npartial class P { }\n[BepInPlugin(\"a\", \"A\", \"1\")]\npartial class P : SodPlugin { }\n";
            Assert.Equal(after, await Harness.Fix(new AddDependencyFix(), before));
        }

        /// <summary>
        /// The first argument picks which registered action runs; action 1 on a plain cast gives
        /// .Cast, while action 0 on an indexer cast gives .As.
        /// </summary>
        [Theory]
        [InlineData(0, "Actor a = null; var h = a as Human;", "Actor a = null; var h = a.As<Human>();")]
        [InlineData(0, "Actor a = null; var h = a is Human;", "Actor a = null; var h = a.Is<Human>();")]
        [InlineData(1, "Actor a = null; var h = (Human)a;", "Actor a = null; var h = a.Cast<Human>();")]
        [InlineData(0, "Actor[] a = null; var h = (Human)a[0];", "Actor[] a = null; var h = a[0].As<Human>();")]
        [InlineData(0, "Actor a = null; var h = a is Human x;", "Actor a = null; var h = a.As<Human>() is Human x;")]
        public async Task InteropCast_rewrites_to_the_interop_calls(int action, string before, string after)
        {
            // The file has no `using SodApi;`: the .As/.Is rewrites add it, .Cast does not.
            const string head = "using System;\nclass C { void M() { ";
            var text = await Harness.Fix(new InteropCastFix(), head + before + " } }\n", action);
            // The added using is removed before comparing, so one expected text serves every
            // action; the next assert checks that it appears exactly when action is 0.
            Assert.Equal(head + after + " } }\n", text.Replace("using SodApi;\n", ""));
            Assert.Equal(action == 0, text.Contains("using SodApi;"));
        }

        [Fact]
        public async Task ClockSeed_drops_the_seed()
        {
            const string head = Harness.Usings + "class C { Random r = ";
            // Only the Environment.TickCount argument goes; the rest of the line stays as written.
            Assert.Equal(head + "new Random(); }", await Harness.Fix(new ClockSeedFix(), head + "new Random(Environment.TickCount); }"));
        }
    }
}
