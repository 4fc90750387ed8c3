using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MixSwitch {
    internal readonly struct Stroke {
        public readonly byte Key;
        public readonly bool Shift, Caps;
        public Stroke(byte key, bool shift, bool caps) { Key = key; Shift = shift; Caps = caps; }
    }

    // One installed layout's characters for every key in the Shift and Caps Lock states.
    internal sealed class Layout {
        public readonly string Language;
        private readonly char[] table = new char[1024];
        private readonly Dictionary<char, Stroke> strokes = new Dictionary<char, Stroke>();
        public Layout(string language, IntPtr handle) {
            Language = language;
            byte[] state = new byte[256];
            StringBuilder text = new StringBuilder(8);
            for (int index = 0; index < table.Length; index++) {
                state[(int)VK.SHIFT] = (byte)((index & 1) != 0 ? 0x80 : 0);
                state[(int)VK.CAPITAL] = (byte)((index & 2) != 0 ? 1 : 0);
                text.Length = 0;
                // Flags 4: the keyboard state is not changed.
                if (Native.ToUnicodeEx((uint)(index >> 2), 0, state, text, 8, 4, handle) != 1 || text.Length == 0) continue;
                char c = text[0];
                if (c >= ' ' || c == '\r' || c == '\t') table[index] = c;
            }
            // Plain keys before shifted ones; the numeric keypad only where nothing else types the character.
            foreach (int index in Enumerable.Range(0, table.Length).Where(i => (i & 2) == 0).OrderBy(i => i >> 2 >= 0x60 && i >> 2 <= 0x6F).ThenBy(i => i & 1))
                if (table[index] != 0 && !strokes.ContainsKey(table[index])) strokes[table[index]] = new Stroke((byte)(index >> 2), (index & 1) != 0, false);
        }
        public char Read(Stroke stroke) { return table[stroke.Key * 4 + (stroke.Shift ? 1 : 0) + (stroke.Caps ? 2 : 0)]; }
        public string Read(Stroke[] keys) {
            StringBuilder text = new StringBuilder(keys.Length);
            foreach (Stroke stroke in keys) { char c = Read(stroke); if (c != 0) text.Append(c); }
            return text.ToString();
        }
        public bool TryEncode(string text, out Stroke[] keys) {
            keys = new Stroke[text.Length];
            for (int index = 0; index < text.Length; index++)
                if (!strokes.TryGetValue(text[index], out keys[index])) { keys = null; return false; }
            return true;
        }
    }

    internal sealed class Decision {
        public bool Correct;
        public string Text, Language, Reason;
        public double CurrentScore, OtherScore;
    }

    // Decides whether a word was typed in the wrong layout: the other layout's reading must be an exact
    // dictionary word, and must either beat an unknown typed word by the margin or, when the typed word is
    // a dictionary word too, be frequent where the typed word is rare or far less frequent.
    internal sealed class Engine {
        public const double Margin = 12, Rare = 1, Frequent = 50, Ratio = 100;
        public static readonly string[] Reasons = { "uppercase", "caps-lock", "digit", "protected-token", "own-word", "short",
            "current-word", "target-unknown", "target-rare", "margin", "frequency", "score" };
        public readonly Layout Ru, En;
        public readonly LanguagePack Russian, English;
        public Engine() {
            IntPtr[] layouts = new IntPtr[Native.GetKeyboardLayoutList(0, null)];
            Native.GetKeyboardLayoutList(layouts.Length, layouts);
            Ru = new Layout("ru", Installed(layouts, Native.RU_LAYOUT));
            En = new Layout("en", Installed(layouts, Native.EN_LAYOUT));
            Russian = new LanguagePack("ru");
            English = new LanguagePack("en");
        }
        private static IntPtr Installed(IntPtr[] layouts, int language) {
            foreach (IntPtr layout in layouts) if (((long)layout & 0xFFFF) == language) return layout;
            throw new InvalidOperationException("Keyboard layout " + language.ToString("X4") + " is not installed");
        }
        public Layout LayoutFor(string language) { return language == "ru" ? Ru : En; }
        private LanguagePack PackFor(string language) { return language == "ru" ? Russian : English; }
        public bool Known(string word, string language) { return PackFor(language).Contains(word); }
        public static bool IsLetters(string text) { return text.Length > 0 && text.All(char.IsLetter); }
        public bool IsBoundary(Stroke stroke) { return !char.IsLetter(Ru.Read(stroke)) && !char.IsLetter(En.Read(stroke)); }

        private static string TrimEnd(string text, string punctuation) {
            int end = text.Length;
            while (end > 0 && !char.IsLetter(text[end - 1]) && (punctuation == null || punctuation.IndexOf(text[end - 1]) >= 0)) end--;
            return text.Substring(0, end);
        }
        private static bool Own(HashSet<string> own, string word) {
            return own.Contains(word) || own.Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
        }

        public Decision Decide(Stroke[] keys, string language, int minLength, HashSet<string> own) {
            Layout current = LayoutFor(language), other = current == Ru ? En : Ru;
            LanguagePack typedPack = PackFor(current.Language), otherPack = PackFor(other.Language);
            string typed = current.Read(keys), target = other.Read(keys);
            // The typed word may end in punctuation; the other reading ends where its letters end.
            string word = TrimEnd(typed, ".,;'\"?!"), wanted = TrimEnd(target, null);
            Decision decision = new Decision { Text = typed, Language = language,
                CurrentScore = typedPack.Score(word.Length > 0 ? word : typed), OtherScore = otherPack.Score(wanted) };
            var letters = target.Where(char.IsLetter).ToArray();
            decision.Reason = keys.Any(k => k.Caps) ? "caps-lock"
                : typed.Any(char.IsDigit) ? "digit"
                : typed.IndexOfAny(new[] { '@', '_', ':', '/', '\\' }) >= 0 ? "protected-token"
                : letters.Length >= 2 && letters.All(char.IsUpper) ? "uppercase"
                : Own(own, typed) || Own(own, word) ? "own-word"
                : wanted.Length < minLength ? "short"
                : !wanted.All(c => char.IsLetter(c) || c == '\'') || !otherPack.Contains(wanted) ? "target-unknown"
                : null;
            if (decision.Reason == null) {
                double typedFrequency = typedPack.Frequency(word), otherFrequency = otherPack.Frequency(wanted);
                if (word.Length >= 2 && typedPack.Contains(word)) {
                    decision.Correct = otherFrequency >= Frequent && (typedFrequency <= Rare || otherFrequency >= Ratio * typedFrequency);
                    decision.Reason = decision.Correct ? "frequency" : "current-word";
                } else if (wanted.Length <= 2 && otherFrequency < Frequent) decision.Reason = "target-rare";
                else {
                    decision.Correct = decision.OtherScore - decision.CurrentScore >= Margin;
                    decision.Reason = decision.Correct ? "score" : "margin";
                }
            }
            if (decision.Correct) { decision.Text = target; decision.Language = other.Language; }
            return decision;
        }
    }
}
