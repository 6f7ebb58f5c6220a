using System;
using System.Collections.Generic;

namespace SodApi;

public sealed class ModWork
{
    private readonly ModContext _mod;
    internal ModWork(ModContext mod) => _mod = mod;

    /// <summary>Declares a job on the company listing board.</summary>
    /// <param name="id">local to your mod</param>
    /// <param name="title">the job's title</param>
    public ModJob Job(string id, LocalizedText title, Action<JobBuilder> configure)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A job id is required.", nameof(id));
        if (configure is null)
            throw new ArgumentNullException(nameof(configure));
        // The id is trimmed, and a null title falls back to the id with no translations.
        return WorkEngine.Declare(_mod, id.Trim(), title ?? new LocalizedText(id, System.Array.Empty<(string, string)>()), configure);
    }

    public IReadOnlyList<ModJob> All => WorkEngine.JobsOf(_mod.Id);
    /// <summary>
    /// Jobs are looked up as "modId/id", with the id trimmed the same way as in Job.
    /// </summary>
    public ModJob? Get(string id) => string.IsNullOrWhiteSpace(id) ? null : WorkEngine.Find(_mod.Id + "/" + id.Trim());
}

/// <summary>A rank of a job: its name, the xp it takes and its pay multiplier.</summary>
public sealed class JobRank
{
    internal JobRank(LocalizedText name, int xp, float pay) { Name = name; Xp = xp; PayMultiplier = pay; }

    public LocalizedText Name { get; }
    public int Xp { get; }
    public float PayMultiplier { get; }

    /// <summary>
    /// For example "Clerk (100 xp, x1.5)".
    /// </summary>
    public override string ToString() => $"{Name} ({Xp} xp, x{PayMultiplier})";
}
