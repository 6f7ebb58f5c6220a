using System;
using System.Collections.Generic;
using SodApi.Net;

namespace SodApi
{
    /// <summary>
    /// A <b>sync disk</b> added by a mod: up to three <b>options</b> (the installed state is
    /// ONE of them), each with a game effect or mod callbacks, and each with up to three
    /// <b>upgrades</b>. It can be installed, upgraded, uninstalled and given to the player,
    /// and asked who has it installed.
    /// </summary>
    public sealed class SyncDisk
    {
        /// <summary>
        /// Null when the disk has no side effect; HasSideEffect and SideEffectDescription both read
        /// it.
        /// </summary>
        internal SyncDiskSideDef Side;
        internal SyncDiskPreset GamePreset;
        internal IntPtr RegisteredIn;
        internal bool Disposed;
        /// <summary>
        /// Once true, every SyncDiskBuilder and SyncDiskOptionBuilder call on this disk throws.
        /// </summary>
        internal bool Sealed;

        internal readonly SodEvent<SyncDiskChangedArgs> InstalledEvent;
        internal readonly SodEvent<SyncDiskChangedArgs> UpgradedEvent;
        internal readonly SodEvent<SyncDiskChangedArgs> UninstalledEvent;

        internal readonly List<SyncDiskOption> OptionList = new List<SyncDiskOption>();
        internal readonly List<string> ShopList = new List<string>();

        /// <summary>
        /// Name falls back to the id until the builder's Name call replaces it.
        /// </summary>
        internal SyncDisk(ModContext mod, string id, string presetName)
        {
            Mod = mod;
            Id = id;
            PresetName = presetName;
            Name = id;

            // All three events get the tracker's EnsureActive, and their names carry the disk id.
            InstalledEvent = new SodEvent<SyncDiskChangedArgs>(
                "SyncDisk[" + id + "].Installed", SyncDiskTracker.EnsureActive);
            UpgradedEvent = new SodEvent<SyncDiskChangedArgs>(
                "SyncDisk[" + id + "].Upgraded", SyncDiskTracker.EnsureActive);
            UninstalledEvent = new SodEvent<SyncDiskChangedArgs>(
                "SyncDisk[" + id + "].Uninstalled", SyncDiskTracker.EnsureActive);
        }

        /// <summary>The id you gave it.</summary>
        public string Id { get; }
        public ModContext Mod { get; }

        /// <summary>Name of the underlying <see cref="SyncDiskPreset"/>.</summary>
        public string PresetName { get; }

        /// <summary>The disk's shop name.</summary>
        public LocalizedText Name { get; internal set; }
        public SyncDiskPreset.Manufacturer Manufacturer { get; internal set; }
        /// <summary>The shop's rarity label.</summary>
        public SyncDiskPreset.Rarity Rarity { get; internal set; } = (SyncDiskPreset.Rarity)1;

        /// <summary>The price at the shop. Default 500.</summary>
        public int Price { get; internal set; } = 500;
        /// <summary>What it costs to uninstall.</summary>
        public int UninstallCost { get; internal set; }
        /// <summary>Whether side jobs may hand it out as a reward. Default true.</summary>
        public bool IsSideJobReward { get; internal set; } = true;
        /// <summary>Whether it turns up in the world. Default true.</summary>
        public bool SpawnsInWorld { get; internal set; } = true;
        /// <summary>Minimum wealth (0..1).</summary>
        public float MinimumWealth { get; internal set; }

        /// <summary>The menus that stock it.</summary>
        public IReadOnlyList<string> SoldAt { get { return ShopList; } }
        /// <summary>The options this disk has, in order (one to three).</summary>
        public IReadOnlyList<SyncDiskOption> Options { get { return OptionList; } }

        /// <summary>Whether it has a side effect (see <see cref="SideEffectDescription"/>).</summary>
        public bool HasSideEffect { get { return Side != null; } }
        public LocalizedText SideEffectDescription { get { return Side?.Description; } }

        /// <summary>Whether the disk has a live game preset.</summary>
        public bool IsRegistered =>
            GamePreset != null && SyncDiskRegistry.IsLive(this);

        /// <summary>The live <see cref="SyncDiskPreset"/>, or null before registration.</summary>
        public SyncDiskPreset Preset => GamePreset;

        /// <summary>The option the local player has installed, or null when not installed.</summary>
        public SyncDiskOption InstalledOption
        {
            // The tracker reports a 1-based option index p and a level l. OptionAt turns p into
            // the option, giving null for an index past the declared options even while the disk
            // counts as installed.
            get { return SyncDiskTracker.LocalEntry(PresetName, out int p, out int l) ? OptionAt(p) : null; }
        }

        /// <summary>The upgrade level of the installed disk — 0 when not installed.</summary>
        public int Level
        {
            // Reads only the level, so this can be non-zero while InstalledOption is null.
            get { return SyncDiskTracker.LocalEntry(PresetName, out int p, out int l) ? l : 0; }
        }

        /// <summary>The option a specific player has installed — or null if it isn't installed.</summary>
        public SyncDiskOption OptionOf(PlayerRef player) =>
            SyncDiskTracker.PlayerEntry(player, PresetName, out int p, out _) ? OptionAt(p) : null;

        /// <summary>The upgrade level of this disk for a specific player — 0 when not installed.</summary>
        public int LevelOf(PlayerRef player) =>
            SyncDiskTracker.PlayerEntry(player, PresetName, out _, out int l) ? l : 0;

        /// <summary>Whether a specific player has this disk installed.</summary>
        public bool IsInstalledBy(PlayerRef player) =>
            SyncDiskTracker.PlayerEntry(player, PresetName, out _, out _);

        /// <summary>
        /// Covers the local player only; use IsInstalledBy for anyone else.
        /// </summary>
        public bool IsInstalled => SyncDiskTracker.LocalEntry(PresetName, out _, out _);

        /// <summary>Everyone currently recorded as having this disk installed.</summary>
        public IReadOnlyList<PlayerRef> Owners => SyncDiskTracker.OwnersOf(PresetName);

        /// <summary>The option at <paramref name="index"/> (1-3), or null.</summary>
        public SyncDiskOption OptionAt(int index)
        {
            // Indexes are 1-based, matching SyncDiskOption.Index. Zero, negatives or anything past
            // Count give null instead of throwing: OptionAt(2) on a one-option disk is null.
            return index >= 1 && index <= OptionList.Count ? OptionList[index - 1] : null;
        }

        /// <summary>
        /// Install this disk on the local player at option <paramref name="option"/> (1-3).
        /// </summary>
        public bool Install(int option = 1) => SyncDiskTracker.Install(this, option);

        /// <summary>Apply the next upgrade level.</summary>
        public bool Upgrade() => SyncDiskTracker.Upgrade(this);

        /// <summary>Uninstall it.</summary>
        public bool Uninstall() => SyncDiskTracker.Uninstall(this);
        /// <summary>Give the local player a copy of the disk.</summary>
        public Interactable Give() => SyncDiskTracker.Give(this);

        /// <summary>Raised when it is installed.</summary>
        public SodEvent<SyncDiskChangedArgs> Installed { get { return InstalledEvent; } set { } }
        /// <summary>Raised when it is upgraded one level.</summary>
        public SodEvent<SyncDiskChangedArgs> Upgraded { get { return UpgradedEvent; } set { } }
        /// <summary>Raised when it is taken out.</summary>
        public SodEvent<SyncDiskChangedArgs> Uninstalled { get { return UninstalledEvent; } set { } }

        /// <summary>
        /// Mod is read with ?. so a null mod prints as "Name ()" instead of throwing.
        /// </summary>
        public override string ToString() => PresetName + " (" + Mod?.Id + ")";
    }

    /// <summary>One option of a <see cref="SyncDisk"/>.</summary>
    public sealed class SyncDiskOption
    {
        /// <summary>
        /// These are multicast: each OnApply or OnRemove call adds to the chain, and nothing
        /// removes from it.
        /// </summary>
        internal System.Action<SyncDiskEffectArgs> ApplyCallback;
        internal System.Action<SyncDiskEffectArgs> RemoveCallback;
        internal string IconSprite;
        internal string IconPath;
        /// <summary>
        /// Set only by the builder's Game. An option may carry a game effect and callbacks
        /// together.
        /// </summary>
        internal bool HasGameEffect;
        internal readonly List<SyncDiskUpgradeDef> UpgradeList = new List<SyncDiskUpgradeDef>();

        /// <summary>
        /// The builder passes OptionList.Count + 1, so Index is the 1-based position in declaration
        /// order.
        /// </summary>
        internal SyncDiskOption(SyncDisk disk, int index)
        {
            Disk = disk;
            Index = index;
        }

        public SyncDisk Disk { get; }
        /// <summary>1, 2 or 3.</summary>
        public int Index { get; }

        /// <summary>The name the menus show.</summary>
        public LocalizedText Name { get; internal set; }
        /// <summary>The description the menus show.</summary>
        public LocalizedText Description { get; internal set; }
        /// <summary>The option's game-owned effect, if it has one.</summary>
        public SyncDiskPreset.Effect Effect { get; internal set; }
        /// <summary>The option's base value.</summary>
        public float BaseValue { get; internal set; }
        /// <summary>Whether this option runs a game effect.</summary>
        public bool IsGameEffect => HasGameEffect;
        /// <summary>Whether this option runs the callbacks registered with <c>OnApply</c>/<c>OnRemove</c>.</summary>
        public bool HasCallbacks => ApplyCallback != null || RemoveCallback != null;

        /// <summary>How many upgrades this option has.</summary>
        public int UpgradeCount { get { return UpgradeList.Count; } }

        /// <summary>The text of upgrade <paramref name="level"/> (1-3), or null out of range.</summary>
        public LocalizedText UpgradeText(int level)
        {
            // Level 1 is the first upgrade added, so UpgradeText(1) on an option with no upgrades
            // is null.
            return level >= 1 && level <= UpgradeList.Count ? UpgradeList[level - 1].Text : null;
        }

        /// <summary>Whether this option is live on the local player right now.</summary>
        public bool IsActive => SyncDiskTracker.OptionValue(this, out _);
        /// <summary>What this option is currently worth on the local player (0 when not active).</summary>
        public float CurrentValue => SyncDiskTracker.OptionValue(this, out float v) ? v : 0f;

        public override string ToString() => $"{Disk?.Id} option {Index}";
    }

    /// <summary>
    /// An upgrade is either a game upgrade effect (IsGame with Effect) or mod callbacks. Value is
    /// stored in both cases.
    /// </summary>
    internal sealed class SyncDiskUpgradeDef
    {
        internal LocalizedText Text;
        internal bool IsGame;
        internal SyncDiskPreset.UpgradeEffect Effect;
        internal float Value;
        internal System.Action<SyncDiskEffectArgs> Apply;
        internal System.Action<SyncDiskEffectArgs> Remove;
        internal bool HasCallbacks => Apply != null || Remove != null;
    }

    /// <summary>
    /// Built the same way as an upgrade: IsGame with Effect, or at least one of Apply and Remove. A
    /// disk holds at most one of these.
    /// </summary>
    internal sealed class SyncDiskSideDef
    {
        internal LocalizedText Description;
        internal bool IsGame;
        internal SyncDiskPreset.Effect Effect;
        internal float Value;
        internal System.Action<SyncDiskEffectArgs> Apply;
        internal System.Action<SyncDiskEffectArgs> Remove;
        internal bool HasCallbacks => Apply != null || Remove != null;
    }

    /// <summary>Declares a sync disk — its options and side effect — inside a
    /// <c>Sod.Content.SyncDisk</c> configure callback.</summary>
    public sealed class SyncDiskBuilder
    {
        internal const int MaxOptions = 3;

        private readonly SyncDisk _d;
        internal SyncDiskBuilder(SyncDisk disk) { _d = disk; }

        /// <summary>
        /// Every setter goes through here. A builder kept past its configure callback throws once
        /// the disk is sealed, instead of quietly changing a declared disk.
        /// </summary>
        private SyncDisk D
        {
            get
            {
                if (_d.Sealed)
                    throw new InvalidOperationException($"Sync disk '{_d.Id}' is already declared: configure it inside the Sod.Content.SyncDisk(...) call.");
                return _d;
            }
        }

        /// <summary>
        /// Unlike option names, a null disk name throws instead of becoming empty text.
        /// </summary>
        public SyncDiskBuilder Name(LocalizedText name) { D.Name = name ?? throw new ArgumentNullException(nameof(name)); return this; }
        public SyncDiskBuilder Manufacturer(SyncDiskPreset.Manufacturer manufacturer) { D.Manufacturer = manufacturer; return this; }
        public SyncDiskBuilder Rarity(SyncDiskPreset.Rarity rarity) { D.Rarity = rarity; return this; }
        /// <summary>What it costs at the shop, in crows.</summary>
        public SyncDiskBuilder Price(int crows) { D.Price = Math.Max(0, crows); return this; }
        /// <summary>What it costs to uninstall.</summary>
        public SyncDiskBuilder UninstallCost(int crows) { D.UninstallCost = Math.Max(0, crows); return this; }
        /// <summary>Whether side jobs may hand it out as a reward.</summary>
        public SyncDiskBuilder SideJobReward(bool allowed) { D.IsSideJobReward = allowed; return this; }
        /// <summary>Whether it turns up in the world.</summary>
        public SyncDiskBuilder WorldSpawn(bool spawns) { D.SpawnsInWorld = spawns; return this; }
        /// <summary>Minimum societal class (0..1).</summary>
        public SyncDiskBuilder MinimumWealth(float societalClass) { D.MinimumWealth = Math.Clamp(societalClass, 0f, 1f); return this; }

        /// <summary>The menus to stock the disk in. Blank and duplicate names are skipped.</summary>
        public SyncDiskBuilder SoldAt(params string[] shopMenus)
        {
            // D is read before the null check, so a sealed disk throws even for SoldAt(null).
            var d = D;
            if (shopMenus == null) return this;
            // Names are trimmed and compared ignoring case, and the first spelling wins: "Bar", "
            // bar " stores only "Bar".
            foreach (string m in shopMenus)
                if (!string.IsNullOrWhiteSpace(m) && !d.ShopList.Exists(x => string.Equals(x, m.Trim(), StringComparison.OrdinalIgnoreCase)))
                    d.ShopList.Add(m.Trim());
            return this;
        }

        /// <summary>Add an option the disk can be installed as. Up to three.</summary>
        public SyncDiskBuilder Option(LocalizedText name, LocalizedText description, Action<SyncDiskOptionBuilder> configure)
        {
            var d = D;
            // A fourth option throws before its configure callback runs.
            if (d.OptionList.Count >= MaxOptions)
                throw new InvalidOperationException($"Sync disk '{d.Id}': a disk has at most {MaxOptions} options.");
            if (configure == null) throw new ArgumentNullException(nameof(configure));

            // The option is created here but joins OptionList only after configure and the check
            // below pass. A configure that throws leaves the disk as it was.
            var opt = new SyncDiskOption(d, d.OptionList.Count + 1)
            {
                Name = name ?? (LocalizedText)"",
                Description = description ?? (LocalizedText)"",
            };
            var b = new SyncDiskOptionBuilder(opt);
            configure(b);
            // Sealing here makes a SyncDiskOptionBuilder captured inside configure throw if used
            // afterwards.
            b.Sealed = true;

            // A base value or icon alone is not enough. Each option needs Game or at least one
            // OnApply/OnRemove.
            if (!opt.HasGameEffect && !opt.HasCallbacks)
                throw new InvalidOperationException(
                    $"Sync disk '{d.Id}' option {opt.Index}: give it a game effect (Game) or callbacks (OnApply/OnRemove).");
            d.OptionList.Add(opt);
            return this;
        }

        /// <summary>A side effect that runs a game effect.</summary>
        public SyncDiskBuilder SideEffect(LocalizedText description, SyncDiskPreset.Effect effect, float value)
        {
            // This check runs before the seal check, so a 'none' effect throws ArgumentException
            // even on a sealed disk.
            if (effect == SyncDiskPreset.Effect.none)
                throw new ArgumentException("Use a real game effect, not 'none'.", nameof(effect));
            // A later SideEffect call replaces this one; only the last is kept.
            D.Side = new SyncDiskSideDef { Description = description ?? (LocalizedText)"", IsGame = true, Effect = effect, Value = value };
            return this;
        }

        /// <summary>A mod-written side effect, with callbacks as on the options.</summary>
        public SyncDiskBuilder SideEffect(LocalizedText description, Action<SyncDiskEffectArgs> onApply, Action<SyncDiskEffectArgs> onRemove = null, float value = 0f)
        {
            // Passing null for both callbacks is rejected; either one alone is accepted.
            if (onApply == null && onRemove == null)
                throw new ArgumentNullException(nameof(onApply), "A custom side effect needs onApply or onRemove.");
            D.Side = new SyncDiskSideDef { Description = description ?? (LocalizedText)"", Value = value, Apply = onApply, Remove = onRemove };
            return this;
        }
    }

    /// <summary>Declares one option of a sync disk inside a <see cref="SyncDiskBuilder.Option"/> callback.</summary>
    public sealed class SyncDiskOptionBuilder
    {
        internal const int MaxUpgrades = 3;

        private readonly SyncDiskOption _o;
        internal bool Sealed;
        internal SyncDiskOptionBuilder(SyncDiskOption option) { _o = option; }

        private SyncDiskOption O
        {
            get
            {
                // The option builder checks its own seal and the disk's, so it also throws after
                // the whole disk is sealed.
                if (Sealed || _o.Disk.Sealed)
                    throw new InvalidOperationException($"Sync disk '{_o.Disk.Id}' option {_o.Index} is already declared: configure it inside its Option(...) call.");
                return _o;
            }
        }

        /// <summary>The game's own effect for this option, at a base value.</summary>
        public SyncDiskOptionBuilder Game(SyncDiskPreset.Effect effect, float value)
        {
            if (effect == SyncDiskPreset.Effect.none)
                throw new ArgumentException("Use a real game effect, not 'none'.", nameof(effect));
            var o = O;
            // Calling Game again replaces the effect and the base value. A later Value call still
            // overrides BaseValue.
            o.HasGameEffect = true;
            o.Effect = effect;
            o.BaseValue = value;
            return this;
        }

        /// <summary>Set the option's base value.</summary>
        public SyncDiskOptionBuilder Value(float value) { O.BaseValue = value; return this; }

        /// <summary>Your own behaviour for this option, run when it is applied.</summary>
        public SyncDiskOptionBuilder OnApply(Action<SyncDiskEffectArgs> apply)
        {
            if (apply == null) throw new ArgumentNullException(nameof(apply));
            // Added with +=, so calling OnApply twice runs both handlers, in the order they were
            // added.
            O.ApplyCallback += apply;
            return this;
        }

        /// <summary>Your own behaviour to stop this option.</summary>
        public SyncDiskOptionBuilder OnRemove(Action<SyncDiskEffectArgs> remove)
        {
            if (remove == null) throw new ArgumentNullException(nameof(remove));
            O.RemoveCallback += remove;
            return this;
        }

        /// <summary>The icon — a game sprite name.</summary>
        public SyncDiskOptionBuilder Icon(string gameSpriteName)
        {
            // A blank name clears the sprite to null instead of storing whitespace.
            O.IconSprite = string.IsNullOrWhiteSpace(gameSpriteName) ? null : gameSpriteName.Trim();
            return this;
        }

        /// <summary>…or a PNG file.</summary>
        public SyncDiskOptionBuilder IconFile(string pngPath)
        {
            O.IconPath = string.IsNullOrWhiteSpace(pngPath) ? null : pngPath.Trim();
            return this;
        }

        /// <summary>Add an upgrade that runs a game upgrade effect. Up to three.</summary>
        public SyncDiskOptionBuilder Upgrade(LocalizedText text, SyncDiskPreset.UpgradeEffect effect, float value)
        {
            if (effect == SyncDiskPreset.UpgradeEffect.none)
                throw new ArgumentException("Use a real upgrade effect, not 'none'.", nameof(effect));
            return Add(new SyncDiskUpgradeDef { Text = text ?? (LocalizedText)"", IsGame = true, Effect = effect, Value = value });
        }

        /// <summary>Add an upgrade with the first game upgrade effect and the given amount.</summary>
        public SyncDiskOptionBuilder UpgradeBy(LocalizedText text, float amount)
        {
            return Add(new SyncDiskUpgradeDef { Text = text ?? (LocalizedText)"", IsGame = true, Effect = (SyncDiskPreset.UpgradeEffect)1, Value = amount });
        }

        /// <summary>Add an upgrade with your own callbacks.</summary>
        public SyncDiskOptionBuilder Upgrade(LocalizedText text, Action<SyncDiskEffectArgs> onApply, Action<SyncDiskEffectArgs> onRemove = null, float value = 0f)
        {
            if (onApply == null && onRemove == null)
                throw new ArgumentNullException(nameof(onApply), "A custom upgrade needs onApply or onRemove.");
            return Add(new SyncDiskUpgradeDef { Text = text ?? (LocalizedText)"", Value = value, Apply = onApply, Remove = onRemove });
        }

        /// <summary>
        /// Upgrades become levels in the order they are added: the first is level 1, and a fourth
        /// throws.
        /// </summary>
        private SyncDiskOptionBuilder Add(SyncDiskUpgradeDef u)
        {
            var o = O;
            if (o.UpgradeList.Count >= MaxUpgrades)
                throw new InvalidOperationException($"Sync disk '{o.Disk.Id}' option {o.Index}: at most {MaxUpgrades} upgrades.");
            o.UpgradeList.Add(u);
            return this;
        }
    }
}
