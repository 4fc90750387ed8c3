/*
 * Spaces a keyboard-layout switch after synthetic input and waits for it to take effect.
 * PrepareLayout checks validity and confirmation, waits until 60 ms have passed since the time
 * last stored by RecordSent, checks again, issues the request once and polls for confirmation for
 * up to 250 ms. The clock and the pause are injected, so LayoutDeliveryTests drives it with fake
 * time and reports each scenario through the supplied check callback.
 */
using System;
using System.Linq;

namespace MixSwitch {
    internal sealed class LayoutDelivery {
        internal const int InputSettleMilliseconds = 60;

        private readonly Func<long> now;
        private readonly Action<int> pause;
        /// <summary>
        /// Null until the first RecordSent, so a request made before any recorded input skips the
        /// wait.
        /// </summary>
        private long? lastSent;

        public LayoutDelivery(Func<long> now, Action<int> pause) {
            this.now = now;
            this.pause = pause;
        }

        /// <summary>
        /// Only the latest call counts; the settle loop rereads this, so input recorded during a
        /// pause pushes the request further out.
        /// </summary>
        public void RecordSent() {
            lastSent = now();
        }

        public bool PrepareLayout(Func<bool> validBefore, Func<bool> validAfter,
                                  Func<bool> confirmed, Action request) {
            if (!validBefore()) return false;
            if (confirmed()) return true;
            // Recomputes the remainder on each pass instead of pausing once, so an early wake or
            // new input is handled. E.g. lastSent 10 and now 30 give a 40 ms pause; waking at 37
            // leaves 33 more.
            while (lastSent.HasValue) {
                long remaining = InputSettleMilliseconds - (now() - lastSent.Value);
                if (remaining <= 0) break;
                pause((int)remaining);
            }
            // The target may have changed during the wait, so both checks repeat, and a layout
            // that is already current still needs no request.
            if (!validBefore()) return false;
            if (confirmed()) return true;
            long requested = now();
            request();
            // The 250 ms window counts from just before the request, which is sent once; each pass
            // checks validity, then confirmation, then pauses 5 ms.
            while (now() - requested < 250) {
                if (!validAfter()) return false;
                if (confirmed()) return true;
                pause(5);
            }
            // False here tells the caller that the switch is unconfirmed even though the request
            // went out.
            return false;
        }
    }

    internal static class LayoutDeliveryTests {
        /// <summary>
        /// Fake ICorrectionOutput: Pause advances Time by exactly the amount asked, counts Pumps
        /// and runs OnPause; Send stamps Delivery through RecordSent; the request marks Confirmed,
        /// so it is confirmed at the first poll. A value of -1 means the event never happened.
        /// </summary>
        private sealed class Recorder : ICorrectionOutput {
            public long Time, LastEvent = -1, RequestTime = -1;
            public bool Valid = true, Confirmed;
            public int Waited, Pumps, Events;
            public readonly System.Collections.Generic.List<string> Steps =
                new System.Collections.Generic.List<string>();
            public Action OnPause;
            public readonly LayoutDelivery Delivery;
            public Recorder() {
                Delivery = new LayoutDelivery(() => Time, Pause);
            }
            public void Pause(int milliseconds) {
                Waited += milliseconds;
                Time += milliseconds;
                ++Pumps;
                if (OnPause != null) OnPause();
            }
            public bool PrepareLayout(int languageId) {
                return Delivery.PrepareLayout(() => Valid, () => Valid,
                    () => Confirmed, () => {
                        RequestTime = Time;
                        Steps.Add("layout");
                        Confirmed = true;
                    });
            }
            public bool IsCurrent() { return Valid && Confirmed; }
            public bool CapsLock { get { return false; } }
            public void Begin() { }
            public void End() { }
            public void Send(DeliveryKey key) {
                ++Events;
                LastEvent = Time;
                Steps.Add("input");
                Delivery.RecordSent();
            }
        }

        public static void Run(Engine engine,
                               Action<string, bool, string> check) {
            int settle = LayoutDelivery.InputSettleMilliseconds;
            // A layout request made before any synthetic input needs neither
            // waiting nor settling.
            Recorder initial = new Recorder();
            check("layout without previously sent input requests immediately",
                  initial.PrepareLayout(Native.RU_LAYOUT) &&
                    initial.RequestTime == 0 && initial.Waited == 0, "");
            // Every age below the settle time waits exactly the remainder
            // measured from the last sent event.
            foreach (int elapsed in new[] { 0, 1, settle / 4, 40,
                    settle - 1, settle, 100 }) {
                Recorder recorder = new Recorder();
                recorder.Send(new DeliveryKey { Key = Native.VK_SPACE,
                    Down = false });
                recorder.Time += elapsed;
                bool prepared =
                    recorder.PrepareLayout(Native.RU_LAYOUT);
                check("layout waits only remaining input settling time age=" +
                      elapsed,
                      prepared && recorder.RequestTime - recorder.LastEvent
                      >= settle && recorder.Waited
                      == Math.Max(0, settle - elapsed) && recorder.Steps
                      .SequenceEqual(new[] { "input", "layout" }), "");
            }
            // Replay of one multi-event bundle shares its final timestamp.
            Recorder replay = new Recorder();
            // Sends at 0, 10 and 20 leave lastSent at 20, so the request lands at 80.
            foreach (int when in new[] { 0, 10, 20 }) {
                replay.Time = when;
                replay.Send(new DeliveryKey { Key = Native.VK_SPACE,
                    Down = true });
            }
            check("layout settling starts at last event of replay batch",
                  replay.PrepareLayout(Native.RU_LAYOUT) &&
                    replay.RequestTime == 20 + settle, "");
            Recorder pumped = new Recorder();
            pumped.Send(new DeliveryKey());
            // The first 60 ms pause sends again at time 60, forcing a second full pause; the
            // request comes at 120, after exactly 2 pumps.
            pumped.OnPause = () => {
                pumped.OnPause = null;
                pumped.Send(new DeliveryKey());
            };
            check("layout recalculates deadline for input sent while pumping",
                  pumped.PrepareLayout(Native.RU_LAYOUT) && pumped.Pumps == 2
                    && pumped.RequestTime - pumped.LastEvent == settle, "");
            // An early wake recalculates the layout interval and never
            // re-measures from the wake instant.
            long clock = 0, requested = -1;
            int wakes = 0;
            // Each wake advances at most 7 ms: eight 7 ms steps reach 56 and a final 4 ms step
            // reaches 60, so the request is made at 60 after 9 wakes.
            LayoutDelivery early = new LayoutDelivery(() => clock,
                delay => { clock += Math.Min(delay, 7); ++wakes; });
            early.RecordSent();
            check("layout early wake never shortens settling interval",
                  early.PrepareLayout(() => true,
                      () => true,
                      () => requested >= 0, () => requested = clock)
                  && requested == settle && wakes > 1, "");
            // Loss of the snapshot during settling blocks even the request.
            Recorder changed = new Recorder();
            changed.Send(new DeliveryKey());
            changed.OnPause = () => changed.Valid = false;
            check("field safety is rechecked after settling before layout request",
                !changed.PrepareLayout(Native.RU_LAYOUT)
                && changed.RequestTime == -1, "");
            // A layout already active at the endpoint requires no settling.
            Recorder confirmed = new Recorder { Confirmed = true };
            confirmed.Send(new DeliveryKey());
            check("confirmed layout needs no request or settling wait",
                  confirmed.PrepareLayout(Native.RU_LAYOUT)
                  && confirmed.RequestTime == -1 && confirmed.Waited == 0, "");
            // Readiness is one explicit 250 ms request episode; a request
            // already issued at an unconfirmed settling deadline is not
            // duplicated immediately.
            clock = 0; requested = -1;
            LayoutDelivery overlap = new LayoutDelivery(() => clock,
                delay => clock += delay);
            overlap.RecordSent();
            // Confirmation needs 15 ms after the request at 60: the polls at 0, 5 and 10 ms fail
            // and pause, and the poll at 75 succeeds.
            check("layout waits for field confirmation after settled request",
                  overlap.PrepareLayout(() => true, () => true,
                      () => requested >= 0 && clock - requested >= 15,
                      () => requested = clock)
                  && requested == settle && clock == settle + 15, "");
            // Ordinary correction delivery cannot proceed after an
            // unconfirmed request.
            clock = 0;
            LayoutDelivery timeout = new LayoutDelivery(() => clock,
                delay => clock += delay);
            // With no RecordSent the request is made at 0; fifty 5 ms polls reach 250 and the call
            // returns false.
            check("unconfirmed layout still times out without delivery",
                  !timeout.PrepareLayout(() => true, () => true, () => false,
                      () => {}) && clock == 250, "");
            Stroke[] strokes;
            // Keystrokes for "ghbdtn" in the English layout, the keys of "привет" typed with the
            // wrong layout; TryEncode's result is not checked.
            engine.En.TryEncode("ghbdtn", out strokes);
            Word word = new Word { Keys = strokes, Language = "en", Suffix = " " };
            CorrectionPlan[] plans = {
                CorrectionPlan.Create(word, "привет", "ru", false),
                new UndoState { Original = word, Replacement = "привет" }
                    .Plan(engine),
                CorrectionPlan.Create(word, "привет", "ru", true)
            };
            string[] names = { "automatic correction", "undo", "Pause" };
            // Each plan starts after a Space at time 0, and the request is confirmed at once, so
            // the layout step must come at 60, directly after that Space, with further keys sent
            // after it.
            for (int index = 0; index < plans.Length; ++index) {
                Recorder recorder = new Recorder();
                recorder.Send(new DeliveryKey { Key = Native.VK_SPACE });
                bool delivered = CorrectionDelivery.Run(plans[index],
                    engine.LayoutFor(plans[index].Language), recorder);
                // The trigger Space's 60 ms input-settling interval precedes
                // the layout request in every user-driven correction case.
                check("layout settling precedes destructive delivery for " +
                      names[index],
                    delivered && recorder.RequestTime == settle
                    && recorder.Steps[1] == "layout" && recorder.Events > 1, "");
            }
        }
    }
}
