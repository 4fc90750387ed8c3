/*
 * Finds where keystrokes are going and decides whether that target may be watched.
 * InputContext.Capture asks an IInputContextSource for the foreground window, the GUI info of that
 * window's thread, the focused field's thread and that thread's keyboard layout, and maps the
 * layout to "ru", "en" or an empty string. FocusGuard calls Capture on every request. It reads the
 * process name, password style and integrity again only when the target differs from its cached
 * context, and it applies the exclusions to the cached process name on every call. SelectionLog
 * and DebugLog each append one line per event to an optional file through the shared
 * SelectionLog.Append, and a null path turns that log off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MixSwitch {
    /// <summary>
    /// Capture(IInputContextSource) can be driven by any implementation of these calls, while
    /// WindowsSource forwards each one to LiveNative.
    /// </summary>
    internal interface IInputContextSource {
        IntPtr Foreground();
        uint WindowThread(IntPtr window, out uint process);
        LiveNative.Gui Gui(uint thread);
        IntPtr KeyboardLayout(uint thread);
    }

    // Where typed keys go: the foreground window, its focused field and that field's layout.
    internal sealed class InputContext {
        public IntPtr Window, Focus, Layout;
        public uint Process, FieldThread;
        /// <summary>
        /// Language starts empty, so a context returned early, or one with a layout other than the
        /// two known ones, carries "" rather than null. ProcessName and Safe are left for
        /// FocusGuard to fill.
        /// </summary>
        public string Language = "", ProcessName;
        public bool Safe;

        private sealed class WindowsSource : IInputContextSource {
            public IntPtr Foreground() { return LiveNative.GetForegroundWindow(); }
            public uint WindowThread(IntPtr window, out uint process) { return LiveNative.GetWindowThreadProcessId(window, out process); }
            public LiveNative.Gui Gui(uint thread) {
                // GetGUIThreadInfo needs the struct's size in its first field. Its result is not
                // checked, so if the call fails, Focus and Caret stay zero and Capture falls back
                // to the window.
                LiveNative.Gui info = new LiveNative.Gui { Size = Marshal.SizeOf(typeof(LiveNative.Gui)) };
                LiveNative.GetGUIThreadInfo(thread, ref info);
                return info;
            }
            public IntPtr KeyboardLayout(uint thread) { return LiveNative.GetKeyboardLayout(thread); }
        }
        private static readonly IInputContextSource windows = new WindowsSource();

        public static InputContext Capture() { return Capture(windows); }
        // The field's own thread gives the layout: focus first, then caret, then the window itself.
        public static InputContext Capture(IInputContextSource source) {
            InputContext context = new InputContext { Window = source.Foreground() };
            // With no foreground window, the context keeps zero handles, a zero process and an
            // empty Language.
            if (context.Window == IntPtr.Zero) return context;
            uint thread = source.WindowThread(context.Window, out context.Process);
            LiveNative.Gui gui = source.Gui(thread);
            context.Focus = gui.Focus != IntPtr.Zero ? gui.Focus : gui.Caret != IntPtr.Zero ? gui.Caret : context.Window;
            uint ignored;
            // When the field is the window itself, the thread is already known. Otherwise the
            // field may belong to another thread, whose id is looked up while its process id is
            // discarded.
            context.FieldThread = context.Focus == context.Window ? thread : source.WindowThread(context.Focus, out ignored);
            // A zero thread id leaves Layout zero and Language empty.
            if (context.FieldThread == 0) return context;
            context.Layout = source.KeyboardLayout(context.FieldThread);
            // The low 16 bits of a layout handle hold its language identifier. For example, a
            // handle of 0x04190419 gives 0x0419, which equals RU_LAYOUT and yields "ru".
            long language = context.Layout.ToInt64() & 0xFFFF;
            context.Language = language == Native.RU_LAYOUT ? "ru" : language == Native.EN_LAYOUT ? "en" : "";
            return context;
        }
        /// <summary>
        /// SameField compares the window, the field handle and the process id. SameTarget also
        /// requires the same layout, so a layout switch in the same field counts as a new target.
        /// ReadyFor checks against a given layout instead of the captured one and fails outright
        /// when safe is false.
        /// </summary>
        public bool SameField(InputContext now) { return now.Window == Window && now.Focus == Focus && now.Process == Process; }
        public bool SameTarget(InputContext now) { return SameField(now) && now.Layout == Layout; }
        public bool ReadyFor(InputContext now, IntPtr layout, bool safe) { return safe && SameField(now) && now.Layout == layout; }
    }

    // Decides whether the foreground field may be watched and corrected; what is costly to read
    // is read again only when the field or its layout changes, the exclusions list every time.
    internal sealed class FocusGuard {
        private readonly ProcessExclusions exclusions;
        /// <summary>
        /// This process's level is read once. Whether each new target's level is higher than it is
        /// passed to InputPolicy.Allowed.
        /// </summary>
        private readonly int integrity = Integrity((uint)Process.GetCurrentProcess().Id);
        /// <summary>
        /// Holds the last captured context with its costly fields filled. It is replaced whenever
        /// the target changes, even when the new target turns out not to be allowed.
        /// </summary>
        private InputContext cached;
        public FocusGuard(ProcessExclusions exclusions) { this.exclusions = exclusions; }

        /// <summary>
        /// A null cache or a changed target yields false. The exclusions are checked on every call,
        /// so a program excluded after caching is refused at once.
        /// </summary>
        public static bool AllowsCached(InputContext cached, InputContext current, ProcessExclusions exclusions) {
            return cached != null && cached.SameTarget(current) && cached.Safe && exclusions.Allows(cached.ProcessName);
        }
        public InputContext Current() {
            InputContext now = InputContext.Capture();
            if (cached == null || !cached.SameTarget(now)) {
                now.ProcessName = ProcessName(now.Process);
                // The field counts as a password box when its window style has the ES_PASSWORD
                // bit.
                bool password = (LiveNative.GetWindowLong(now.Focus, LiveNative.GWL_STYLE) & LiveNative.ES_PASSWORD) != 0;
                // A null process name reaches the policy as false.
                now.Safe = InputPolicy.Allowed(now.ProcessName != null, password, Integrity(now.Process) > integrity, now.Language);
                cached = now;
            }
            // After a miss, cached is now, so SameTarget holds and only Safe and the exclusions
            // decide. Null tells the caller not to watch the field.
            return AllowsCached(cached, now, exclusions) ? cached : null;
        }
        private static string ProcessName(uint id) {
            if (id == 0) return null;
            // Process.ProcessName has no extension, so ".exe" is appended. An id that no longer
            // exists, or a process that has exited, throws and yields null.
            try { using (Process process = Process.GetProcessById((int)id)) return process.ProcessName + ".exe"; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
        // The mandatory label's last sub-authority; a process that cannot be read counts as higher.
        private static int Integrity(uint id) {
            // The process is opened with the limited query right. A zero handle, or a token that
            // cannot be opened, returns int.MaxValue, which compares as higher than any real
            // level.
            IntPtr process = LiveNative.OpenProcess(LiveNative.PROCESS_QUERY_LIMITED_INFORMATION, false, id), token = IntPtr.Zero, buffer = IntPtr.Zero;
            try {
                int size;
                if (process == IntPtr.Zero || !LiveNative.OpenProcessToken(process, LiveNative.TOKEN_QUERY, out token)) return int.MaxValue;
                // This first call, made with no buffer, only learns the needed size, and its false
                // return is expected.
                LiveNative.GetTokenInformation(token, LiveNative.TokenIntegrityLevel, IntPtr.Zero, 0, out size);
                // Math.Max keeps the allocation at one byte or more if size came back zero. In
                // that case the next call fails and returns int.MaxValue.
                buffer = Marshal.AllocHGlobal(Math.Max(size, 1));
                if (!LiveNative.GetTokenInformation(token, LiveNative.TokenIntegrityLevel, buffer, size, out size)) return int.MaxValue;
                // The buffer begins with a TOKEN_MANDATORY_LABEL, whose first field points to the
                // label SID.
                IntPtr sid = Marshal.ReadIntPtr(buffer);
                // In a SID, byte 1 is the sub-authority count, and 32-bit sub-authorities start at
                // offset 8, so the last one is at 8 + 4 × (count − 1). With one sub-authority,
                // that is offset 8.
                return Marshal.ReadInt32(sid, 8 + 4 * (Marshal.ReadByte(sid, 1) - 1));
            } finally {
                // The buffer and each handle are released only if they were obtained, so every
                // early return leaves nothing open.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (token != IntPtr.Zero) LiveNative.CloseHandle(token);
                if (process != IntPtr.Zero) LiveNative.CloseHandle(process);
            }
        }
    }

    /// <summary>
    /// Capture returns a snapshot object that is later handed back to Restore.
    /// </summary>
    internal interface ISelectionClipboard {
        object Capture();
        void Clear();
        uint Sequence { get; }
        string Read();
        void Write(string text);
        void Restore(object snapshot);
    }

    /// <summary>
    /// SelectionLog writes a member's name as text, so renaming a member changes the log lines.
    /// </summary>
    internal enum SelectionStep { Captured, ModifiersReleased, Cleared, CopySent, SequenceChanged, Read, PasteSent, Restored }

    // The steps of a selection conversion: a step, whether it worked and a length, never the text.
    internal sealed class SelectionLog {
        private readonly string path;
        public SelectionLog(string path) { this.path = path; }
        public void Record(SelectionStep step, bool ok) { Append(path, step + " ok=" + (ok ? "1" : "0")); }
        /// <summary>
        /// A line reads, for example, "Read ok=1 length=12".
        /// </summary>
        public void Record(SelectionStep step, bool ok, int length) { Append(path, step + " ok=" + (ok ? "1" : "0") + " length=" + length); }
        /// <summary>
        /// A null path turns logging off. I/O and access errors are swallowed, so a locked or
        /// read-only file does not throw into the caller. UTF8Encoding(false) writes no byte order
        /// mark.
        /// </summary>
        internal static void Append(string path, string line) {
            if (path == null) return;
            try { File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // Diagnostics of decisions: length, language, action and reason from fixed sets, never a word.
    internal sealed class DebugLog {
        private readonly string path;
        public DebugLog(string path) {
            this.path = path;
            // GetFullPath is needed because a bare file name has an empty directory name, which
            // CreateDirectory would reject.
            if (path != null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        }
        public void Decision(int length, string language, Decision decision) {
            if (path == null) return;
            // Only fixed tokens reach the file: language becomes ru, en or other, and a reason not
            // found in Engine.Reasons becomes other. The timestamp is UTC in round-trip format.
            SelectionLog.Append(path, DateTime.UtcNow.ToString("o") + " length=" + length + " language=" + (language == "ru" || language == "en" ? language : "other") +
                " action=" + (decision.Correct ? "correct" : "keep") + " reason=" + (Array.IndexOf(Engine.Reasons, decision.Reason) >= 0 ? decision.Reason : "other"));
        }
    }
}
