using System;
using System.Collections.Concurrent;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SodApi;

// MonoBehaviour that counts frames and drives the Update()/LateUpdate() ticks. IL2CPP needs the (IntPtr) ctor.
internal sealed class KitRunner : MonoBehaviour
{
    internal static int Frame;
    public KitRunner(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Frame is incremented before the tick handlers run, so they see this frame's number.
    /// </summary>
    private void Update() { Frame++; Ticks.RunUpdate(); }
    private void LateUpdate() => Ticks.RunLateUpdate();
}
