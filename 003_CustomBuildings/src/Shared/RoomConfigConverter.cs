using System.Collections.Generic;
using System.ComponentModel;

namespace CustomBuildings.Shared;

/// <summary>A text field with a drop-down of choices. The field still accepts a name
/// typed by hand.</summary>
public class ChoiceConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;
    /// <summary>
    /// Not exclusive, so the grid keeps a typed name that is not in the list.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => false;
    protected virtual List<string> Choices => new();
    /// <summary>
    /// Builds a new collection from Choices on each call, so changes to Values show the next time
    /// the list opens.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) => new(Choices);
}

/// <summary>Room-config (room type) fields only.</summary>
public sealed class RoomConfigConverter : ChoiceConverter
{
    /// <summary>
    /// Static, so one list serves every field using this converter; while it is empty the drop-down
    /// has no entries but typing still works.
    /// </summary>
    public static readonly List<string> Values = new();
    protected override List<string> Choices => Values;
}

/// <summary>Room-kind fields only.</summary>
public sealed class RoomKindConverter : ChoiceConverter
{
    public static readonly List<string> Values = new();
    protected override List<string> Choices => Values;
}

/// <summary>Place-name fields only.</summary>
public sealed class PlaceConverter : ChoiceConverter
{
    public static readonly List<string> Values = new();
    protected override List<string> Choices => Values;
}

/// <summary>Yes/No/(as based on) for the room-type settings (well lit, lights on at start, public): the
/// field holds true, false or empty (= as based on, the setting simply not applied).</summary>
public sealed class YesNoConverter : TypeConverter
{
    private const string Same = "(as based on)";
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;
    /// <summary>
    /// Exclusive: only the three entries can be picked.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) =>
        new(new object?[] { null, true, false });
    public override bool CanConvertFrom(ITypeDescriptorContext? context, System.Type sourceType) => sourceType == typeof(string);
    public override bool CanConvertTo(ITypeDescriptorContext? context, System.Type destinationType) => destinationType == typeof(string);
    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value) =>
        value is string s ? s switch { "Yes" => true, "No" => false, _ => null } : null;
    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, System.Type destinationType) =>
        value is bool b ? (b ? "Yes" : "No") : Same;
}
