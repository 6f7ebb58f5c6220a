using System;
using SodApi.Net.Abstractions;
using BepInEx;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;

namespace SodApi
{
    /// <summary>
    /// Describes one mod: its name, its plugin GUID and whether it is the API itself. Plain read-only fields only.
    /// </summary>
    internal sealed class DiagModTag
    {
        /// <summary>The mod's name ("?" if unknown).</summary>
        internal readonly string Name;
        /// <summary>The declaring plugin GUID ("" if unknown).</summary>
        internal readonly string Guid;
        /// <summary>Whether the mod is the API itself.</summary>
        internal readonly bool IsKit;
        /// <summary>
        /// Null name and GUID are replaced with "?" and "", so neither field is ever null.
        /// </summary>
        internal DiagModTag(string name, string guid, bool isKit)
        { Name = name ?? "?"; Guid = guid ?? ""; IsKit = isKit; }
    }
}
