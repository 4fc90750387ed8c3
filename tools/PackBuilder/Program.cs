/*
 * Builds one pack per language. Forms turns a hunspell dictionary into a set of normalized word
 * forms, the fortune texts are tokenized to count how often each form occurs, and trigrams are
 * counted over each form padded with ^ and $. The forms are sorted by UTF-8 bytes and written
 * front-coded with varint counts. The header, word block and trigram table then go out in one gzip
 * stream. Main takes the output directory as its first argument, builds ru from the Russian
 * fortunes and en from the top-level folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MixSwitch {
    // Builds the language packs that LanguagePack reads: hunspell word forms expanded by unmunch,
    // book counts from the fortune texts, and trigram counts over the word forms.
    internal static class PackBuilder {
        /// <summary>
        /// Both paths end in a slash because file paths are built by concatenation. Build also cuts
        /// Fortunes.Length off each file path to compare with Held.
        /// </summary>
        private const string Hunspell = "/usr/share/hunspell/", Fortunes = "/usr/share/games/fortunes/";
        // The self-test corpus (tests/make-corpus.sh) is made from these texts, so they are not counted.
        private static readonly string[] Held = { "literature", "science", "wisdom", "ru/knowledge", "ru/polit", "ru/book" };

        private static int Main(string[] args) {
            // Registering the provider makes code page 1251 available on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Directory.CreateDirectory(args[0]);
            Build("ru", "ru_RU", Encoding.GetEncoding(1251), Fortunes + "ru/", Path.Combine(args[0], "ru.pack"));
            Build("en", "en_US", Encoding.Latin1, Fortunes, Path.Combine(args[0], "en.pack"));
            return 0;
        }

        /// <summary>
        /// Lowercases and folds ё into е. Both dictionary forms and text tokens pass through here,
        /// so they meet on the same key.
        /// </summary>
        private static string Normalize(string text) { return text.ToLowerInvariant().Replace('ё', 'е'); }

        // unmunch matches affix conditions byte by byte, eight bytes at most, so it is given the
        // dictionary in a single-byte encoding.
        private static HashSet<string> Forms(string name, Encoding encoding) {
            // Each call gets a unique folder, deleted with its contents in finally, even when
            // unmunch fails.
            string temp = Path.Combine(Path.GetTempPath(), "packbuilder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try {
                foreach (string extension in new[] { ".dic", ".aff" })
                    File.WriteAllText(Path.Combine(temp, name + extension), File.ReadAllText(Hunspell + name + extension, Encoding.UTF8), encoding);
                // stdout is decoded with the same single-byte encoding, so the forms come back as
                // proper letters.
                var start = new ProcessStartInfo("unmunch") { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = encoding, UseShellExecute = false };
                start.ArgumentList.Add(Path.Combine(temp, name + ".dic")); start.ArgumentList.Add(Path.Combine(temp, name + ".aff"));
                var forms = new HashSet<string>(StringComparer.Ordinal);
                using (Process process = Process.Start(start)) {
                    // stderr is read asynchronously and discarded, so a full error pipe cannot
                    // stall unmunch while stdout is being read.
                    process.ErrorDataReceived += delegate { }; process.BeginErrorReadLine();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null) {
                        string word = Normalize(line.Trim());
                        // A form is kept only if it holds just letters and apostrophes, starts
                        // with a letter and is under 256 UTF-8 bytes, because the pack stores a
                        // suffix length in one byte. For example, don't is kept and 'tis is not.
                        if (word.Length > 0 && word.All(c => char.IsLetter(c) || c == '\'') && char.IsLetter(word[0]) && Encoding.UTF8.GetByteCount(word) < 256) forms.Add(word);
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("unmunch failed for " + name);
                }
                return forms;
            } finally { Directory.Delete(temp, true); }
        }

        private static void Build(string language, string name, Encoding encoding, string texts, string output) {
            HashSet<string> forms = Forms(name, encoding);
            // Every form starts at zero, so a form never seen in the texts is still written with
            // count 0.
            var counts = forms.ToDictionary(w => w, w => 0, StringComparer.Ordinal);
            int total = 0;
            // Matches letters with inner apostrophes only, so don't is one token and a trailing
            // apostrophe is dropped.
            Regex token = new Regex(@"\p{L}+(?:'\p{L}+)*");
            foreach (string file in Directory.GetFiles(texts).OrderBy(f => f, StringComparer.Ordinal)) {
                // For Russian files, relative looks like "ru/polit" and matches Held entries that
                // way. .dat and .u8 files are skipped.
                string relative = file.Substring(Fortunes.Length);
                if (Path.GetExtension(file) == ".dat" || Path.GetExtension(file) == ".u8" || Held.Contains(relative)) continue;
                // Attribution lines ("-- name") are names, not running text.
                foreach (string line in File.ReadLines(file, Encoding.UTF8).Where(l => !l.TrimStart().StartsWith("--")))
                    foreach (Match match in token.Matches(line)) {
                        // total counts every token, known or not, so it measures the whole text.
                        total++; string word = Normalize(match.Value);
                        if (counts.ContainsKey(word)) counts[word]++;
                    }
            }
            var grams = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string word in forms) {
                string value = "^" + word + "$";
                // For example, cat becomes ^cat$ and gives ^ca, cat and at$. Each form adds one to
                // each of its trigrams, repeats included.
                for (int i = 0; i < value.Length - 2; i++) { string gram = value.Substring(i, 3); int count; grams.TryGetValue(gram, out count); grams[gram] = count + 1; }
            }
            byte[][] sorted = forms.Select(w => Encoding.UTF8.GetBytes(w)).ToArray();
            // Sorting by raw unsigned bytes matches the byte comparison that front coding relies
            // on.
            Array.Sort(sorted, Compare);
            var words = new MemoryStream();
            byte[] previous = new byte[0];
            for (int index = 0; index < sorted.Length; index++) {
                byte[] word = sorted[index];
                int prefix = 0;
                // Every 16th word, starting with the first, is stored whole with prefix 0, which
                // gives restart points in the block.
                if (index % 16 != 0) while (prefix < Math.Min(previous.Length, word.Length) && previous[prefix] == word[prefix]) prefix++;
                // Each entry is prefix length, suffix length, suffix bytes, then the count. For
                // example, after apple, apply is stored as 4, 1, y.
                words.WriteByte((byte)prefix); words.WriteByte((byte)(word.Length - prefix)); words.Write(word, prefix, word.Length - prefix);
                // The count is written as a little-endian base-128 varint: 300 becomes 0xAC then
                // 0x02.
                for (uint value = (uint)counts[Encoding.UTF8.GetString(word)]; ; value >>= 7) {
                    if (value < 128) { words.WriteByte((byte)value); break; }
                    words.WriteByte((byte)(value & 127 | 128));
                }
                previous = word;
            }
            using (var file = File.Create(output))
            using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
            using (var writer = new BinaryWriter(gzip, Encoding.UTF8)) {
                // The header holds the MSP2 magic, then the word count, token total and word block
                // length, each as a little-endian Int32 from BinaryWriter.
                writer.Write(Encoding.ASCII.GetBytes("MSP2"));
                writer.Write(sorted.Length); writer.Write(total); writer.Write((int)words.Length);
                // GetBuffer can be longer than the data, so only words.Length bytes are written.
                writer.Write(words.GetBuffer(), 0, (int)words.Length);
                writer.Write(grams.Count);
                foreach (KeyValuePair<string, int> gram in grams.OrderBy(g => g.Key, StringComparer.Ordinal)) {
                    byte[] text = Encoding.UTF8.GetBytes(gram.Key);
                    // Each trigram is a one-byte length, its UTF-8 bytes and an Int32 count.
                    // Write(byte[]) adds no length prefix of its own.
                    writer.Write((byte)text.Length); writer.Write(text); writer.Write(gram.Value);
                }
            }
            Console.WriteLine(language + ": " + sorted.Length + " words, " + total + " tokens, " + grams.Count + " trigrams, " + new FileInfo(output).Length + " bytes");
        }

        private static int Compare(byte[] a, byte[] b) {
            // Compares byte by byte, and when one array is a prefix of the other, the shorter one
            // sorts first.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) return a[i] - b[i];
            return a.Length - b.Length;
        }
    }
}
