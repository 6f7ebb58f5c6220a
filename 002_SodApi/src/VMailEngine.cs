/*
 * Keeps V-Mail threads in one shared save slot and mirrors each of them into the game's own
 * dialogue and message tables on every peer. Only the authority changes the list. On a client,
 * Send and Delete become wire messages, which the host's OnReceive checks, rate-limits and turns
 * into Add or Delete. The slot's Changed event then drives Sync, which applies threads not yet
 * live and removes live ones that are gone from the slot. _applied remembers what each applied
 * thread attached to game objects, so Remove, the save Detach/Reattach pair, language changes and
 * the read hook can find it again. A second save slot, in character scope, holds the ids of
 * threads that have been opened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using SodApi.Net.Abstractions;

namespace SodApi;

/// <summary>V-Mail. A message is (sender, recipients, subject, body); a thread is a list of
/// such messages between up to four participants, with optional Cc recipients.</summary>
/// <remarks>
/// Threads live in a synchronised save slot. On every peer each thread is applied to the game as a
/// DDS tree in <c>Toolbox.allDDSTrees</c>, one DDS message per entry in <c>Toolbox.allDDSMessages</c>,
/// a subject block and one body block per message in <c>Toolbox.allDDSBlocks</c>, and a message
/// thread in <c>GameplayController.messageThreads</c>. The texts are written into the
/// <c>dds.blocks</c> string table in the current language and rewritten when the language changes.
/// </remarks>
internal static class VMailEngine
{
    /// <summary>
    /// Marker raw id: HumanOf maps it to Player.Instance and RefOf to CitizenRef.LocalPlayer, so
    /// each peer sees its own local player in that participant slot.
    /// </summary>
    internal const int AllPlayers = -999999;
    /// <summary>
    /// Limits the host applies to threads arriving from clients: at most 16 Cc entries, and between
    /// 1 and 50 messages.
    /// </summary>
    internal const int MaxCc = 16;
    internal const int MaxMessages = 50;

    // Thread ids start above this.
    private const int IdBase = 12000000;
    private const string Channel = "sodapi.vmail";
    /// <summary>
    /// Wire kinds: a KSend message carries a whole ThreadDto in T, and a KDelete message only a
    /// thread id in Id.
    /// </summary>
    private const byte KSend = 1, KDelete = 2;
    /// <summary>
    /// Checked against the threads in the shared list whose O equals the sending peer's id.
    /// </summary>
    private const int MaxClientThreads = 50;

    /// <summary>
    /// One message of a thread, serialised both to the save and over the wire. By and To are
    /// indexes 0–3 into the thread's P list, which is why the host rejects other values. T is a
    /// game-time timestamp of the kind Now returns, and B holds the body per language as Pack
    /// builds it.
    /// </summary>
    public sealed class MessageDto
    {
        public int By { get; set; }
        public int To { get; set; }
        public float T { get; set; }
        public Dictionary<string, string> B { get; set; } = new();
    }

    /// <summary>
    /// A whole thread as stored and sent. Id is assigned by Add on the host, so a client's value is
    /// overwritten. P holds four raw participant ids for slots A–D, where 0 means none, and Cc
    /// holds raw ids of copied citizens. O is the owning peer's id: the host sets it for client
    /// threads and it stays 0 otherwise. O, Mod and Key together decide which older thread a new
    /// one replaces.
    /// </summary>
    public sealed class ThreadDto
    {
        public int Id { get; set; }
        public string Mod { get; set; } = "";
        public string? Key { get; set; }
        public Dictionary<string, string> S { get; set; } = new();
        public List<int> P { get; set; } = new();
        public List<int> Cc { get; set; } = new();
        public List<MessageDto> M { get; set; } = new();
        public ushort O { get; set; }
    }

    private sealed class Wire
    {
        public byte K { get; set; }
        public ThreadDto? T { get; set; }
        public int Id { get; set; }
    }

    /// <summary>
    /// _slot is the single list all peers apply; _read is kept in character scope, so read state
    /// follows the character rather than the shared list.
    /// </summary>
    private static SaveSlot<List<ThreadDto>>? _slot;
    private static SaveSlot<List<int>>? _read;
    /// <summary>
    /// Makes EnsureHook install its hook at most once per process, although WorldReady fires on
    /// every world load.
    /// </summary>
    private static bool _hooked;

    /// <summary>
    /// Must run before anything is sent, because Send, Delete and Add dereference _slot. Slot
    /// changes resync only once the world is ready. World ready installs the read hook and applies
    /// the whole list. World unload forgets the applied and detached state, because the game
    /// objects it points to go away with the world.
    /// </summary>
    internal static void Init()
    {
        _slot = Kit.Self.Save.Slot<List<ThreadDto>>("vmail.threads", static () => new List<ThreadDto>());
        _read = Kit.Self.Save.Slot<List<int>>("vmail.read", static () => new List<int>(), scope: SaveScope.Character);
        _slot.Changed.Subscribe(Kit.Self, static e => { if (Sod.Game.IsWorldReady) Sync(); });
        Sod.Game.WorldReadyEvent.Subscribe(Kit.Self, _ => { EnsureHook(); Sync(); });
        Sod.Game.WorldUnloadedEvent.Subscribe(Kit.Self, _ => { _applied.Clear(); _detached.Clear(); });

        // The game's own save writer stores gameplayController.messageThreads, so the threads are
        // taken off that dictionary for the write and put back afterwards.
        Sod.Save.BeforeSaveEvent.Subscribe(Kit.Self, _ => Detach());
        Sod.Save.AfterSaveEvent.Subscribe(Kit.Self, _ => Reattach());
        // The DDS objects keep the same ids across languages, so rewriting the strings of live
        // threads is enough.
        Sod.Text.LanguageChangedEvent.Subscribe(Kit.Self, _ =>
        {
            foreach (var a in _applied.Values)
                PutTexts(a.Dto);
        });

        // Every peer listens, but OnReceive drops everything unless this peer is the authority.
        KitChannels.On(Channel, OnReceive, Kit.Self);
    }

    // ——— Values ———

    /// <summary>packs a LocalizedText into the language dictionary the wire and the save use</summary>
    internal static Dictionary<string, string> Pack(LocalizedText? t)
    {
        // The empty key holds the default text; the other keys are language names.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (t == null)
            return d;
        // A dynamic text is resolved once, at packing time, and stored only under the default key,
        // so later language changes do not alter it.
        if (t.IsDynamic)
        {
            d[""] = t.Resolve();
            return d;
        }
        d[""] = t.English;
        foreach (var kv in t.Translations)
            d[kv.Key] = kv.Value;
        return d;
    }

    /// <summary>the given or current language when translated, then the default text</summary>
    internal static string Text(Dictionary<string, string>? d, string? language = null)
    {
        if (d == null)
            return "";
        // Lookup order, for a dictionary with keys "" and "German": asking for German gives the
        // German entry, asking for French falls back to the "" entry, and a dictionary without ""
        // gives an empty string.
        language ??= LocalizedText.CurrentLanguage;
        if (language != null && d.TryGetValue(language, out var s))
            return s;
        return d.TryGetValue("", out s) ? s : "";
    }

    internal static int RawOf(CitizenRef c) => c.Id;
    /// <summary>
    /// Inverse of RawOf: 0 gives a default CitizenRef (nobody), and AllPlayers gives the local
    /// player.
    /// </summary>
    internal static CitizenRef RefOf(int raw) => raw == AllPlayers ? CitizenRef.LocalPlayer : raw == 0 ? default : CitizenRef.FromRaw(raw);

    /// <summary>
    /// Game time used for message timestamps; gives 0 when session data cannot be read.
    /// </summary>
    internal static float Now()
    {
        try
        {
            return SessionData.Instance.gameTime;
        }
        catch
        {
            return 0;
        }
    }

    internal static IReadOnlyList<VMailThread> All()
    {
        var list = _slot?.Value;
        // Returns a snapshot with a new VMailThread wrapper per stored dto, or an empty array
        // before Init.
        return list == null ? Array.Empty<VMailThread>() : list.Select(d => new VMailThread(d)).ToArray();
    }

    /// <summary>
    /// Alive means applied to the game on this peer, not just present in the slot; a thread whose
    /// Apply failed is in the slot but not alive.
    /// </summary>
    internal static bool IsAlive(int id) => _applied.ContainsKey(id);
    internal static bool WasRead(int id) => _read?.Value != null && _read.Value.Contains(id);

    // ——— Mutation ———

    internal static VMailThread Send(ModContext mod, ThreadDto dto)
    {
        // On a client the thread is only posted to the host. It appears later, with its
        // host-assigned id, through the slot's Changed event and Sync.
        if (!Sod.Session.IsAuthority)
        {
            Post(new Wire { K = KSend, T = dto });
            return null!; // the host does not know the id yet
        }
        return new VMailThread(Add(dto));
    }

    private static ThreadDto Add(ThreadDto dto)
    {
        _slot!.Update(list =>
        {
            // A keyed thread replaces older ones with the same mod and key. A host thread (O 0)
            // replaces all of them; a client thread replaces only those with its own owner.
            if (dto.Key != null)
                list.RemoveAll(t => t.Mod == dto.Mod && t.Key == dto.Key && (dto.O == 0 || t.O == dto.O));
            // The new id is one above the highest stored id and never below IdBase + 1. An empty
            // list gives 12000001; a list whose highest id is 12000007 gives 12000008. Replaced
            // threads are removed first, so the id of a replaced thread that was the highest is
            // handed out again.
            dto.Id = Math.Max(IdBase, list.Count == 0 ? IdBase - 1 : list.Max(t => t.Id)) + 1;
            list.Add(dto);
            return list;
        });
        return dto;
    }

    internal static void Delete(int id)
    {
        if (!Sod.Session.IsAuthority)
        {
            Post(new Wire { K = KDelete, Id = id });
            return;
        }
        // Removal by id on the host; the slot's Changed event then makes Sync drop the thread from
        // the game.
        _slot!.Update(list =>
        {
            list.RemoveAll(t => t.Id == id);
            return list;
        });
    }

    /// <summary>
    /// Serialises the envelope to UTF-8 JSON and sends it to the host by default. Failures are
    /// logged once under the key vmail-send rather than once per message.
    /// </summary>
    private static void Post(Wire w, Target to = Target.Host)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(w);
            KitChannels.Send(Channel, json, to);
        }
        catch (Exception ex) { Kit.Self.Log.Once("vmail-send", "VMail: a co-op message could not be sent: " + Guard.Unwrap(ex).Message); }
    }

    private static void OnReceive(PlayerRef from, byte[]? data)
    {
        // Only the authority acts, and its own loopback messages are ignored.
        if (data == null || from.IsLocal || !Sod.Session.IsAuthority)
            return;
        Wire? w;
        try { w = JsonSerializer.Deserialize<Wire>(data); }
        catch { return; }
        if (w == null)
            return;

        var now = Ticks.Now;
        // At most 10 messages per sender within 10 Ticks.Now units of the first one. The 11th
        // message inside that window is dropped, and the first message after the window starts a
        // new one with count 1.
        if (_rate.TryGetValue(from.Id, out var r) && now - r.At < 10)
        {
            if (r.Count >= 10)
                return;
            _rate[from.Id] = (r.At, r.Count + 1);
        }
        else
            _rate[from.Id] = (now, 1);
        var shared = _slot!.Value ?? new List<ThreadDto>();
        if (w.K == KDelete)
        {
            // Only the sender's own threads can be taken back.
            if (shared.Any(x => x.Id == w.Id && x.O == from.Id))
                Delete(w.Id);
            return;
        }
        if (w.K != KSend || w.T is null)
            return;
        var t = w.T;
        // Shape checks. Exactly four participants are required, because Apply reads humans[0] to
        // humans[3]. The thread needs one to MaxMessages messages, a key of at most 128
        // characters, and a mod the host has registered. Subject texts may total at most 2000
        // characters summed over all languages.
        if (t.P == null || t.M == null || t.P.Count != 4 || t.M.Count == 0 || t.M.Count > MaxMessages)
            return;
        if (ModRegistry.Find(t.Mod) is null || (t.Key is { Length: > 128 }) || t.S is null ||
            t.S.Values.Sum(v => v?.Length ?? 0) > 2000)
            return;
        t.Cc ??= new List<int>();
        if (t.Cc.Count > MaxCc)
            return;
        // Sender and receiver must lie in 0..3, because Apply indexes the participant array with
        // them, and each body may total at most 20000 characters. One bad message rejects the
        // whole thread; a NaN or infinite timestamp is replaced by the host's game time instead.
        foreach (var m in t.M)
        {
            if (m is null || m.By is < 0 or > 3 || m.To is < 0 or > 3 || m.B is null ||
                m.B.Values.Sum(v => v?.Length ?? 0) > 20000)
                return;
            if (!float.IsFinite(m.T))
                m.T = Now();
        }
        // Cap the threads one client can have.
        if (shared.Count(x => x.O == from.Id) >= MaxClientThreads)
            return;
        // O is set from the connection, overriding whatever the client wrote, so the delete check
        // and the per-client cap are tied to the peer the message came from.
        t.O = from.Id;
        Add(t);
    }

    // ——— Apply and unapply ———

    private sealed class Applied
    {
        /// <summary>
        /// What Apply attached to game objects. Remove uses it to take the same save object off the
        /// same humans, without looking participants up again.
        /// </summary>
        public ThreadDto Dto = null!;
        public StateSaveData.MessageThreadSave Save = null!;
        public Human? Starter;
        public readonly List<Human> Featured = new();
        public readonly List<Human> Copied = new();
    }

    /// <summary>
    /// _applied is keyed by thread id; _detached holds ids taken out of messageThreads for a save;
    /// _rate holds each peer's window start and message count.
    /// </summary>
    private static readonly Dictionary<int, Applied> _applied = new();
    private static readonly List<int> _detached = new();
    private static readonly Dictionary<ushort, (double At, int Count)> _rate = new();

    /// <summary>applies the threads of the synchronised list that are not live yet and removes the
    /// live ones that are no longer in it</summary>
    private static void Sync()
    {
        // Removals come first, then additions. A thread that is already applied is skipped even if
        // its stored contents have changed.
        var want = new HashSet<int>((_slot?.Value ?? new List<ThreadDto>()).Select(t => t.Id));
        foreach (var id in _applied.Keys.Where(k => !want.Contains(k)).ToList())
            Remove(id);
        foreach (var t in _slot?.Value ?? new List<ThreadDto>())
        {
            if (_applied.ContainsKey(t.Id) || !Apply(t))
                continue;
            // Fires once per successful Apply on this peer. After a world load every stored thread
            // is announced again, and a thread whose Apply failed is retried, and announced, on a
            // later Sync.
            if (Sod.VMail.ArrivedEvent.HasSubscribers)
                Sod.VMail.ArrivedEvent.Raise(new VMailEventArgs { Thread = new VMailThread(t) }
                    .Stamp(Origin.Local, PlayerRef.Local, isAuthoritative: true));
        }
    }

    /// <summary>
    /// Key scheme for the game tables. Thread 12000001 with two messages gives tree
    /// sodapi-vm-12000001, messages sodapi-vm-12000001-0 and -1, subject block
    /// sodapi-vm-12000001-s, and body blocks sodapi-vm-12000001-0-b and sodapi-vm-12000001-1-b.
    /// </summary>
    private static string TreeId(int id) => "sodapi-vm-" + id;
    private static string MsgId(int id, int i) => TreeId(id) + "-" + i;
    private static string SubjectBlock(int id) => TreeId(id) + "-s";
    private static string BodyBlock(int id, int i) => MsgId(id, i) + "-b";

    /// <summary>
    /// Maps a raw id to a game human. 0 means no one. AllPlayers, or a negative id equal to minus
    /// this peer's SessionState.LocalId, means the local player. Any other negative gives null
    /// here, and positive ids are looked up as citizens.
    /// </summary>
    private static Human? HumanOf(int raw)
    {
        if (raw == 0)
            return null;
        if (raw == AllPlayers || raw < 0 && -raw == SessionState.LocalId)
            return Player.Instance;
        return raw < 0 ? null : Lookup.HumanById(raw);
    }

    private static bool Apply(ThreadDto dto)
    {
        try
        {
            var tb = Toolbox.Instance;
            var gc = GameplayController.Instance;
            // Returns false without logging when the game singletons are not ready; the thread
            // stays unapplied, so a later Sync tries again.
            if (tb == null || gc == null || tb.allDDSTrees == null)
                return false;

            // One entry per P slot, null where no human resolves; each null becomes -1 in the
            // thread save.
            var humans = dto.P.Select(HumanOf).ToArray();

            var save = new DDSSaveClasses.DDSTreeSave { id = TreeId(dto.Id), name = TreeId(dto.Id) };
            save.treeType = DDSSaveClasses.TreeType.vmail;
            save.triggerPoint = (DDSSaveClasses.TriggerPoint)5;
            save.messages ??= new Il2CppSystem.Collections.Generic.List<DDSSaveClasses.DDSMessageSettings>();
            save.messageRef = new Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSMessageSettings>();
            save.participantA ??= new DDSSaveClasses.DDSParticipant();
            save.participantB ??= new DDSSaveClasses.DDSParticipant();
            save.participantC ??= new DDSSaveClasses.DDSParticipant();
            save.participantD ??= new DDSSaveClasses.DDSParticipant();
            // Messages are keyed by their index as a string, so the first message's instance id is
            // "0".
            save.startingMessage = "0";

            var mts = new StateSaveData.MessageThreadSave();
            mts.threadID = dto.Id;
            mts.msgType = DDSSaveClasses.TreeType.vmail;
            mts.treeID = save.id;
            mts.participantA = humans[0] != null ? humans[0].humanID : -1;
            mts.participantB = humans[1] != null ? humans[1].humanID : -1;
            mts.participantC = humans[2] != null ? humans[2].humanID : -1;
            mts.participantD = humans[3] != null ? humans[3].humanID : -1;
            mts.cc ??= new Il2CppSystem.Collections.Generic.List<int>();
            mts.messages ??= new Il2CppSystem.Collections.Generic.List<string>();
            mts.senders ??= new Il2CppSystem.Collections.Generic.List<int>();
            mts.recievers ??= new Il2CppSystem.Collections.Generic.List<int>();
            mts.timestamps ??= new Il2CppSystem.Collections.Generic.List<float>();

            var copies = new List<Human>();
            // Cc ids that do not resolve are skipped entirely, rather than being stored as -1 like
            // participants.
            foreach (var raw in dto.Cc)
            {
                var h = HumanOf(raw);
                if (h == null)
                    continue;
                mts.cc.Add(h.humanID);
                copies.Add(h);
            }

            // Each message gets a tree entry, a thread entry, and its own DDS message and blocks.
            // Sender and receiver go through the participant array, so By 2 means the human in
            // slot C.
            for (var i = 0; i < dto.M.Count; i++)
            {
                var m = dto.M[i];
                var ms = new DDSSaveClasses.DDSMessageSettings();
                ms.msgID = MsgId(dto.Id, i);
                ms.instanceID = i.ToString();
                ms.saidBy = m.By;
                ms.saidTo = m.To;
                save.messages.Add(ms);
                save.messageRef[ms.instanceID] = ms;

                mts.messages.Add(ms.instanceID);
                mts.senders.Add(humans[m.By] != null ? humans[m.By].humanID : -1);
                mts.recievers.Add(humans[m.To] != null ? humans[m.To].humanID : -1);
                mts.timestamps.Add(m.T);

                PutMessage(dto.Id, i);
            }
            // Thread time is the last message's timestamp; the Now branch applies only to an empty
            // thread.
            mts.time = dto.M.Count > 0 ? dto.M[dto.M.Count - 1].T : Now();

            // Texts are written before the tree and the thread are published into the game's
            // dictionaries.
            PutTexts(dto);
            tb.allDDSTrees[save.id] = save;
            gc.messageThreads[dto.Id] = mts;

            // Starter is slot A. Distinct stops a human who fills several slots from getting the
            // thread twice in its features list.
            var a = new Applied { Dto = dto, Save = mts, Starter = humans[0] };
            if (humans[0] != null)
                humans[0].messageThreadsStarted.Add(mts);
            foreach (var h in humans.Where(h => h != null).Distinct())
            {
                h!.messageThreadFeatures.Add(mts);
                a.Featured.Add(h);
            }
            foreach (var h in copies.Distinct())
            {
                h.messageThreadCCd.Add(mts);
                a.Copied.Add(h);
            }
            _applied[dto.Id] = a;
            return true;
        }
        catch (Exception ex)
        {
            // Logged once per thread id, so a thread that keeps failing on every Sync is reported
            // only the first time.
            Kit.Self.Log.Once("vmail-apply:" + dto.Id, $"VMail: thread #{dto.Id} of '{dto.Mod}' could not be added: {Guard.Unwrap(ex).Message}");
            return false;
        }
    }

    private static void PutMessage(int id, int i)
    {
        var msgs = Toolbox.Instance.allDDSMessages;
        var blocks = Toolbox.Instance.allDDSBlocks;
        // Every message of a thread shares one subject block, which is created only once; each
        // message gets its own body block.
        foreach (var name in new[] { SubjectBlock(id), BodyBlock(id, i) })
        {
            if (blocks.ContainsKey(name))
                continue;
            var b = new DDSSaveClasses.DDSBlockSave { id = name, name = name };
            b.replacements ??= new Il2CppSystem.Collections.Generic.List<DDSSaveClasses.DDSReplacement>();
            blocks[name] = b;
        }
        // The message definition always shows the subject block first and the body block second.
        var defn = new DDSSaveClasses.DDSMessageSave { id = MsgId(id, i), name = MsgId(id, i) };
        defn.blocks = new Il2CppSystem.Collections.Generic.List<DDSSaveClasses.DDSBlockCondition>();
        foreach (var b in new[] { SubjectBlock(id), BodyBlock(id, i) })
            defn.blocks.Add(new DDSSaveClasses.DDSBlockCondition { blockID = b, alwaysDisplay = true });
        msgs[defn.id] = defn;
    }

    /// <summary>writes the subject and the bodies into dds.blocks in the current language</summary>
    private static void PutTexts(ThreadDto dto)
    {
        // Text with no language argument uses the current language, so calling this again after a
        // language change overwrites the same string keys.
        DialogGame.PutString("dds.blocks", SubjectBlock(dto.Id), Text(dto.S));
        for (var i = 0; i < dto.M.Count; i++)
            DialogGame.PutString("dds.blocks", BodyBlock(dto.Id, i), Text(dto.M[i].B));
    }

    private static void Remove(int id)
    {
        if (!_applied.TryGetValue(id, out var a))
            return;
        // The thread is dropped from _applied before any game object is touched, so a failure
        // partway through still leaves it treated as gone.
        _applied.Remove(id);
        try
        {
            GameplayController.Instance?.messageThreads?.Remove(id);
            if (a.Starter != null)
                a.Starter.messageThreadsStarted.Remove(a.Save);
            foreach (var h in a.Featured)
                if (h != null) h.messageThreadFeatures.Remove(a.Save);
            foreach (var h in a.Copied)
                if (h != null) h.messageThreadCCd.Remove(a.Save);
            var tb = Toolbox.Instance;
            tb?.allDDSTrees?.Remove(TreeId(id));
            DialogGame.RemoveString("dds.blocks", SubjectBlock(id));
            tb?.allDDSBlocks?.Remove(SubjectBlock(id));
            // The message count comes from the dto kept at apply time, so it matches the ids
            // PutMessage created.
            for (var i = 0; i < a.Dto.M.Count; i++)
            {
                tb?.allDDSMessages?.Remove(MsgId(id, i));
                tb?.allDDSBlocks?.Remove(BodyBlock(id, i));
                DialogGame.RemoveString("dds.blocks", BodyBlock(id, i));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes live threads out of messageThreads while the game writes its save, and records their
    /// ids. Reattach is both queued here on the main thread and subscribed to AfterSaveEvent.
    /// Whichever runs first restores the threads and clears _detached, so the other finds nothing
    /// to do.
    /// </summary>
    private static void Detach()
    {
        try
        {
            var gc = GameplayController.Instance;
            if (gc == null)
                return;
            foreach (var id in _applied.Keys)
                if (gc.messageThreads.Remove(id))
                    _detached.Add(id);
        }
        catch
        {
        }
        if (_detached.Count > 0)
            MainThreadQueue.Post(Kit.Self, Reattach);
    }

    /// <summary>
    /// Puts back only ids that are still applied, using the save object Apply built, so a thread
    /// removed during the save stays out.
    /// </summary>
    private static void Reattach()
    {
        if (_detached.Count == 0)
            return;
        try
        {
            var gc = GameplayController.Instance;
            foreach (var id in _detached)
                if (gc != null && _applied.TryGetValue(id, out var a))
                    gc.messageThreads[id] = a.Save;
        }
        catch
        {
        }
        _detached.Clear();
    }

    // ——— Telling mods a thread was read ———

    /// <summary>hooks VMailApp.SetSelectedVmail(newSelection) once, shared, and judges each call by
    /// which threads were applied. The app's <c>msgIndex</c> is the message opened.</summary>
    private static void EnsureHook()
    {
        if (_hooked)
            return;
        // The flag is set before the attempt, so a failed hook is not retried on later world
        // loads; ReadEvent is marked unavailable with the reason instead.
        _hooked = true;
        try
        {
            var hr = SharedHooks.Add(Sod.Reflect.Method(typeof(VMailApp), nameof(VMailApp.SetSelectedVmail), "newSelection"),
                Kit.Self, "VMail.SetSelectedVmail", AfterSelect, false);
            if (!hr.IsInstalled)
            {
                Sod.VMail.ReadEvent.IsAvailable = false;
                Sod.VMail.ReadEvent.UnavailableReason = $"VMailApp.SetSelectedVmail could not be hooked ({hr.Outcome} {hr.Detail})";
            }
        }
        catch (Exception ex)
        {
            Kit.Log?.LogWarning($"VMail: hooking VMailApp.SetSelectedVmail failed: {Guard.Unwrap(ex).Message}");
        }
    }

    private static void AfterSelect(HookArgs a)
    {
        // Calls off the main thread are ignored.
        if (!a.IsMainThread)
            return;
        var app = a.InstanceAs<VMailApp>();
        var sel = app?.selectedThread;
        // Selections of threads this engine did not apply are ignored.
        if (sel == null || !_applied.TryGetValue(sel.threadID, out var applied))
            return;

        var idx = app!.msgIndex;
        // Marking as read happens whether or not any mod listens to ReadEvent.
        if (_read!.Value != null && !_read.Value.Contains(sel.threadID))
            _read.Update(l => { l.Add(sel.threadID); return l; }); // the thread counts as read once selected

        if (!Sod.VMail.ReadEvent.HasSubscribers)
            return;
        var thread = new VMailThread(applied.Dto);
        var reader = default(CitizenRef);
        ComputerInfo? cpu = null;
        // The reader is the user of the computer the app runs on, or a default CitizenRef when
        // that cannot be found; a failure here does not stop the event.
        try
        {
            cpu = ComputerEngine.Info(app.controller);
            reader = cpu?.User ?? default;
        }
        catch
        {
        }
        // Message is null when msgIndex lies outside the thread, for example when it is negative.
        Sod.VMail.ReadEvent.Raise(new VMailEventArgs
        {
            Thread = thread,
            Message = idx >= 0 && idx < applied.Dto.M.Count ? new VMailMessage(thread, idx, applied.Dto.M[idx]) : null,
            Reader = reader,
            Computer = cpu,
        }.Stamp(Origin.Local, PlayerRef.Local, isAuthoritative: true));
    }
}

internal sealed class VMailKitModule : IKitModule
{
    /// <summary>
    /// Order value the kit uses to place this module's Init among the other modules.
    /// </summary>
    public int Order => 48;

    public void Init() => VMailEngine.Init();
}
