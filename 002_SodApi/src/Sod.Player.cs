using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable CA1724

namespace SodApi;

/// <summary>Top-level hub. Most mods only need this class.</summary>
public static partial class Sod
{
    /// <summary>Forensics: fingerprints, blood traces and what evidence says.</summary>
    public static partial class Forensics
    {
        /// <summary>Every full print found so far.</summary>
        public static IReadOnlyList<ScannedPrint> Scanned => ForensicsEngine.Scanned();

        /// <summary>The game's blood-spatter presets, by name.</summary>
        public static IReadOnlyList<string> BloodPatterns =>
            PresetIndex.Names<SpatterPatternPreset>();

        /// <summary>Every blood trace the engine knows of.</summary>
        public static IReadOnlyList<ForensicTrace> Traces => ForensicsEngine.Traces();

        /// <summary>The print type of this citizen.</summary>
        public static string PrintType(CitizenRef citizen) => ForensicsEngine.PrintType(citizen);

        /// <summary>True once this citizen has been identified by full print.</summary>
        public static bool IsIdentified(CitizenRef citizen) => ForensicsEngine.IsIdentified(citizen);

        /// <summary>Identifies a citizen as if their print had been read, on behalf of the calling mod.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Identify(CitizenRef citizen) => ForensicsEngine.Identify(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), citizen);

        /// <summary>The facts one piece of evidence holds. Only ever a read.</summary>
        public static IReadOnlyList<Fact> Facts(Evidence evidence) => ForensicsEngine.Facts(evidence);

        /// <summary>Fires as a full print is read.</summary>
        public static SodEvent<PrintScannedArgs> PrintScanned { get => ForensicsEngine.ScannedEvent; set { } }

        /// <summary>Fires when a new trace is found.</summary>
        public static SodEvent<TraceFoundArgs> TraceFound { get => ForensicsEngine.FoundEvent; set { } }

        /// <summary>True while the fingerprint patch is on.</summary>
        public static bool IsAvailable => ForensicsEngine.PatchOk;
    }

    /// <summary>City informant networks, read off the game's own records.</summary>
    public static class Informants
    {
        /// <summary>Every informant network in the city.</summary>
        public static IReadOnlyList<InformantNetwork> All => InformantEngine.All();

        /// <summary>Each informant's tip for one player (the local one by default).</summary>
        public static IReadOnlyList<InformantTip> Tips(PlayerRef player = default) => InformantEngine.Tips(player.IsValid ? player : PlayerRef.Local);

        /// <summary>The network this citizen runs, or an invalid ref.</summary>
        public static InformantNetwork NetworkOf(CitizenRef citizen) => InformantEngine.NetworkOf(citizen);
    }

    /// <summary>Custom actions on game objects.</summary>
    public static class Actions
    {
        /// <summary>Adds a rule for one or more game action names, owned by the calling mod.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GameActionRule Game(params string[] actionNames) =>
            GameActionEngine.Add(new GameActionRule(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), actionNames ?? Array.Empty<string>()));

        /// <summary>Every game action rule currently registered, including ones someone else registered.</summary>
        public static IReadOnlyList<GameActionRule> Rules => GameActionEngine.All;

        /// <summary>The action names Sod knows about right now.</summary>
        public static IReadOnlyList<string> GameActionNames => GameActionEngine.KnownNames();
    }

    /// <summary>The player: where you are, how you are doing, and what you own.</summary>
    public static class Player
    {
        /// <summary>True while the game itself is holding you still: climbing in or out of a vent, or through a window.</summary>
        public static bool IsInLongAction
        {
            get
            {
                // Unless MainThreadQueue.IsMain and GameState.WorldReady both hold, this answers
                // false without touching LongActions. So false can also mean "not checked".
                if (!MainThreadQueue.IsMain || !GameState.WorldReady) return false;
                // An exception is routed to WorldGuard.Fail with false as the result, so the
                // getter never throws.
                try { return LongActions.IsBusy; }
                catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.IsInLongAction"); }
            }
        }

        /// <summary>Abandons whatever long action you are doing right now. Returns false when you were not doing anything.</summary>
        public static bool CancelLongAction()
        {
            // The same guard applies here. Off the main thread, or before the world is ready,
            // nothing is cancelled and the method returns false.
            if (!MainThreadQueue.IsMain || !GameState.WorldReady) return false;
            // The return value of CancelAny is passed straight back. False covers both "nothing to
            // cancel" and a caught failure.
            try { return LongActions.CancelAny(); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.CancelLongAction"); }
        }

        /// <summary>True while the game's illegal status is set on the player.</summary>
        public static bool IsIllegal
        {
            get
            {
                // A missing player object reads as false rather than throwing.
                try { var p = PlayerStatusImpl.P; return p != null && p.illegalStatus; }
                catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.IsIllegal"); }
            }
        }

        /// <summary>True while the game believes you are acting illegally right now.</summary>
        public static bool IsIllegalAction
        {
            get
            {
                // A missing player object reads as false, as with IsIllegal.
                try { var p = PlayerStatusImpl.P; return p != null && p.illegalActionActive; }
                catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.IsIllegalAction"); }
            }
        }

        /// <summary>Why <see cref="IsIllegal"/> is set, as flags.</summary>
        public static IllegalReason IllegalReasons
        {
            get
            {
                // PlayerStatusImpl.P is handed over as is, even when null. Any exception yields
                // IllegalReason.None.
                try { return PlayerStatusImpl.Reasons(PlayerStatusImpl.P); }
                catch (Exception ex) { return WorldGuard.Fail(ex, IllegalReason.None, "Sod.Player.IllegalReasons"); }
            }
        }

        /// <summary>The player's state read in one call.</summary>
        public static PlayerStatus Status
        {
            get
            {
                // A failed read returns a freshly constructed PlayerStatus, so callers always get
                // an object.
                try { return PlayerStatusImpl.Read(); }
                catch (Exception ex) { return WorldGuard.Fail(ex, new PlayerStatus(), "Sod.Player.Status"); }
            }
        }

        /// <summary>The illegal reasons mods have set on the player.</summary>
        public static IReadOnlyList<IllegalModifier> IllegalStatuses => IllegalStatusEngine.Snapshot();

        /// <summary>Marks the player as illegal for a named reason of yours.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddIllegalStatus(string key, LocalizedText text = null, IllegalKind kind = IllegalKind.Action)
        {
            // The caller is resolved here, outside the try, because GetCallingAssembly reports
            // whoever called this method directly. That lookup is only right while this method
            // keeps its own stack frame, which is why it is marked NoInlining.
            var mod = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
            // A lifetime of -1 is what the untimed overload passes. The timed overload sends the
            // same -1 when its duration is not positive.
            try { return IllegalStatusEngine.Add(mod, key, text, kind, -1L); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.AddIllegalStatus"); }
        }

        /// <summary>Marks the player as illegal for a named reason of yours, for a while.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddIllegalStatus(string key, LocalizedText text, GameSpan duration, IllegalKind kind = IllegalKind.Action)
        {
            // The mod is resolved before the try, for the same reason as in the untimed overload.
            var mod = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
            // Only a positive span is passed through as minutes. For example, a 90-minute span
            // sends 90, while a span of 0 or less sends -1, the same as calling the overload
            // without a duration.
            try { return IllegalStatusEngine.Add(mod, key, text, kind, duration.TotalMinutes > 0 ? duration.TotalMinutes : -1L); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.AddIllegalStatus"); }
        }

        /// <summary>Removes one of your illegal reasons.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool RemoveIllegalStatus(string key)
        {
            // The key is looked up under the calling mod, so the same key string from another
            // assembly is a separate lookup.
            var mod = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly());
            // Removal is reported to the engine as IllegalModifierChange.Removed.
            try { return IllegalStatusEngine.Remove(mod, key, IllegalModifierChange.Removed); }
            catch (Exception ex) { return WorldGuard.Fail(ex, false, "Sod.Player.RemoveIllegalStatus"); }
        }

        /// <summary>True while the named illegal reason is present.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool HasIllegalStatus(string key) =>
            IllegalStatusEngine.Has(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), key);

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a failure in the Health getter
        /// is logged as "Sod.Player.Health". Methods that pass a tag by hand to WorldGuard.Fail do
        /// not go through this.
        /// </summary>
        private static T FailDefault<T>(Exception ex, T fallback, [System.Runtime.CompilerServices.CallerMemberName] string member = "")
        {
            return WorldGuard.Fail(ex, fallback, "Sod.Player." + member);
        }

        /// <summary>The game's own player object, for anything the API doesn't cover yet.</summary>
        public static global::Player Native
        {
            // This is null when the player does not exist yet or the read fails, and IsReady is
            // built on that null.
            get { try { return PlayerImpl.P; } catch (Exception e) { return FailDefault<global::Player>(e, null); } }
        }

        /// <summary>True once the local player exists.</summary>
        public static bool IsReady => Native != null;

        /// <summary>A reference to the local player (safe before load).</summary>
        public static PlayerRef Ref => PlayerRef.Local;

        /// <summary>A citizen reference for the local player (safe before load).</summary>
        public static CitizenRef Citizen => CitizenRef.Of(PlayerRef.Local);

        /// <summary>
        /// A failed read gives Vector3.zero, which cannot be told apart from standing at the
        /// origin. Check IsReady first.
        /// </summary>
        public static Vector3 Position { get { try { return PlayerImpl.Position(); } catch (Exception e) { return FailDefault(e, Vector3.zero); } } }
        /// <summary>
        /// A failed read gives Quaternion.identity.
        /// </summary>
        public static Quaternion Rotation { get { try { return PlayerImpl.Rotation(); } catch (Exception e) { return FailDefault(e, Quaternion.identity); } } }

        /// <summary>The room the player occupies right now.</summary>
        public static RoomRef Room { get { try { return PlayerImpl.Room(); } catch (Exception e) { return FailDefault(e, default(RoomRef)); } } }
        /// <summary>
        /// A failed read gives a default AddressRef.
        /// </summary>
        public static AddressRef Address { get { try { return PlayerImpl.Address(); } catch (Exception e) { return FailDefault(e, default(AddressRef)); } } }
        /// <summary>
        /// A failed read gives a default StreetRef.
        /// </summary>
        public static StreetRef Street { get { try { return PlayerImpl.Street(); } catch (Exception e) { return FailDefault(e, default(StreetRef)); } } }
        /// <summary>
        /// A failed read gives a default BuildingRef.
        /// </summary>
        public static BuildingRef Building { get { try { return PlayerImpl.Building(); } catch (Exception e) { return FailDefault(e, default(BuildingRef)); } } }
        /// <summary>
        /// A failed read gives a default FloorRef.
        /// </summary>
        public static FloorRef Floor { get { try { return PlayerImpl.Floor(); } catch (Exception e) { return FailDefault(e, default(FloorRef)); } } }

        /// <summary>
        /// A failed read gives false, the same as being outdoors.
        /// </summary>
        public static bool IsInside { get { try { return PlayerImpl.IsInside(); } catch (Exception e) { return FailDefault(e, false); } } }
        /// <summary>True when standing out on a street.</summary>
        public static bool IsOnStreet { get { try { return PlayerImpl.IsOnStreet(); } catch (Exception e) { return FailDefault(e, false); } } }

        /// <summary>
        /// A failed read gives a default AddressRef.
        /// </summary>
        public static AddressRef Home { get { try { return PlayerImpl.Home(); } catch (Exception e) { return FailDefault(e, default(AddressRef)); } } }
        /// <summary>
        /// This is never null on failure. It falls back to an empty array.
        /// </summary>
        public static IReadOnlyList<AddressRef> Apartments { get { try { return PlayerImpl.Apartments(); } catch (Exception e) { return FailDefault<IReadOnlyList<AddressRef>>(e, Array.Empty<AddressRef>()); } } }

        /// <summary>
        /// A failed read gives 0, the same value as a player with no health left.
        /// </summary>
        public static float Health { get { try { return PlayerImpl.Health(); } catch (Exception e) { return FailDefault(e, 0f); } } }
        /// <summary>
        /// A failed read gives 0, so a health-to-max ratio would divide by zero.
        /// </summary>
        public static float MaxHealth { get { try { return PlayerImpl.MaxHealth(); } catch (Exception e) { return FailDefault(e, 0f); } } }

        /// <summary>Sets health directly. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetHealth(float value) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.SetHealth")) return false; try { return PlayerImpl.SetHealth(value); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Adds health (a negative amount needs <see cref="Hurt"/>). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Heal(float amount) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Heal")) return false; try { return PlayerImpl.AddHealth(Math.Abs(amount), false, false); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Damages the player. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Hurt(float amount, bool scaleByDifficulty = false, bool showIndicator = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Hurt")) return false; try { return PlayerImpl.Hurt(Math.Abs(amount), scaleByDifficulty, showIndicator); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Kills the player outright. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Kill() { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Kill")) return false; try { return PlayerImpl.Kill(); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>
        /// Each of these state flags reads as false when the read fails.
        /// </summary>
        public static bool IsKnockedOut { get { try { return PlayerImpl.IsKnockedOut(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsDead { get { try { return PlayerImpl.IsDead(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsCrouched { get { try { return PlayerImpl.IsCrouched(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsHiding { get { try { return PlayerImpl.IsHiding(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsInVent { get { try { return PlayerImpl.IsInVent(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsTrespassing { get { try { return PlayerImpl.IsTrespassing(); } catch (Exception e) { return FailDefault(e, false); } } }
        public static bool IsInDialog { get { try { return PlayerImpl.IsInDialog(); } catch (Exception e) { return FailDefault(e, false); } } }

        /// <summary>
        /// This is null when nothing is targeted and also when the read fails.
        /// </summary>
        public static Interactable LookingAt { get { try { return PlayerImpl.LookingAt(); } catch (Exception e) { return FailDefault<Interactable>(e, null); } } }

        /// <summary>
        /// This forwards to Sod.Cases.Current and adds no handling of its own.
        /// </summary>
        public static Case CurrentCase => Sod.Cases.Current;

        /// <summary>Moves to <paramref name="position"/> directly (a fast jump, not a walk). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Teleport(Vector3 position, Quaternion? rotation = null) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Teleport")) return false; try { return PlayerImpl.SetPosition(position, rotation); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Goes to <paramref name="node"/> directly (a fast jump, not a walk). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Teleport(NewNode node) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Teleport")) return false; try { return PlayerImpl.TeleportTo(node); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Goes to <paramref name="room"/> directly (a fast jump, not a walk). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Teleport(RoomRef room) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Teleport")) return false; try { return PlayerImpl.TeleportTo(room.Native); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Goes to <paramref name="address"/> directly (a fast jump, not a walk). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Teleport(AddressRef address) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Teleport")) return false; try { return PlayerImpl.TeleportTo(address.Native); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Goes to <paramref name="building"/> directly (a fast jump, not a walk). True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Teleport(BuildingRef building) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.Teleport")) return false; try { return PlayerImpl.TeleportTo(building.Native); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// As with every write here, PlayerImpl.Writable must accept the calling mod first;
        /// otherwise the method returns false without trying.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetCrouched(bool crouched) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.SetCrouched")) return false; try { return PlayerImpl.SetCrouched(crouched); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>
        /// A failed read gives 0, the same as having no money.
        /// </summary>
        public static int Money { get { try { return PlayerImpl.Money(); } catch (Exception e) { return FailDefault(e, 0); } } }
        /// <summary>Adds (or with a negative amount removes) cash. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddMoney(int amount, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddMoney")) return false; try { return PlayerImpl.AddMoney(amount, showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Sets cash to an exact value. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetMoney(int value) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.SetMoney")) return false; try { return PlayerImpl.SetMoney(value); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>Lockpicks remaining.</summary>
        public static int Lockpicks { get { try { return PlayerImpl.Lockpicks(); } catch (Exception e) { return FailDefault(e, 0); } } }
        /// <summary>Adds (or with a negative amount removes) lockpicks. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddLockpicks(int amount, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddLockpicks")) return false; try { return PlayerImpl.AddLockpicks(amount, showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Sets the lockpick count to an exact value. True if applied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetLockpicks(int value) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.SetLockpicks")) return false; try { return PlayerImpl.SetLockpicks(value); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>
        /// A failed read gives 0.
        /// </summary>
        public static int SocialCredit { get { try { return PlayerImpl.SocialCredit(); } catch (Exception e) { return FailDefault(e, 0); } } }
        /// <summary>
        /// A failed read gives 0.
        /// </summary>
        public static int SocialCreditLevel { get { try { return PlayerImpl.SocialCreditLevel(); } catch (Exception e) { return FailDefault(e, 0); } } }
        /// <summary>
        /// The amount is passed as given, with no Math.Abs, so its sign reaches PlayerImpl
        /// unchanged. This differs from Heal and Hurt.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddSocialCredit(int amount, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddSocialCredit")) return false; try { return PlayerImpl.AddSocialCredit(amount, showMessage); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>Adds a known address passcode.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddPasscode(AddressRef address, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddPasscode")) return false; try { return PlayerImpl.AddPasscode(PlayerImpl.PasscodeOf(address), showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Adds a known room passcode.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddPasscode(RoomRef room, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddPasscode")) return false; try { return PlayerImpl.AddPasscode(PlayerImpl.PasscodeOf(room), showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Adds a known passcode for <paramref name="citizen"/>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddPasscode(CitizenRef citizen, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddPasscode")) return false; try { return PlayerImpl.AddPasscode(PlayerImpl.PasscodeOf(citizen), showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>Adds a known passcode directly from a raw game passcode.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddPasscode(GameplayController.Passcode passcode, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddPasscode")) return false; try { return PlayerImpl.AddPasscode(passcode, showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// This is a read, so it is not gated by Writable. A failure reads as not known.
        /// </summary>
        public static bool KnowsPasscode(AddressRef address) { try { return PlayerImpl.KnowsPasscode(PlayerImpl.PasscodeOf(address)); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// This is the same ungated read, keyed by the citizen's passcode.
        /// </summary>
        public static bool KnowsPasscode(CitizenRef citizen) { try { return PlayerImpl.KnowsPasscode(PlayerImpl.PasscodeOf(citizen)); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>
        /// The key is added to address.Native, so an invalid ref reaches PlayerImpl as its Native
        /// value.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddKey(AddressRef address, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddKey")) return false; try { return PlayerImpl.AddKey(address.Native, showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// This is gated by Writable for the calling mod, like the address overload.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddKey(DoorRef door, bool showMessage = true) { if (!PlayerImpl.Writable(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "Sod.Player.AddKey")) return false; try { return PlayerImpl.AddKey(door.Native, showMessage); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// This is a read and is not gated. A failure reads as no key.
        /// </summary>
        public static bool HasKey(DoorRef door) { try { return PlayerImpl.HasKey(door.Native); } catch (Exception e) { return FailDefault(e, false); } }

        /// <summary>
        /// This is never null on failure. It falls back to an empty array.
        /// </summary>
        public static IReadOnlyList<InventoryItem> Inventory { get { try { return PlayerImpl.Inventory(); } catch (Exception e) { return FailDefault<IReadOnlyList<InventoryItem>>(e, Array.Empty<InventoryItem>()); } } }
        /// <summary>
        /// A failed read gives 0, which looks the same as a full inventory.
        /// </summary>
        public static int FreeSlots { get { try { return PlayerImpl.FreeSlots(); } catch (Exception e) { return FailDefault(e, 0); } } }
        /// <summary>
        /// A failure reads as not holding the item.
        /// </summary>
        public static bool HasItem(string presetName) { try { return PlayerImpl.HasItem(presetName); } catch (Exception e) { return FailDefault(e, false); } }
        /// <summary>
        /// One resolved mod is used for both the Writable check and the give, so the permission and
        /// the item are credited to the same caller. A refused write or a failure returns a default
        /// InteractableRef.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static InteractableRef GiveItem(string presetName) { var m = ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()); if (!PlayerImpl.Writable(m, "Sod.Player.GiveItem")) return default; try { return PlayerImpl.GiveItem(m, presetName); } catch (Exception e) { return FailDefault(e, default(InteractableRef)); } }
    }

    /// <summary>Side jobs: yours to switch off and tune.</summary>
    public static class Jobs
    {
        /// <summary>True while side jobs are generated for the calling mod's settings.</summary>
        public static bool Enabled
        {
            // This reads the calling mod's own job settings, which the getter inverts from Off.
            // The attribute keeps GetCallingAssembly pointing at the mod.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => !JobsEngine.Own(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly())).Off;
            // The change is applied only to the calling mod's settings, through JobsEngine.Change.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { var on = value; JobsEngine.Change(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), d => d.Off = !on); }
        }

        /// <summary>Every job type this game knows.</summary>
        public static IReadOnlyList<string> Types => JobsEngine.TypeNames();
        /// <summary>Every job that is still waiting.</summary>
        public static IReadOnlyList<SideJobInfo> Active => JobsEngine.ActiveJobs();
        /// <summary>One job by id, or empty.</summary>
        public static SideJobInfo Find(int jobId) => JobsEngine.Find(jobId);

        /// <summary>Stops jobs of this type being created.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Disable(string type) => JobsEngine.Change(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()),
            d => { if (!d.Disabled.Contains(type)) d.Disabled.Add(type); });

        /// <summary>Allows a type again.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Enable(string type) => JobsEngine.Change(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()),
            d => d.Disabled.RemoveAll(x => string.Equals(x, type, StringComparison.OrdinalIgnoreCase)));

        /// <summary>How many of a type should be waiting at once, at most 50. A negative count restores the original.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetCount(string type, int jobs) => JobsEngine.Change(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()),
            d => { if (jobs < 0) d.Counts.Remove(type); else d.Counts[type] = Math.Min(jobs, 50); });

        /// <summary>Multiplier on side-job rewards for this session; 1 when unset.</summary>
        public static float RewardMultiplier
        {
            // An unset value in the calling mod's session scope reads as 1.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => TuningEngine.Mine(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "jobRewardMultiplier", TuningScope.Session) ?? 1f;
            // This writes under the same key and session scope that the getter reads, so a set
            // value is seen by a later get from the same mod.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => TuningEngine.Set(ModRegistry.ForAssembly(System.Reflection.Assembly.GetCallingAssembly()), "jobRewardMultiplier", value, 'f', TuningScope.Session);
        }

        /// <summary>Creates one job of the given type now.</summary>
        public static SideJobInfo Create(string type) => JobsEngine.Create(type);

        /// <summary>Fires each time a side job is posted.</summary>
        public static SodEvent<SideJobArgs> Posted { get => CaseEvents.SideJobPosted; set { } }
    }

    /// <summary>Gps and minimap pins.</summary>
    public static partial class Map
    {
        /// <summary>
        /// This follows the map patch state reported by MapEngine.PatchOk.
        /// </summary>
        public static bool IsAvailable => MapEngine.PatchOk;
        /// <summary>True while the full map is open.</summary>
        public static bool IsOpen => MapEngine.IsOpen;

        /// <summary>The map's pins.</summary>
        public static IReadOnlyList<MapMarker> Markers => MapEngine.Markers();
    }
}
