/*
 * Loads one language's word dictionary and character-trigram table from a gzip-compressed embedded
 * resource, and scores how plausible a string is in that language. After the "MSP2" tag and three
 * counts comes a front-coded word list in blocks of 16, with each entry holding a shared-prefix
 * length, a suffix length, suffix bytes and a varint frequency, followed by the trigram counts.
 * The constructor validates this layout, Find binary-searches block heads and then scans one
 * block, and Score mixes trigram likelihood with dictionary presence and frequency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace MixSwitch {
    internal sealed class LanguagePack {
        public readonly string Language;
        private readonly byte[] words;
        private readonly int[] blocks;
        private readonly int count;
        private readonly int total;
        public int Count { get { return count; } }
        private readonly Dictionary<string, int> grams =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly double gramTotal;
        public static string Normalize(string text) {
            return text.ToLowerInvariant().Replace('ё', 'е');
        }
        /// <summary>
        /// Base-128 little-endian: each byte contributes its low 7 bits and a set high bit means
        /// another byte follows, e.g. 0xAC 0x02 gives 44 + 2·128 = 300.
        /// </summary>
        private static int Varint(byte[] data, ref int at) {
            int value = 0, shift = 0;
            byte item;
            do {
                // Shifts beyond 31 bits in a 32-bit accumulator would silently
                // drop high bits; corrupt resources must fail the load instead.
                if (shift > 28) throw new InvalidDataException("Invalid frequency");
                item = data[at++];
                value |= (item & 127) << shift;
                shift += 7;
            } while ((item & 128) != 0);
            return value;
        }
        public LanguagePack(string language) {
            Language = language;
            using (Stream source = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("MixSwitch." + language + ".pack")) {
                if (source == null) throw new InvalidDataException("Missing language package: " + language);
                using (var gzip = new GZipStream(source, CompressionMode.Decompress))
                using (var reader = new BinaryReader(gzip, Encoding.UTF8)) {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MSP2")
                        throw new InvalidDataException("Unsupported language package version");
                    count = reader.ReadInt32();
                    total = reader.ReadInt32();
                    int size = reader.ReadInt32();
                    // Total is the divisor for per-million frequencies; zero
                    // or negative dimensions identify corrupt package data.
                    if (count <= 0 || total <= 0 || size <= 0)
                        throw new InvalidDataException("Invalid package dimensions");
                    words = reader.ReadBytes(size);
                    if (words.Length != size) throw new EndOfStreamException();
                    blocks = new int[(count + 15) / 16];
                    int offset = 0, previous = 0;
                    for (int index = 0; index < count; index++) {
                        if (index % 16 == 0) { blocks[index / 16] = offset; previous = 0; }
                        int prefix = words[offset++], suffix = words[offset++];
                        // At a block start previous is 0, so the first word of each block must
                        // have prefix 0 and store its whole text, which Find relies on. A prefix
                        // may never exceed the previous word's length, and 255 bytes is the most
                        // the 256-byte buffer in Find can hold.
                        if (prefix > previous ||
                            prefix + suffix > 255) throw new InvalidDataException("Invalid dictionary prefix");
                        offset += suffix;
                        Varint(words, ref offset);
                        previous = prefix + suffix;
                    }
                    // The entries must fill the declared size exactly.
                    if (offset != size) throw new InvalidDataException("Invalid dictionary size");
                    int gramCount = reader.ReadInt32();
                    for (int index = 0; index < gramCount; index++) {
                        int length = reader.ReadByte();
                        string text = Encoding.UTF8.GetString(reader.ReadBytes(length));
                        int value = reader.ReadInt32();
                        grams.Add(text, value);
                        gramTotal += value;
                    }
                    if (reader.BaseStream.ReadByte() != -1)
                        throw new InvalidDataException("Unexpected package contents");
                }
            }
        }
        /// <summary>
        /// Orders UTF-8 bytes lexicographically, with a shorter prefix sorting first; the search
        /// assumes the packed words are sorted in this same order.
        /// </summary>
        private static int Compare(byte[] key, byte[] word, int length) {
            for (int index = 0; index < Math.Min(key.Length, length); index++)
                if (key[index] != word[index]) return key[index] - word[index];
            return key.Length - length;
        }
        private int Find(string text) {
            byte[] key = Encoding.UTF8.GetBytes(Normalize(text));
            byte[] current = new byte[256];
            int low = 0, high = blocks.Length - 1, result = -1;
            while (low <= high) {
                // Each head word has prefix 0, so its suffix is the full word. The search keeps
                // result as the last block whose head sorts at or before the key, and returns at
                // once on an exact head match.
                int block = (low + high) / 2, offset = blocks[block];
                int suffix = words[offset + 1];
                Buffer.BlockCopy(words, offset + 2, current, 0, suffix);
                int compare = Compare(key, current, suffix);
                if (compare == 0) {
                    offset += 2 + suffix;
                    return Varint(words, ref offset);
                }
                if (compare < 0) high = block - 1;
                else { result = block; low = block + 1; }
            }
            if (result < 0) return -1;
            int pos = blocks[result];
            // A key before the first head has already returned -1. Each word is rebuilt by writing
            // its suffix after the kept prefix in current, and the scan stops once a word sorts
            // past the key; with 40 words and a key between the heads of blocks 1 and 2, only
            // entries 16..31 are scanned.
            for (int index = result * 16; index < Math.Min(count, (result + 1) * 16); index++) {
                int prefix = words[pos++], suffix = words[pos++], length = prefix + suffix;
                Buffer.BlockCopy(words, pos, current, prefix, suffix); pos += suffix;
                int value = Varint(words, ref pos), compare = Compare(key, current, length);
                if (compare == 0) return value;
                if (compare < 0) break;
            }
            return -1;
        }
        public bool Contains(string text) { return Find(text) >= 0; }
        /// <summary>
        /// Parts per million of total, and 0 for an unknown word: a value of 5 with total 2,000,000
        /// gives 2.5.
        /// </summary>
        public double Frequency(string text) { return Math.Max(0, Find(text)) * 1000000.0 / total; }
        public double Score(string text) {
            string value = "^" + Normalize(text) + "$";
            if (value.Length < 3) return -20;
            double score = 0;
            for (int index = 0; index < value.Length - 2; index++) {
                int found;
                grams.TryGetValue(value.Substring(index, 3), out found);
                // Add-0.1 smoothing keeps unseen trigrams finite. The sum is averaged per trigram,
                // so "да" becomes "^да$" and averages 2 terms, then a known word adds 30 and the
                // frequency adds log(1 + per-million).
                score += Math.Log((found + 0.1) / (gramTotal + grams.Count * 0.1));
            }
            return score / (value.Length - 2) + (Contains(text) ? 30 : 0) + Math.Log(1 + Frequency(text));
        }
    }
}
