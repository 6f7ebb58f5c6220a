using System;
using System.Reflection;
using System.Security;
using System.Text.Json;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using SodApi.Net;
using UnityEngine;

namespace SodApi;

/// <summary>
/// Harmony Prefix/Postfix around the game's save capture: the prefix lets the
/// BeforeSave handling run first, the postfix tracks the returned task for AfterSave.
/// It never cancels the call.
/// </summary>
internal static class SaveCapturePatch
{
    /// <summary>
    /// Exceptions are caught and logged, never rethrown, so a failing BeforeSave handler cannot
    /// abort the game's save; the void return means the original always runs.
    /// </summary>
    internal static void Prefix(object[] __args, MethodBase __originalMethod)
    {
        try
        {
            SaveService.OnCaptureBegin(__args, __originalMethod);
        }
        catch (Exception e)
        {
            // Keyed by exception type, so a failure that repeats on every save is logged once per
            // type.
            Kit.Self?.Log.Once("save-prefix:" + e.GetType().Name,
                "BeforeSave handling failed (the game's save continues): " + Guard.Unwrap(e), LogLevel.Warning);
        }
    }

    /// <summary>
    /// __result is the task the capture returns; AfterSave follows it rather than firing when this
    /// method returns.
    /// </summary>
    internal static void Postfix(Il2CppSystem.Threading.Tasks.Task __result)
    {
        try
        {
            SaveService.OnCaptureReturned(__result);
        }
        catch (Exception e)
        {
            Kit.Self?.Log.Once("save-postfix:" + e.GetType().Name,
                "AfterSave tracking failed: " + Guard.Unwrap(e), LogLevel.Warning);
        }
    }
}

/// <summary>
/// The save-business runtime module: initialises the save service.
/// </summary>
internal sealed class SaveModule : IKitModule
{
    public int Order => 5;
    public void Init() => SaveService.Init();
}

/// <summary>
/// The one options instance of the save slots' payloads.
/// Deliberately WITHOUT CamelCase: the casing rules of the kit stay untouched here.
/// </summary>
internal static class SaveJson
{
    /// <summary>
    /// IncludeFields lets public fields of slot types round-trip. Named float literals let NaN and
    /// Infinity serialize instead of throwing.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = KitJson.AddGameConverters(new JsonSerializerOptions
    {
        IncludeFields = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = false
    }, "in a save slot");
}
