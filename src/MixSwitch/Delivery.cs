using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MixSwitch {
    internal struct DeliveryKey {
        public ushort Key; public bool Down; public char Unicode;
    }

    internal interface ICorrectionOutput {
        bool PrepareLayout(int languageId);
        bool IsCurrent();
        bool CapsLock { get; }
        void Begin();
        void End();
        void Send(DeliveryKey key);
    }

    // Types a plan into the field: the layout first, then the last checks, then the Backspaces,
    // the text and the suffix as ordinary keys; once the first key is sent the edit is completed.
    internal static class CorrectionDelivery {
        public static bool Run(CorrectionPlan plan, Layout layout, ICorrectionOutput output) {
            if (plan == null || !output.PrepareLayout(plan.LanguageId) || !output.IsCurrent()) return false;
            try {
                output.Begin();
                if (!output.IsCurrent()) return false;
                for (int i = 0; i < plan.Backspaces; i++) Press(output, (ushort)VK.BACK);
                bool shifted = false;
                foreach (char c in plan.Text + plan.Suffix) {
                    Stroke[] keys;
                    bool shift = false, typed = layout.TryEncode(c.ToString(), out keys);
                    if (typed) {
                        shift = layout.Read(new Stroke(keys[0].Key, keys[0].Shift, output.CapsLock)) == c ? keys[0].Shift : !keys[0].Shift;
                        typed = layout.Read(new Stroke(keys[0].Key, shift, output.CapsLock)) == c;
                    }
                    if (!typed) {
                        output.Send(new DeliveryKey { Unicode = c, Down = true });
                        output.Send(new DeliveryKey { Unicode = c, Down = false });
                        continue;
                    }
                    if (shift != shifted) output.Send(new DeliveryKey { Key = (ushort)VK.LSHIFT, Down = shifted = shift });
                    Press(output, keys[0].Key);
                }
                if (shifted) output.Send(new DeliveryKey { Key = (ushort)VK.LSHIFT, Down = false });
                return true;
            } finally { output.End(); }
        }
        private static void Press(ICorrectionOutput output, ushort key) {
            output.Send(new DeliveryKey { Key = key, Down = true });
            output.Send(new DeliveryKey { Key = key, Down = false });
        }
    }

    // Sends every synthetic event through one paced path, tagged as the program's own input.
    internal sealed class InputDelivery {
        private static readonly ushort[] modifiers = { (ushort)VK.LSHIFT, (ushort)VK.RSHIFT, (ushort)VK.LCONTROL, (ushort)VK.RCONTROL,
            (ushort)VK.LMENU, (ushort)VK.RMENU, (ushort)VK.LWIN, (ushort)VK.RWIN };
        private readonly Func<double> now;
        private readonly Action<double> pause;
        private readonly Action<LiveNative.Input> send;
        private readonly Action recorded;
        private double? last;

        public InputDelivery(Func<double> now, Action<double> pause, Action<LiveNative.Input> send, Action recorded) {
            this.now = now; this.pause = pause; this.send = send; this.recorded = recorded;
        }
        public void WaitUntilReady() {
            while (last.HasValue) {
                double remaining = last.Value + InputPolicy.Interval - now();
                if (remaining <= 0) break;
                pause(remaining);
            }
        }
        private void Post(ushort key, ushort scan, uint flags) {
            WaitUntilReady();
            send(new LiveNative.Input { Type = LiveNative.INPUT_KEYBOARD, Key = key, Scan = scan, Flags = flags, Extra = InputPolicy.Tag });
            last = now();
            recorded();
        }
        private static bool Extended(ushort key) {
            return key == (ushort)VK.RCONTROL || key == (ushort)VK.RMENU || key == (ushort)VK.LWIN || key == (ushort)VK.RWIN;
        }
        private void Key(ushort key, bool down) {
            Post(key, 0, (down ? 0 : LiveNative.KEYEVENTF_KEYUP) | (Extended(key) ? LiveNative.KEYEVENTF_EXTENDEDKEY : 0));
        }
        public void Replay(KeyEvent e) {
            Post(e.Key, e.Scan, (e.Down ? 0 : LiveNative.KEYEVENTF_KEYUP) | (e.Extended ? LiveNative.KEYEVENTF_EXTENDEDKEY : 0));
        }
        public void Send(DeliveryKey key) {
            if (key.Unicode != '\0') Post(0, key.Unicode, LiveNative.KEYEVENTF_UNICODE | (key.Down ? 0 : LiveNative.KEYEVENTF_KEYUP));
            else Key(key.Key, key.Down);
        }
        public void Chord(ushort key) {
            Key((ushort)VK.CONTROL, true); Key(key, true); Key(key, false); Key((ushort)VK.CONTROL, false);
        }
        // The held list is complete before the first release, so a refused event still leaves
        // every modifier to be restored.
        public void ReleaseModifiers(List<ushort> held, Func<ushort, bool> down) {
            foreach (ushort key in modifiers) if (down(key)) held.Add(key);
            foreach (ushort key in held) Key(key, false);
        }
        public void RestoreModifiers(List<ushort> held, ushort release) {
            Key(release, false);
            foreach (ushort key in held) Key(key, true);
            held.Clear();
        }
    }

    internal static class MessageWait {
        public static void Run(int milliseconds, Func<long> elapsed, Action<int> wait, Action pump) {
            while (true) {
                pump();
                long remaining = milliseconds - elapsed();
                if (remaining <= 0) return;
                wait((int)remaining);
            }
        }
        // Waits while the thread's messages, and so the keyboard hook, keep running.
        public static void Pause(int milliseconds) {
            Stopwatch clock = Stopwatch.StartNew();
            Run(milliseconds, () => clock.ElapsedMilliseconds,
                remaining => LiveNative.MsgWaitForMultipleObjects(0, null, false, (uint)remaining, LiveNative.QS_ALLINPUT), () => {
                    LiveNative.Message message;
                    while (LiveNative.PeekMessage(out message, IntPtr.Zero, 0, 0, LiveNative.PM_REMOVE)) {
                        LiveNative.TranslateMessage(ref message);
                        LiveNative.DispatchMessage(ref message);
                    }
                });
        }
        public static void InputPause(double milliseconds) {
            InputPause(milliseconds, () => LiveNative.timeBeginPeriod(1), () => LiveNative.timeEndPeriod(1), Pause);
        }
        public static void InputPause(double milliseconds, Func<uint> begin, Action end, Action<int> wait) {
            if (milliseconds <= 0) return;
            if (begin() != 0) throw new InvalidOperationException("Timer resolution unavailable");
            try { wait((int)Math.Ceiling(milliseconds)); } finally { end(); }
        }
    }

    // A key held back while a correction runs: it is released after the correction, whatever
    // happens to it, unless it was a hotkey that the command consumed.
    internal sealed class HeldInput {
        private const int Attempts = 10;
        private readonly KeyEvent held;
        private bool consumed;
        public HeldInput(KeyEvent held) { this.held = held; }
        public void ConsumeHotkey() { consumed = true; }
        public bool Run(Action correct, Action<KeyEvent> replay, Action disable, Action retryWait) {
            if (correct != null) {
                try { correct(); } catch (Exception) { disable(); }
            }
            if (consumed) return true;
            for (int attempt = 1; ; attempt++) {
                try { replay(held); return true; } catch (Exception) {
                    disable();
                    if (attempt == Attempts) return false;
                    retryWait();
                }
            }
        }
    }
}
