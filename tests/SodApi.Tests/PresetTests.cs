/*
 * Checks edits to game presets through Sod.Presets and to tunable fields through Sod.Tuning. Each
 * change is expected on the game's live object a couple of frames later, and each test resets in a
 * finally block so that the original values are back before the next test. ReadLive reads a preset
 * value back by reflection, formatted for comparison as text.
 */
using SodApi;
using UnityEngine;

namespace SodApi.Tests;

/// <summary>Preset edits (Sod.Presets) and tuning (Sod.Tuning): changes reach the game's own objects and are put back.</summary>
[Collection("Game")]
public class PresetTests
{
    private static InteractablePreset Soda => Sod.Presets.Interactable("Soda");

    [Fact]
    public void PresetEditsReachTheLivePresetAndResetPutsTheOriginalBack()
    {
        float before = Soda.consumableAmount;
        Assert.Contains(Sod.Presets.Fields("InteractablePreset"), f => f.Name == "consumableAmount" && f.Type == typeof(float));
        // Adds 0.25 to the current amount so that the change is visible, whatever the starting
        // value.
        Assert.True(Sod.Presets.Set("InteractablePreset", "Soda", "consumableAmount", before + 0.25f));
        Game.Frames(2);
        Assert.Equal(before + 0.25f, Soda.consumableAmount);
        Sod.Presets.Reset("InteractablePreset", "Soda", "consumableAmount");
        Game.Frames(2);
        Assert.Equal(before, Soda.consumableAmount);
    }

    [Theory]
    [InlineData("InteractablePreset", "soda", "ISMONEY", true)]             // names and fields ignore case
    [InlineData("NoSuchPreset", "Soda", "isMoney", false)]
    [InlineData("InteractablePreset", "Soda", "actions", false)]            // a list is not a field that can be changed
    [InlineData("InteractablePreset", "NoSuchItem", "isMoney", false)]      // the world is ready, so the preset must exist
    public void PresetEditsNeedAKnownTypePresetAndSimpleField(string type, string preset, string field, bool accepted)
    {
        // True is tried as the value each time; only the first case, whose names differ only in
        // case, is accepted.
        try { Assert.Equal(accepted, Sod.Presets.Set(type, preset, field, true)); }
        finally { Sod.Presets.ResetAll(); Game.Frames(2); }
    }

    [Theory]
    [InlineData("InteractablePreset", "Soda", "consumableAmount", float.NaN, null)]
    [InlineData("CompanyPreset", "Diner", "previousFakeSalesRecords", 2.6f, "3")]
    [InlineData("InteractablePreset", "Soda", "isMoney", "True", null)]
    [InlineData("InteractablePreset", "Soda", "isMoney", "1", "True")]
    [InlineData("InteractablePreset", "Soda", "value", "1,2,3", null)]
    [InlineData("CruncherAppPreset", "Login", "screenLightColourOnLoad", "0.5,0.25,1", "0.5,0.25,1,1")]   // three parts give alpha 1
    [InlineData("FurniturePreset", "Shelf", "decorClass", "plants", "Plants")]     // an enum by its name, any case
    public void PresetValuesMustFitTheFieldType(string type, string preset, string field, object value, string live)
    {
        try
        {
            // Set is expected to succeed exactly when a live value is given: 2.6 rounds to 3 in an
            // int field, "1" becomes True, three colour parts gain alpha 1, and an enum name
            // matches in any case.
            Assert.Equal(live != null, Sod.Presets.Set(type, preset, field, value));
            Game.Frames(2);
            if (live != null) Assert.Equal(live, ReadLive(type, preset, field));
        }
        finally { Sod.Presets.ResetAll(); Game.Frames(2); }
    }

    [Theory]
    [InlineData(TuningScope.Session, TuningScope.Local)]
    [InlineData(TuningScope.Local, TuningScope.Session)]                     // a newer session value still loses
    public void LocalPresetEditsWinOverSessionOnes(TuningScope first, TuningScope second)
    {
        float before = Soda.consumableAmount;
        try
        {
            // Local edits set 7 and session edits set 3, so in both orders the local value 7 must
            // win.
            Sod.Presets.Set("InteractablePreset", "Soda", "consumableAmount", first == TuningScope.Local ? 7f : 3f, first);
            Sod.Presets.Set("InteractablePreset", "Soda", "consumableAmount", second == TuningScope.Local ? 7f : 3f, second);
            Game.Frames(2);
            Assert.Equal(7f, Soda.consumableAmount);
            Sod.Presets.Reset("InteractablePreset", "Soda", "consumableAmount", TuningScope.Local);
            Game.Frames(2);
            Assert.Equal(3f, Soda.consumableAmount);                           // the session value is in force again
        }
        finally { Sod.Presets.ResetAll(); Game.Frames(2); }
        // ResetAll removes both scopes and leaves the original amount.
        Assert.Equal(before, Soda.consumableAmount);
    }

    [Fact]
    public void TuningChangesReachTheOwnersValueAndResetPutsItBack()
    {
        float before = GameplayControls.Instance.citizenFOV;
        Assert.True(Sod.Tuning.Set("citizenFOV", before + 15f));
        Game.Frames(2);
        Assert.Equal(before + 15f, GameplayControls.Instance.citizenFOV);
        // The value can also be read back by the name qualified with its owner.
        Assert.Equal(before + 15f, Sod.Tuning.Get("GameplayControls.citizenFOV"));
        Sod.Tuning.Reset("citizenFOV");
        Game.Frames(2);
        Assert.Equal(before, GameplayControls.Instance.citizenFOV);
    }

    [Theory]
    [InlineData("  game.FOV ", true)]                  // the full name, trimmed, any case
    [InlineData("enableCityEditor", true)]
    [InlineData("housePriceMultiplier", false)]        // blocked
    [InlineData("debugPrintLevel", false)]             // debug aids are never offered
    [InlineData("buildID", false)]                     // only float, int and bool
    [InlineData("timeMultipliers", false)]
    public void OnlyPlainUnblockedNumbersAndSwitchesAreTunable(string name, bool found)
    {
        Assert.Equal(found, Sod.Tuning.Field(name) != null);
    }

    [Theory]
    [InlineData("fov", "true", false)]                 // a number field refuses on/off
    [InlineData("enableCityEditor", "1", false)]       // an on/off field refuses a number
    [InlineData("fov", "NaN", false)]
    [InlineData("enableCityEditor", "true", true)]
    public void TuningValuesMustFitTheFieldKind(string field, string value, bool accepted)
    {
        // A value that parses as a bool goes to the bool overload, any other value to the float
        // one.
        try { Assert.Equal(accepted, bool.TryParse(value, out var b) ? Sod.Tuning.Set(field, b) : Sod.Tuning.Set(field, float.Parse(value))); }
        finally { Sod.Tuning.ResetAll(); Game.Frames(2); }
    }

    [Theory]
    [InlineData(0.75f, 4)]                             // the game's 6 × 0.75 = 4.5 rounds to even, and twice stays 4
    [InlineData(1.25f, 8)]                             // 7.5 rounds to even
    public void ScalingStartsFromTheOriginalAndRoundsInts(float factor, int expected)
    {
        int before = GameplayControls.Instance.dayZero;
        try
        {
            // Scaling twice still starts from the original: 6 × 0.75 = 4.5 rounds to even 4, and 6
            // × 1.25 = 7.5 rounds to even 8.
            Assert.True(Sod.Tuning.Scale("dayZero", factor));
            Assert.True(Sod.Tuning.Scale("dayZero", factor));
            Game.Frames(2);
            Assert.Equal(expected, GameplayControls.Instance.dayZero);
        }
        finally { Sod.Tuning.ResetAll(); Game.Frames(2); }
        Assert.Equal(before, GameplayControls.Instance.dayZero);
    }

    private static string ReadLive(string type, string preset, string field)
    {
        // Looks up the preset type by name in the game assembly and calls the generic Get for it
        // by reflection.
        var get = typeof(Sod.Presets).GetMethod(nameof(Sod.Presets.Get)).MakeGenericMethod(typeof(InteractablePreset).Assembly.GetType(type));
        object so = get.Invoke(null, new object[] { preset });
        object v = so.GetType().GetProperty(field).GetValue(so);
        // Colours are written as r,g,b,a and other values as invariant text, so the comparison
        // does not depend on the machine's culture.
        return v is Color c ? FormattableString.Invariant($"{c.r},{c.g},{c.b},{c.a}") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }
}
