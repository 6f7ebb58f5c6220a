using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

public static partial class Sod
{
    /// <summary>
    /// VMail authoring — conversations sitting in inboxes.
    /// <code>
    /// Sod.VMail.Compose(subject)
    ///     .From(citizen).To(player)
    ///     .Message(body)
    ///     .Send();
    /// </code>
    /// </summary>
    public static class VMail
    {
        /// <summary><c>Sod.VMail.Arrived</c> — a new thread landed in an inbox.</summary>
        public static SodEvent<VMailEventArgs> Arrived { get => ArrivedEvent; set { } }

        /// <summary><c>Sod.VMail.Read</c> — the player opened a thread.</summary>
        public static SodEvent<VMailEventArgs> Read { get => ReadEvent; set { } }

        /// <summary>Compose a thread stamped by the calling mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VMailBuilder Compose(LocalizedText subject)
            => new(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), subject);

        /// <summary>Compose a thread for an explicitly named mod.</summary>
        public static VMailBuilder Compose(ModContext mod, LocalizedText subject)
            => new(mod ?? ModRegistry.Unknown, subject);

        /// <summary>One-liner: a complete thread — sender, recipient, subject and body — sent now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VMailThread Send(CitizenRef from, CitizenRef to, LocalizedText subject, LocalizedText body)
            => new VMailBuilder(ModRegistry.ForAssembly(Assembly.GetCallingAssembly()), subject)
                .From(from).To(to).Message(body).Send();

        /// <summary>Every thread.</summary>
        public static IReadOnlyList<VMailThread> Threads => VMailEngine.All();

        /// <summary>The calling mod's own thread with this key, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static VMailThread Find(string key)
        {
            // NoInlining keeps GetCallingAssembly on the mod that called Find, so the lookup is
            // scoped to that mod.
            var mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            // The match needs both mod id and key, so two mods may reuse a key without seeing each
            // other's thread. If several match, the first is returned.
            return VMailEngine.All().FirstOrDefault(t => t.ModId == mod.Id && t.Key == key);
        }

        /// <summary>Every thread in this citizen's inbox.</summary>
        public static IReadOnlyList<VMailThread> Of(CitizenRef citizen)
        {
            // Threads store raw ids in their P and Cc lists, so the citizen is converted once
            // here.
            var raw = VMailEngine.RawOf(citizen);
            // A thread counts if the citizen appears in P or Cc. The player also gets threads
            // whose P holds -999999. ToArray returns a snapshot that later sends or deletes do not
            // alter.
            return VMailEngine.All().Where(t => t.Dto.P.Contains(raw) || t.Dto.Cc.Contains(raw)
                || (citizen.IsPlayer && t.Dto.P.Contains(-999999)))
                .ToArray();
        }

        /// <summary>
        /// Remove a thread the calling mod sent; a mod deletes only its own threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Delete(VMailThread thread)
        {
            // A null thread is ignored quietly.
            if (thread == null) return;
            var mod = ModRegistry.ForAssembly(Assembly.GetCallingAssembly());
            // A foreign thread is refused with a warning in the caller's log rather than an
            // exception.
            if (thread.ModId != mod.Id) { mod.Log.Warning($"VMail: thread #{thread.Id} belongs to '{thread.ModId}'; a mod deletes only its own threads."); return; }
            VMailEngine.Delete(thread.Id);
        }

        /// <summary>Explicit-mod variant.</summary>
        public static void Delete(ModContext mod, VMailThread thread)
        {
            // Unlike the implicit variant, a null mod, a null thread or a foreign thread is
            // refused without any log.
            if (thread == null || mod == null || thread.ModId != mod.Id) return;
            VMailEngine.Delete(thread.Id);
        }

        // Statics: `Sod.VMail.Arrived += handler;` must write to the event, not a discarded copy of it.
        internal static readonly SodEvent<VMailEventArgs> ArrivedEvent = new("VMail.Arrived");
        internal static readonly SodEvent<VMailEventArgs> ReadEvent = new("VMail.Read");
    }
}
