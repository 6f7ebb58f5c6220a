/*
 * Fluent configurator that writes directly into a ModMode's internal fields. Each method returns
 * the same builder so calls chain, and out-of-range values are clamped instead of rejected.
 */
using System;
using UnityEngine;

namespace SodApi {
    public sealed class ModeBuilder {
        private readonly ModMode _m;

        internal ModeBuilder(ModMode m) {
            _m = m;
        }

        public ModeBuilder Team(LocalizedText name, Color color) {
            // A team's index is its position in the list: the first team added gets 0, the second
            // gets 1. SetTeam and TeamScore pass this index to the engine.
            _m.TeamList.Add(new ModeTeam(_m.TeamList.Count, name, color));
            return this;
        }

        public ModeBuilder Rounds(int count) {
            // Clamped to at least one round, so Rounds(0) or Rounds(-3) stores 1. MinPlayers
            // clamps the same way.
            _m.RoundCount = Math.Max(1, count);
            return this;
        }

        public ModeBuilder RoundSeconds(float seconds) {
            // A negative duration becomes zero, so RoundSeconds(-5) stores 0f. BreakSeconds,
            // Countdown and ScoreToWin also clamp at zero.
            _m.RoundLen = Math.Max(0f, seconds);
            return this;
        }

        public ModeBuilder BreakSeconds(float seconds) {
            _m.BreakLen = Math.Max(0f, seconds);
            return this;
        }

        public ModeBuilder Countdown(float seconds) {
            _m.CountdownLen = Math.Max(0f, seconds);
            return this;
        }

        public ModeBuilder ScoreToWin(int score) {
            _m.WinScore = Math.Max(0, score);
            return this;
        }

        public ModeBuilder MinPlayers(int count) {
            _m.MinPlayerCount = Math.Max(1, count);
            return this;
        }

        public ModeBuilder Scoreboard(bool show = true) {
            _m.Board = show;
            return this;
        }

        public ModeBuilder TeamNameTags(bool on = true) {
            _m.TeamTags = on;
            return this;
        }

        public ModeBuilder ClientScoring(bool allow = true) {
            _m.ClientScore = allow;
            return this;
        }

        public ModeBuilder RoomTag(LocalizedText text) {
            _m.Tag = text;
            return this;
        }

        public ModeBuilder OnStart(Action<ModeArgs> handler) {
            // Each handler setter keeps a single delegate, so calling it again replaces the
            // earlier handler instead of adding to it.
            _m.StartFn = handler;
            return this;
        }

        public ModeBuilder OnRoundStart(Action<ModeArgs> handler) {
            _m.RoundStartFn = handler;
            return this;
        }

        public ModeBuilder OnRoundEnd(Action<ModeArgs> handler) {
            _m.RoundEndFn = handler;
            return this;
        }

        public ModeBuilder OnEnd(Action<ModeArgs> handler) {
            _m.EndFn = handler;
            return this;
        }
    }
}
