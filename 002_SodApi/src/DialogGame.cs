/*
 * Connects mod-defined dialog to the game's own dialog and text systems. A conversation option
 * becomes a DialogPreset asset. Its message and block ids come from a 64-bit FNV hash of a key and
 * are registered in the Toolbox DDS tables, and its text goes into the string tables under the
 * dds.blocks dictionary. Spoken lines are stored under keys derived from their content in a
 * separate, capped dictionary and are played through SpeechController.Speak, which is found by
 * reflection. Text writes are skipped until the game's text files are loaded, and helpers close an
 * open conversation and clear the option buttons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using static SodApi.Sod;
using S = Il2CppSystem;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SodApi
{
    internal static class DialogGame
    {
        internal const string BlocksDictionary = "dds.blocks";

        internal const string LinesDictionary = "sodapi.dialog";

        /// <summary>
        /// Upper bound on the lines kept by PutLine; the 513th distinct line evicts the first one
        /// registered.
        /// </summary>
        private const int MaxLineKeys = 512;

        /// <summary>
        /// Holds keys in first-registration order, which decides eviction; it must change together
        /// with _lineKeySet.
        /// </summary>
        private static readonly Queue<string> _lineKeys = new Queue<string>();

        /// <summary>
        /// Mirrors _lineKeys for fast duplicate checks, using exact ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> _lineKeySet =
            new HashSet<string>(StringComparer.Ordinal);

        internal static ulong Fnv64(string s)
        {
            // Standard 64-bit FNV offset basis and prime; an empty string hashes to the offset
            // basis itself.
            const ulong Offset = 14695981039346656037UL;
            const ulong Prime = 1099511628211UL;
            ulong h = Offset;
            foreach (char c in s)
            {
                // FNV-1a over UTF-16 code units: each char is XORed in whole as a 16-bit value and
                // then multiplied, relying on wraparound modulo 2^64.
                h ^= c;
                h *= Prime;
            }
            return h;
        }

        /// <summary>
        /// x16 gives 16 zero-padded lowercase hex digits, so a hash of 0xab yields
        /// sodapi-dlg-00000000000000ab; BlockId appends -b so the two ids for one key never
        /// collide.
        /// </summary>
        internal static string MessageId(string key) => "sodapi-dlg-" + Fnv64(key).ToString("x16");
        internal static string BlockId(string key) => MessageId(key) + "-b";

        internal static DialogPreset CreatePreset(ModDialog d)
        {
            var p = ScriptableObject.CreateInstance<DialogPreset>();
            // Keeps the runtime-created asset from being freed by unused-asset unloading while
            // nothing references it; DestroyPreset is the matching release.
            p.hideFlags = HideFlags.DontUnloadUnusedAsset;
            p.name = d.PresetName;
            p.presetName = d.PresetName;
            p.msgID = d.MessageId;
            p.tiedToKey = Evidence.DataKey.name;
            p.defaultOption = false;
            p.removeAfterSaying = false;
            p.ignoreActiveJobRequirement = true;
            p.specialCase = DialogPreset.SpecialCase.none;
            p.inputBox = DialogPreset.InputSetting.none;
            p.useSuccessTest = false;
            // Fills each list field the new instance left null, so every list on the returned
            // preset is non-null.
            if ((object)p.responses == null) p.responses = new S.Collections.Generic.List<AIActionPreset.AISpeechPreset>();
            if ((object)p.followUpDialogSuccess == null) p.followUpDialogSuccess = new S.Collections.Generic.List<DialogPreset>();
            if ((object)p.followUpDialogFail == null) p.followUpDialogFail = new S.Collections.Generic.List<DialogPreset>();
            if ((object)p.removeDialog == null) p.removeDialog = new S.Collections.Generic.List<DialogPreset>();
            if ((object)p.removeDialogOnSuccess == null) p.removeDialogOnSuccess = new S.Collections.Generic.List<DialogPreset>();
            if ((object)p.removeDialogOnFail == null) p.removeDialogOnFail = new S.Collections.Generic.List<DialogPreset>();
            if ((object)p.modifySuccessChanceTraits == null) p.modifySuccessChanceTraits = new S.Collections.Generic.List<CharacterTrait.TraitPickRule>();
            return p;
        }

        internal static void DestroyPreset(DialogPreset p)
        {
            if (p == null) return;
            try { UnityEngine.Object.Destroy(p); } catch { }
        }

        /// <summary>
        /// Creates the block and message entries only when their ids are absent, so later calls for
        /// the same ids only replace the text. The message holds one always-displayed condition
        /// pointing at the block, and the visible text lives in the string tables under
        /// BlocksDictionary keyed by blockId. With no Toolbox instance nothing is written, text
        /// included.
        /// </summary>
        internal static void PutOptionText(string msgId, string blockId, string text)
        {
            var t = Toolbox.Instance;
            if (t == null) return;
            var blocks = t.allDDSBlocks;
            var messages = t.allDDSMessages;
            if ((object)blocks != null && !blocks.ContainsKey(blockId))
            {
                var b = new DDSSaveClasses.DDSBlockSave();
                b.id = blockId;
                b.name = blockId;
                if ((object)b.replacements == null) b.replacements = new S.Collections.Generic.List<DDSSaveClasses.DDSReplacement>();
                blocks[blockId] = b;
            }
            if ((object)messages != null && !messages.ContainsKey(msgId))
            {
                var m = new DDSSaveClasses.DDSMessageSave();
                m.id = msgId;
                m.name = msgId;
                if ((object)m.blocks == null) m.blocks = new S.Collections.Generic.List<DDSSaveClasses.DDSBlockCondition>();
                var bc = new DDSSaveClasses.DDSBlockCondition();
                bc.blockID = blockId;
                bc.alwaysDisplay = true;
                m.blocks.Add(bc);
                messages[msgId] = m;
            }
            PutString(BlocksDictionary, blockId, text);
        }

        /// <summary>
        /// Removes both DDS entries and the block text; any exception is swallowed, so callers
        /// never see a failure.
        /// </summary>
        internal static void RemoveOptionText(string msgId, string blockId)
        {
            try
            {
                var t = Toolbox.Instance;
                if (t != null)
                {
                    if (t.allDDSMessages != null) t.allDDSMessages.Remove(msgId);
                    if (t.allDDSBlocks != null) t.allDDSBlocks.Remove(blockId);
                }
                RemoveString(BlocksDictionary, blockId);
            }
            catch { }
        }

        /// <summary>
        /// Registers text under a key derived from its content and returns that key for Speak.
        /// Identical text always maps to the same key: two calls with one sentence return one key
        /// and enqueue it once. The text is rewritten on every call, and null becomes empty.
        /// </summary>
        internal static string PutLine(string text)
        {
            if (text == null) text = "";
            string key = "l" + Fnv64(text).ToString("x16");
            PutString(LinesDictionary, key, text);
            if (_lineKeySet.Add(key))
            {
                _lineKeys.Enqueue(key);
                // Eviction is first-in first-out by first registration, not by last use, and it
                // also drops the evicted line's text from the string tables.
                while (_lineKeys.Count > MaxLineKeys)
                {
                    string old = _lineKeys.Dequeue();
                    _lineKeySet.Remove(old);
                    RemoveString(LinesDictionary, old);
                }
            }
            return key;
        }

        private static MethodInfo _speak;
        private static bool _speakMissingLogged;

        internal static bool Speak(SpeechController sc, string key, bool shout)
        {
            if (sc == null) return false;
            // The lookup is cached once it succeeds; while it returns null it is retried on each
            // call, but the warning below is logged only once.
            if ((object)_speak == null)
                _speak = Reflect.Method(typeof(SpeechController), "Speak",
                    new[] { "dictionary", "speechEntryRef", "endsDialog" });
            if (_speak == null)
            {
                if (!_speakMissingLogged)
                {
                    _speakMissingLogged = true;
                    Kit.Self?.Log.Warning(
                        "Dialogs: SpeechController.Speak(dictionary, speechEntryRef, ...) not found on this game build; dialog lines are not shown.");
                }
                return false;
            }
            // The argument array must match the full parameter list of the resolved method, and
            // the key is looked up in LinesDictionary, so it should come from PutLine. True means
            // the call was made, not that a bubble appeared.
            Reflect.Invoke(sc, _speak, new object[] { LinesDictionary, key, false, shout, false, 0f, false });
            return true;
        }

        /// <summary>
        /// A missing controller counts as idle; otherwise idle means an empty speech queue and no
        /// bubble on screen.
        /// </summary>
        internal static bool Idle(SpeechController sc)
        {
            if (sc == null) return true;
            var q = sc.speechQueue;
            if ((object)q != null && q.Count > 0) return false;
            return sc.activeSpeechBubble == null;
        }

        /// <summary>
        /// Acts only in dialog mode: it ends an active call, or otherwise has the current action
        /// return the player. It then forces dialog mode off only if those steps left it on.
        /// </summary>
        internal static void EndConversation()
        {
            var player = Player.Instance;
            var ic = InteractionController.Instance;
            if (player == null || ic == null || !ic.dialogMode) return;
            var call = player.activeCall;
            if (call != null) call.EndCall();
            else ActionController.Instance?.Return(null, null, player);
            if (ic.dialogMode)
                ic.SetDialog(false, null, false, null, InteractionController.ConversationType.passive);
        }

        /// <summary>
        /// Destroys each option button's GameObject, empties the list and resets the selection to 0
        /// so it cannot point past the cleared list; ic must be non-null.
        /// </summary>
        internal static void HideButtons(InteractionController ic)
        {
            var opts = ic.dialogOptions;
            if ((object)opts == null || opts.Count == 0) return;
            for (int i = 0; i < opts.Count; i++)
            {
                var b = opts[i];
                if (b != null) UnityEngine.Object.Destroy(b.gameObject);
            }
            opts.Clear();
            ic.SetDialogSelection(0);
        }

        /// <summary>
        /// A null language counts as English.
        /// </summary>
        internal static bool IsEnglish(string lang) =>
            lang == null || string.Equals(lang, "English", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Does nothing until the text files are loaded. The current table always gets the entry,
        /// and the English table also gets a copy when another language is active.
        /// </summary>
        internal static void PutString(string dict, string key, string text)
        {
            if (!Strings.textFilesLoaded) return;
            Put(Strings.stringTable, dict, key, text);
            if (!IsEnglish(LocalizedText.CurrentLanguage))
                Put(Strings.stringTableENG, dict, key, text);
        }

        /// <summary>
        /// Removes from both tables whatever the language, swallowing any exception.
        /// </summary>
        internal static void RemoveString(string dict, string key)
        {
            try
            {
                Remove(Strings.stringTable, dict, key);
                Remove(Strings.stringTableENG, dict, key);
            }
            catch { }
        }

        /// <summary>
        /// Creates the inner dictionary for dict on first use and overwrites any existing key; the
        /// display and alternate strings both get the same text.
        /// </summary>
        private static void Put(S.Collections.Generic.Dictionary<string,
            S.Collections.Generic.Dictionary<string, Strings.DisplayString>> table,
            string dict, string key, string text)
        {
            if ((object)table == null) return;
            S.Collections.Generic.Dictionary<string, Strings.DisplayString> inner;
            if (!table.TryGetValue(dict, out inner) || (object)inner == null)
            {
                inner = new S.Collections.Generic.Dictionary<string, Strings.DisplayString>();
                table[dict] = inner;
            }
            var v = new Strings.DisplayString();
            v.displayStr = text ?? "";
            v.alternateStr = text ?? "";
            inner[key] = v;
        }

        private static void Remove(S.Collections.Generic.Dictionary<string,
            S.Collections.Generic.Dictionary<string, Strings.DisplayString>> table,
            string dict, string key)
        {
            if ((object)table == null) return;
            S.Collections.Generic.Dictionary<string, Strings.DisplayString> inner;
            if (table.TryGetValue(dict, out inner) && (object)inner != null) inner.Remove(key);
        }
    }
}
