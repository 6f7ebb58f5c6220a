using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security;

namespace SodApi;

/// <summary>In-memory model of one sidecar file: the parsed manifest plus the entries read FROM the file itself.</summary>
internal sealed class SidecarData
{
    /// <summary>
    /// The sidecar format number, kept next to the entries read from the file.
    /// </summary>
    public int Format;
    public string Game;              // game build at write time (informational)
    public string SaveFile;          // tied sidecar: the save file name it belongs to
    public DateTime SaveModifiedUtc; // tied sidecar: save file write time at sidecar write
    public bool Coop;                // written by a co-op HOST
    public string HostSave;          // written by a co-op CLIENT: the save it copies
    public bool HasRaw;              // raw data present
    public long SaveLength = -1;     // raw save length at write time (-1: unknown)
    /// <summary>
    /// Keys are ordinal, so they are case-sensitive. Slot data is stored under
    /// "slot/{modId}/{key}".
    /// </summary>
    public readonly Dictionary<string, string> Json = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Text = new(StringComparer.Ordinal);
}
