/*
 * Injects synthetic keyboard input to apply corrections and to convert selected text in the
 * focused window. One static Stopwatch times both a LayoutDelivery and an InputDelivery, and the
 * input side is handed LayoutDelivery.RecordSent, so a layout switch can be spaced from the latest
 * synthetic key. Execute passes a plan and a fresh CorrectionOutput to CorrectionDelivery, which
 * calls back into it for layout, modifiers and keys. Selection wires clipboard, modifier, chord
 * and layout callbacks into SelectionTransfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MixSwitch {
    internal sealed class InputExecutor : IDisposable {
        private const ushort VK_CONTROL = 0x11;
        private const ushort VK_LSHIFT = 0xA0;
        private static readonly Stopwatch inputClock = Stopwatch.StartNew();
        private static readonly LayoutDelivery layoutDelivery =
            new LayoutDelivery(() => inputClock.ElapsedMilliseconds, MessageWait.Pause);
        /// <summary>
        /// Keep this declared after layoutDelivery: static fields initialize in textual order, and
        /// binding layoutDelivery.RecordSent while that field is still null throws and fails the
        /// type initializer. The sender submits one INPUT at a time and throws unless SendInput
        /// reports exactly 1 inserted.
        /// </summary>
        private static readonly InputDelivery inputDelivery = new InputDelivery(
            () => inputClock.Elapsed.TotalMilliseconds,
            MessageWait.InputPause,
            input => {
                if (LiveNative.SendInput(1, new[] { input },
                        Marshal.SizeOf(typeof(LiveNative.Input))) != 1) {
                    throw new InvalidOperationException("Input delivery failed");
                }
            },
            layoutDelivery.RecordSent);
        private readonly Engine engine;
        private readonly SelectionLog selectionLog;
        /// <summary>
        /// Volatile so a toggle written from another thread is seen by the next Execute.
        /// </summary>
        public volatile bool Sound = false;
        public InputExecutor(Engine engine, bool sound, SelectionLog selectionLog) {
            this.engine = engine;
            Sound = sound;
            this.selectionLog = selectionLog;
        }

        public static void Replay(KeyEvent e) {
            inputDelivery.Replay(e);
        }

        public static void WaitForInput() {
            inputDelivery.WaitUntilReady();
        }

        // Releases only modifiers still physically down, emitting no
        // synthetic key-up for a modifier the user has already released.
        private static void ReleaseModifiers(List<ushort> held) {
            // A negative GetAsyncKeyState means its high bit is set, i.e. the key is down at the
            // moment of the call.
            inputDelivery.ReleaseModifiers(held,
                key => (LiveNative.GetAsyncKeyState(key) < 0));
        }

        /// <summary>
        /// The null test short-circuits before plan.Language is read, and the sound plays only when
        /// CorrectionDelivery.Run reports success.
        /// </summary>
        public bool Execute(CorrectionPlan plan, InputContext expected,
                            Func<bool> safe, bool caps) {
            if (plan == null || !CorrectionDelivery.Run(plan,
                engine.LayoutFor(plan.Language),
                new CorrectionOutput(expected, safe, caps))) return false;
            if (Sound) CorrectionSound.Player.Play();
            return true;
        }

        /// <summary>
        /// Built anew for each Execute: PrepareLayout stores the chosen handle for IsCurrent, and
        /// Begin and End share one held list, so whatever ReleaseModifiers records there is what
        /// RestoreModifiers receives.
        /// </summary>
        private sealed class CorrectionOutput : ICorrectionOutput {
            private readonly InputContext expected;
            private readonly Func<bool> safe;
            private readonly bool caps;
            private IntPtr layout;
            private List<ushort> held = new List<ushort>();
            public CorrectionOutput(InputContext expected, Func<bool> safe,
                                    bool caps) {
                this.expected = expected;
                this.safe = safe;
                this.caps = caps;
            }
            public bool CapsLock {
                get { return caps; }
            }
            public bool PrepareLayout(int languageId) {
                if (!safe() || !expected.SameTarget(InputContext.Capture()))
                    return false;
                layout = LayoutHandle(languageId);
                if (layout == IntPtr.Zero) return false;
                // Before the request, validity needs SameTarget; while waiting for confirmation,
                // SameField is tested instead. The request's reply is discarded and a hung window
                // is abandoned after 50 ms, so success rests only on IsCurrent polling.
                return layoutDelivery.PrepareLayout(
                    () => safe() && expected.SameTarget(InputContext.Capture()),
                    () => safe() && expected.SameField(InputContext.Capture()),
                    IsCurrent,
                    () => {
                        UIntPtr ignored;
                        LiveNative.SendMessageTimeout(expected.Focus,
                            Native.WM_INPUTLANGCHANGEREQUEST, UIntPtr.Zero,
                            layout, Native.SMTO_ABORTIFHUNG | Native.SMTO_NORMAL,
                            50, out ignored);
                    });
            }
            public bool IsCurrent() {
                InputContext now = InputContext.Capture();
                return expected.ReadyFor(now, layout, safe());
            }
            public void Begin() {
                ReleaseModifiers(held);
            }
            public void Send(DeliveryKey key) {
                inputDelivery.Send(key);
            }
            public void End() {
                inputDelivery.RestoreModifiers(held, VK_LSHIFT);
            }
        }
        /// <summary>
        /// Called first with a zero buffer to get the installed count, then again to fill the
        /// array. Only the low 16 bits of each handle are compared, e.g. 0xABCD1234 gives 0x1234;
        /// the first match wins and no match gives IntPtr.Zero.
        /// </summary>
        private static IntPtr LayoutHandle(int id) {
            IntPtr[] list = new IntPtr[Native.GetKeyboardLayoutList(0, null)];
            Native.GetKeyboardLayoutList(list.Length, list);
            foreach (IntPtr handle in list)
                if ((handle.ToInt64() & 0xFFFF) == id) return handle;
            return IntPtr.Zero;
        }

        private sealed class WindowsClipboard : ISelectionClipboard {
            /// <summary>
            /// Copies every format so the snapshot survives later clipboard writes: streams are
            /// duplicated byte for byte, ICloneable values are cloned, and other values are kept as
            /// returned. A format that throws while being read is skipped and does not end the
            /// capture.
            /// </summary>
            public object Capture() {
                var snapshot = new DataObject();
                IDataObject data = Clipboard.GetDataObject();
                if (data != null) {
                    foreach (string format in data.GetFormats(false)) {
                        try {
                            object value = data.GetData(format, false);
                            var bytes = value as System.IO.MemoryStream;
                            if (bytes != null)
                                value = new System.IO.MemoryStream(bytes.ToArray());
                            else if (value is ICloneable)
                                value = ((ICloneable)value).Clone();
                            if (value != null) snapshot.SetData(format, false, value);
                        } catch { }
                    }
                }
                return snapshot;
            }
            public void Clear() {
                Clipboard.Clear();
            }
            public uint Sequence {
                get { return LiveNative.GetClipboardSequenceNumber(); }
            }
            public string Read() {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            public void Write(string text) {
                Clipboard.SetText(text);
            }
            public void Restore(object snapshot) {
                var data = (DataObject)snapshot;
                // A snapshot with no formats is restored by clearing rather than by setting an
                // empty object; otherwise the data is placed with copy enabled, one attempt and no
                // retry delay.
                if (data.GetFormats(false).Length == 0) Clipboard.Clear();
                else Clipboard.SetDataObject(data, true, 1, 0);
            }
        }

        public void Selection(InputContext expected, Func<bool> safe) {
            List<ushort> held = new List<ushort>();
            Stopwatch clock = Stopwatch.StartNew();
            SelectionTransfer.Run(new WindowsClipboard(),
                () => (safe() && expected.SameTarget(InputContext.Capture())),
                () => ReleaseModifiers(held),
                () => inputDelivery.RestoreModifiers(held, VK_CONTROL),
                () => inputDelivery.Chord(Native.VK_C),
                () => inputDelivery.Chord(Native.VK_V),
                selected => TextConversion.Convert(engine, selected),
                selected => {
                    // Targets the other language of the pair: source "ru" gives "en", anything
                    // else gives "ru". The CorrectionOutput, built with caps false, serves only to
                    // reach PrepareLayout, whose result is ignored.
                    string source = TextConversion.SourceLanguage(selected);
                    string target = source == "ru" ? "en" : "ru";
                    new CorrectionOutput(expected, safe, false).PrepareLayout(
                        target == "ru" ? Native.RU_LAYOUT : Native.EN_LAYOUT);
                 },
                () => clock.ElapsedMilliseconds, MessageWait.Pause, selectionLog);
        }

        public void Dispose() {
        }
    }
}
