/*
 * Builds a per-citizen sequence of steps fluently, then runs it on the main thread one step at a
 * time. Each step either issues a CitizenOrder through OrderEngine, whose end callback moves the
 * script on, or does its work at once and returns null so the next step runs in the same pass.
 * Start registers the script with ScriptRegistry, which stops any other script for the same
 * citizen. Finish unregisters it and calls the OnFinished handler. A version counter, bumped on
 * every start and halt, makes the callbacks from an earlier run do nothing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace SodApi
{
   
    
    public sealed class CitizenScript
    {
        private readonly ModContext _mod;
        /// <summary>
        /// A step that returns null counts as instant: Next moves straight on to the following step
        /// without waiting.
        /// </summary>
        private readonly List<(string Name, Func<CitizenOrder> Step)> _steps = new();

        private CitizenOrderOptions _options;
        private bool _loop;
        private bool _stopOnFail = true;
        private bool _running;

        /// <summary>
        /// Generation of the current run. Each Next call and end callback carries the value it
        /// started with, and returns once that value no longer matches.
        /// </summary>
        private int _version;
        /// <summary>
        /// Starts at -1 so that the first increment in Next lands on step 0.
        /// </summary>
        private int _index = -1;
        private CitizenOrder _current;

        public CitizenRef Citizen { get; }
        public bool IsRunning => _running;
        public int Step => _running ? _index : -1;
        public int Count => _steps.Count;
        public CitizenOrder CurrentOrder => _current;

        private Action<CitizenScript> _onFinished;
       

        internal CitizenScript(ModContext mod, CitizenRef citizen)
        {
            _mod = mod;
            Citizen = citizen;
        }

        public CitizenScript With(CitizenOrderOptions options) { _options = options; return this; }
        public CitizenScript GoTo(RoomRef room) => Add("go to room", o => OrderRequest.Of(CitizenOrderKind.GoTo, Citizen, o).At(OrderRequest.WhereRoom, room.Id), CitizenRef.None);
        public CitizenScript GoTo(AddressRef address) => Add("go to address", o => OrderRequest.Of(CitizenOrderKind.GoTo, Citizen, o).At(OrderRequest.WhereAddress, address.Id), CitizenRef.None);
        public CitizenScript GoTo(BuildingRef building) => Add("go to building", o => OrderRequest.Of(CitizenOrderKind.GoTo, Citizen, o).At(OrderRequest.WhereBuilding, building.Id), CitizenRef.None);
        public CitizenScript GoTo(Vector3 position) => Add("go to point", o => OrderRequest.Of(CitizenOrderKind.GoTo, Citizen, o).At(position), CitizenRef.None);
        public CitizenScript GoTo(CitizenRef person) => Add("go to person", o => OrderRequest.Of(CitizenOrderKind.GoTo, Citizen, o).At(OrderRequest.WherePerson, 0).Person(person), person);

        public CitizenScript Wait(GameSpan duration) =>
            Add("wait", o =>
            {
                var r = OrderRequest.Of(CitizenOrderKind.Wait, Citizen, o).At(OrderRequest.WhereNone, 0);
                // A duration under one game minute becomes 1, so a zero GameSpan still waits one
                // minute.
                r.D = Math.Max(1, duration.TotalMinutes);
                return r;
            }, CitizenRef.None);

        public CitizenScript Follow(CitizenRef person, GameSpan duration) =>
            Add("follow", o =>
            {
                var r = OrderRequest.Of(CitizenOrderKind.Follow, Citizen, o).Person(person);
                r.D = Math.Max(1, duration.TotalMinutes);
                return r;
            }, person);

        public CitizenScript LookAt(CitizenRef person, GameSpan duration) =>
            Add("look", o =>
            {
                var r = OrderRequest.Of(CitizenOrderKind.LookAt, Citizen, o).At(OrderRequest.WherePerson, 0).Person(person);
                r.D = Math.Max(1, duration.TotalMinutes);
                return r;
            }, person);

        public CitizenScript Say(LocalizedText text, bool shout = false) => Instant("say", () => CitizenSpeech.Say(_mod, Citizen, text, shout));

        public CitizenScript Do(Action<CitizenRef> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return Instant("code", () => _mod.Site("Citizen script step").Invoke(() => action(Citizen)));
        }

        public CitizenScript Order(Func<CitizenRef, CitizenOrder> order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            _steps.Add(("order", () =>
            {
                CitizenOrder made = null;
                // If the user's function returns null, this acts as an instant step, as Say and Do
                // do.
                _mod.Site("Citizen script order").Invoke(() => made = order(Citizen));
                return made;
            }));
            return this;
        }

     

        public CitizenScript Loop(bool loop = true) { _loop = loop; return this; }
        /// <summary>
        /// Carry on to the next step even when one of the orders fails.
        /// </summary>
        public CitizenScript ContinueOnFail(bool go = true) { _stopOnFail = !go; return this; }
        public CitizenScript OnFinished(Action<CitizenScript> handler) { _onFinished = handler; return this; }

        public CitizenScript Start()
        {
            if (!MainThreadQueue.IsMain)
            {
                // Re-posts itself to the main thread and returns at once; the script starts later.
                MainThreadQueue.Post(_mod, () => Start());
                return this;
            }

            // With no steps, nothing is registered and the script stays not running.
            if (_steps.Count == 0) return this;

            // Bumps the version so that the end callbacks of a previous run are ignored, without
            // cancelling its order.
            Halt(cancel: false);
            _running = true;
            _index = -1;
            ScriptRegistry.Add(this);
            int version = ++_version;
            Next(version);
            return this;
        }


        /// <summary>
        /// Stop the whole script and leave the character's own orders running.
        /// </summary>
        public void Stop()
        {
            if (!MainThreadQueue.IsMain) { MainThreadQueue.Post(_mod, Stop); return; }
            if (!_running) return;
            // Halt cancels the script's current order if it is still active, then Finish
            // unregisters the script and calls the handler.
            Halt(cancel: true);
            Finish();
        }

        /// <summary>Stop the script's own order, but leave the script running.</summary>
        private void Halt(bool cancel)
        {
            _version++;
            var cur = _current;
            _current = null;
            if (cancel && cur != null && cur.IsActive) cur.Cancel();
        }
        
        
        /*}=======================================================================
         * Step creation
         *=======================================================================
         */

        private CitizenScript Add(string name, Func<CitizenOrderOptions, OrderRequest> request, CitizenRef target)
        {
            // The options are copied when the step is added, so With affects only the steps added
            // after it.
            var opts = _options;
            _steps.Add((name, () => OrderEngine.Issue(_mod, request(opts), target, "CitizenScript." + name)));
            return this;
        }

        private CitizenScript Instant(string name, Action a)
        {
            _steps.Add((name, () => { a(); return null; }));
            return this;
        }

        private void Next(int version)
        {
            // At most 64 steps are taken in one pass. A looping script made only of instant steps,
            // such as Say alone, finishes after 64 steps instead of spinning forever.
            for (int guard = 0; guard < 64; guard++)
            {
                if (version != _version || !_running) return;
                if (_mod.IsSessionOff) { Finish(); return; }

                _index++;
                if (_index >= _steps.Count)
                {
                    if (!_loop) { Finish(); return; }
                    _index = 0;
                }

                CitizenOrder order = null;
                // A step that throws is logged once under a single key and treated like an instant
                // step, so the script moves on whatever ContinueOnFail says.
                try { order = _steps[_index].Step(); }
                catch (Exception e)
                {
                    _mod.Log.Once("script-step",
                        $"Citizen script for {Citizen}: step '{_steps[_index].Name}' failed: {Guard.Unwrap(e).Message}", LogLevel.Warning);
                }
                if (order != null)
                {
                    _current = order;
                    // After a normal end, the next step is posted to the main thread rather than
                    // run inside this callback.
                    order.OnEnded(done =>
                    {
                        if (version != _version) return;
                        _current = null;
                        // A failed order ends the script only when stop-on-fail is set. A
                        // cancelled order lets the script carry on, unless it was cancelled by
                        // being replaced, which always ends the script.
                        if (!done.IsDone && _stopOnFail && done.State != CitizenOrderState.Cancelled) Finish();
                        else if (done.State == CitizenOrderState.Cancelled && done.EndReason == CitizenOrderEnd.Replaced) Finish();
                        else MainThreadQueue.Post(_mod, () => Next(version));
                    });
                    return;
                }
            }
            Finish();
        }

        private void Finish()
        {
            // Guards against finishing twice, since Stop, Next and the end callback can all reach
            // this point.
            if (!_running) return;
            _running = false;
            ScriptRegistry.Remove(this);
            var h = _onFinished;
            if (h != null) _mod.Site("Citizen script finished").Invoke(() => h(this));
        }

        public override string ToString() => $"CitizenScript({Citizen}, {_steps.Count} steps{(_running ? $", at {_index}" : "")})";
    }
}
