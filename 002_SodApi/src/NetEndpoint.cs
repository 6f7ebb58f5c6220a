using System;

namespace SodApi;

// A network endpoint owned by one mod, created by ModNet. It has:
//   Owner        the mod that owns it;
//   Kind         message / command / ...;
//   Channel      the number that names it on the wire - a hash of the mod id and the name
//                (Fnv.Endpoint);
//   HandlerSite  the site its handlers run under.
public abstract class NetEndpoint
{
    internal readonly ModNet Owner;
    internal readonly uint Channel;
    internal readonly string KindName;
    internal readonly GuardSite HandlerSite;

    // The endpoint's one-line declaration, e.g. "msg <name> <shape>".
    internal abstract string Schema { get; }

    // Applies a received frame.
    internal abstract void OnFrame(in NetReceived r);

    internal string DeclArgs = "";

    internal NetEndpoint(ModNet owner, string name, string kind)
    {
        Owner = owner;
        Name = name;
        KindName = kind;
        // Two endpoints of one mod with the same name hash to the same channel, so names must be
        // unique per mod; NetRegistry.Add throws on any channel clash, including a rare hash
        // collision across mods.
        Channel = Fnv.Endpoint(owner.Mod.Id, name);
        HandlerSite = owner.Mod.Site($"Net {kind} {name}");
    }

    public string Name { get; }
    public ModContext Mod => Owner.Mod;

    internal virtual void Detach() { }

    // A dropped frame: counted, and logged in dev builds.
    internal void Drop(string why)
    {
        NetStats.Dropped(Mod, why);
        if (KitConfig.IsDev)
        {
            Mod.Log.Debug($"[Net] {KindName} '{Name}' dropped: {why}");
        }
    }

    // Validate: true = let it through. Throw / return false = reject. Nothing set = everything passes.
    internal bool RunCheck<T>(Func<PlayerRef, T, bool>? check, PlayerRef from, T value) =>
        check == null || RunValidator(() => check(from, value));

    // Runs a Validate check under its own site; once that site is disabled, everything is rejected.
    internal bool RunValidator(Func<bool> check)
    {
        // The Validate check gets its own site, separate from HandlerSite, so disabling a failing
        // check does not switch off the handlers.
        GuardSite site = Mod.Site($"Net {KindName} {Name}: Validate");
        // A check that throws makes TryInvoke fail and falls through to rejection, the same as
        // returning false.
        if (!site.Disabled && site.TryInvoke(check, out bool ok))
        {
            return ok;
        }

        if (site.Disabled)
        {
            string what = KindName == "message" ? "every message from a client"
                : KindName == "command" ? "every command" : "every request from a client";
            // Keyed by endpoint name, so this is logged once per name, not once per rejected
            // frame.
            Mod.Log.Once("net-validate-off:" + Name,
                $"The Validate check of {KindName} '{Name}' was switched off after " +
                $"{10} exceptions in a row; {what} to it is now rejected.",
                BepInEx.Logging.LogLevel.Error);
        }

        return false;
    }

    public override string ToString() => $"{KindName} {Mod.Id}/{Name}";
}
