/*
 * Pairs a name with a type, both fixed at construction; ToString shows the name, then the type's
 * short name in parentheses.
 */
using System;

namespace SodApi;

public sealed class PresetField
{
    internal PresetField(string name, Type type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }

    public Type Type { get; }

    public override string ToString() => Name + " (" + Type.Name + ")";
}
