using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// Named text dictionaries. Runtime additions carry the calling mod's stamp.
    /// </summary>
    public static partial class Text
    {
        /// <summary>Add one text entry stamped by the calling mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(string dictionary, string key, LocalizedText text)
            => TextRegistry.Add(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), dictionary, key, text);

        /// <summary>Remove a key from a dictionary.</summary>
        public static void Remove(string dictionary, string key) => TextRegistry.Remove(dictionary, key);

        /// <summary>The current language's text for a key, or <paramref name="fallback"/>.</summary>
        public static string Get(string dictionary, string key, string fallback = null) => TextRegistry.Get(dictionary, key, fallback);

        /// <summary>True if the key resolves in this dictionary.</summary>
        public static bool Has(string dictionary, string key) => TextRegistry.Has(dictionary, key);

        /// <summary>
        /// One shared instance serves every subscriber. TextRegistry.EnsureHook is handed to it
        /// along with the name, unlike the VMail events, which take only a name.
        /// </summary>
        internal static readonly SodEvent<LanguageChangedArgs> LanguageChangedEvent = new("Text.LanguageChanged", TextRegistry.EnsureHook);
    }
}
