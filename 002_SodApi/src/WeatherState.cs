using System;
using System.Text.Json.Serialization;

namespace SodApi;

/* A point-in-time weather record. Every value is clamped to 0-1 at construction and on every
   "with" builder, and the type is just the five floats on the wire so it compares, serializes
   and survives a json round trip with no extra knowledge. */
/// <summary>
/// A forced weather state. Each axis is 0 minimum to 1 maximum.
/// </summary>
public readonly struct WeatherState : IEquatable<WeatherState>
{
    /// <summary>
    /// 0 dry to 1 downpour.
    /// </summary>
    public float Rain { get; }
    /// <summary>
    /// 0 calm to 1 gale.
    /// </summary>
    public float Wind { get; }
    /// <summary>
    /// 0 clear to 1 blizzard.
    /// </summary>
    public float Snow { get; }
    /// <summary>
    /// 0 none to 1 continuous.
    /// </summary>
    public float Lightning { get; }
    /// <summary>
    /// 0 clear to 1 thick fog.
    /// </summary>
    public float Fog { get; }
    /// <summary>
    /// Direct construction; every axis is clamped so a caller cannot construct a nonsense value,
    /// and deserialisation also runs through this constructor.
    /// </summary>
[JsonConstructor]
    public WeatherState(float rain, float wind = 0, float snow = 0, float lightning = 0, float fog = 0)
    {
        // Each axis is clamped on its own, so one bad argument never disturbs the others. For
        // example, new WeatherState(1.5f, -2f, 0.3f) stores rain 1, wind 0, snow 0.3, lightning 0
        // and fog 0.
        Rain = Clamp(rain);
        Wind = Clamp(wind);
        Snow = Clamp(snow);
        Lightning = Clamp(lightning);
        // Because NaN maps to 0, no stored axis is ever NaN, so the exact == in Equals is
        // reflexive and a state always equals its own copy. Clear is default and skips this
        // constructor, but its zeros already lie in range. -0f passes through unchanged, because
        // -0 < 0 is false, and it compares equal to 0.
        Fog = Clamp(fog);
    }

    /// <summary>
    /// Clear weather on every axis.
    /// </summary>
    public static WeatherState Clear => default;
    /// <summary>
    /// Heavy storm: full rain, strong wind and lightning, light fog.
    /// </summary>
    public static WeatherState Storm => new(rain: 1, wind: 0.8f, snow: 0, lightning: 0.8f, fog: 0.2f);

    /// <summary>
    /// True while the rain axis sits above 0.01.
    /// </summary>
    [JsonIgnore]
    public bool IsRaining => Rain > 0.01f;
    /// <summary>
    /// True while the snow axis sits above the same 0.01 floor as IsRaining.
    /// </summary>
    [JsonIgnore]
    public bool IsSnowing => Snow > 0.01f;

    /// <summary>
    /// Replaces the rain axis (clamped to 0-1).
    /// </summary>
    public WeatherState WithRain(float v) => new(v, Wind, Snow, Lightning, Fog);
    /// <summary>
    /// Replaces the wind axis (clamped to 0-1).
    /// </summary>
    public WeatherState WithWind(float v) => new(Rain, v, Snow, Lightning, Fog);
    /// <summary>
    /// Replaces the snow axis (clamped to 0-1).
    /// </summary>
    public WeatherState WithSnow(float v) => new(Rain, Wind, v, Lightning, Fog);
    /// <summary>
    /// Replaces the lightning axis (clamped to 0-1).
    /// </summary>
    public WeatherState WithLightning(float v) => new(Rain, Wind, Snow, v, Fog);
    /// <summary>
    /// Replaces the fog axis (clamped to 0-1).
    /// </summary>
    public WeatherState WithFog(float v) => new(Rain, Wind, Snow, Lightning, v);

    /// <summary>
    /// Every constructor path funnels through here, so no caller can put a value outside
    /// 0-1 into a state -- negatives, overshoot, NaN and infinity all collapse onto the
    /// 0-1 range, infinity onto its edge and NaN onto 0 because comparison tests fail on
    /// NaN and would silently leave the float unclamped on one side.
    /// </summary>
    private static float Clamp(float v) => float.IsNaN(v) ? 0 : (v < 0 ? 0 : (v > 1 ? 1 : v));

    /// <summary>
    /// Exact per-axis equality, no tolerance.
    /// </summary>
    public bool Equals(WeatherState o) => Rain == o.Rain && Wind == o.Wind && Snow == o.Snow && Lightning == o.Lightning && Fog == o.Fog;
    /// <summary>
    /// Forwards to the typed overload; false for any other type.
    /// </summary>
    public override bool Equals(object obj) => obj is WeatherState s && Equals(s);
    /// <summary>
    /// Derived from all five axes so two equal states hash equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Rain, Wind, Snow, Lightning, Fog);
    /// <summary>
    /// == forwards to the exact per-axis equality above.
    /// </summary>
    public static bool operator ==(WeatherState a, WeatherState b) => a.Equals(b);
    /// <summary>
    /// != is the exact negation of the per-axis equality above.
    /// </summary>
    public static bool operator !=(WeatherState a, WeatherState b) => !a.Equals(b);
    /// <summary>
    /// Every axis with up to two decimals.
    /// </summary>
    public override string ToString() => $"rain {Rain:0.##}, wind {Wind:0.##}, snow {Snow:0.##}, lightning {Lightning:0.##}, fog {Fog:0.##}";
}
