/*
 * Tests the sound catalog, the settings file and the playback wrapper, reporting each result
 * through a check callback that takes a name, a pass flag and a note. Run checks the catalog ids.
 * For every sound it then builds WAV bytes at volumes 100, 50 and 0, parses the header and
 * samples, and compares them, before checking the help text. It then runs the settings tests in a
 * throwaway directory and the playback tests against the fake Clip. The language setting is global
 * state, so it is saved first and restored before the later groups run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;

namespace MixSwitch {
	internal static class SoundTests {
		/// <summary>
		/// Skips the 44-byte header and reads 16-bit values in the machine's byte order; integer
		/// division drops an odd trailing byte. For example, 52 bytes give (52 - 44) / 2 = 4
		/// samples.
		/// </summary>
		private static short[] Samples(byte[] wave) {
			short[] result = new short[(wave.Length - 44) / 2];
			for (int i = 0; i < result.Length; i++) result[i] = BitConverter.ToInt16(wave, 44 + i * 2);
			return result;
		}

		/// <summary>
		/// Widens to int before Math.Abs, because the absolute value of short.MinValue does not fit
		/// in a short. An empty array makes Max throw.
		/// </summary>
		private static int Peak(short[] samples) { return samples.Max(delegate(short value) { return Math.Abs((int)value); }); }
		/// <summary>
		/// Reads the canonical 44-byte header field by field: a fmt chunk of size 16, format 1
		/// (PCM), one channel, a byte rate of SampleRate * 2, block align 2 and 16 bits. The sizes
		/// must be consistent, with the RIFF size equal to the length minus 8 and the data size
		/// equal to the length minus 44. Because &amp;&amp; short-circuits, reading stops at the
		/// first mismatch.
		/// </summary>
		private static bool Header(byte[] wave) {
			using (BinaryReader reader = new BinaryReader(new MemoryStream(wave), Encoding.ASCII)) {
				return Encoding.ASCII.GetString(reader.ReadBytes(4)) == "RIFF" && reader.ReadInt32() == wave.Length - 8 && Encoding.ASCII.GetString(reader.ReadBytes(8)) == "WAVEfmt "
					&& reader.ReadInt32() == 16 && reader.ReadInt16() == 1 && reader.ReadInt16() == 1 && reader.ReadInt32() == SoundCatalog.SampleRate
					&& reader.ReadInt32() == SoundCatalog.SampleRate * 2 && reader.ReadInt16() == 2 && reader.ReadInt16() == 16
					&& Encoding.ASCII.GetString(reader.ReadBytes(4)) == "data" && reader.ReadInt32() == wave.Length - 44;
			}
		}

		public static void Run(Action<string, bool, string> check) {
			// Requires exactly ten distinct ids, "click" as the first, and lowercase ASCII letters
			// only.
			check("ten stable unique sound ids", SoundCatalog.All.Length == 10 && SoundCatalog.All.Select(delegate(SoundDefinition sound) { return sound.Id; }).Distinct().Count() == 10
				&& SoundCatalog.All[0].Id == "click" && SoundCatalog.All.All(delegate(SoundDefinition sound) { return Regex.IsMatch(sound.Id, "^[a-z]+$"); }), "");
			List<byte[]> waves = new List<byte[]>();
			// The finally below restores the language even if a check or a synthesis call throws.
			string old = L10n.Lang;
			try {
				foreach (SoundDefinition sound in SoundCatalog.All) {
					// Translates the same title under both languages. The two names must differ,
					// and the title must be a key in the English table.
					L10n.Lang = "ru"; string ru = L10n.T(sound.Title); L10n.Lang = "en"; string en = L10n.T(sound.Title);
					check("bilingual name " + sound.Id, !String.IsNullOrWhiteSpace(ru) && !String.IsNullOrWhiteSpace(en) && L10n.En.ContainsKey(sound.Title) && ru != en, "");
					byte[] wave = SoundCatalog.BuildWave(sound.Id, 100);
					waves.Add(wave);
					short[] samples = Samples(wave), half = Samples(SoundCatalog.BuildWave(sound.Id, 50));
					double milliseconds = samples.Length * 1000.0 / SoundCatalog.SampleRate;
					check("PCM header " + sound.Id, Header(wave), "");
					check("duration 40..150ms " + sound.Id, milliseconds >= 40 && milliseconds <= 150 && Math.Abs(milliseconds - sound.Milliseconds) < 0.03, "");
					// The peak must sit within 1 of 0.7 * 32767 = 22936.9, so only 22936 or 22937
					// pass. No sample may reach either extreme of the short range.
					check("peak normalization and no clipping " + sound.Id, Math.Abs(Peak(samples) - 0.7 * short.MaxValue) <= 1 && samples.All(delegate(short value) { return value > short.MinValue && value < short.MaxValue; }), "");
					// Both end samples must be exactly zero. The first 44 samples must stay below
					// 30% of the peak and the last 44 below 3%, so the tail is held to a stricter
					// limit than the start.
					check("smooth edges " + sound.Id, samples[0] == 0 && samples[samples.Length - 1] == 0
						&& Peak(samples.Take(44).ToArray()) < Peak(samples) * 0.30 && Peak(samples.Skip(samples.Length - 44).ToArray()) < Peak(samples) * 0.03, "");
					check("zero volume " + sound.Id, Samples(SoundCatalog.BuildWave(sound.Id, 0)).All(delegate(short value) { return value == 0; }), "");
					// Each doubled half-volume sample must be within 1 of the full-volume sample.
					// Indexing half[i] assumes both builds have the same length.
					check("half volume scales every sample " + sound.Id, Math.Abs(Peak(half) * 2 - Peak(samples)) <= 2
						&& samples.Select(delegate(short value, int i) { return Math.Abs(half[i] * 2 - value) <= 1; }).All(delegate(bool value) { return value; }), "");
					// Two builds of the same sound and volume must be byte-identical.
					check("deterministic synthesis " + sound.Id, wave.SequenceEqual(SoundCatalog.BuildWave(sound.Id, 100)), "");
				}
				// Compares every unordered pair, which is 45 comparisons for ten sounds.
				for (int i = 0; i < waves.Count; i++)
					for (int j = i + 1; j < waves.Count; j++) check("distinct wave " + SoundCatalog.All[i].Id + "/" + SoundCatalog.All[j].Id, !waves[i].SequenceEqual(waves[j]), "");
				foreach (string language in L10n.Languages) {
					// Single throws unless exactly one topic has the id "settings".
					string body = HelpContent.Topics(language, "Pause").Single(delegate(HelpTopic topic) { return topic.Id == "settings"; }).Body;
					check("sound help " + language, body.Contains("70") && body.Contains("100") && body.Contains(language == "ru" ? "Прослушать" : "Preview"), "");
				}
			} finally { L10n.Lang = old; }
			SettingsTests(check); PlaybackTests(check);
		}

		/// <summary>
		/// A GUID-named temp directory keeps runs apart, and the finally deletes it recursively.
		/// </summary>
		private static void SettingsTests(Action<string, bool, string> check) {
			string temp = Path.Combine(Path.GetTempPath(), "MixSwitch-sound-tests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
			try {
				string path = Path.Combine(temp, "settings.ini"); Settings loaded = Settings.LoadFrom(path);
				check("missing file defaults", loaded.SoundName == "click" && loaded.SoundVolume == 70, "");
				// This file has no SoundName or SoundVolume keys; the sound defaults must apply
				// while the other keys are still read.
				File.WriteAllText(path, "Enabled=0\nSound=0\nHotkey=ScrollLock\nMinWordLength=4\nFirstRunDone=1\n");
				Settings legacy = Settings.LoadFrom(path);
				check("legacy file preserved", legacy.SoundName == "click" && legacy.SoundVolume == 70 && !legacy.Sound && !legacy.Enabled
					&& legacy.Hotkey == "ScrollLock" && legacy.MinWordLength == 4 && legacy.FirstRunDone, "");
				// Covers an empty value, text, below 0, above 100, beyond the int range and a
				// decimal, each paired with an unknown sound name.
				string[] invalid = new string[] { "", "bad", "-1", "101", "2147483648", "50.5" };
				for (int i = 0; i < invalid.Length; i++) {
					File.WriteAllText(path, "SoundName=unknown\nSoundVolume=" + invalid[i] + "\n"); Settings fallback = Settings.LoadFrom(path);
					check("invalid keys fall back " + invalid[i], fallback.SoundName == "click" && fallback.SoundVolume == 70, "");
				}
				// Ten sounds times four volumes gives 40 roundtrips, including the 0 and 100
				// bounds.
				foreach (SoundDefinition sound in SoundCatalog.All) foreach (int volume in new int[] { 0, 50, 70, 100 }) {
					new Settings { SoundName = sound.Id, SoundVolume = volume }.SaveTo(path); Settings saved = Settings.LoadFrom(path);
					check("sound settings roundtrip " + sound.Id + " " + volume, saved.SoundName == sound.Id && saved.SoundVolume == volume, "");
				}
				new Settings { SoundName = "wrong", SoundVolume = -1 }.SaveTo(path);
				check("invalid in-memory settings saved as defaults", File.ReadAllText(path).Contains("SoundName=click") && File.ReadAllText(path).Contains("SoundVolume=70"), "");
				// The later invalid duplicates must reset both keys to the defaults rather than
				// keep the earlier bell/50 values.
				File.WriteAllText(path, "SoundName=bell\nSoundVolume=50\nSoundName=wrong\nSoundVolume=wrong\n"); Settings duplicate = Settings.LoadFrom(path);
				check("invalid duplicate resets defaults", duplicate.SoundName == "click" && duplicate.SoundVolume == 70, "");
				// Each file is named after its two-digit 1-based position, e.g. "01-click.wav",
				// and must equal the build at volume 70. The *.wav filter excludes settings.ini.
				SoundCatalog.Dump(temp);
				check("dump ten files at 70 percent", Directory.GetFiles(temp, "*.wav").Length == 10 && SoundCatalog.All.Select(delegate(SoundDefinition sound, int i) {
					return File.ReadAllBytes(Path.Combine(temp, (i + 1).ToString("00") + "-" + sound.Id + ".wav")).SequenceEqual(SoundCatalog.BuildWave(sound.Id, 70));
				}).All(delegate(bool value) { return value; }), "no playback");
			} finally { Directory.Delete(temp, true); }
		}
		/// <summary>
		/// The factory records every clip it creates, so the checks can count creations, plays and
		/// disposals.
		/// </summary>
		private static void PlaybackTests(Action<string, bool, string> check) {
			List<Clip> clips = new List<Clip>();
			using (SoundPlayback playback = new SoundPlayback(delegate(byte[] wave) {
				Clip clip = new Clip(); clips.Add(clip); return clip;
			})) {
				playback.Play(); check("no lazy synthesis on Play", clips.Count == 0, "fake device");
				// Configuring the same sound and volume again must not create a second clip.
				playback.Configure("click", 70); playback.Play(); playback.Play(); playback.Configure("click", 70);
				check("prepared clip reused", clips.Count == 1 && clips[0].Plays == 2, "fake device");
				playback.Configure("bell", 50); playback.Play();
				check("replacement retires old stream", clips[0].Disposed && !clips[1].Disposed && clips[1].Plays == 1 && !clips[0].PlayedAfterDispose, "fake device");
				// Index 2 only exists if Configure creates a clip at zero volume, yet Play must
				// never call it.
				playback.Configure("bell", 0); playback.Play(); check("zero volume never calls device", clips[1].Disposed && clips[2].Plays == 0, "fake device");
				// Configure creates clips[3]; the throw flag is set before Play, which must absorb
				// the exception.
				playback.Configure("drop", 100); clips[3].ThrowOnPlay = true; playback.Play();
				check("device failure cannot interrupt correction", clips[3].Plays == 1, "fake device exception handled");
				// After Dispose, neither Play nor Configure may create a clip. The using block
				// then disposes a second time, which must be tolerated.
				playback.Dispose(); playback.Play(); playback.Configure("tick", 50);
				check("dispose safe and final", clips.All(delegate(Clip clip) { return clip.Disposed && !clip.PlayedAfterDispose; }) && clips.Count == 4, "fake device");
			}
			// The first clip's play signals playing, then blocks until release or throws after 3
			// seconds. Configure runs on a second thread meanwhile; waited records that the first
			// clip was not yet disposed while its Play was blocked. The factory returns first on
			// the first load and second after that.
			using (ManualResetEvent playing = new ManualResetEvent(false)) {
			Clip first = new Clip(), second = new Clip(); int loads = 0; Exception failure = null;
			using (ManualResetEvent entered = new ManualResetEvent(false), release = new ManualResetEvent(false)) {
				ThreadStart enter = delegate { playing.Set(); if (!release.WaitOne(3000)) throw new InvalidOperationException(); };
				using (SoundPlayback playback = new SoundPlayback(delegate(byte[] wave) { return ++loads == 1 ? first : second; })) {
					playback.Configure("click", 70); first.OnPlay = delegate { enter(); };
					Thread playThread = new Thread(playback.Play), changeThread = new Thread(delegate() {
						// entered is set before Configure is called, so it shows only that the
						// thread started.
						entered.Set(); try { playback.Configure("bell", 70); } catch (Exception exception) { failure = exception; }
					});
					playThread.Start(); bool started = playing.WaitOne(3000); changeThread.Start(); bool changed = entered.WaitOne(3000);
					bool waited = !first.Disposed; release.Set(); bool finished = playThread.Join(3000) && changeThread.Join(3000);
					check("change during playback safely retires clip", started && changed && waited && finished && failure == null
						&& first.Disposed && !first.PlayedAfterDispose && !second.Disposed, "fake device and two threads");
				}
			}
			}
		}
		/// <summary>
		/// Plays is counted and OnPlay runs before the throw, so a failing play still registers;
		/// PlayedAfterDispose stays set once any play follows disposal.
		/// </summary>
		private sealed class Clip : IPreparedSound {
			public bool Disposed, PlayedAfterDispose, ThrowOnPlay; public int Plays; public Action OnPlay;
			public void Play() { PlayedAfterDispose |= Disposed; Plays++; if (OnPlay != null) OnPlay(); if (ThrowOnPlay) throw new InvalidOperationException(); }
			public void Dispose() { Disposed = true; }
		}
	}
}
