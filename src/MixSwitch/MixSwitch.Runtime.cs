/*
 * Runs a tray application that loads settings and the user's word and exclusion lists from a data
 * folder, and creates the live keyboard hook only once an installed language pair is available. A
 * single left click on the icon toggles correction, a double click opens settings, and a 100 ms
 * timer handles first-run notices and copies state back from the hook. The helper types below
 * follow typed keys into words, plan backspace-and-retype corrections and their undo, queue keys
 * that arrive while a correction is being sent, and convert text between the two layouts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

namespace MixSwitch {
internal sealed class TrayApp : ApplicationContext {
    private readonly NotifyIcon tray = new NotifyIcon { ContextMenuStrip = new ContextMenuStrip() };
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem enabledItem, soundItem;
    private readonly PreferencesModel model;
    private readonly string data, settingsPath, testRoot;
    private readonly bool acceptInjected;
    /// <summary>
    /// clickTimer delays a single-click toggle by the system double-click time, so that a double
    /// click can cancel it.
    /// </summary>
    private readonly Timer stateTimer, clickTimer = new Timer();
    private LiveInput input;
    private SettingsWindow settingsWindow;
    private HelpWindow helpWindow;
    private Icon icon;
    private bool missingShown;
    private bool initialized;
    private int doubleClickAt;
    private bool doubleClicked;

    public TrayApp(bool acceptInjected) {
        this.acceptInjected = acceptInjected;
        // The test root is read only when injected input is accepted, so the environment variable
        // cannot redirect data in a normal run.
        testRoot = acceptInjected ? Environment.GetEnvironmentVariable("MIXSWITCH_TEST_ROOT") : null;
        data = DataFiles.Resolve(acceptInjected, testRoot, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        settingsPath = Path.Combine(data, "settings.ini");
        Settings s = Settings.LoadFrom(settingsPath);
        CorrectionSound.Player.Configure(s.SoundName, s.SoundVolume);
        model = new PreferencesModel(s, new OwnWords(Path.Combine(data, "userwords.txt")),
            new ProcessExclusions(Path.Combine(data, "exclusions.txt")), new Autostart(new WindowsAutostartStore(), Application.ExecutablePath),
            LanguagePair.Installed(), () => s.SaveTo(settingsPath));
        // The preview sound plays only while sound is switched on in the settings.
        model.PreviewSound = () => { if (s.Sound) CorrectionSound.Player.Play(); };
        menu = tray.ContextMenuStrip;
        enabledItem = new ToolStripMenuItem(L10n.T("Включено")); enabledItem.Click += (a, b) => ToggleEnabled();
        soundItem = new ToolStripMenuItem(L10n.T("Звук")); soundItem.Click += delegate { s.Sound = !s.Sound; Save(); Apply(); };
        var settings = new ToolStripMenuItem(L10n.T("Настройки…")); settings.Click += delegate { ShowSettings(); };
        var help = new ToolStripMenuItem(L10n.T("Справка")); help.Click += delegate { ShowHelp(); };
        var exit = new ToolStripMenuItem(L10n.T("Выход")); exit.Click += delegate { ExitThread(); };
        menu.Items.AddRange(new ToolStripItem[] { enabledItem, soundItem, settings, help, new ToolStripSeparator(), exit });
        menu.Opening += delegate { RefreshPair(); };
        clickTimer.Interval = SystemInformation.DoubleClickTime;
        clickTimer.Tick += delegate { clickTimer.Stop(); ToggleEnabled(); };
        // Each left click restarts the timer, so the toggle fires one double-click interval after
        // the last click. Clicks that arrive within that interval after a double click are
        // ignored, which keeps them from toggling behind an open settings window.
        tray.MouseClick += (sender, e) => {
            if (e.Button == MouseButtons.Left) {
                if (doubleClicked && Environment.TickCount - doubleClickAt < SystemInformation.DoubleClickTime) return;
                clickTimer.Stop();
                clickTimer.Start();
            }
        };
        tray.MouseDoubleClick += (sender, e) => {
            if (e.Button == MouseButtons.Left) { clickTimer.Stop(); doubleClickAt = Environment.TickCount; doubleClicked = true; ShowSettings(); }
        };
        model.Changed += Apply;
        RefreshPair();
        tray.Visible = true;
        stateTimer = new Timer();
        stateTimer.Interval = 100;
        // The first tick does the one-time start-up work, so balloons and windows appear after the
        // message loop is running. If the hook's enabled flag has changed, it is copied back into
        // the settings and the model is notified.
        stateTimer.Tick += delegate {
            if (!initialized) {
                initialized = true;
                if (!model.Pair.Available) ShowMissingOnce();
                if (!s.FirstRunDone) {
                    string text = model.Pair.Available
                        ? String.Format(L10n.T("MixSwitch работает. Слова в неверной раскладке исправляются сами. {0} — исправить вручную. Щёлкните значок правой кнопкой для настроек."), Hotkeys.Label(s.Hotkey))
                        : L10n.T("MixSwitch не работает: нет языковой пары. Откройте настройки, чтобы узнать, какие раскладки нужно добавить.");
                    tray.ShowBalloonTip(10000, "MixSwitch", text, ToolTipIcon.Info);
                    s.FirstRunDone = true; Save();
                }
            }
            if (input != null && s.Enabled != input.Enabled) { s.Enabled = input.Enabled; model.Notify(); }
            if (!model.Pair.Available) ShowMissingOnce();
        };
        stateTimer.Start();
    }

    /// <summary>
    /// The previous availability is captured before re-querying, so the hook is told only when it
    /// changes. The hook is created once, the first time a pair is found, and is never set back to
    /// null. In that case availability goes from false to true, so the new hook also receives
    /// SetPairAvailable(true).
    /// </summary>
    private void RefreshPair() {
        bool available = model.Pair.Available;
        model.Pair = LanguagePair.Installed();
        if (model.Pair.Available && input == null) {
            // The debug log is used only when MIXSWITCH_DEBUG is "1". It goes into the test data
            // folder when a test root is set, and under LocalApplicationData otherwise. The
            // selection log is written only under a test root.
            string debug = Environment.GetEnvironmentVariable("MIXSWITCH_DEBUG") == "1" ? (!String.IsNullOrEmpty(testRoot) ? Path.Combine(data, "debug.log") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MixSwitch", "debug.log")) : null;
            input = new LiveInput(new Engine(), model.Settings, acceptInjected, model.Own, new DebugLog(debug), new SelectionLog(!String.IsNullOrEmpty(testRoot) ? Path.Combine(data, "selection-steps.log") : null), model.Exclusions);
        }
        if (input != null && available != model.Pair.Available) input.SetPairAvailable(model.Pair.Available);
        UpdateTray();
        if (settingsWindow != null) settingsWindow.RefreshValues();
    }
    /// <summary>
    /// The timer checks every 100 ms, so missingShown limits the automatic settings window to one
    /// opening per run.
    /// </summary>
    private void ShowMissingOnce() { if (!missingShown) { missingShown = true; ShowSettings(); } }
    private void ShowSettings() {
        RefreshPair();
        // One settings window at most: closing it clears the field, so the next call builds a new
        // one.
        if (settingsWindow == null) { settingsWindow = new SettingsWindow(model, ShowHelp); settingsWindow.FormClosed += delegate { settingsWindow = null; }; settingsWindow.Show(); }
        else settingsWindow.Activate();
    }
    private void ShowHelp() {
        if (helpWindow == null) { helpWindow = new HelpWindow(model.Settings.Hotkey); helpWindow.FormClosed += delegate { helpWindow = null; }; helpWindow.Show(); }
        else { helpWindow.RefreshHotkey(model.Settings.Hotkey); helpWindow.Activate(); }
    }
    /// <summary>
    /// IO and access errors while persisting are swallowed, so a failed write leaves the change in
    /// memory only.
    /// </summary>
    private void Save() { try { model.Apply(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    private void ToggleEnabled() { model.Settings.Enabled = !model.Settings.Enabled; Save(); Apply(); }
    private void Apply() {
        CorrectionSound.Player.Configure(model.Settings.SoundName, model.Settings.SoundVolume);
        if (input != null) { input.SetEnabled(model.Settings.Enabled); input.SetSound(model.Settings.Sound); }
        if (settingsWindow != null) settingsWindow.RefreshValues();
        if (helpWindow != null) helpWindow.RefreshHotkey(model.Settings.Hotkey);
        UpdateTray();
    }
    private void UpdateTray() {
        Settings s = model.Settings;
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon. A missing pair takes priority over the enabled or disabled state.
        Icon old = icon; icon = IconFactory.Make(!model.Pair.Available ? IconState.MissingPair : s.Enabled ? IconState.Enabled : IconState.Disabled);
        tray.Icon = icon; if (old != null) old.Dispose();
        tray.Text = "MixSwitch — " + L10n.T(!model.Pair.Available ? "Нет языковой пары" : (s.Enabled ? "Включено" : "Выключено"));
        enabledItem.Checked = s.Enabled; soundItem.Checked = s.Sound;
    }
    /// <summary>
    /// Timers are disposed first so that no tick runs against windows or the hook while they are
    /// being torn down.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            stateTimer.Dispose(); clickTimer.Dispose();
            tray.Visible = false;
            if (settingsWindow != null) settingsWindow.Dispose();
            if (helpWindow != null) helpWindow.Dispose();
            if (input != null) input.Dispose();
            tray.Dispose(); menu.Dispose();
            if (icon != null) icon.Dispose();
            CorrectionSound.Player.Dispose();
        }
        base.Dispose(disposing);
    }
}
internal sealed class KeyEvent {
    public byte Key; public ushort Scan; public bool Down, Shift, Caps, Ctrl, Alt, Win, Extended, Injected;
    public nuint Extra; public long Window, Focus;
    /// <summary>
    /// The stroke carries only the key, Shift and Caps; Ctrl, Alt and Win are not part of it.
    /// </summary>
    public Stroke Stroke { get { return new Stroke(Key, Shift, Caps); } }
}
internal static class InputPolicy {
    public static readonly nuint Tag = unchecked((nuint)5571893028466065441ul);
    public const int Interval = 5;
    /// <summary>
    /// Events whose extra-info value equals Tag are always skipped. Other injected events are
    /// skipped unless acceptInjected is set.
    /// </summary>
    public static bool Ignore(KeyEvent e, bool acceptInjected) { return e.Extra == Tag || (e.Injected && !acceptInjected); }
    /// <summary>
    /// Correction is allowed only in a known field that is not a password field, is not in a
    /// higher-integrity process, and uses ru or en.
    /// </summary>
    public static bool Allowed(bool known, bool password, bool higherIntegrity, string language) { return known && !password && !higherIntegrity && (language == "ru" || language == "en"); }
}
/// <summary>
/// A suffix containing CR, LF or Tab cannot be revised; the empty suffix given by Current can.
/// </summary>
internal sealed class Word { public Stroke[] Keys; public string Language, Suffix; public long Window, Focus; public bool CanRevise { get { return Suffix.IndexOfAny(new[] { '\r', '\n', '\t' }) < 0; } } }
internal sealed class WordTracker {
    private readonly List<Stroke> keys = new List<Stroke>();
    private readonly Engine engine;
    private bool protectedToken;
    private long window, focus;
    private string language;
    public Word Last;
    public int Count { get { return keys.Count; } }
    public WordTracker(Engine engine) { this.engine = engine; }
    public void Reset() { keys.Clear(); Last = null; protectedToken = false; }
    public static bool Modifier(byte key) { return key == (byte)VK.SHIFT || key == (byte)VK.CONTROL || key == (byte)VK.MENU || key == (byte)VK.CAPITAL || (key >= (byte)VK.LSHIFT && key <= (byte)VK.RMENU) || key == (byte)VK.LWIN || key == (byte)VK.RWIN; }
    /// <summary>
    /// Virtual-key codes 33–40 (PageUp through the arrows), 46 Delete, 27 Escape and 45 Insert move
    /// the caret or cancel, so the current word is dropped.
    /// </summary>
    public static bool Navigation(byte key) { return (key >= 33 && key <= 40) || key == 46 || key == 27 || key == 45; }
    public Word Current() { return keys.Count == 0 ? Last : new Word { Keys = keys.ToArray(), Language = language, Window = window, Focus = focus, Suffix = "" }; }
    /// <summary>
    /// A change of window, focus or language starts a fresh word. Key-ups, modifiers and Pause are
    /// ignored without a reset, while Ctrl, Alt or Win chords and navigation keys discard the word.
    /// </summary>
    public Word Feed(KeyEvent e, long newWindow, long newFocus, string newLanguage) {
        if (newWindow != window || newFocus != focus || newLanguage != language) Reset();
        window = newWindow; focus = newFocus; language = newLanguage;
        if (!e.Down) return null;
        if (e.Ctrl || e.Alt || e.Win || Navigation(e.Key)) { Reset(); return null; }
        if (Modifier(e.Key) || e.Key == (byte)VK.PAUSE) return null;
        // Backspace removes the last stroke and clears Last, because the emitted word no longer
        // matches the text. On an empty buffer it also clears the protected flag.
        if (e.Key == (byte)VK.BACK) { Last = null; if (keys.Count == 0) Reset(); else keys.RemoveAt(keys.Count - 1); return null; }
        char c = engine.LayoutFor(language).Read(e.Stroke);
        bool boundary = e.Key == 32 || e.Key == 13 || e.Key == 9;
        bool tokenChar = char.IsDigit(c) || c == '@' || c == '_' || c == ':' || c == '/' || c == '\\';
        // A digit, @, _, :, / or \ marks the run as protected, so it is never emitted as a word.
        if (tokenChar) protectedToken = true;
        if (c == 0) { Reset(); return null; }
        // Once a run is protected, the engine's boundary characters no longer end it; only Space,
        // Enter or Tab do. This keeps a run such as a/b.c as a single protected run. Past 128
        // strokes the buffer is cleared and protected, so an overlong run is never emitted.
        if (!boundary && (!engine.IsBoundary(e.Stroke) || protectedToken)) {
            Last = null; if (keys.Count >= 128) { keys.Clear(); protectedToken = true; } if (!protectedToken) keys.Add(e.Stroke); return null;
        }
        Word emitted = null;
        // For example, six strokes followed by Space emit a word with six keys and the suffix " ".
        // Enter and Tab give "\r" and "\t" instead, and such words are not kept as Last.
        if (keys.Count > 0 && !protectedToken) emitted = new Word { Keys = keys.ToArray(), Language = language, Window = window, Focus = focus, Suffix = e.Key == 13 ? "\r" : (e.Key == 9 ? "\t" : c.ToString()) };
        keys.Clear(); protectedToken = false; Last = emitted != null && emitted.CanRevise ? emitted : null;
        return emitted;
    }
}
internal sealed class CorrectionPlan {
    public int Backspaces; public string Text, Suffix, Language;
    /// <summary>
    /// Any language other than ru maps to the en layout id.
    /// </summary>
    public int LanguageId { get { return Language == "ru" ? Native.RU_LAYOUT : Native.EN_LAYOUT; } }
    /// <summary>
    /// When the delimiter is already on screen it is erased too: six keys plus " " gives 7
    /// backspaces. With a line-break or tab suffix no plan is made.
    /// </summary>
    public static CorrectionPlan Create(Word word, string text, string language, bool delimiterPresent) {
        if (delimiterPresent && !word.CanRevise) return null;
        return new CorrectionPlan { Backspaces = word.Keys.Length + (delimiterPresent ? word.Suffix.Length : 0), Text = text, Suffix = word.Suffix, Language = language };
    }
}
internal sealed class UndoState {
    public Word Original; public string Replacement;
    /// <summary>
    /// Undo erases the replacement and its suffix, then retypes the original strokes read through
    /// the original layout. A 6-character replacement followed by " " gives 7 backspaces.
    /// </summary>
    public CorrectionPlan Plan(Engine engine) {
        if (!Original.CanRevise) return null;
        return new CorrectionPlan { Backspaces = Replacement.Length + Original.Suffix.Length, Text = engine.LayoutFor(Original.Language).Read(Original.Keys), Suffix = Original.Suffix, Language = Original.Language };
    }
}
/// <summary>
/// Keys that arrive while a correction is being sent are queued in pending. Busy stays set until
/// TryTake finds the queue empty.
/// </summary>
internal sealed class InputGate {
    private readonly Queue<KeyEvent> pending = new Queue<KeyEvent>();
    public bool Busy { get; private set; }
    public void Begin() { Busy = true; }
    public void Add(KeyEvent e) { pending.Enqueue(e); }
    public void Abort() { pending.Clear(); Busy = false; }
    /// <summary>
    /// If keys are already queued, one is taken immediately. Otherwise wait runs outside the lock,
    /// and the queue is checked again under the lock.
    /// </summary>
    public bool TryTakeAfterDelivery(object sync, Action wait, out KeyEvent e) {
        lock (sync) { if (pending.Count > 0) return TryTake(out e); }
        wait();
        lock (sync) return TryTake(out e);
    }
    public bool TryTake(out KeyEvent e) { if (pending.Count > 0) { e = pending.Dequeue(); return true; } Busy = false; e = null; return false; }
}
internal static class TextConversion {
    public static string SourceLanguage(string text) {
        // The first letter decides the language: the Cyrillic block 0x0400–0x04FF gives ru, any
        // other letter gives en, and text with no letters gives en.
        foreach (char c in text) if (char.IsLetter(c)) return c >= 0x0400 && c <= 0x04ff ? "ru" : "en";
        return "en";
    }
    /// <summary>
    /// Whitespace is copied as is. Each non-whitespace run is encoded as keys in its detected
    /// layout and read back in the other one, and characters that cannot be encoded are kept
    /// unchanged.
    /// </summary>
    public static string Convert(Engine engine, string text) {
        var result = new System.Text.StringBuilder(text.Length); int i = 0;
        while (i < text.Length) {
            if (char.IsWhiteSpace(text[i])) { result.Append(text[i++]); continue; }
            int start = i; while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            Layout source = engine.LayoutFor(SourceLanguage(text.Substring(start, i - start))), other = source == engine.Ru ? engine.En : engine.Ru;
            while (start < i) { char c = text[start++]; Stroke[] keys; result.Append(source.TryEncode(c.ToString(), out keys) ? other.Read(keys) : c); }
        }
        return result.ToString();
    }
}
}
