/*
 * Registers ObjectiveEngine as a kit module with order 45, whose Init starts the engine. Also
 * declares the compact property-bag DTOs for objective data: a goal, a single objective record
 * with its id, mod and key, and a message that carries one record or a list of records.
 */
using System.Collections.Generic;

namespace SodApi;

internal sealed class ObjectivesKitModule : IKitModule
{
    public int Order => 45;

    public void Init() { ObjectiveEngine.Init(); }
}

internal sealed class ObjGoalDto
{
    public byte K { get; set; }
    public int I { get; set; }
    public string? S { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float R { get; set; }
}

internal sealed class ObjRecDto
{
    public string? I { get; set; }   // id
    public string? M { get; set; }   // mod
    public string? K { get; set; }   // key
    public string? C { get; set; }
    public ObjGoalDto? G { get; set; }
    public string[]? A { get; set; }
    public string? T { get; set; }
    public byte S { get; set; }
    public ushort B { get; set; }
    public bool N { get; set; }
}

internal sealed class ObjMsgDto
{
    public byte O { get; set; }
    public ObjRecDto? R { get; set; }
    public List<ObjRecDto>? L { get; set; }
    public string? I { get; set; }
    public ushort B { get; set; }
}
