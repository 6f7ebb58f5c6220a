using System.Collections.Generic;

namespace SodApi;

public static partial class Sod
{
    /// <summary>The game's own string layers and the current language.</summary>
    public static partial class Text
    {
        /// <summary>The interface string layer.</summary>
        public const string Interface = "ui.interface";
        /// <summary>The popup string layer.</summary>
        public const string Popups = "ui.popups";
        /// <summary>The game message string layer.</summary>
        public const string GameMessages = "ui.gamemessage";
        /// <summary>The tooltip string layer.</summary>
        public const string Tooltips = "ui.tooltips";

        /// <summary>The game language changed.</summary>
        public static SodEvent<LanguageChangedArgs> LanguageChanged { get => LanguageChangedEvent; set { } }

        /// <summary>The language content currently resolves in.</summary>
        public static string Language => TextRegistry.Language;

        /// <summary>Every language the store knows.</summary>
        public static IReadOnlyList<string> Languages => TextRegistry.Languages;

        /// <summary>True once the store has loaded its translations.</summary>
        public static bool IsLoaded => TextRegistry.IsLoaded;
    }
}
