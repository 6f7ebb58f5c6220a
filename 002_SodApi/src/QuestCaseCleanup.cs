using System.Collections.Generic;
using UnityEngine;

namespace SodApi
{
    /// <summary>
    /// Closes the case of each ended quest that is still listed among the active cases, some time after
    /// the quest was first seen as ended.
    /// </summary>
    internal static class QuestCaseCleanup
    {
        /// <summary>
        /// Measured in the units of Ticks.Now. A case closes no sooner than 10 of them after the
        /// first sweep that saw its quest ended.
        /// </summary>
        private const double Delay = 10d;
        private static readonly Dictionary<string, double> _endedSeen = new Dictionary<string, double>();
        private static readonly HashSet<string> _closed = new HashSet<string>();
        private static double _next;

        internal static void Tick()
        {
            double now = Ticks.Now;
            if (now < _next)
                return;
            // Sweeps at most once per unit of Ticks.Now.
            _next = now + 1d;
            if (!GameState.WorldReady)
            {
                // Outside a ready world all timers and closed marks are dropped, so a reloaded
                // world starts fresh.
                _endedSeen.Clear();
                _closed.Clear();
                return;
            }
            CasePanelController panel = CasePanelController.Instance;
            // With no panel the maps are left untouched, so timers that already started keep
            // running.
            if (panel == null)
                return;
            foreach (QuestRun run in QuestEngine.Runs(r => r.IsEnded))
            {
                if (run == null || _closed.Contains(run.Id) || string.IsNullOrEmpty(run.D.C))
                    continue;
                // the quest must have been seen as ended for a while before its case is closed
                if (!_endedSeen.TryGetValue(run.Id, out double seen))
                {
                    _endedSeen[run.Id] = now;
                    continue;
                }
                if (now - seen < Delay)
                    continue;
                // The run is marked before the lookup, so a missing case or a failed close is
                // never retried.
                _closed.Add(run.Id);
                Case c = CasesImpl.Find(run.D.C);
                if (c == null || !Native.Contains<Case>(panel.activeCases, c))
                    continue;
                try
                {
                    panel.CloseCase(c);
                }
                catch (System.Exception e)
                {
                    ModContext m = Kit.Self;
                    m?.Log.Once("quest-close:" + run.Id, "Quests: the case of " + run.Id + " could not be closed: " + Guard.Unwrap(e).Message, BepInEx.Logging.LogLevel.Warning);
                }
            }
        }
    }
}
