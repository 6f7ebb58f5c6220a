using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

using BepInEx.Logging;

using SodApi.Net;

namespace SodApi;

/// <summary>Runtime changes to the game's own tuning values - the pay, the prices, the fees, the characters you run into. Values only, never methods that run code. Not saved or synced unless a call says so.</summary>
internal static class TuningEngine
{
   private const string Channel = "sodapi.tuning";

   /// <summary>
   /// Order matters: when two owners have a property with the same short name, the short name finds
   /// the first owner's, because Build keeps the first one it sees.
   /// </summary>
   private static readonly string[] Owners = ["GameplayControls", "CitizenControls", "Game"];

   /// <summary>
   /// Matched case-insensitively. Build also skips every name that starts with "debug" or "guess".
   /// </summary>
   private static readonly HashSet<string> Blocked = new(System.StringComparer.OrdinalIgnoreCase)
   {
      "housePriceMultiplier",

      //  Debug aids that block, spam or dump files.
      "devMode", "printDebug", "debugPrintLevel", "allowMods",
      "maxThreads", "useJobSystem",

      //  Console and hardware profiles.
      "isConsole", "autodetectBuildConfig", "forceLowEndHardware", "isLowEndHardware",

      //  Persistence and resource-cache plumbing.
      "disableSaveLoadGames", "useSaveGameCompression", "saveGameCompressionQuality",
      "useCityDataCompression", "cityDataCompressionQuality", "writeUnfoundToTextFiles",

      "count", "percentage", "timeline", "baseChance"
   };

   /// <summary>
   /// Session values, keyed by mod id and then by full field name. They are stored in the save slot
   /// and applied on every machine.
   /// </summary>
   private static SaveSlot<Dictionary<string, Dictionary<string, Dto>>>? _slot;
   /// <summary>
   /// This machine's own values, in the same shape. They are kept only in memory and win over
   /// session values in Apply.
   /// </summary>
   private static readonly Dictionary<string, Dictionary<string, Dto>> _local = new();

   /// <summary>Remembered original values, keyed by full name.</summary>
   private static readonly Dictionary<string, object?> _defaults = new();

   /// <summary>Keys SodApi is currently forcing on the game.</summary>
   private static readonly Dictionary<string, string> _applied = new();

   private static List<TuningField>? _fields;
   private static Dictionary<string, TuningField>? _byName;
   private static long _seq;
   /// <summary>
   /// True when the last Apply found an owner instance not created yet. The two-tick retry in Init
   /// runs only while it is set.
   /// </summary>
   private static bool _pending;

   /// <summary>Called once per boot from <see cref="TuningKitModule"/>.</summary>
   internal static void Init()
   {
      // Every event that can change the wanted values, or make the game objects available, ends in
      // a full Apply.
      _slot = Kit.Self.Save.Slot("tuning", static () => new Dictionary<string, Dictionary<string, Dto>>());
      _slot.Changed.Subscribe(Kit.Self, static _ => Apply());
      Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, static _ => Apply());
      Sod.Session.ModsChangedEvent.Subscribe(Kit.Self, static _ => Apply());

      KitChannels.On(Channel, OnReceive, Kit.Self);

      //  The game's controls may not exist yet; keep trying.
      Kit.Self.Ticks.Every(2, "tuning: wait for the game", static () => { if (_pending) Apply(); });
   }

   private static object? Instance(string owner)
   {
      // Reading an instance before the game has created it can throw. Null here makes Apply mark
      // the field as pending.
      try
      {
         return owner switch
         {
            "GameplayControls" => GameplayControls.Instance,
            "CitizenControls" => CitizenControls.Instance,
            "Game" => Game.Instance,
            _ => null
         };
      }
      catch
      {
         return null;
      }
   }

   /// <summary>
   /// Only called with entries from Owners, so the fallback arm is only ever reached for "Game".
   /// </summary>
   private static Type TypeOf(string owner) => owner switch
   {
      "GameplayControls" => typeof(GameplayControls),
      "CitizenControls" => typeof(CitizenControls),
      _ => typeof(Game)
   };

   /// <summary>
   /// Builds the field list once, lazily. Only public, non-inherited, readable and writable,
   /// non-indexed float, int and bool properties qualify.
   /// </summary>
   private static void Build()
   {
      if (_fields is not null)
         return;

      var all = new List<TuningField>();
      var byName = new Dictionary<string, TuningField>(System.StringComparer.OrdinalIgnoreCase);
      foreach (var owner in Owners)
      {
         PropertyInfo[] props;
         try { props = TypeOf(owner).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
         catch { continue; }

         foreach (var p in props)
         {
            var type = p.PropertyType;
            if (type != typeof(float) && type != typeof(int) && type != typeof(bool))
               continue;
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0)
               continue;
            if (Blocked.Contains(p.Name) || p.Name.StartsWith("debug", System.StringComparison.OrdinalIgnoreCase)
               || p.Name.StartsWith("guess", System.StringComparison.OrdinalIgnoreCase))
               continue;
            var f = new TuningField(owner, p.Name, type, p);
            all.Add(f);
            byName[f.FullName] = f;
            // The full name is always indexed. The short name is indexed only the first time it is
            // seen.
            if (!byName.ContainsKey(f.Name))
               byName[f.Name] = f;
         }
      }
      _fields = all;
      _byName = byName;
   }

   internal static IReadOnlyList<TuningField> AllFields()
   {
      Build();
      return _fields!;
   }

   internal static TuningField? Find(string? name)
   {
      if (string.IsNullOrWhiteSpace(name))
         return null;
      Build();
      // The lookup trims the name and ignores case.
      return _byName!.TryGetValue(name.Trim(), out var f) ? f : null;
   }

   internal static object? Read(TuningField f)
   {
      var o = Instance(f.Owner);
      // Null here means the owner is not ready or the getter threw, never a real value.
      if (o is null) return null;
      try { return f.Prop.GetValue(o); }
      catch { return null; }
   }

   /// <summary>The value the game shipped this boot - what <see cref="Reset"/> puts back. Null if SodApi has not touched it.</summary>
   internal static object? DefaultOf(TuningField f) =>
      _defaults.TryGetValue(f.FullName, out var v) ? v : _applied.ContainsKey(f.FullName) ? null : Read(f);

   /// <summary>Mods (plus "session" and "local") currently tuning this field.</summary>
   internal static IReadOnlyList<string> ChangedBy(TuningField f)
   {
      var who = new List<string>();
      foreach (var map in new[] { _slot?.Value, _local })
      {
         if (map is null) continue;
         foreach (var kv in map)
            if (kv.Value.ContainsKey(f.FullName) && !who.Contains(kv.Key)) who.Add(kv.Key);
      }
      return who;
   }

   // ----- write ----------------------------------------------------------

   internal static bool Set(ModContext mod, string field, double value, char kind, TuningScope scope)
   {
      // Mods switched off for the session cannot tune anything.
      if (mod is null || mod.IsSessionOff)
         return false;

      var f = Find(field);
      if (f is null)
      {
         mod.Log.Once("tune-missing:" + field, "Tuning: the game has no field '" + field + "' that can be changed.", LogLevel.Warning);
         return false;
      }
      if (double.IsNaN(value) || double.IsInfinity(value))
         return false;
      // 'b' is accepted only for on/off fields, and any other kind only for numbers. The stored
      // kind comes from the field, not from the caller.
      if (f.Type == typeof(bool) && kind != 'b')
      {
         mod.Log.Once("tune-kind:" + field, "Tuning: '" + f.FullName + "' is on/off; pass true or false.", LogLevel.Warning);
         return false;
      }
      if (f.Type != typeof(bool) && kind == 'b')
      {
         mod.Log.Once("tune-kind:" + field, "Tuning: '" + f.FullName + "' is a number.", LogLevel.Warning);
         return false;
      }

      //  A stamp that only ever grows, even if the machine's clock goes backwards.
      _seq = Math.Max(_seq + 1, System.DateTime.UtcNow.Ticks);
      var dto = new Dto { V = value, K = f.Type == typeof(bool) ? 'b' : f.Type == typeof(int) ? 'i' : 'f', Q = _seq };

      // This returns true as soon as the write is queued or stored. It does not say the game
      // accepted the value.
      return Write(mod, f.FullName, dto, scope);
   }

   internal static bool Scale(ModContext mod, string field, float factor, TuningScope scope)
   {
      var f = Find(field);
      if (f is null || f.Type == typeof(bool))
      {
         mod?.Log.Once("tune-scale:" + field, "Tuning: '" + field + "' is not a number field.", LogLevel.Warning);
         return false;
      }

      Build();
      // Scaling starts from the captured original, not from the live value. Example: original 100,
      // Scale(1.5) gives 150, and calling it again still gives 150, not 225.
      Capture(f);
      var current = _defaults.TryGetValue(f.FullName, out var d) ? d : Read(f);
      var n = current switch { float v => (double)v, int v => v, _ => double.NaN };
      if (double.IsNaN(n))
         return false;
      // Int results are rounded in Apply. Example: 7 × 1.5 = 10.5, which becomes 10 because
      // Math.Round rounds halves to even.
      return Set(mod, f.FullName, n * factor, f.Type == typeof(int) ? 'i' : 'f', scope);
   }

   internal static void Reset(ModContext mod, string field, TuningScope scope)
   {
      var f = Find(field);
      if (mod is null || f is null)
         return;
      Write(mod, f.FullName, null, scope);
   }

   /// <summary>Put back every value this mod changed - its slot one included. Hooks are not touched.</summary>
   internal static void ResetAll(ModContext mod)
   {
      if (mod is null)
         return;

      // Local values are dropped first and on any thread; Apply moves itself to the main thread.
      if (_local.Remove(mod.Id))
         Apply();
      // Off the main thread the whole method is re-posted. The local part then finds nothing more
      // to remove.
      if (!MainThreadQueue.IsMain)
         MainThreadQueue.Post(mod, () => ResetAll(mod));
      else if (_slot!.Value.ContainsKey(mod.Id))
         Send(mod, new Dictionary<string, Dto>());
   }

   /// <summary>The value this mod asked for, or null if it has not tuned the field.</summary>
   internal static float? Mine(ModContext mod, string field, TuningScope scope)
   {
      var f = Find(field);
      if (mod is null || f is null)
         return null;
      var map = scope == TuningScope.Local ? _local : _slot?.Value;
      // Int and bool values come back as float too; on/off reads as 1 or 0.
      return map is not null && map.TryGetValue(mod.Id, out var m) && m.TryGetValue(f.FullName, out var v)
         ? (float)v.V : null;
   }

   private static bool Write(ModContext mod, string full, Dto? dto, TuningScope scope)
   {
      if (!MainThreadQueue.IsMain)
      {
         // Queued writes report true straight away.
         MainThreadQueue.Post(mod, () => Write(mod, full, dto, scope));
         return true;
      }

      if (scope == TuningScope.Local)
      {
         if (!_local.TryGetValue(mod.Id, out var m))
            _local[mod.Id] = m = new Dictionary<string, Dto>();
         if (dto is null) m.Remove(full); else m[full] = dto;
         Apply();
         return true;
      }

      // The mod's map is copied so the slot's stored value does not change before Update runs.
      var map = _slot!.Value.TryGetValue(mod.Id, out var cur) ? new Dictionary<string, Dto>(cur) : new Dictionary<string, Dto>();
      if (dto is null)
      {
         // Removing a value that was never set sends nothing.
         if (!map.Remove(full)) return true;
      }
      else
      {
         // An equal value keeps its old stamp, so a value stamped later by another mod still wins.
         if (map.TryGetValue(full, out var old) && old.V == dto.V) return true;
         map[full] = dto;
      }
      return Send(mod, map);
   }

   /// <summary>Session values are the host's to set - a co-op client writing them is refused up front instead of looking like it worked.</summary>
   private static bool Send(ModContext mod, Dictionary<string, Dto> values)
   {
      if (!Sod.Session.IsAuthority)
      {
         mod.Log.Once("tune-client", "Tuning: session values belong to the host; the change on this co-op client was ignored. Use TuningScope.Local for this machine.", LogLevel.Warning);
         return false;
      }
      Store(mod.Id, values);
      return true;
   }

   private static void Store(string modId, Dictionary<string, Dto>? values)
   {
      _slot!.Update(map =>
      {
         // An empty map removes the mod's entry, so no empty entries are kept.
         if (values is null || values.Count == 0) map.Remove(modId);
         else map[modId] = values;
         return map;
      });
   }

   private static void OnReceive(PlayerRef from, byte[] _)
   {
      //  Only the host sets session values; what another player sends is noted and ignored.
      if (from.IsLocal || !Sod.Session.IsHost)
         return;

      // The payload is not read. The warning is logged once per sending player.
      Kit.Self.Log.Once("tune-client:" + from.Id, $"Tuning: player {from} sent session values; only the host sets them, so they were ignored.", LogLevel.Warning);
   }

   // ----- apply ----------------------------------------------------------

   /// <summary>Remember the first value seen for a field, so it can be put back.</summary>
   private static void Capture(TuningField f)
   {
      if (_defaults.ContainsKey(f.FullName))
         return;
      var v = Read(f);
      // If the owner is not ready, nothing is remembered, and a later call tries again.
      if (v is not null)
         _defaults[f.FullName] = v;
   }

   internal static void Apply()
   {
      if (!MainThreadQueue.IsMain)
      {
         MainThreadQueue.Post(Kit.Self, Apply);
         return;
      }
      Build();

      //  Session values from every enabled mod that has not opted out, then this machine's own changes which win.
      var want = new Dictionary<string, Dto>();
      void Merge(Dictionary<string, Dictionary<string, Dto>>? src, bool local)
      {
         if (src is null)
            return;
         foreach (var kv in src)
         {
            var mod = ModRegistry.Find(kv.Key);
            // Disabled and session-off mods are skipped for local values too.
            if (mod is null || mod.IsSessionOff || mod.IsDisabled)
               continue;
            foreach (var e in kv.Value)
               if (!want.TryGetValue(e.Key, out var old) || local || e.Value.Q >= old.Q)
                  want[e.Key] = e.Value;
         }
      }
      Merge(_slot?.Value, false);
      Merge(_local, true);

      var pending = false;
      foreach (var kv in want)
      {
         var f = Find(kv.Key);
         // A stored key that matches no field of this game is skipped.
         if (f is null)
            continue;
         var o = Instance(f.Owner);
         if (o is null)
         {
            pending = true;
            continue;
         }

         // The capture must happen before the first write, or the remembered default would be our
         // own value.
         Capture(f);
         try
         {
            // On/off is true above 0.5. Ints round halves to even, so 2.5 becomes 2.
            object? value = f.Type == typeof(bool) ? kv.Value.V > 0.5
               : f.Type == typeof(int) ? (object)(int)Math.Round(kv.Value.V)
               : (float)kv.Value.V;
            f.Prop.SetValue(o, value);
            _applied[f.FullName] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
         }
         catch (Exception ex)
         {
            Kit.Self.Log.Once("tune-set:" + f.FullName, "Tuning: '" + f.FullName + "' could not be set: " + Guard.Unwrap(ex).Message, LogLevel.Warning);
         }
      }

      //  Anything SodApi had touched that is no longer wanted goes back to what the game had.
      foreach (var full in _applied.Keys.ToList())
      {
         if (want.ContainsKey(full)) continue;
         // The field is dropped from the applied set even when it cannot be restored.
         _applied.Remove(full);
         var f = Find(full);
         if (f is null || !_defaults.TryGetValue(full, out var d)) continue;
         var o = Instance(f.Owner);
         if (o is not null) try { f.Prop.SetValue(o, d); } catch { }
      }

      //  Keep stamps ahead of anything already delivered - this machine's clock can be behind a co-op host's.
      if (want.Count > 0 && _seq < MaxSeq(want))
         _seq = MaxSeq(want);

      _pending = pending;
   }

   private static long MaxSeq(Dictionary<string, Dto> d)
   {
      long m = 0;
      foreach (var v in d.Values)
         if (v.Q > m) m = v.Q;
      return m;
   }

   public sealed class Dto
   {
      public double V { get; set; }

      /// <summary>Kind: b, i, f.</summary>
      public char K { get; set; }

      /// <summary>Order stamp - strictly higher than any seen, so a host catching up its clock still wins.</summary>
      public long Q { get; set; }
   }
}
