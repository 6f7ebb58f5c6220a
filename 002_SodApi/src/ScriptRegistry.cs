/*
 * Tracks the running CitizenScripts so that each citizen has at most one running at a time, and
 * all of them stop when the world unloads. The unload handler is subscribed only once, on the
 * first Add.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SodApi
{
    internal static class ScriptRegistry
    {
        private static bool _hooked;
        private static readonly List<CitizenScript> _live = new();

        internal static void Add(CitizenScript s)
        {
            if (!_hooked)
            {
                _hooked = true;
                Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ =>
                {
                    // Iterates over a copy because Stop can reach Remove, which changes the list.
                    foreach (var running in _live.ToArray()) running.Stop();
                    _live.Clear();
                });
            }
            // One script to a character, so the older one is no longer running.
            foreach (var prior in _live.ToArray())
                if (!ReferenceEquals(prior, s) && prior.Citizen == s.Citizen) prior.Stop();
            if (!_live.Contains(s)) _live.Add(s);
        }

        internal static void Remove(CitizenScript s) => _live.Remove(s);

        internal static IReadOnlyList<CitizenScript> All => _live.ToArray();
    }
}
