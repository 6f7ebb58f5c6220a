using System;
using Il2CppSystem.Collections.Generic;

namespace SodApi;

/// <summary>
/// One side job, which is how a case begins.
/// </summary>
public sealed class SideJobInfo
{
    /// <summary>
    /// Every getter below catches failures from the native job and returns a fallback instead of
    /// throwing: -1 for Id, empty text, default references and state, false, 0 or null. Type
    /// prefers the preset's asset name and falls back to presetStr when there is no preset.
    /// </summary>
    internal SideJobInfo(SideJob j) => Native = j;

    public SideJob Native { get; }

    /// <summary>The job's id in the run.</summary>
    public int Id { get { try { return Native.jobID; } catch { return -1; } } }

    /// <summary>Which kind of case the job starts, as the preset's asset name.</summary>
    public string Type { get { try { JobPreset? p = Native.preset; return p is not null ? p.name ?? "" : Native.presetStr ?? ""; } catch { return ""; } } }

    /// <summary>The citizen the job was posted by.</summary>
    public CitizenRef Poster { get { try { return CitizenRef.From(Native.poster); } catch { return default; } } }

    /// <summary>The citizen the job is about.</summary>
    public CitizenRef Target { get { try { return CitizenRef.From(Native.purp); } catch { return default; } } }

    public bool IsAccepted { get { try { return Native.accepted; } catch { return false; } } }
    public bool IsFailed { get { try { return Native.failed; } catch { return false; } } }

    /// <summary>Where the job stands.</summary>
    public SideJob.JobState State { get { try { return Native.state; } catch { return default; } } }

    /// <summary>The job's reward.</summary>
    public int Reward { get { try { return Native.reward; } catch { return 0; } } }

    public Case? Case { get { try { return Native.thisCase; } catch { return null; } } }

    /// <summary>Sets what the client pays.</summary>
    public bool SetReward(int crows) => JobsEngine.SetReward(this, crows);

    /// <summary>Ends the job.</summary>
    public bool End() => JobsEngine.End(this);

    /// <summary>
    /// Built only from the guarded getters, so it never throws; an unreadable job shows as #-1.
    /// </summary>
    public override string ToString() => $"SideJob #{Id} {Type} ({(IsAccepted ? "accepted" : "posted")}, {Reward})";
}
