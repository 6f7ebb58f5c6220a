/*
 * Describes a load; any kind other than Continue counts as new.
 */
using System;

namespace SodApi;

internal sealed class LoadInfo
{
    public LoadKind Kind;
    public string? SavePath;
    public string? CityName;
    public bool IsSandbox;
    public IntPtr Constructor;

    public bool IsNewGame => Kind != LoadKind.Continue;
}
