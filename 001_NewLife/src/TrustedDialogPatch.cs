using BepInEx.Logging;
using HarmonyLib;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using UnityEngine;

namespace NewLife;

/* A dialog spoken to a trusted person ("knows you") never rolls for success; they just say yes. */
[HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
internal static class TrustedDialogPatch
{
    static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("NewLife.Dialog");

    /* Prefix + finalizer, not a plain prefix: the finalizer restores the preset's success roll
     * once the dialog has run, whether or not it threw. Try/catch everywhere, since an exception
     * here would be uncaught in the game. */
    static void Prefix(EvidenceWitness.DialogOption dialog, Interactable saysTo, out DialogPreset __state)
    {
        // Null tells the finalizer nothing changed; the out parameter needs a value on every
        // return.
        __state = null;
        try
        {
            var preset = dialog?.preset;
            if (preset == null || Plugin.TrustedIds.Count == 0) return;
            var speaker = saysTo?.isActor?.TryCast<Human>();
            if (speaker == null) return;
            bool trusted = Plugin.TrustedIds.Contains(speaker.humanID);
            Log.LogInfo($"'{preset.name}' to {speaker.GetCitizenName()}: success roll={preset.useSuccessTest}, knows you={trusted}"
                + (trusted && preset.useSuccessTest ? Lang.T(" → roll skipped, they say yes") : ""));
            if (!trusted || !preset.useSuccessTest) return;
            preset.useSuccessTest = false;
            // Set only after the flip, so an early return or an exception before here leaves
            // nothing to restore.
            __state = preset;
        }
        catch { }
    }

    static void Finalizer(DialogPreset __state)
    {
        // Writes true rather than a saved value, since the prefix only clears rolls that were on.
        if (__state != null) __state.useSuccessTest = true;
    }
}
