using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SodApi;

// The game-type work behind the extension methods.
internal static class ExtImpl
{
    internal static AddressRef Workplace(Human h)
    {
        var employer = h != null ? h.job?.employer : null;
        if (employer == null) return default;
        // Prefer the employer's own address; fall back to its place of business.
        var addr = AddressRef.From(employer.address);
        // An employer with no valid address of its own falls back to its place of business, which
        // may also be invalid.
        return addr.IsValid ? addr : AddressRef.From(employer.placeOfBusiness);
    }

    internal static CompanyRef Employer(Human h)
    {
        var job = h != null ? h.job : null;
        return job != null ? CompanyRef.From(job.employer) : default;
    }

    internal static bool IsPreset(Interactable i, string presetName)
    {
        if (i == null || string.IsNullOrEmpty(presetName)) return false;
        var preset = i.preset;
        if (preset == null) return false;

        // Identity when the name resolves, the preset's name when it does not.
        var target = PresetIndex.Interactable(presetName);
        // Native pointers are compared because two interop wrappers of the same game object can be
        // different managed instances.
        if (target != null) return ((Il2CppObjectBase)target).Pointer == ((Il2CppObjectBase)preset).Pointer;
        return string.Equals(preset.name, presetName, StringComparison.OrdinalIgnoreCase);
    }

    // The co-op key for an object: a hash of position plus preset, so every client computes the
    // same value for the same object.
    internal static int CoopKey(Interactable i)
    {
        if (i == null) return 0;

        // Prefer the spawn position, then the live position, then the world position; a position
        // at the origin counts as unknown.
        var p = i.spWPos;
        // A squared length above 0.0001 means the point is more than 0.01 units from the origin.
        var k = (p.x * p.x + p.y * p.y + p.z * p.z) > 0.0001f ? Cell(p) : 0;
        if (k == 0)
        {
            var w = i.wPos;
            if (w.x * w.x + w.y * w.y + w.z * w.z > 0.0001f) k = Cell(w);
        }
        // The last fallback is used without the origin test.
        if (k == 0) k = Cell(i.GetWorldPosition(true));
        if (k == 0) return 0;
        var preset = i.preset;
        // A missing preset or preset name hashes as "?", so such objects can still get a key.
        var pidStr = preset != null ? preset.name ?? "?" : "?";
        unchecked
        {
            var h = k;
            // Each character is folded in as h*31 + char. With unchecked, overflow wraps instead
            // of throwing.
            for (int j = 0; j < pidStr.Length; j++) h = (h * 31) + pidStr[j];
            return h;
        }
    }

    // A fixed 0.1-unit grid key of a float position, (x10, y10, z10) each rounded half-to-even.
    private static int Cell(Vector3 p)
    {
        var x = (int)Math.Round(p.x * 10f, MidpointRounding.ToEven);
        var y = (int)Math.Round(p.y * 10f, MidpointRounding.ToEven);
        var z = (int)Math.Round(p.z * 10f, MidpointRounding.ToEven);
        // For example, (1.25, 0, 0.25) gives cells (12, 0, 2), because 2.5 rounds to even 2. The
        // result is ((527+12)*31+0)*31+2 = 517981.
        return ((((unchecked(17 * 31) + x) * 31) + y) * 31) + z;
    }
}
