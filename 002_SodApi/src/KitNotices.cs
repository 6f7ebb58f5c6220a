/*
 * Collects guard trips in a concurrent queue and, on each Poll, groups them by mod into one error
 * notification per mod. Poll also finds out when the main menu has been seen. OnMainMenu can set
 * that directly, and otherwise a check runs every 30 frames. After that, every 120 frames it looks
 * for disabled mods that have a reason and toasts each one once. Init must run before any trip is
 * captured, and Poll drives everything else.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SodApi;

/// <summary>
/// Guard trips aggregated per mod and surfaced as notifications, and — once the
/// main menu has been seen — a toast for each mod that was not started.
/// </summary>
internal static class KitNotices
{
    /// <summary>
    /// Filled by the Guard.Tripped handler and drained in FlushTripped; because the queue is
    /// concurrent, enqueue and drain share no lock.
    /// </summary>
    private static readonly ConcurrentQueue<GuardSite> _tripped = new ConcurrentQueue<GuardSite>();
    /// <summary>
    /// Mods already toasted as not started; entries are never removed, so each mod is reported at
    /// most once for the life of the process.
    /// </summary>
    private static readonly HashSet<ModContext> _reportedDisabled = new HashSet<ModContext>();
    /// <summary>
    /// When false, trips are still drained and grouped but no notification is shown, so they are
    /// dropped.
    /// </summary>
    internal static bool TrippedToasts = true;
    private static bool _menuSeen;
    /// <summary>
    /// Frame numbers before which the menu check and the disabled-mod check are skipped; both start
    /// at 0, so the first Poll runs each check.
    /// </summary>
    private static int _nextMenuCheck;
    private static int _nextDisabledCheck;

    internal static void Init()
    {
        // Null sites are dropped here, so FlushTripped can read site.Mod without a null check.
        Guard.Tripped += site =>
        {
            if (site != null)
                _tripped.Enqueue(site);
        };
    }

    internal static void OnMainMenu() => _menuSeen = true;

    internal static void Poll()
    {
        if (!_tripped.IsEmpty)
            FlushTripped();

        // Menu check for when OnMainMenu was not called: it runs at most once every 30 frames and
        // stops for good once the menu is seen.
        if (!_menuSeen && KitRunner.Frame >= _nextMenuCheck)
        {
            _nextMenuCheck = KitRunner.Frame + 30;
            if (UiGame.MenuActive && !UiGame.StartedGame)
                _menuSeen = true;
        }

        // Disabled mods are only reported after the menu has been seen, then rechecked every 120
        // frames.
        if (_menuSeen && KitRunner.Frame >= _nextDisabledCheck)
        {
            _nextDisabledCheck = KitRunner.Frame + 120;
            ReportDisabled();
        }
    }

    private static void FlushTripped()
    {
        Dictionary<ModContext, List<string>> byMod = new Dictionary<ModContext, List<string>>();
        // Names are de-duplicated per mod, so one site tripping three times counts as one feature.
        while (_tripped.TryDequeue(out GuardSite? site))
        {
            if (!byMod.TryGetValue(site.Mod, out List<string>? list))
                byMod[site.Mod] = list = new List<string>();
            if (!list.Contains(site.Name))
                list.Add(site.Name);
        }

        foreach (KeyValuePair<ModContext, List<string>> pair in byMod)
        {
            if (!TrippedToasts)
                continue;
            string mod = pair.Key?.Name ?? "A mod";
            LocalizedText text;
            // A single feature is named in quotes; more than one gives only the count, e.g. three
            // distinct names yield "3 features disabled after errors".
            if (pair.Value.Count == 1)
            {
                string name = pair.Value[0];
                text = new LocalizedText(mod + ": \"" + name + "\" disabled after errors",
                    ("Russian", mod + ": «" + name + "» отключено после ошибок"),
                    ("German", mod + ": „" + name + "“ nach Fehlern deaktiviert"));
            }
            else
            {
                int n = pair.Value.Count;
                text = new LocalizedText($"{mod}: {n} features disabled after errors",
                    ("Russian", $"{mod}: {n} функций отключено после ошибок"),
                    ("German", $"{mod}: {n} Funktionen nach Fehlern deaktiviert"));
            }
            HudService.ShowLocal(Kit.Self, HudService.Kind.Notify, text, NotifyStyle.Error);
        }
    }

    private static void ReportDisabled()
    {
        foreach (ModContext mod in ModRegistry.All)
        {
            // Skips mods that are running, that are disabled without a reason, or that were
            // already reported.
            if (!mod.IsDisabled || string.IsNullOrEmpty(mod.DisabledReason) || _reportedDisabled.Contains(mod))
                continue;
            _reportedDisabled.Add(mod);
            LocalizedText text = new LocalizedText(mod.Name + " was not started: " + mod.DisabledReason,
                ("Russian", mod.Name + " не запущен: " + mod.DisabledReason));
            KitToast.Show(text.Resolve(TextRegistry.Language), NotifyStyle.Error, 1f, 15f);
        }
    }
}
