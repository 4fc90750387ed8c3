/*
 * Stores user preferences as a key=value text file and runs a headless self-test of the
 * wrong-keyboard-layout corrector, which writes a PASS/FAIL log. Settings.SaveTo writes every key
 * that LoadFrom reads, and both pass sound and hotkey values through the same normalizers.
 * SelfTest.Run builds one Engine into static state, then runs unit checks, the other test suites,
 * a timing loop and corpus evaluation. Each of these reports through Check into a shared log and
 * shared counters. Corpus evaluation turns each real word into key strokes and replays them in the
 * opposite layout. It then counts how often Engine.Decide restores the exact word and how often it
 * wrongly alters text that was typed correctly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MixSwitch {
    /// <summary>
    /// Holds options with their defaults; a missing file or a missing key leaves the default in
    /// place.
    /// </summary>
    sealed class Settings {
        /// <summary>
        /// volatile, like Hotkey, so a value written on one thread is visible to reads on another
        /// without a lock.
        /// </summary>
        public volatile int MinWordLength = 2;
        public bool Enabled = true, FirstRunDone;
        public bool Sound = true;
        public string SoundName = SoundCatalog.DefaultName;
        public int SoundVolume = SoundCatalog.DefaultVolume;
        public volatile string Hotkey = "Pause";
        /// <summary>
        /// Resolves under the per-user roaming application data folder, so each Windows user has a
        /// separate file.
        /// </summary>
        static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MixSwitch", "settings.ini"); } }
        public static Settings Load() { return LoadFrom(FilePath); }
        public void Save() { SaveTo(FilePath); }
        internal static Settings LoadFrom(string path) {
            // A missing file is not an error: defaults are returned and nothing is created.
            Settings settings = new Settings(); if (!File.Exists(path)) return settings;
            // Each line splits at its first '=', so values may themselves contain '='; lines with
            // no '=' or nothing before it fail i > 0 and are ignored. Keys are case-sensitive and
            // a repeated key overwrites the earlier one. Enabled and Sound change only on exactly
            // "0" or "1".
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) { int i = line.IndexOf('='); if (i > 0) { string key = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim(); if (key == "Enabled" && (v == "0" || v == "1")) settings.Enabled = v == "1";
                if (key == "Sound" && (v == "0" || v == "1")) settings.Sound = v == "1";
                if (key == "SoundName") settings.SoundName = SoundCatalog.NormalizeName(v);
                // An unparsable volume falls back to the default rather than keeping a value from
                // an earlier line.
                if (key == "SoundVolume") settings.SoundVolume = Int32.TryParse(v, out int volume) ? SoundCatalog.NormalizeVolume(volume) : SoundCatalog.DefaultVolume;
                if (key == "Hotkey") settings.Hotkey = Hotkeys.Normalize(v);
                // Unlike Enabled, any value other than "1" clears the flag.
                if (key == "FirstRunDone") settings.FirstRunDone = v == "1"; }
                // Values that are not numbers or fall outside 2..6 are ignored, so
                // "MinWordLength=-1" followed by "MinWordLength=oops" leaves the default 2, as the
                // self-test checks.
                if (i > 0 && line.Substring(0, i).Trim() == "MinWordLength" && int.TryParse(line.Substring(i + 1).Trim(), out int length) && length >= 2 && length <= 6) settings.MinWordLength = length; }
            return settings;
        }
        /// <summary>
        /// GetFullPath lets a bare relative file name still yield a directory to create.
        /// </summary>
        internal void SaveTo(string path) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Rewrites the whole file in a fixed key order as UTF-8 without a byte order mark;
            // keys not listed here are dropped.
            File.WriteAllText(path, "Enabled=" + (Enabled ? "1" : "0") + Environment.NewLine + "Sound=" + (Sound ? "1" : "0") + Environment.NewLine +
                "SoundName=" + SoundCatalog.NormalizeName(SoundName) + Environment.NewLine + "SoundVolume=" + SoundCatalog.NormalizeVolume(SoundVolume) + Environment.NewLine +
                "MinWordLength=" + MinWordLength + Environment.NewLine + "Hotkey=" + Hotkeys.Normalize(Hotkey) + Environment.NewLine +
                "FirstRunDone=" + (FirstRunDone ? "1" : "0") + Environment.NewLine, new UTF8Encoding(false)); }
    }

    static class SelfTest {
        /// <summary>
        /// Shared by every check and reset only at the start of Run, so they describe the latest
        /// run alone.
        /// </summary>
        static int fails, checks; static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Passed wherever a test needs no own words, so results reflect only the engine's rules.
        /// </summary>
        static Engine engine; static readonly HashSet<string> emptyOwn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A non-empty detail is appended in brackets, putting measured values next to the verdict.
        /// </summary>
        static void Check(string name, bool ok, string detail) { checks++; if (!ok) fails++; log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + (detail.Length == 0 ? "" : "  [" + detail + "]")); }
        /// <summary>
        /// Three decimals in the invariant culture, so 0.5 logs as "0.500" under any regional
        /// settings.
        /// </summary>
        static string F(double value) { return value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Produces the strokes that type text on the given language's layout. Text that layout
        /// cannot type throws, and Run records the throw as a failed run.
        /// </summary>
        static Stroke[] Encode(string text, string language) {
            Stroke[] strokes;
            if (!engine.LayoutFor(language).TryEncode(text, out strokes)) throw new InvalidOperationException("Fixture cannot be represented in the installed layout");
            return strokes;
        }
        static Decision Decide(string text, string language) { return engine.Decide(Encode(text, language), language, 2, emptyOwn); }
        /// <summary>
        /// Passes only if the engine corrects, produces exactly the expected text with case and
        /// punctuation, and switches to the other language.
        /// </summary>
        static void Converts(string text, string language, string expected) { Decision d = Decide(text, language); Check("correction " + text, d.Correct && d.Text == expected && d.Language != language, d.Reason); }
        /// <summary>
        /// Keeping means no correction and the text returned unchanged.
        /// </summary>
        static void Keeps(string text, string language) { Decision d = Decide(text, language); Check("keep " + text, !d.Correct && d.Text == text, d.Reason); }

        public static int Run(string directory) { return Run(directory, false); }
        public static int Run(string directory, bool tuneOnly) {
            // The folder is created up front so the final log write has somewhere to go.
            log.Length = 0; checks = fails = 0; directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
            log.AppendLine("MixSwitch " + AppInfo.Version + " headless selftest; " + DateTime.UtcNow.ToString("o"));
            log.AppendLine("Margin=" + F(Engine.Margin) + "; rare<=" + F(Engine.Rare) + "; frequent>=" + F(Engine.Frequent) + "; ratio>=" + F(Engine.Ratio) + "; frequencies per million; exact target required.");
            log.AppendLine("Wrong-layout recall excludes only protected-by-rule cases; ambiguous dictionary words stay in the denominator.");
            log.AppendLine("Public-domain and original handwritten fixtures only. No real user input is read or recorded.");
            try {
                // Times construction only, which loads the dictionaries and layout tables.
                Stopwatch watch = Stopwatch.StartNew(); engine = new Engine(); watch.Stop();
                Check("packages and installed layouts", engine.Russian.Count > 100000 && engine.English.Count > 50000, "ru=" + engine.Russian.Count + "; en=" + engine.English.Count);
                Check("load <=500ms (includes layout tables)", watch.Elapsed.TotalMilliseconds <= 500, F(watch.Elapsed.TotalMilliseconds) + " ms");
                // Collecting twice, with finalizers run in between, releases load-time garbage
                // before memory is sampled.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                using (Process self = Process.GetCurrentProcess()) { self.Refresh(); long privateBytes = self.PrivateMemorySize64;
                    Check("private memory after load <=80MiB", privateBytes <= 80L * 1024L * 1024L, privateBytes + " bytes; managed=" + GC.GetTotalMemory(false)); }
                UnitTests();
                TypingTests.Run(engine, Check);
                PreferencesTests.Run(engine, Check);
                SoundTests.Run(Check);
                // The untimed first call absorbs one-off costs so they don't skew the mean of the
                // 10000 timed calls.
                Stroke[] sample = Encode("ghbdtn", "en"); engine.Decide(sample, "en", 2, emptyOwn); Stopwatch decisions = Stopwatch.StartNew();
                for (int i = 0; i < 10000; i++) engine.Decide(sample, "en", 2, emptyOwn);
                decisions.Stop(); Check("mean decision <=1ms", decisions.Elapsed.TotalMilliseconds / 10000 <= 1, F(decisions.Elapsed.TotalMilliseconds / 10000) + " ms; 10000 iterations");
                Evaluate(directory, "tune", false);
                if (!tuneOnly) Evaluate(directory, "check", true); else log.AppendLine("INFO  tune-only run: check directory was not opened.");
            } catch (Exception ex) { Check("selftest completed", false, ex.GetType().Name);
                // engine is assigned only after the constructor returns, so on a first run a null
                // engine means loading itself threw.
                if (ex is InvalidOperationException && engine == null) log.AppendLine("FAIL  Required installed Windows layouts ru (0419) and en (0409), or packages, are unavailable. No layout is installed or changed by this test."); }
            log.AppendLine("CHECKS=" + checks + "; FAILURES=" + fails); log.AppendLine(fails == 0 ? "RESULT: ALL PASSED" : "RESULT: FAILED");
            // Returns 0 only when no check failed; the file name depends on the mode, so a tune
            // run leaves selftest.log alone.
            File.WriteAllText(Path.Combine(directory, tuneOnly ? "tune.log" : "selftest.log"), log.ToString(), new UTF8Encoding(false)); return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// On the Russian layout, punctuation keys such as ".", "," and "[" type letters. That is
        /// why "rk.x" must become "ключ" while "it." stays.
        /// </summary>
        static void UnitTests() {
            Converts("ghbdtn", "en", "привет");
            Converts("руддщ", "ru", "hello");
            Converts("Ghbdtn", "en", "Привет");
            Converts("rk.x", "en", "ключ"); Converts("[kt,", "en", "хлеб"); Converts("to`", "en", "ещё"); Converts("еру", "ru", "the"); Converts("yt", "en", "не");
            Keeps("here", "en"); Keeps("руку", "ru"); Keeps("her", "en"); Keeps("рук", "ru"); Keeps("it.", "en"); Keeps("he,", "en"); Keeps("by;", "en"); Keeps("><", "en"); Keeps("ок", "ru"); Keeps("спс", "ru"); Keeps("норм", "ru"); Keeps("щас", "ru"); Keeps("ok", "en");
            Check("book frequencies present", engine.English.Frequency("the") > 1000 && engine.Russian.Frequency("не") > 1000, "");
            Check("rare and frequent forms distinguished", engine.English.Frequency("the") > engine.Russian.Frequency("еру") * 100, "");
            Check("protected cases excluded from recall", ProtectedReason("uppercase") && ProtectedReason("digit") && ProtectedReason("protected-token") && !ProtectedReason("current-word") && !ProtectedReason("target-unknown"), "");
            Keeps("file.txt", "en"); Keeps("user@example.com", "en"); Keeps("https://example.com", "en");
            Keeps("my_var", "en"); Keeps("abc123", "en"); Keeps("NASA", "en"); Keeps("GHBDTN", "en"); Keeps("g", "en");
            // The set compares ordinally, so matching typed "ghbdtn" against "GHBDTN" has to be
            // done by the engine.
            Stroke[] hello = Encode("ghbdtn", "en"); HashSet<string> own = new HashSet<string>(StringComparer.Ordinal) { "GHBDTN" };
            Check("own words case insensitive", !engine.Decide(hello, "en", 2, own).Correct, "");
            Check("configurable minimum length", !engine.Decide(hello, "en", 7, emptyOwn).Correct, "");
            // Same keys with both Stroke flags set; the English layout must still read lowercase
            // "ghbdtn", and the engine must leave it alone.
            Stroke[] caps = hello.Select(k => new Stroke(k.Key, true, true)).ToArray();
            Check("Caps Lock protects lowercase output", engine.En.Read(caps) == "ghbdtn" && !engine.Decide(caps, "en", 2, emptyOwn).Correct, "");
            Keeps("hello", "en"); Keeps("привет", "ru"); Keeps("hello.", "en"); Converts("руддщю", "ru", "hello."); Converts("ghbdtn!", "en", "привет!");
            Check("selection converts a sign by its main key, not the keypad", TextConversion.Convert(engine, "црфе,") == "what?", "");
            // These keys must end a word. The next loop's keys must not, because they type letters
            // on the Russian layout.
            foreach (string key in new[] { " ", "\r", "\t", "/", "-", "1", "!" }) Check("boundary U+" + ((int)key[0]).ToString("X4"), engine.IsBoundary(Encode(key, "en")[0]), "");
            foreach (string key in new[] { ".", ",", ";", "'", "[", "]", "`" }) Check("ambiguous key U+" + ((int)key[0]).ToString("X4"), !engine.IsBoundary(Encode(key, "en")[0]), "");
            Check("Russian noun forms", engine.Russian.Contains("дом") && engine.Russian.Contains("дома") && engine.Russian.Contains("домами"), "");
            Check("Russian verb forms", engine.Russian.Contains("читать") && engine.Russian.Contains("читаешь") && engine.Russian.Contains("читали"), "");
            Check("English affixes and cross product", engine.English.Contains("walked") && engine.English.Contains("walking") && engine.English.Contains("unhappily"), "");
            Check("yo/e normalized", engine.Russian.Contains("ёлка") && engine.Russian.Contains("елка"), "");
            foreach (string s in new[] { "хлеб", "ключ", "ёж", "Привет", "Hello", "hello.", "домами" }) { string lang = s.Any(c => (c >= 'а' && c <= 'я') || c == 'ё' || c == 'П') ? "ru" : "en"; Check("layout round trip " + s, engine.LayoutFor(lang).Read(Encode(s, lang)) == s, ""); }
            Decision diagnostic = Decide("ghbdtn", "en"); Check("diagnostics contain no words", !diagnostic.Reason.Contains("ghbdtn") && !diagnostic.Reason.Contains("привет") && !double.IsNaN(diagnostic.CurrentScore) && !double.IsNaN(diagnostic.OtherScore), "");
            Check("localization ru/en", L10n.ResolveCulture("ru") == "ru" && L10n.ResolveCulture("de") == "en" && L10n.Resolve("en") == "en", "");
            // A unique temp folder keeps the user's real settings file untouched; finally deletes
            // it even when a check throws.
            string temp = Path.Combine(Path.GetTempPath(), "MixSwitch-selftest-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            try { string path = Path.Combine(temp, "settings.ini"); Check("missing settings use default", Settings.LoadFrom(path).MinWordLength == 2, "");
                Settings written = new Settings { MinWordLength = 5 }; written.SaveTo(path); Check("settings round trip in temp", Settings.LoadFrom(path).MinWordLength == 5, "");
                File.WriteAllText(path, "MinWordLength=-1\nUnknown=7\nMinWordLength=oops\n"); Check("invalid settings use default", Settings.LoadFrom(path).MinWordLength == 2, "");
            } finally { Directory.Delete(temp, true); }
        }
        /// <summary>
        /// Splits on whitespace and strips only punctuation that never types a letter on the other
        /// layout. ".", ",", ";", "'", "[", "]" and "`" stay attached for WordPart to handle.
        /// Tokens with no letter are dropped.
        /// </summary>
        static IEnumerable<string> Tokens(string text) { foreach (Match match in Regex.Matches(text, @"\S+")) { string token = match.Value.Trim('!', '?', ':', '(', ')', '"', '{', '}', '<', '>', '—', '–', '«', '»', '“', '”'); if (token.Any(char.IsLetter)) yield return token; } }
        /// <summary>
        /// Strips the letter-bearing punctuation keys from both ends, e.g. "hello." becomes
        /// "hello", leaving the word whose wrong-layout typing is tested.
        /// </summary>
        static string WordPart(string token) { return token.Trim('.', ',', ';', '\'', '[', ']', '`'); }
        /// <summary>
        /// Reasons meaning a rule deliberately left the text alone; these are skipped rather than
        /// counted as misses. "current-word" and "target-unknown" are absent, so those cases stay
        /// in the recall denominator.
        /// </summary>
        static bool ProtectedReason(string reason) { return reason == "uppercase" || reason == "caps-lock" || reason == "digit" || reason == "protected-token" || reason == "own-word" || reason == "short"; }
        /// <summary>
        /// Counters for one file or a total. False counts corrections of correctly typed tokens,
        /// and Caught and Eligible cover words of 3+ letters. The length arrays use buckets 2, 3,
        /// 4-5 and 6+.
        /// </summary>
        sealed class Metrics {
            public long Words, False, Eligible, Caught, Ambiguous, Unsupported; public readonly long[] LengthTotal = new long[4], LengthCaught = new long[4];
            public readonly Dictionary<string, long> Skipped = new Dictionary<string, long>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> Misses = new Dictionary<string, int>(StringComparer.Ordinal); public readonly Dictionary<string, double> FalseExamples = new Dictionary<string, double>(StringComparer.Ordinal);
            /// <summary>
            /// Counts are summed. FalseExamples entries are overwritten instead, since each holds a
            /// score margin rather than a count.
            /// </summary>
            public void Add(Metrics source) { Words += source.Words; False += source.False; Eligible += source.Eligible; Caught += source.Caught; Ambiguous += source.Ambiguous; Unsupported += source.Unsupported;
                for (int i = 0; i < 4; i++) { LengthTotal[i] += source.LengthTotal[i]; LengthCaught[i] += source.LengthCaught[i]; }
                foreach (KeyValuePair<string, int> pair in source.Misses) { int value; Misses.TryGetValue(pair.Key, out value); Misses[pair.Key] = value + pair.Value; }
                foreach (KeyValuePair<string, double> pair in source.FalseExamples) FalseExamples[pair.Key] = pair.Value;
                foreach (KeyValuePair<string, long> pair in source.Skipped) { long value; Skipped.TryGetValue(pair.Key, out value); Skipped[pair.Key] = value + pair.Value; } }
        }
        static void Skip(Metrics metrics, string reason) { long value; metrics.Skipped.TryGetValue(reason, out value); metrics.Skipped[reason] = value + 1; }
        /// <summary>
        /// Each token is tested twice. Typed in its own layout, any correction is a false positive;
        /// retyped in the opposite layout, restoring the exact word is a catch.
        /// </summary>
        static Metrics Measure(string file, string fileLanguage) {
            Metrics metrics = new Metrics();
            foreach (string word in Tokens(File.ReadAllText(file, Encoding.UTF8))) {
                // Any character in the Cyrillic block marks the token Russian; everything else is
                // treated as English.
                metrics.Words++; string language = word.Any(c => c >= '\u0400' && c <= '\u04FF') ? "ru" : "en"; Layout layout = engine.LayoutFor(language); Stroke[] strokes;
                // Stores OtherScore minus CurrentScore so the most confident false corrections can
                // be listed first.
                if (layout.TryEncode(word, out strokes)) { Decision decision = engine.Decide(strokes, language, 2, emptyOwn); if (decision.Correct) { metrics.False++; metrics.FalseExamples[word + " -> " + decision.Text] = decision.OtherScore - decision.CurrentScore; } }
                else metrics.Unsupported++;
                // A token with both a digit and "@", "_" or "://" is skipped under "digit".
                string part = WordPart(word); if (word.Any(char.IsDigit) || word.IndexOfAny(new[] { '@', '_' }) >= 0 || word.Contains("://")) { Skip(metrics, word.Any(char.IsDigit) ? "digit" : "protected-token"); continue; }
                // Parts with non-letters inside are dropped without counting as a skip or a miss.
                // A length below 2 would land in bucket 3, but the next line skips it before the
                // bucket is used.
                if (!Engine.IsLetters(part)) continue; int length = part.Length, bucket = length == 2 ? 0 : length == 3 ? 1 : length <= 5 ? 2 : 3;
                if (length < 2) { Skip(metrics, "short"); continue; }
                bool caught = false;
                // Reading the true-layout strokes in the other layout gives what the user would
                // see. Russian "привет" reads as "ghbdtn" in English, and Decide runs with English
                // as the current language.
                if (layout.TryEncode(part, out strokes)) { string other = language == "ru" ? "en" : "ru", result = engine.LayoutFor(other).Read(strokes); Decision decision = engine.Decide(strokes, other, 2, emptyOwn);
                    if (ProtectedReason(decision.Reason)) { Skip(metrics, decision.Reason); continue; }
                    // Counts parts that are known words in both layouts; they still count toward
                    // recall.
                    if (engine.Known(part, language) && engine.Known(result, other)) metrics.Ambiguous++;
                    // A catch needs a correction, the original language and the exact word, so
                    // producing a different valid word is a miss.
                    caught = decision.Correct && decision.Language == language && decision.Text == part;
                    if (!caught) { string key = part + " <= " + result + " (" + decision.Reason + ")"; int count; metrics.Misses.TryGetValue(key, out count); metrics.Misses[key] = count + 1; }
                } else { string key = part + " (unrepresentable)"; int count; metrics.Misses.TryGetValue(key, out count); metrics.Misses[key] = count + 1; }
                // Only words of 3+ letters feed Eligible and Caught, so two-letter parts appear
                // only in the per-length lines.
                metrics.LengthTotal[bucket]++; if (length >= 3) metrics.Eligible++; if (caught) { metrics.LengthCaught[bucket]++; if (length >= 3) metrics.Caught++; }
            }
            return metrics;
        }
        static void Print(string label, Metrics metrics) {
            // A zero denominator prints 0 instead of dividing by zero.
            log.AppendLine("METRIC " + label + " words=" + metrics.Words + " false=" + metrics.False + " false/1000=" + F(metrics.Words == 0 ? 0 : 1000.0 * metrics.False / metrics.Words) + " caught3+=" + metrics.Caught + "/" + metrics.Eligible + " recall3+=" + F(metrics.Eligible == 0 ? 0 : 100.0 * metrics.Caught / metrics.Eligible) + "% ambiguous=" + metrics.Ambiguous + " unsupported=" + metrics.Unsupported);
            string[] labels = { "2", "3", "4-5", "6+" };
            log.AppendLine("SKIPPED " + label + " пропущено по правилу=" + metrics.Skipped.Values.Sum() + " " + string.Join("; ", metrics.Skipped.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value).ToArray()));
            for (int i = 0; i < 4; i++) log.AppendLine("LENGTH " + label + " " + labels[i] + "=" + metrics.LengthCaught[i] + "/" + metrics.LengthTotal[i] + " recall=" + F(metrics.LengthTotal[i] == 0 ? 0 : 100.0 * metrics.LengthCaught[i] / metrics.LengthTotal[i]) + "%");
        }
        static void Evaluate(string directory, string split, bool acceptance) {
            foreach (string fileLanguage in new[] { "ru", "en" }) {
                string cases = Path.Combine(directory, "corpus", split); Metrics total = new Metrics();
                // Ordinal sorting keeps the per-file lines in the same order on every machine. A
                // missing folder or fewer than three files fails a check, but evaluation
                // continues.
                string[] files = Directory.Exists(cases) ? Directory.GetFiles(cases, fileLanguage + "-*.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0]; Check(split + " " + fileLanguage + " corpus has three categories", files.Length >= 3, "files=" + files.Length);
                foreach (string file in files) { Metrics metrics = Measure(file, fileLanguage); total.Add(metrics); Print(split + "/" + Path.GetFileNameWithoutExtension(file), metrics); }
                Print(split + "/" + fileLanguage + "/TOTAL", total); Check(split + " " + fileLanguage + " minimum corpus size", total.Words >= (split == "tune" ? 15000 : 5000), "words=" + total.Words);
                // Integer products avoid rounding: with 5000 words at most 5 false corrections
                // pass, and 1900 caught of 2000 eligible just meets 95%.
                if (acceptance) { Check("check " + fileLanguage + " false <=1/1000", total.Words > 0 && total.False * 1000 <= total.Words, "false=" + total.False + "; words=" + total.Words); Check("check " + fileLanguage + " recall3+ >=95%", total.Eligible > 0 && total.Caught * 100 >= total.Eligible * 95, "caught=" + total.Caught + "; eligible=" + total.Eligible); }
                // Ties are broken by ordinal key so the listed examples stay stable between runs.
                log.AppendLine("FALSE EXAMPLES " + split + "/" + fileLanguage + " (up to 30, greatest score margin first)"); foreach (KeyValuePair<string, double> p in total.FalseExamples.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(30)) log.AppendLine("  " + p.Key + " margin=" + F(p.Value));
                log.AppendLine("MISSES " + split + "/" + fileLanguage + " (up to 30, most frequent first)"); foreach (KeyValuePair<string, int> p in total.Misses.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(30)) log.AppendLine("  " + p.Key + " count=" + p.Value);
            }
        }
    }
}
