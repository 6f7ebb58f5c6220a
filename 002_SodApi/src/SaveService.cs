using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Threading.Tasks;

namespace SodApi
{
    internal static class SaveService
    {
        /// <summary>
        /// Compared against Ticks.Now, in seconds.
        /// </summary>
        private const double SaveTimeoutSeconds = 120;

        //The save currently being played, as a full path; null on a new game and while no world exists.
        internal static string CurrentPath;

        //The path the running session loaded from, or null on a brand-new game.
        private static string _loadedPath;

        private static bool _active;            //a world exists (post-LoadBegan, pre-WorldGone)
        private static bool _restored;          //the load has been applied this session (restored or reset)
        private static LoadKind _kind;

        //The host's save name as the host last reported it; it overrules the name taken from a COOP_ copy's file.
        private static string _hostSaveName;

        //The save whose capture has begun but has not returned its task yet.
        private static PendingSave _inFlight;

        private static bool _wantHooks;        //a participant exists, so the hooks below are wanted
        private static bool _hooksDone;        //the hooks below are in

        private static string _dataRoot;
        private static string _saveDir;
        private static string _workRoot;

        private static Dictionary<string, string> _json = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _text = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _modsWithData = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        //Remote world slots (broadcast, late slots, host snapshot), newest wins.
        private static readonly Dictionary<string, string> _remote = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// More than one save can wait at once; each is settled on its own.
        /// </summary>
        private static readonly List<PendingSave> _pending = new List<PendingSave>();
        private static readonly HashSet<ISlotParticipant> _dirty = new HashSet<ISlotParticipant>();

        internal static volatile bool HostSnapshotIn;   //the host's world snapshot has arrived at least once
        private static readonly HashSet<string> _madeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        //The folder of every save, resolved on first use from the main thread.
        internal static string SaveDir => (EnsurePaths(), _saveDir).Item2;

        //Resolves the save folder; false from a thread other than Unity's or while the engine has no data path.
        private static bool EnsurePaths()
        {
            if (_saveDir != null) return true;
            // Application.persistentDataPath is a Unity call, so other threads get false. Nothing
            // is cached then, and a later main-thread call tries again.
            if (!MainThreadQueue.IsMain) return false;
            try
            {
                string dataRoot = Application.persistentDataPath;
                if (string.IsNullOrEmpty(dataRoot)) return false;
                _dataRoot = Path.GetFullPath(dataRoot);
                _saveDir = Path.Combine(_dataRoot, "Save");
                return true;
            }
            catch { return false; }
        }

        private static string WorkMods => _workRoot == null ? null : Path.Combine(_workRoot, "mods");

        //This session's work folder for a mod, created on demand; null when this session keeps no save data.
        internal static string ModDirectory(ModContext mod)
        {
            // Null outside a world, so no mod writes files that no save would carry.
            if (!_active || _workRoot == null || mod == null) return null;
            string dir = Path.Combine(WorkMods, ModContext.SafeFileName(mod.Id));
            lock (_madeDirs)
            {
                // Each folder is created once per world; ResetWork clears this record.
                if (_madeDirs.Contains(dir)) return dir;
                try { Directory.CreateDirectory(dir); }
                catch (Exception e) { mod.Log.Warning("Save folder could not be created: " + e.Message); return null; }
                _madeDirs.Add(dir);
            }
            return dir;
        }

        //True when this world's save carried data for the mod, whether or not any participant restored.
        internal static bool HasStoredData(ModContext mod) => _active && mod != null && _modsWithData.Contains(mod.Id);

        //True while a game save is waiting to complete.
        internal static bool IsSaving => _pending.Count > 0;

        internal static string CurrentName => BaseName(CurrentPath);

        //True while the running world is a coop copy: played as a client, or loaded from a COOP_ save.
        internal static bool IsCoopCopy
        {
            get
            {
                // A new game is never a coop copy, even on a client.
                if (_loadedPath == null) return false;
                return Sod.Session.IsClient
                    || BaseName(_loadedPath).StartsWith("COOP_", StringComparison.OrdinalIgnoreCase);
            }
        }

        //The host's save name while a coop copy is running, otherwise the current save's name.
        internal static string HostSaveName
        {
            get
            {
                if (!IsCoopCopy) return CurrentName;
                // A name reported by the host outranks the one taken from the file; "COOP_Town"
                // otherwise yields "Town".
                if (_hostSaveName != null) return _hostSaveName;
                string stem = BaseName(_loadedPath);
                return stem != null && stem.StartsWith("COOP_", StringComparison.OrdinalIgnoreCase)
                    ? stem.Substring("COOP_".Length)
                    : null;
            }
        }

        internal static string BaseName(string path)
            => string.IsNullOrEmpty(path) ? null : Path.GetFileNameWithoutExtension(path);

        internal static void Init()
        {
            try
            {
                string rootWork = Path.Combine(Kit.DataDir ?? Path.Combine(Paths.BepInExRootPath, "SodApi"), "work");
                // A folder per process id keeps two running games from sharing work files.
                _workRoot = Path.Combine(rootWork, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                CleanStaleWork(rootWork);
            }
            catch (Exception e)
            {
                Kit.Log?.LogWarning($"Save: work folder unavailable, mod save folders are off: {e.Message}");
                _workRoot = null;
            }

            //The hooks into the engine wait until a participant exists to need them.
            Ticks.AddKit("Save", Tick, 10);
            Lifecycle.LoadBegan += OnLoadBegan;
            Lifecycle.BeforeWorldReady += OnBeforeWorldReady;
            Lifecycle.WorldGone += OnWorldGone;
            Lifecycle.MenuSettled += OnMenuSettled;
            SaveHub.Added += OnParticipantAdded;
            if (SaveHub.All.Count > 0) RequestHooks();
            SaveSync.Init();
            Sod.Session.ChangedEvent.Subscribe(Kit.Self, e =>
            {
                //Outside the client role, what the host sent no longer applies.
                if (e.Role != SessionRole.Client) { _remote.Clear(); _hostSaveName = null; }
            });
        }

        //A work folder name is the writing process's id: folders of processes that are gone are left over
        //from a crashed game, and this process's own folder is started afresh; a folder named after another
        //live process could belong to another running game, so it is left alone.
        private static void CleanStaleWork(string work)
        {
            if (!Directory.Exists(work)) return;
            foreach (string dir in Directory.GetDirectories(work))
            {
                bool live = false;
                if (int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) live = !p.HasExited; }
                    catch { live = false; }
                }
                // This process's own folder is live but is deleted too, so the session starts
                // empty.
                if (!live || string.Equals(dir, _workRoot, StringComparison.OrdinalIgnoreCase))
                    Sidecar.TryDeleteTree(dir);
            }
        }

        //The engine hooks are installed on the next tick.
        internal static void RequestHooks() => _wantHooks = true;

        private static void Tick()
        {
            EnsurePaths();
            if (_wantHooks && !_hooksDone) InstallHooks();
            if (_pending.Count > 0) PollPending();
            if (_dirty.Count > 0) FlushDirty();
        }

        private static void InstallHooks()
        {
            // This is set first, so hooks that fail partway are not retried on every tick.
            _hooksDone = true;
            Lifecycle.RequestStartLoadingHook();

            ModPatcher p = Kit.Self.Patch;

            //After the game has loaded a save file: restores happen there.
            HookHandle load = p.After(Sod.Reflect.Method(typeof(SaveStateController), "LoadSaveState"),
                OnLoadSaveState, "Save.AfterLoad");
            // Without this hook, restoring moves to BeforeWorldReady.
            if (!load.IsInstalled)
                Kit.Log?.LogInfo($"Save: without the LoadSaveState hook ({load.Outcome}), save data is restored right before WorldReady instead.");

            //The state capture before every save: the mods' data is captured there, and the task it returns
            //tells whether the game's save went through.
            MethodInfo capture = Sod.Reflect.Method(typeof(SaveStateController), "CaptureSaveStateAsync", "path");
            PatchResult capResult = p.Method(capture, prefix: new HarmonyMethod(typeof(SaveCapturePatch), nameof(SaveCapturePatch.Prefix)),
                postfix: new HarmonyMethod(typeof(SaveCapturePatch), nameof(SaveCapturePatch.Postfix)),
                options: PatchOptions.AllowAsyncStub);
            if (!capResult.Ok)
            {
                //Both events are wired to this one capture, so both go unavailable together and each says so.
                string why = $"CaptureSaveStateAsync could not be hooked ({capResult.Outcome}: {capResult.Detail})";
                // Both save events are marked unavailable, since neither can fire without this
                // capture.
                Sod.Save.BeforeSaveEvent.IsAvailable = false;
                Sod.Save.BeforeSaveEvent.UnavailableReason = why;
                Sod.Save.AfterSaveEvent.IsAvailable = false;
                Sod.Save.AfterSaveEvent.UnavailableReason = why;
                Kit.Log?.LogError($"Save: {why}. Mod save data will NOT be written on this game build.");
            }

            MethodInfo del = Sod.Reflect.Method(typeof(MainMenuController), "DeleteSave");
            string killed = Pair(p.Before(del, OnDeleteSaveBefore, "Save.Delete"),
                                 p.After(del, OnDeleteSaveAfter, "Save.Delete"), "DeleteSave");
            if (killed != null)
            {
                Sod.Save.DeletedEvent.IsAvailable = false;
                Sod.Save.DeletedEvent.UnavailableReason = killed;
            }
            //The ironman deletion.
            MethodInfo delCur = Sod.Reflect.Method(typeof(MainMenuController), "DeleteCurrentSaveGame");
            // This method may be absent, and then only DeleteSave is watched.
            if (delCur != null)
                Pair(p.Before(delCur, OnDeleteCurrentBefore, "Save.DeleteCurrent"),
                     p.After(delCur, OnDeleteCurrentAfter, "Save.DeleteCurrent"), "DeleteCurrentSaveGame");
        }

        //A deletion hook pair MUST be whole or absent.
        private static string Pair(HookHandle before, HookHandle after, string what)
        {
            // Either hook of a pair failing disposes both, so a deletion is never seen only before
            // or only after.
            if (before.IsInstalled && after.IsInstalled) return null;
            HookHandle bad = before.IsInstalled ? after : before;
            before.Dispose(); after.Dispose();
            string why = $"MainMenuController.{what} could not be hooked ({bad.Outcome}: {bad.Detail})";
            Kit.Log?.LogInfo($"Save: {why}; SOD API data of saves deleted this way is tidied at the next main menu instead.");
            return why;
        }

        //--------------------------------------------------------------- load

        private static void OnLoadBegan(LoadInfo info)
        {
            EnsurePaths();
            // Slots are unloaded and their pending broadcasts dropped before the new world's data
            // replaces the old.
            UnloadSlots();

            _active = true;
            _restored = false;
            _kind = info.Kind;
            _json = new Dictionary<string, string>(StringComparer.Ordinal);
            _text = new Dictionary<string, string>(StringComparer.Ordinal);
            _modsWithData.Clear();
            _remote.Clear();
            _hostSaveName = null;
            HostSnapshotIn = false;
            // Removes the previous world's mod files, so they cannot be staged into this world's
            // saves.
            ResetWork();

            // New and non-saved worlds are reset and marked restored here, so neither restore
            // point runs for them.
            if (info.Kind != LoadKind.Saved)
            {
                _loadedPath = null;
                CurrentPath = null;
                foreach (ISaveParticipant p in SaveHub.All) ResetOne(p);
                _restored = true;
                var ev = new NewGameArgs { Kind = info.Kind, CityName = info.CityName, IsSandbox = info.IsSandbox }
                    .Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);
                Sod.Save.NewGameEvent.Raise(ev);
                return;
            }

            // Both paths start as the loaded save; only a successful save moves CurrentPath.
            CurrentPath = _loadedPath = info.SavePath;
            string folder = Sidecar.FolderFor(info.SavePath);
            SidecarData data = null;
            try { data = Sidecar.Read(folder, _dataRoot); }
            catch (Exception e) { Kit.Self.Log.Error($"SOD API data of save '{BaseName(info.SavePath)}' could not be read: {Guard.Unwrap(e).Message}"); }
            if (data != null)
            {
                _json = new Dictionary<string, string>(data.Json, StringComparer.Ordinal);
                _text = new Dictionary<string, string>(data.Text, StringComparer.Ordinal);
                foreach (string k in _json.Keys) NoteOwner(k);
                foreach (string k in _text.Keys) NoteOwner(k);
                // Coop data has no save file of its own to compare against, so only a player's own
                // save is checked.
                if (!data.Coop && !IsCoopCopy) CheckManifest(info.SavePath, data);
                if (data.HasRaw) CopyRawIn(folder);
            }

            Sod.Save.BeforeLoadEvent.Raise(MakeLoadArgs(info.SavePath));
        }

        private static LoadArgs MakeLoadArgs(string path) => new LoadArgs
        {
            Path = path, Name = BaseName(path), IsCoopCopy = IsCoopCopy, HasModData = _json.Count + _text.Count > 0 || _modsWithData.Count > 0,
        }.Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);

        private static void NoteOwner(string key)
        {
            // The second '/'-separated segment names the owning mod, so "a/b/c" yields "b". A key
            // without '/' names no mod.
            string[] parts = key.Split('/');
            if (parts.Length >= 2) _modsWithData.Add(parts[1]);
        }

        //Warns when the save file no longer has the length and write time its data was stored with.
        private static void CheckManifest(string savePath, SidecarData d)
        {
            // A negative length means no save-file manifest was stored, as in a COOP_ folder.
            if (d.SaveLength < 0) return;
            try
            {
                var fi = new FileInfo(savePath);
                if (!fi.Exists) return;
                // Same two-second tolerance on write times as when settling a save.
                if (fi.Length != d.SaveLength || Math.Abs((fi.LastWriteTimeUtc - d.SaveModifiedUtc).TotalSeconds) > 2)
                    Kit.Self.Log.Warning($"SOD API data next to save '{fi.Name}' was written for a different version of that file (the game was closed while saving, or the save was replaced outside the game). Loading it anyway.");
            }
            catch { }
        }

        private static void CopyRawIn(string folder)
        {
            if (_workRoot == null) return;
            string src = Path.Combine(folder, "mods");
            try
            {
                lock (Sidecar.IoLock)
                    Sidecar.CopyTree(src, WorkMods, gameSafe: false);
                foreach (string dir in Directory.GetDirectories(src))
                {
                    string name = Path.GetFileName(dir);
                    foreach (ModContext m in ModRegistry.All)
                        if (string.Equals(ModContext.SafeFileName(m.Id), name, StringComparison.OrdinalIgnoreCase)) _modsWithData.Add(m.Id);
                    // The raw folder name is recorded as well, so it matches however an absent
                    // mod's id was made file-safe.
                    _modsWithData.Add(name);   //a mod not installed this session keeps its data too
                }
            }
            catch (Exception e) { Kit.Self.Log.Error("Mod files stored with the save could not be read: " + Guard.Unwrap(e).Message); }
        }

        //Restore points
        private static void OnLoadSaveState(HookArgs _) { if (_active && !_restored && _kind == LoadKind.Saved) Restore(); }

        //The fallback when the LoadSaveState hook did not restore.
        private static void OnBeforeWorldReady() { if (_active && !_restored) Restore(); }

        private static void Restore()
        {
            // This is set before the loop so the BeforeWorldReady fallback does not restore a
            // second time. A participant added during the loop is restored through LateJoin.
            _restored = true;
            foreach (ISaveParticipant p in SaveHub.All) RestoreOne(p);
            ApplyRemoteWorld(snapshot: true);
            Sod.Save.AfterLoadEvent.Raise(MakeLoadArgs(_loadedPath));
        }

        private static void RestoreOne(ISaveParticipant p)
        {
            GuardSite site = (p.Owner ?? Kit.Self).Site("Save restore " + p.Key);
            // Json is tried before text, and a key found in neither resets the participant.
            // Capture never puts one key in both.
            if (_json.TryGetValue(p.Key, out string json)) { site.Invoke(() => p.Restore(json)); return; }
            if (_text.TryGetValue(p.Key, out string text)) { site.Invoke(() => p.Restore(text)); return; }
            site.Invoke(p.Reset);
        }

        private static void ResetOne(ISaveParticipant p) => (p.Owner ?? Kit.Self).Site("Save reset " + p.Key).Invoke(p.Reset);

        //Drops pending broadcasts and unloads every slot participant.
        private static void UnloadSlots()
        {
            _dirty.Clear();
            foreach (ISaveParticipant p in SaveHub.All)
                if (p is ISlotParticipant s) s.Unload();
        }

        //A participant registered from another thread joins on the next main-thread moment.
        private static void OnParticipantAdded(ISaveParticipant p)
        {
            RequestHooks();
            if (MainThreadQueue.IsMain) LateJoin(p);
            else MainThreadQueue.Post(Kit.Self, () => LateJoin(p));
        }

        //A participant registered after the load is restored right away, and a world slot on a client also
        //gets what the host has sent for it.
        private static void LateJoin(ISaveParticipant p)
        {
            if (!_active || !_restored) return;
            RestoreOne(p);
            // A late world slot on a client also gets what the host has already sent for it.
            if (p is ISlotParticipant s && s.Scope == SaveScope.World && !Sod.Session.IsAuthority && _remote.TryGetValue(p.Key, out string json))
                (p.Owner ?? Kit.Self).Site("Save remote " + p.Key).Invoke(() => s.ApplyRemote(json, snapshot: true));
        }

        //--------------------------------------------------------------- world gone

        private static void OnWorldGone()
        {
            UnloadSlots();
            _active = _restored = false;
            _loadedPath = CurrentPath = null;
            _json = new Dictionary<string, string>(StringComparer.Ordinal);
            _text = new Dictionary<string, string>(StringComparer.Ordinal);
            _modsWithData.Clear();
            _remote.Clear();
            _hostSaveName = null;
            HostSnapshotIn = false;
            ResetWork();
        }

        private static void ResetWork()
        {
            // Cleared even without a work folder, so ModDirectory never trusts a folder from the
            // last world.
            lock (_madeDirs) _madeDirs.Clear();
            if (_workRoot == null) return;
            // Held under IoLock so deletion does not race staging or copying of the same tree.
            lock (Sidecar.IoLock) Sidecar.TryDeleteTree(_workRoot);
        }

        private static void OnMenuSettled(bool atMenu)
        {
            if (!atMenu || !EnsurePaths()) return;
            // The sweep runs on a worker thread, where EnsurePaths refuses, so the paths are read
            // here and passed in.
            string dir = _saveDir, dataRoot = _dataRoot;
            Task.Run(() =>
            {
                try { Sidecar.Sweep(dir, dataRoot); }
                catch (Exception e) { Kit.Self?.Log.Warning("SOD API save-folder cleanup failed: " + Guard.Unwrap(e).Message); }
            });
        }

        //--------------------------------------------------------------- capture

        //The stored entries plus every participant's fresh capture; without worldToo, world-scoped entries stay out.
        internal static void CaptureAll(Dictionary<string, string> json, Dictionary<string, string> text, bool worldToo = true)
        {
            IReadOnlyList<ISaveParticipant> all = SaveHub.All;
            HashSet<string> worldSkip = null;
            if (!worldToo)
            {
                worldSkip = new HashSet<string>(StringComparer.Ordinal);
                foreach (ISaveParticipant p in all) if (p.WorldScoped) worldSkip.Add(p.Key);
            }
            // Stored entries go in first, so data of mods without a participant this session is
            // carried into the next save.
            foreach (KeyValuePair<string, string> kv in _json)
                if (worldSkip == null || !worldSkip.Contains(kv.Key)) json[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in _text)
                if (worldSkip == null || !worldSkip.Contains(kv.Key)) text[kv.Key] = kv.Value;
            foreach (ISaveParticipant p in all)
            {
                if (worldSkip != null && p.WorldScoped) continue;
                if ((p.Owner ?? Kit.Self).Site("Save capture " + p.Key).TryInvoke(p.Capture, out string data))
                {
                    // Both buckets lose the key first, so a key never sits in both, and a null
                    // capture drops the stored entry. A capture that throws leaves the stored
                    // entry untouched.
                    json.Remove(p.Key); text.Remove(p.Key);
                    if (data != null) { if (IsJson(data)) json[p.Key] = data; else text[p.Key] = data; }
                }
            }
        }

        private static bool IsJson(string s)
        {
            // Any text that parses as JSON, a bare number included, goes into the json bucket.
            // Everything else goes into the text bucket.
            try { using (System.Text.Json.JsonDocument.Parse(s)) return true; }
            catch { return false; }
        }

        internal static void OnCaptureBegin(object[] args, System.Reflection.MethodBase original)
        {
            string path = Sod.Reflect.Arg<string>(args, original, "path");
            // When no parameter is named "path", the first non-empty string argument is taken as
            // the path.
            if (string.IsNullOrEmpty(path) && args != null)
                foreach (object a in args) if (a is string s && s.Length > 0) { path = s; break; }
            if (string.IsNullOrEmpty(path)) return;

            bool compressed = true;   //compressed unless the game says otherwise
            // A missing Game instance, or a failed read of the flag, keeps the compressed default.
            try { compressed = Game.Instance == null || Game.Instance.useSaveGameCompression; }
            catch { }
            string wanted = Lifecycle.NormalizePath(path);
            // With compression on, the game writes the ".sodb" twin, so "City.sod" is expected as
            // "City.sodb". The uncompressed name stays as the fallback.
            string primary = compressed && path.EndsWith(".sod", StringComparison.OrdinalIgnoreCase)
                ? Lifecycle.NormalizePath(path + "b") : wanted;
            // A save counts as an overwrite when the game says so or when either twin already
            // exists before the write.
            bool overwrite = Sod.Reflect.Arg(args, original, "isOverwrite", false)
                || File.Exists(primary) || File.Exists(wanted);
            string name = BaseName(primary);
            var ev = new SaveArgs
            {
                Path = primary, Name = name, IsQuickSave = IsQuickSaveName(name), IsOverwrite = overwrite,
            }.Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);
            Sod.Save.BeforeSaveEvent.Raise(ev);

            var p = new PendingSave
            {
                Args = ev, Primary = primary, Fallback = wanted,
                StartUtc = DateTime.UtcNow, StartTime = Ticks.Now, Frame = KitRunner.Frame,
                Json = new Dictionary<string, string>(StringComparer.Ordinal),
                Text = new Dictionary<string, string>(StringComparer.Ordinal),
            };
            CaptureAll(p.Json, p.Text);
            //The mods' files are staged now, together with the capture.
            p.Staged = StageRaw(Sidecar.FolderFor(primary));
            _pending.Add(p);
            // The postfix of this capture takes this entry to attach the game's task.
            _inFlight = p;
        }

        internal static void OnCaptureReturned(Il2CppSystem.Threading.Tasks.Task task)
        {
            PendingSave p = _inFlight;
            _inFlight = null;
            // A returned task without a capture begun is ignored.
            if (p == null) return;
            p.Task = task;
            p.Returned = true;
        }

        private static bool IsQuickSaveName(string name)
        {
            if (name == null) return false;
            try
            {
                if (_stringsGet == null)
                    _stringsGet = Sod.Reflect.Method(typeof(Strings), "Get", "dictionary", "key");
                if (_stringsGet == null) return false;
                var dict = new { dictionary = "ui.interface", key = "Quick Save" };
                string quick = Sod.Reflect.Invoke(null, _stringsGet, dict) as string;
                return !string.IsNullOrEmpty(quick) && string.Equals(quick, name, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static System.Reflection.MethodInfo _stringsGet;

        private static void PollPending()
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                PendingSave p = _pending[i];
                bool done, ok;
                if (!p.Returned)
                {
                    // A capture whose postfix never supplied a task within three frames is settled
                    // as failed, so its staged files are discarded.
                    if (KitRunner.Frame - p.Frame < 3) continue;   //defensive saves return one frame later
                    done = true; ok = false;                       //no capture task at all: nothing to write
                }
                else if (p.Task == null) { done = true; ok = false; }
                else
                {
                    try { done = p.Task.IsCompleted; ok = done && !p.Task.IsFaulted && !p.Task.IsCanceled; }
                    catch { done = true; ok = false; }
                }
                // A task still running after SaveTimeoutSeconds is settled anyway, with done
                // false, so its data is discarded rather than written late.
                if (!done && Ticks.Now - p.StartTime < SaveTimeoutSeconds) continue;
                // The index steps back with the removal so the next entry is not skipped.
                _pending.RemoveAt(i--);
                // Clearing this stops a postfix that arrives after settling from attaching its
                // task to a save already completed.
                if (_inFlight == p) _inFlight = null;
                Complete(p, ok && done);
            }
        }

        //Settles a pending save: its data is written when the game's task and file both succeeded, otherwise discarded.
        private static void Complete(PendingSave p, bool taskOk)
        {
            string savedPath = p.Primary;
            // Any file error leaves this false, so the save's data is discarded.
            bool fileOk = false;
            try
            {
                // The two seconds of slack let a file written just before the recorded start still
                // count as this save's output. A start at 30.0 s accepts a write time of 28.0 s
                // but not one of 27.9 s.
                DateTime since = p.StartUtc.AddSeconds(-2);
                var primary = new FileInfo(p.Primary);
                FileInfo fallback = p.Fallback != p.Primary ? new FileInfo(p.Fallback) : null;

                bool pOk = primary.Exists && primary.Length > 0 && primary.LastWriteTimeUtc >= since;
                bool fOk = fallback != null && fallback.Exists && fallback.Length > 0 && fallback.LastWriteTimeUtc >= since;
                // When both twins are fresh, the one written later is taken as the save just made.
                if (pOk && fOk) savedPath = fallback.LastWriteTimeUtc > primary.LastWriteTimeUtc ? p.Fallback : p.Primary;
                else if (fOk) savedPath = p.Fallback;
                fileOk = pOk || fOk;
            }
            catch { }

            // Data is kept only when the game's task and a fresh, non-empty file both agree.
            bool ok = taskOk && fileOk;
            //Only a save the game actually produced gets a folder.
            if (ok) WriteSidecar(savedPath, p.Json, p.Text, null, p.Staged);
            else Sidecar.Discard(p.Staged);
            //Only a successful save renames the running session: a save that failed in the game leaves the
            //game's own picture and ours agreeing on the save being played.
            if (ok && _active) CurrentPath = savedPath;

            var after = new SavedArgs
            {
                Path = savedPath, Name = BaseName(savedPath),
                IsQuickSave = p.Args.IsQuickSave, IsOverwrite = p.Args.IsOverwrite, Succeeded = ok,
            }.Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);
            Sod.Save.AfterSaveEvent.Raise(after);
            if (!ok)
            {
                Kit.Self.Log.Warning($"The game's save '{after.Name}' did not complete; SOD API data for it was not written.");
                return;
            }

            // Clients are told the name so each can write its own COOP_ folder for this save.
            if (Sod.Session.IsHost) SaveSync.SendHostSaved(after.Name);
        }

        //--------------------------------------------------------------- raw output

        //Stages the mods' work files for a save folder; null without a world, without a work folder, or on failure.
        private static string StageRaw(string folder)
        {
            if (!_active || WorkMods == null) return null;
            try { return Sidecar.StageRaw(folder, WorkMods); }
            catch (Exception e) { Kit.Self.Log.Error("Mod files could not be prepared for the save: " + Guard.Unwrap(e).Message); return null; }
        }

        //Writes the data folder of a save; with coopHost, the data goes to the COOP_ folder named after the
        //host's save instead, without a save file of its own to describe.
        private static void WriteSidecar(string savePath,
            Dictionary<string, string> json, Dictionary<string, string> text, string coopHost, string staged)
        {
            // Coop marks the folder as client data for a host's save, so CheckManifest skips it on
            // load.
            var d = new SidecarData { Game = GameState.Build, Coop = coopHost != null, HostSave = coopHost };
            foreach (KeyValuePair<string, string> kv in json) d.Json[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in text) d.Text[kv.Key] = kv.Value;

            string folder;
            if (coopHost != null)
            {
                folder = CoopFolder(coopHost);
                if (folder == null)
                {
                    Kit.Self.Log.Error($"SOD API data for the host's save '{coopHost}' could not be written: the name does not make a folder in the save folder.");
                    return;
                }
            }
            else
            {
                folder = Sidecar.FolderFor(savePath);
                try
                {
                    var fi = new FileInfo(savePath);
                    d.SaveFile = fi.Name;
                    d.SaveLength = fi.Length;
                    d.SaveModifiedUtc = fi.LastWriteTimeUtc;
                }
                catch { }
            }
            // A coop write stages the work files as they are now, since no capture staged them
            // earlier.
            if (coopHost != null) staged = StageRaw(folder);
            if (!Sidecar.Write(folder, d, staged, out string err))
                Kit.Self.Log.Error($"SOD API data for save '{Path.GetFileName(folder)}' could not be written: {err}. The game's own save is fine.");
        }

        //The COOP_ data folder for a host's save name; null when the name would lead outside the save folder.
        private static string CoopFolder(string hostName)
        {
            try
            {
                string baseDir = Path.GetFullPath(_saveDir);
                // A host name carrying separators or ".." resolves outside the save folder; the
                // parent check then returns null.
                string folder = Path.GetFullPath(Path.Combine(baseDir, "COOP_" + hostName + "_sodapi"));
                return string.Equals(Path.GetDirectoryName(folder), baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                    ? folder : null;
            }
            catch { return null; }
        }

        //--------------------------------------------------------------- delete

        //Remembers the selected save's path before the game deletes it; internal saves are skipped.
        private static void OnDeleteSaveBefore(HookArgs a)
        {
            var self = a.InstanceAs<MainMenuController>();
            SaveGameEntryController entry = self != null ? self.selectedSave : null;
            // Internal saves have no data folder to tidy.
            if (entry == null || entry.isInternal) return;
            string path = Lifecycle.NormalizePath(entry.info?.FullName);
            if (path != null) a.Remember("sodapi.delete", path);
        }

        private static void OnDeleteSaveAfter(HookArgs a)
        {
            // A save still on disk after the call was not deleted and is not reported.
            if (a.Recall<string>("sodapi.delete") is string path && !File.Exists(path)) SaveDeleted(path, false);
        }

        //DeleteCurrentSaveGame deletes BOTH twins of its save.
        private static void OnDeleteCurrentBefore(HookArgs a)
        {
            var paths = new List<string>();
            // Both the current and the loaded path, and each one's twin, are collected; only files
            // that exist are kept, and none twice.
            foreach (string p in new[] { CurrentPath, _loadedPath })
                if (p != null) foreach (string two in new[] { p, Twin(p) })
                    if (two != null && !paths.Contains(two) && File.Exists(two)) paths.Add(two);
            if (paths.Count > 0) a.Remember("sodapi.delete", paths);
        }

        private static void OnDeleteCurrentAfter(HookArgs a)
        {
            if (a.Recall<List<string>>("sodapi.delete") is not List<string> paths) return;
            // Only files actually gone after the game's call are reported.
            foreach (string p in paths) if (!File.Exists(p)) SaveDeleted(p, true);
        }

        /// <summary>
        /// "A.sodb" gives "A.sod", "A.sod" gives "A.sodb", and any other name gives null.
        /// </summary>
        private static string Twin(string path)
            => path.EndsWith(".sodb", StringComparison.OrdinalIgnoreCase) ? path[..^1]
             : path.EndsWith(".sod", StringComparison.OrdinalIgnoreCase) ? path + "b" : null;

        private static void SaveDeleted(string path, bool ironman)
        {
            string dir = Path.GetDirectoryName(path);
            string name = BaseName(path);
            //The save's two twins share one data folder: once neither is left, the folder goes with them.
            if (dir != null && !Sidecar.SaveExists(dir, name))
                Sidecar.Delete(Sidecar.FolderFor(path));
            // Deleting either twin of the save being played clears the current path.
            if (string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Twin(path), CurrentPath, StringComparison.OrdinalIgnoreCase))
                CurrentPath = null;

            var ev = new SaveDeletedArgs { Path = path, Name = name, IsIronman = ironman }
                .Stamp(Origin.Local, PlayerRef.Local, Sod.Session.IsAuthority);
            Sod.Save.DeletedEvent.Raise(ev);
        }

        //--------------------------------------------------------------- sync (called from SaveSync)

        internal static void ApplyRemote(string key, string json, bool snapshot)
        {
            // Stored even before the load is restored, so Restore and LateJoin can apply it later.
            // A later value for a key replaces the earlier one.
            _remote[key] = json;
            if (!_active || !_restored) return;
            foreach (ISaveParticipant p in SaveHub.All)
                if (p.Key == key && p is ISlotParticipant s && s.Scope == SaveScope.World)
                    (p.Owner ?? Kit.Self).Site("Save remote " + p.Key).Invoke(() => s.ApplyRemote(json, snapshot));
        }

        //The host's world is this client's own world: apply every remembered world slot.
        private static void ApplyRemoteWorld(bool snapshot)
        {
            // The authority's world is its own, so remote slots apply only on clients.
            if (_remote.Count == 0 || Sod.Session.IsAuthority) return;
            foreach (ISaveParticipant p in SaveHub.All)
                if (p is ISlotParticipant s && s.Scope == SaveScope.World && _remote.TryGetValue(p.Key, out string json))
                    (p.Owner ?? Kit.Self).Site("Save remote " + p.Key).Invoke(() => s.ApplyRemote(json, snapshot));
        }

        //The host's world slots, with the host's save name when it has one.
        internal static void OnHostSnapshot(string hostName, Dictionary<string, string> entries)
        {
            // An empty name leaves the name already known in place.
            if (!string.IsNullOrEmpty(hostName))
            {
                _hostSaveName = hostName;
            }
            foreach (KeyValuePair<string, string> kv in entries) ApplyRemote(kv.Key, kv.Value, snapshot: true);
            HostSnapshotIn = true;
            // Posted, since this may run off the main thread.
            MainThreadQueue.Post(Kit.Self, HostData.Check);

            //The player's own data stored for this host's save is restored, unless that copy is the save being played.
            if (!_active || !_restored || string.IsNullOrEmpty(hostName) || !EnsurePaths()) return;
            string foldered = "COOP_" + hostName;
            string loaded = BaseName(_loadedPath);
            // A COOP_ copy being played already loaded this data from its folder.
            if (string.Equals(loaded, foldered, StringComparison.OrdinalIgnoreCase)) return;  //already playing that copy
            string coopFolder = CoopFolder(hostName);
            if (coopFolder == null) return;
            SidecarData d = Sidecar.Read(coopFolder, _dataRoot);
            if (d == null) return;
            foreach (ISaveParticipant p in SaveHub.All)
                if (!p.WorldScoped && (d.Json.TryGetValue(p.Key, out string json) || d.Text.TryGetValue(p.Key, out json)))
                {
                    // Kept as a stored entry, so a later capture that fails still saves this
                    // value.
                    _json[p.Key] = json;
                    (p.Owner ?? Kit.Self).Site("Save restore " + p.Key).Invoke(() => p.Restore(json));
                }
        }

        //The host has saved under this name: the client keeps its own non-world data for that save.
        internal static void OnHostSaved(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return;
            _hostSaveName = hostName;
            if (!_active || !_restored || !EnsurePaths()) return;
            var json = new Dictionary<string, string>(StringComparer.Ordinal);
            var text = new Dictionary<string, string>(StringComparer.Ordinal);
            // World data belongs to the host's world, so the client keeps only its own non-world
            // data for that save.
            CaptureAll(json, text, worldToo: false);
            WriteSidecar(null, json, text, hostName, null);
        }

        //--------------------------------------------------------------- broadcasting

        internal static void MarkDirty(ISlotParticipant s) { if (Sod.Session.IsHost) _dirty.Add(s); }

        private static void FlushDirty()
        {
            // A copy is taken and the set cleared first, so slots marked during these captures
            // wait for the next tick.
            IReadOnlyList<ISlotParticipant> ready = new List<ISlotParticipant>(_dirty);
            _dirty.Clear();
            // The role may have changed since the slot was marked.
            if (!Sod.Session.IsHost) return;
            foreach (ISlotParticipant s in ready)
                if ((s.Owner ?? Kit.Self).Site("Save broadcast " + s.Key).TryInvoke(s.Capture, out string json) && json != null)
                    SaveSync.BroadcastSlot(s.Key, json);
        }

        //Fresh captures of every world slot, for a world snapshot.
        internal static Dictionary<string, string> CaptureWorldSlots()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Before the load is restored, slots hold no world yet, so an empty snapshot is sent.
            if (!_active || !_restored) return result;
            foreach (ISaveParticipant p in SaveHub.All)
                if (p is ISlotParticipant s && s.Scope == SaveScope.World
                    && (p.Owner ?? Kit.Self).Site("Save capture " + p.Key).TryInvoke(p.Capture, out string json) && json != null)
                    result[p.Key] = json;
            return result;
        }

        private sealed class PendingSave
        {
            public SaveArgs Args;
            public string Primary;
            public string Fallback;
            public DateTime StartUtc;
            public double StartTime;
            public int Frame;
            public bool Returned;
            public Il2CppSystem.Threading.Tasks.Task Task;
            public Dictionary<string, string> Json;
            public Dictionary<string, string> Text;
            public string Staged;
        }
    }
}
