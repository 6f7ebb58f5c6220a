using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SodApi;
using UnityEngine;
using UnityEngine.UI;
using Harmony = HarmonyLib.Harmony;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyFinalizer = HarmonyLib.HarmonyFinalizer;

namespace NewLife;

// If the game's own login screen setup throws, the exception is swallowed and
// the plugin recovers the computer it belongs to.

[HarmonyPatch(typeof(ComputerLogin), nameof(ComputerLogin.OnSetup))]
internal static class LoginGuard
{
    /// <summary>
    /// Returning null swallows any exception from OnSetup. Errors during recovery are ignored too,
    /// so nothing is thrown back into the game.
    /// </summary>
    private static Exception Finalizer(ComputerLogin __instance, Exception __exception)
    {
        if (__exception == null) return null;
        try { Plugin.AfterLoginCrash(Plugin.ComputerOfLogin(__instance)); } catch { }
        return null;                                 // let the game carry on
    }
}
