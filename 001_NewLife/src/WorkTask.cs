using System;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using SodApi;

namespace NewLife;

// =============== Day at a job: tasks around the site ===============
//
// A job can carry a few small tasks that are done around the workplace.

internal sealed class WorkTask
{
    public string Id, Label, Bar;
    /// <summary>
    /// Flags combine, so by default a task can target both furniture and citizens; narrowing it
    /// means assigning a single flag.
    /// </summary>
    public SodApi.ActionTargets Targets = ActionTargets.Furniture | ActionTargets.Citizens;
    // Only objects carrying these words count.
    public string[] Keywords = Array.Empty<string>();
    public double Seconds = 6;
    public float PayFactor = 0.5f;   // share of the day's wage this task is worth
    public int CooldownMinutes = 120;
    public int MaxPerDay = 8;
    public bool CustomersOnly, StaffOnly;
    public bool AnywhereInBuilding;
    /// <summary>
    /// AnywhereInBuilding, AnywhereInCity and AroundHome are separate flags, and nothing here keeps
    /// more than one from being set.
    /// </summary>
    public bool AnywhereInCity;
    public bool AroundHome;
    public string Done;                           // shift note
}

/// <summary>
/// A job as the mod defines it, with its own site tasks in Tasks.
/// </summary>
internal sealed class JobDef
{
    public string Title;
    public string[] Presets;          // SO-preset names tried first
    public string Category;           // fallback: preset whose category has this name
    public WorkTask[] Tasks;
    public string Perks;              // shift note
    public bool NoWage;
    public bool AnyTime;              // day or night
}
