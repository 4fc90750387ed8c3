/*
 * Runs a dedicated STA thread that installs global low-level keyboard and mouse hooks and pumps
 * messages for them. Swallow turns each key into a KeyEvent. The key passes on unless Plan returns
 * an action; in that case the key is held, the gate is marked busy, the action is queued and the
 * loop is woken with WM_APP. Keys that arrive while the gate is busy are added to it, and Release
 * later plans and replays them one by one. The tracker, undo state and work queue are used on that
 * thread, because hook callbacks and queued work both run inside its message loop, while enabled
 * and pair are volatile because other threads set them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MixSwitch {
    // Watches typing through a low-level keyboard hook on a thread of its own. The hook only
    // tracks, decides and holds keys back; corrections run on the same thread after it returns,
    // and the keys held meanwhile are released in order once they are done.
    internal sealed class LiveInput : IDisposable {
        private readonly Engine engine;
        private readonly Settings settings;
        private readonly bool acceptInjected;
        private readonly OwnWords own;
        private readonly DebugLog debug;
        private readonly InputExecutor executor;
        private readonly FocusGuard guard;
        private readonly WordTracker tracker;
        private readonly HotkeyBinding binding = new HotkeyBinding();
        private readonly InputGate gate = new InputGate();
        /// <summary>
        /// Holds the actions planned inside the hook, which Loop runs after DispatchMessage
        /// returns. A plain Queue is enough because the hook and the loop share one thread.
        /// </summary>
        private readonly Queue<Action> work = new Queue<Action>();
        /// <summary>
        /// The delegates are kept in fields so the garbage collector cannot collect them while the
        /// native hooks still call them.
        /// </summary>
        private readonly LiveNative.HookProc proc, mouseProc;
        private readonly Thread thread;
        /// <summary>
        /// Lets the constructor wait until threadId and both hooks are set, so PostThreadMessage in
        /// Swallow and Dispose has a thread id to post to.
        /// </summary>
        private readonly ManualResetEvent started = new ManualResetEvent(false);
        /// <summary>
        /// When either flag is false, Plan skips capturing, drops the current word and undo, and
        /// lets every key through.
        /// </summary>
        private volatile bool enabled, pair = true;
        private uint threadId;
        private IntPtr hook, mouseHook;
        /// <summary>
        /// Holds the last automatic correction for the undo command. It is cleared by clicks, key
        /// downs other than modifiers, a refused context and any hotkey press.
        /// </summary>
        private UndoState undo;

        public LiveInput(Engine engine, Settings settings, bool acceptInjected, OwnWords own, DebugLog debug, SelectionLog selectionLog, ProcessExclusions exclusions) {
            this.engine = engine; this.settings = settings; this.acceptInjected = acceptInjected; this.own = own; this.debug = debug;
            enabled = settings.Enabled;
            executor = new InputExecutor(engine, settings.Sound, selectionLog);
            guard = new FocusGuard(exclusions);
            tracker = new WordTracker(engine);
            proc = Hook;
            mouseProc = Mouse;
            thread = new Thread(Loop) { IsBackground = true, Name = "MixSwitch input" };
            // The apartment must be set before Start, and the background flag keeps this thread
            // from holding the process open.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            started.WaitOne();
        }

        public bool Enabled { get { return enabled; } }
        public void SetEnabled(bool value) { enabled = value; }
        public void SetSound(bool value) { executor.Sound = value; }
        public void SetPairAvailable(bool value) { pair = value; }

        private void Loop() {
            threadId = LiveNative.GetCurrentThreadId();
            // This assembly's module handle goes to both hooks, and thread id 0 makes them global.
            IntPtr module = Marshal.GetHINSTANCE(typeof(LiveInput).Module);
            hook = LiveNative.SetWindowsHookEx(LiveNative.WH_KEYBOARD_LL, proc, module, 0);
            mouseHook = LiveNative.SetWindowsHookEx(LiveNative.WH_MOUSE_LL, mouseProc, module, 0);
            started.Set();
            LiveNative.Message message;
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the loop and
            // removes the hooks. After each message, including the WM_APP posted by Swallow,
            // queued work runs outside any hook callback.
            while (LiveNative.GetMessage(out message, IntPtr.Zero, 0, 0) > 0) {
                LiveNative.TranslateMessage(ref message);
                LiveNative.DispatchMessage(ref message);
                while (work.Count > 0) work.Dequeue()();
            }
            LiveNative.UnhookWindowsHookEx(hook);
            LiveNative.UnhookWindowsHookEx(mouseHook);
        }

        private IntPtr Hook(int code, IntPtr message, IntPtr data) {
            // Only a non-negative code may be handled. Returning 1 blocks the key from later hooks
            // and from the target, and any other key is passed on.
            if (code >= 0 && Swallow((uint)message.ToInt64(), (LiveNative.KeyboardHook)Marshal.PtrToStructure(data, typeof(LiveNative.KeyboardHook))))
                return new IntPtr(1);
            return LiveNative.CallNextHookEx(hook, code, message, data);
        }

        // A click may move the caret: the word being typed and the last correction no longer apply.
        private IntPtr Mouse(int code, IntPtr message, IntPtr data) {
            uint id = (uint)message.ToInt64();
            // Only button downs reset. Moves and releases change nothing, and every mouse event is
            // passed on.
            if (code >= 0 && (id == LiveNative.WM_LBUTTONDOWN || id == LiveNative.WM_RBUTTONDOWN || id == LiveNative.WM_MBUTTONDOWN)) { tracker.Reset(); undo = null; }
            return LiveNative.CallNextHookEx(mouseHook, code, message, data);
        }

        /// <summary>
        /// GetAsyncKeyState sets the high bit while a key is down, which makes the short negative.
        /// </summary>
        private static bool Down(VK key) { return LiveNative.GetAsyncKeyState((int)key) < 0; }

        private bool Swallow(uint message, LiveNative.KeyboardHook raw) {
            // 0x0100 and 0x0104 are WM_KEYDOWN and WM_SYSKEYDOWN, so keys pressed with Alt count
            // as downs too. Modifiers are read at hook time, and Caps Lock comes from the toggle
            // bit of GetKeyState.
            KeyEvent e = new KeyEvent {
                Key = (byte)raw.Key, Scan = (ushort)raw.Scan, Down = message == 0x0100 || message == 0x0104,
                Extended = (raw.Flags & LiveNative.LLKHF_EXTENDED) != 0, Injected = (raw.Flags & LiveNative.LLKHF_INJECTED) != 0, Extra = raw.Extra,
                Shift = Down(VK.SHIFT), Caps = (LiveNative.GetKeyState((int)VK.CAPITAL) & 1) != 0, Ctrl = Down(VK.CONTROL), Alt = Down(VK.MENU),
                Win = Down(VK.LWIN) || Down(VK.RWIN)
            };
            // Ignored events pass through without entering the gate, even while it is busy.
            if (InputPolicy.Ignore(e, acceptInjected)) return false;
            if (gate.Busy) { gate.Add(e); return true; }
            HeldInput held = new HeldInput(e);
            Action action = Plan(e, held);
            if (action == null) return false;
            // The gate is marked busy before the work is queued, so keys that arrive before the
            // action runs are held. The posted WM_APP wakes GetMessage so that the queue is
            // drained.
            gate.Begin();
            work.Enqueue(() => Release(held, action));
            LiveNative.PostThreadMessage(threadId, LiveNative.WM_APP, UIntPtr.Zero, IntPtr.Zero);
            return true;
        }

        // What a key asks for: nothing (it goes on as typed), or a command or correction that
        // holds the key back until it is done.
        private Action Plan(KeyEvent e, HeldInput held) {
            if (binding.Release(e)) return held.ConsumeHotkey;
            InputContext context = enabled && pair ? guard.Current() : null;
            // With no allowed context, the word and undo are dropped and the key passes through.
            if (context == null) { tracker.Reset(); undo = null; return null; }
            if (e.Down && binding.Matches(e, settings.Hotkey)) {
                binding.Press(e);
                // Undo is taken and cleared before the command runs, so pressing the hotkey twice
                // cannot use the same correction twice. Hotkeys.Command receives Shift and whether
                // an undo exists.
                UndoState last = undo;
                undo = null;
                return () => { held.ConsumeHotkey(); Manual(Hotkeys.Command(e.Shift, last != null), last, context, e.Caps); };
            }
            // Any key down other than a modifier clears undo, so undo applies only right after a
            // correction.
            if (e.Down && !WordTracker.Modifier(e.Key)) undo = null;
            Word word = tracker.Feed(e, context.Window.ToInt64(), context.Focus.ToInt64(), context.Language);
            // A null word means nothing is ready to decide, and the key passes through.
            if (word == null) return null;
            Decision decision = engine.Decide(word.Keys, word.Language, settings.MinWordLength, own.Words);
            // Every decision, keep or correct, is logged before it is acted on.
            debug.Decision(word.Keys.Length, word.Language, decision);
            if (!decision.Correct) return null;
            return () => {
                // The suffix is typed with the word, so the held delimiter is not sent again.
                if (!executor.Execute(CorrectionPlan.Create(word, decision.Text, decision.Language, false), context, Safe, e.Caps)) return;
                // The held key is consumed, and undo is recorded with the original word and its
                // replacement, only after Execute succeeds.
                held.ConsumeHotkey();
                undo = new UndoState { Original = word, Replacement = decision.Text };
            };
        }

        private void Manual(ManualCommand command, UndoState last, InputContext context, bool caps) {
            // Safe is passed as a method, so the executor can recheck the field with a fresh
            // capture while it works.
            if (command == ManualCommand.Selection) { executor.Selection(context, Safe); return; }
            if (command == ManualCommand.Undo) {
                // Undo acts only in the field where the word was typed. After it succeeds, the
                // original keys read in their own layout go to own.AddOnUndo.
                if (TypedIn(last.Original, context) && executor.Execute(last.Plan(engine), context, Safe, caps)) own.AddOnUndo(engine.LayoutFor(last.Original.Language).Read(last.Original.Keys));
                return;
            }
            Word word = tracker.Current();
            if (word == null || !TypedIn(word, context)) return;
            // ru converts to en, and any other language, including an empty one, converts to ru.
            // The tracker is reset after success so the same word is not converted again.
            string target = word.Language == "ru" ? "en" : "ru";
            if (executor.Execute(CorrectionPlan.Create(word, engine.LayoutFor(target).Read(word.Keys), target, true), context, Safe, caps)) tracker.Reset();
        }

        // A word acts only in the field it was typed in, as the tracker compares in Feed.
        private static bool TypedIn(Word word, InputContext context) { return word.Window == context.Window.ToInt64() && word.Focus == context.Focus.ToInt64(); }
        /// <summary>
        /// Each call captures and checks the field again through the guard.
        /// </summary>
        private bool Safe() { return guard.Current() != null; }
        private void Disable() { enabled = false; }
        private static void RetryWait() { MessageWait.Pause(10); }

        // Runs the held key's command, then releases it and every key that came meanwhile, in order;
        // a key released here may itself finish a word or be the hotkey.
        private void Release(HeldInput held, Action action) {
            // Run reports whether typing can go on. While it can, queued keys are taken one at a
            // time and each is planned as if it had just arrived, so a replayed key can start
            // another correction.
            bool typing = held.Run(action, InputExecutor.Replay, Disable, RetryWait);
            KeyEvent next;
            while (typing && gate.TryTakeAfterDelivery(gate, InputExecutor.WaitForInput, out next)) {
                HeldInput queued = new HeldInput(next);
                KeyEvent e = next;
                typing = queued.Run(() => { Action command = Plan(e, queued); if (command != null) command(); }, InputExecutor.Replay, Disable, RetryWait);
            }
            // When any step reports that typing cannot go on, draining stops and the gate is
            // aborted.
            if (!typing) gate.Abort();
        }

        public void Dispose() {
            // WM_QUIT ends Loop, which removes both hooks. Join waits at most a second before the
            // executor is disposed.
            LiveNative.PostThreadMessage(threadId, LiveNative.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
            thread.Join(1000);
            executor.Dispose();
        }
    }
}
