using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SodApi
{
    /// <summary>
    /// <c>ctx.Random</c>, a mod's one default stream, saved and restored with the game.
    /// <para>
    /// On a co-op client the host's stream is the one that counts: a value drawn there would
    /// not be what the host draws, so a draw on a client warns once.
    /// </para>
    /// </summary>
    internal sealed class ModRandom : ISaveParticipant, IDisposable
    {
        private readonly ModContext _mod;
        private readonly string _key;
        private bool _warned;

        /// <summary>The mod's stream.</summary>
        internal readonly Rng Rng;

        internal ModRandom(ModContext mod)
        {
            _mod = mod;
            // The save key is per mod id.
            _key = "random/" + mod.Id;
            // The stream starts from entropy, and a loaded save replaces this state through
            // Restore.
            Rng = new Rng(RngHash.EntropyState());
            // The hook is set only for mods with a co-op role, so other mods never pay for the
            // check.
            if (WorldScoped) Rng.OnDraw = CheckClient;
            SaveHub.Register(this);
        }

        public string Key { get { return _key; } }
        public ModContext Owner { get { return _mod; } }
        public bool WorldScoped { get { return _mod.Coop != CoopPolicy.ClientSide; } }

        public string Capture()
        {
            return JsonSerializer.Serialize(Rng.State);
        }

        public void Restore(string json)
        {
            try
            {
                RngState state = JsonSerializer.Deserialize<RngState>(json);
                // Any parse failure or invalid state falls back to a fresh entropy stream with a
                // warning, so a broken entry never stops the load.
                if (!state.IsValid) throw new JsonException("invalid state");
                Rng.State = state;
            }
            catch (Exception ex)
            {
                _mod.Log.Warning("Mod.Random: the stored state could not be read (" + Guard.Unwrap(ex).Message + "); starting a new random stream.");
                Reset();
            }
        }

        /// <summary>A fresh stream: the start of a new save.</summary>
        public void Reset()
        {
            Rng.State = RngHash.EntropyState();
        }

        private void CheckClient()
        {
            // On a non-client the check runs on every draw and returns at once. On a client it
            // fires once and then removes the hook.
            if (_warned || !Sod.Session.IsClient) return;
            _warned = true;
            Rng.OnDraw = null;
            _mod.Log.Warning("Mod.Random was used on a co-op client. It is the host's stream: here it gives numbers that the other players do not see. Roll on the host (Run.Authority, a command) and share the result, or use Sod.Random.Shared(key) for numbers that are the same on every machine.");
        }

        public void Dispose()
        {
            SaveHub.Unregister(this);
        }
    }

    /// <summary>
    /// A deterministic stream: PCG-XSH-RR 64/32. The same seed always gives the same sequence.
    /// <para>
    /// Integer draws use multiply-and-reject sampling, so they carry no modulo bias;
    /// <see cref="NextDouble" /> and <see cref="NextFloat" /> use the top bits of a draw.
    /// </para>
    /// <para>
    /// <see cref="NextUInt"/> has an <see cref="OnDraw"/> hook, so an owner can warn when
    /// it is used on a client (see <see cref="ModRandom"/>); it is null otherwise.
    /// </para>
    /// </summary>
    [JsonConverter(typeof(RngJsonConverter))]
    public sealed class Rng
    {
        private const ulong Multiplier = 6364136223846793005UL;

        private ulong _state;
        private ulong _inc;

        /// <summary>Set by objects that own this stream and need to know about draws.</summary>
        internal Action OnDraw;

        /// <summary>The same seed twice is the same sequence.</summary>
        public Rng(long seed)
        {
            // The second Mix input differs by a fixed constant, so the state and stream words are
            // not the same value.
            var u = unchecked((ulong)seed);
            Init(RngHash.Mix(u), RngHash.Mix(u ^ 0xC2B2AE3D27D4EB4FUL));
        }

        public Rng(ulong seed, ulong stream)
        {
            Init(seed, stream);
        }

        public Rng(RngState state)
        {
            // This restores the exact position with no warm-up steps, unlike Init.
            State = state;
        }

        /// <summary>The exact position (and stream).</summary>
        public RngState State
        {
            get { return new RngState(_state, _inc); }
            set
            {
                _state = value.State;
                // The low bit is forced, so any stored increment gives a valid, full-period
                // stream.
                _inc = value.Increment | 1UL;
            }
        }

        private void Init(ulong initState, ulong initSeq)
        {
            _state = 0;
            // This is PCG's reference seeding. The top bit of initSeq is shifted out, so sequences
            // that differ only there share a stream. OnDraw is still null during construction, so
            // the two warm-up steps never trigger it.
            _inc = (initSeq << 1) | 1;
            NextUInt();
            _state += initState;
            NextUInt();
        }

        /// <summary>One raw PCG-XSH-RR output.</summary>
        public uint NextUInt()
        {
            // The hook runs before the step, so the draw still happens after a warning.
            if (OnDraw != null) OnDraw();
            ulong oldstate = _state;
            _state = unchecked(oldstate * Multiplier + _inc);
            // The output comes from the old state, and its top five bits pick a rotation of 0 to
            // 31.
            uint xorshifted = (uint)(((oldstate >> 18) ^ oldstate) >> 27);
            int rot = (int)(oldstate >> 59);
            // (-rot) & 31 turns rot 0 into a shift by 0. For example, rot 5 rotates right by 5,
            // with a left shift of 27.
            return unchecked((xorshifted >> rot) | (xorshifted << ((-rot) & 31)));
        }

        /// <summary>64 bits (two draws).</summary>
        public ulong NextULong()
        {
            // C# evaluates left to right, so the first draw is the high word. Swapping the two
            // would change every saved sequence.
            return ((ulong)NextUInt() << 32) | NextUInt();
        }

        /// <summary>Non-negative int below <see cref="int.MaxValue"/>.</summary>
        public int Next()
        {
            // This gives 0 to int.MaxValue - 1, so int.MaxValue itself is never returned.
            return (int)Bounded(int.MaxValue);
        }

        /// <summary>0 to maxExclusive-1. A non-positive <paramref name="maxExclusive"/> gives 0.</summary>
        public int Next(int maxExclusive)
        {
            return maxExclusive <= 0 ? 0 : (int)Bounded((uint)maxExclusive);
        }

        /// <summary>minInclusive to maxExclusive-1. An empty or backwards range is its start.</summary>
        public int Next(int minInclusive, int maxExclusive)
        {
            return Range(minInclusive, maxExclusive);
        }

        /// <summary>Uniform on [<paramref name="minInclusive"/>, <paramref name="maxExclusive"/>). An empty or backwards range is its start.</summary>
        public int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            // The span is taken in long, so the full int range fits: -2147483648 to 2147483647
            // gives 4294967295. The uint add wraps back. For example, min -5 and max 5 give a span
            // of 10, and a draw of 7 gives 2.
            uint span = unchecked((uint)((long)maxExclusive - minInclusive));
            return (int)((uint)minInclusive + Bounded(span));
        }

        /// <summary>Uniform on [<paramref name="min" />, <paramref name="max" />), through <see cref="NextFloat"/>.</summary>
        public float Range(float min, float max)
        {
            return min + ((max - min) * NextFloat());
        }

        /// <summary>Uniform on [<paramref name="min" />, <paramref name="max" />), through <see cref="NextDouble"/>.</summary>
        public double Range(double min, double max)
        {
            return min + ((max - min) * NextDouble());
        }

        /// <summary>[0, 1), 53 bits.</summary>
        public double NextDouble()
        {
            // The top 53 bits of two raw draws are divided by 2^53, so the result is never 1.0.
            return (NextULong() >> 11) * (1.0 / 9007199254740992.0);
        }

        /// <summary>[0, 1), 24 bits.</summary>
        public float NextFloat()
        {
            // One raw draw, with its top 24 bits divided by 2^24.
            return (NextUInt() >> 8) * (1.0f / 16777216.0f);
        }

        /// <summary>True with probability in [0, 1].</summary>
        public bool Chance(double probability)
        {
            // This always draws, even for 0 or 1, so the stream moves the same whatever the
            // probability. A probability of 1 or more is always true, while 0 or less and NaN are
            // always false.
            return NextDouble() < probability;
        }

        /// <summary>One item; default for a null or empty list.</summary>
        public T Pick<T>(IReadOnlyList<T> items)
        {
            // No draw is made for a null or empty list.
            return items == null || items.Count == 0 ? default : items[Next(items.Count)];
        }

        /// <summary>One item by a weight function (0, negative or infinite: never chosen); default when nothing can be chosen.</summary>
        public T PickWeighted<T>(IReadOnlyList<T> items, Func<T, double> weight)
        {
            if (items == null || items.Count == 0 || weight == null) return default;
            var weights = new double[items.Count];
            // The weight function runs once per item, in order, before any draw.
            for (int i = 0; i < weights.Length; i++) weights[i] = weight(items[i]);
            int index = PickIndex(weights);
            return index >= 0 ? items[index] : default;
        }

        /// <summary>
        /// One value from a list of (value, weight) pairs; default when the list is null, empty
        /// or no weight is positive.
        /// </summary>
        public T PickWeighted<T>(params (T Item, double Weight)[] choices)
        {
            if (choices == null || choices.Length == 0) return default;
            var weights = new double[choices.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                weights[i] = choices[i].Weight;
            }
            int index = PickIndex(weights);
            return index >= 0 ? choices[index].Item : default;
        }

        /// <summary>
        /// Index by weight, negative when the list is null, empty or no weight is positive.
        /// The sum is in double.
        /// </summary>
        public int PickIndex(IReadOnlyList<double> weights)
        {
            if (weights == null || weights.Count == 0) return -1;
            double sum = 0;
            // Negative, zero, NaN and infinite weights count as 0. Finite weights can still sum to
            // infinity, which also gives -1.
            for (int i = 0; i < weights.Count; i++) sum += Valid(weights[i]);
            // This returns before drawing, so a list with no usable weight leaves the stream
            // untouched.
            if (!(sum > 0) || double.IsInfinity(sum)) return -1;

            // For weights {1, 0, 3}, the sum is 4. A point of 2.5 passes index 0 (leaving 1.5),
            // skips index 1 and lands on index 2.
            double point = NextDouble() * sum;
            int last = -1;
            for (int i = 0; i < weights.Count; i++)
            {
                double weight = Valid(weights[i]);
                if (weight <= 0) continue;
                last = i;
                if (point < weight) return i;
                point -= weight;
            }
            // Reached only if rounding leaves point at or above the last positive weight, and that
            // index is then taken.
            return last;
        }

        /// <summary>Weighted index over the array form; same rules as <see cref="PickIndex(IReadOnlyList{double})" />.</summary>
        public int PickIndex(params double[] weights)
        {
            return PickIndex((IReadOnlyList<double>)weights);
        }

        private static double Valid(double w)
        {
            return w > 0 && !double.IsInfinity(w) ? w : 0;
        }

        /// <summary>Fisher-Yates in place, from the last element down; a null list is left alone.</summary>
        public void Shuffle<T>(IList<T> list)
        {
            if (list == null) return;
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j runs from 0 to i, and the draw happens even when j equals i. A list of n
                // items, with n of two or more, always costs n - 1 draws, and shorter lists cost
                // none.
                int j = (int)Bounded((uint)(i + 1));
                if (j != i)
                {
                    T temp = list[i];
                    list[i] = list[j];
                    list[j] = temp;
                }
            }
        }

        /// <summary>
        /// A Gaussian draw, Box-Muller from two <see cref="NextDouble"/>. No value is kept
        /// for a later call, so the whole position stays in <see cref="State"/>.
        /// </summary>
        public double Gaussian(double mean = 0, double standardDeviation = 1)
        {
            // 1 - NextDouble lies in (0, 1], so Log never sees 0. Only the cosine half is used,
            // and each call costs four raw draws.
            double u1 = 1.0 - NextDouble();
            double u2 = NextDouble();
            return mean + standardDeviation *
                Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }

        // --- Two independent streams out of one ------------------------------------------

        /// <summary>
        /// A new stream seeded from this one's next draws (four raw outputs).
        /// </summary>
        public Rng Fork()
        {
            // This advances this stream by four raw draws. The child has no OnDraw hook.
            return new Rng(NextULong(), NextULong());
        }

        /// <summary>
        /// A stream unique to a key, derived from this one's current position without drawing:
        /// the parent is left unchanged, and the same key at the same position gives the same child.
        /// </summary>
        public Rng Split(string key)
        {
            ulong tag = RngHash.Of(key);
            // This reads the state and increment directly, so the parent makes no draw and calls
            // no OnDraw. A later draw on the parent changes what the same key gives.
            return new Rng(RngHash.Mix(_state ^ tag), RngHash.Mix(_inc + tag));
        }

        public override string ToString()
        {
            return "Rng(" + State + ")";
        }

        /// <summary>
        /// Uniform on [0, <paramref name="bound"/>): multiply-and-reject, drawing again when
        /// the low word falls in the biased zone.
        /// </summary>
        private uint Bounded(uint bound)
        {
            // Every caller here passes at least 1. A bound of 0 would divide by zero in the
            // threshold.
            ulong product = unchecked((ulong)NextUInt() * bound);
            uint low = unchecked((uint)product);
            if (low < bound)
            {
                // (0 - bound) % bound is 2^32 mod bound.
                uint threshold = unchecked((0 - bound) % bound);
                // For a bound of 3 the threshold is 1, so only a low word of 0 is drawn again.
                while (low < threshold)
                {
                    product = unchecked((ulong)NextUInt() * bound);
                    low = unchecked((uint)product);
                }
            }
            // The high word of draw × bound lies in 0 to bound - 1.
            return unchecked((uint)(product >> 32));
        }
    }

    /// <summary>
    /// A generator's full position: the 64-bit <see cref="State"/> and the
    /// <see cref="Increment"/> (the "stream"). The increment always has its low bit set,
    /// as a stream must be odd.
    /// </summary>
    [JsonConverter(typeof(RngStateJsonConverter))]
    public readonly struct RngState : IEquatable<RngState>
    {
        public RngState(ulong state, ulong increment)
        {
            State = state;
            Increment = increment | 1UL;
        }

        public ulong State { get; }
        public ulong Increment { get; }

        /// <summary>A valid state's increment is odd.</summary>
        public bool IsValid
        {
            // Only default(RngState) can fail this, since the constructor sets the low bit.
            get { return (Increment & 1UL) == 1UL; }
        }

        /// <summary>"<c>state:increment</c>", two zero-padded 16-hex-digit words
        /// (read back by <see cref="TryParse(string,out RngState)"/>).</summary>
        public override string ToString()
        {
            return State.ToString("x16", CultureInfo.InvariantCulture) + ":" +
                Increment.ToString("x16", CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out RngState state)
        {
            state = default;
            if (string.IsNullOrEmpty(text)) return false;
            int colon = text.IndexOf(':');
            // A missing or leading colon fails. NumberStyles.HexNumber takes bare hex digits with
            // no 0x prefix, and fewer than 16 digits are accepted.
            if (colon <= 0) return false;
            if (!ulong.TryParse(text.Substring(0, colon), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong s)) return false;
            if (!ulong.TryParse(text.Substring(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong inc)) return false;
            state = new RngState(s, inc);
            return true;
        }

        public static RngState Parse(string text)
        {
            if (!TryParse(text, out RngState state))
                throw new FormatException("Not an RngState: '" + text + "'.");
            return state;
        }

        public bool Equals(RngState other)
        {
            return State == other.State && Increment == other.Increment;
        }

        public override bool Equals(object obj)
        {
            return obj is RngState o && Equals(o);
        }

        public override int GetHashCode()
        {
            return unchecked((State ^ (Increment * 31UL)).GetHashCode());
        }

        public static bool operator ==(RngState a, RngState b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RngState a, RngState b)
        {
            return !a.Equals(b);
        }
    }

    /// <summary>
    /// A <see cref="Rng"/> in JSON: written as its state, a <c>{"state":...,"inc":...}</c>
    /// object of hex words (see <see cref="RngStateJsonConverter"/>).
    /// </summary>
    internal sealed class RngJsonConverter : JsonConverter<Rng>
    {
        public override Rng Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                // A JSON null reads as a null Rng.
                return null;
            }
            // Going through Rng(RngState) makes the restored position exact, with no re-seeding.
            return new Rng(RngStateJsonConverter.ReadState(ref reader));
        }

        public override void Write(Utf8JsonWriter writer, Rng value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            RngStateJsonConverter.WriteState(writer, value.State);
        }
    }

    /// <summary>An <see cref="RngState" /> in JSON: writes the hex object; reads it, with hex or numeric words, or the "<c>state:inc</c>" string.</summary>
    internal sealed class RngStateJsonConverter : JsonConverter<RngState>
    {
        public override RngState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return ReadState(ref reader);
        }

        public override void Write(Utf8JsonWriter writer, RngState value, JsonSerializerOptions options)
        {
            WriteState(writer, value);
        }

        internal static void WriteState(Utf8JsonWriter w, RngState s)
        {
            w.WriteStartObject();
            w.WriteString("state", s.State.ToString("x16", CultureInfo.InvariantCulture));
            w.WriteString("inc", s.Increment.ToString("x16", CultureInfo.InvariantCulture));
            w.WriteEndObject();
        }

        internal static RngState ReadState(ref Utf8JsonReader r)
        {
            // The "state:inc" string form is accepted too. A malformed one throws FormatException,
            // not JsonException.
            if (r.TokenType == JsonTokenType.String)
                return RngState.Parse(r.GetString());
            if (r.TokenType != JsonTokenType.StartObject)
                throw new JsonException("expected an RngState object");
            ulong state = 0, inc = 0;
            bool hasState = false, hasInc = false;
            while (r.Read() && r.TokenType != JsonTokenType.EndObject)
            {
                if (r.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException("expected a property name");
                string name = r.GetString();
                // This moves from the property name to its value.
                r.Read();
                // Names are compared case-insensitively, and a repeated name takes the last value.
                // Unknown properties are skipped whole, nested values included.
                if (string.Equals(name, "state", StringComparison.OrdinalIgnoreCase))
                {
                    state = Word(ref r);
                    hasState = true;
                }
                else if (string.Equals(name, "inc", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(name, "increment", StringComparison.OrdinalIgnoreCase))
                {
                    inc = Word(ref r);
                    hasInc = true;
                }
                else
                {
                    r.Skip();
                }
            }
            if (!hasState || !hasInc)
                throw new JsonException("an RngState needs \"state\" and \"inc\"");
            // The constructor forces the increment odd.
            return new RngState(state, inc);
        }

        private static ulong Word(ref Utf8JsonReader r)
        {
            // A numeric word must fit a ulong. GetUInt64 throws FormatException for a negative or
            // fractional one.
            if (r.TokenType == JsonTokenType.Number) return r.GetUInt64();
            if (r.TokenType == JsonTokenType.String &&
                ulong.TryParse(r.GetString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong hex))
                return hex;
            throw new JsonException("an RngState word must be a hex string or a number");
        }
    }

    /// <summary>SplitMix64-style finalisers and a hash that does not change between builds.</summary>
    internal static class RngHash
    {
        /// <summary>The SplitMix64 finaliser: all 64 bits.</summary>
        internal static ulong Mix(ulong z)
        {
            // Because of the added constant, Mix(0) is not 0.
            z += 0x9E3779B97F4A7C15UL;
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            return z ^ (z >> 31);
        }

        /// <summary><see cref="System.String.GetHashCode"/> is randomised per process, so it
        /// cannot be saved or shared over a wire. FNV-1a over both bytes of each char here,
        /// finished with <see cref="Mix"/>.</summary>
        internal static ulong Of(string s)
        {
            // null gets its own fixed input instead of throwing.
            if (s == null) return Mix(0x6e756c6cUL);   // "null"
            const ulong Offset = 0xcbf29ce484222325UL;
            const ulong Prime = 0x100000001b3UL;
            ulong h = Offset;
            foreach (char c in s)
            {
                // Both bytes of each char are hashed, so chars that differ only in the high byte
                // hash differently.
                h = unchecked((h ^ (byte)c) * Prime);
                h = unchecked((h ^ (byte)(c >> 8)) * Prime);
            }
            // The length is folded in, then Mix spreads the FNV result over all 64 bits.
            return Mix(h ^ (ulong)s.Length);
        }

        /// <summary>Folds two values into one.</summary>
        internal static ulong Combine(ulong a, ulong b)
        {
            return Mix(a ^ Mix(b));
        }

        /// <summary>A <see cref="Rng"/> out of a hash.</summary>
        internal static Rng FromHash(ulong h)
        {
            // Two different constants keep the state and stream words apart.
            return new Rng(Mix(h ^ 0x5851F42D4C957F2DUL), Mix(h ^ 0x14057B7EF767814FUL));
        }

        /// <summary>A fresh state from the system's cryptographic source: the start of a new sequence.</summary>
        internal static RngState EntropyState()
        {
            ulong a;
            ulong b;
            try
            {
                Span<byte> buffer = stackalloc byte[16];
                // The 16 bytes are split into 8 for the state seed and 8 for the stream.
                RandomNumberGenerator.Fill(buffer);
                a = BitConverter.ToUInt64(buffer.Slice(0, 8));
                b = BitConverter.ToUInt64(buffer.Slice(8, 8));
            }
            catch
            {
                // No cryptographic source: a last resort from a GUID and the clock.
                byte[] guid = Guid.NewGuid().ToByteArray();
                a = BitConverter.ToUInt64(guid, 0) ^ (ulong)System.Diagnostics.Stopwatch.GetTimestamp();
                b = BitConverter.ToUInt64(guid, 8) ^ (ulong)Environment.TickCount64;
            }
            // The words go through Rng(ulong, ulong), so the returned state is warmed up and its
            // increment is odd.
            return new Rng(a, b).State;
        }
    }
}
