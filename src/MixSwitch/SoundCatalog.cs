/*
 * Synthesizes short notification tones as mono 16-bit 44.1 kHz WAV byte arrays and plays them.
 * SoundCatalog lists the selectable sounds and renders one into a normalized PCM buffer with a
 * RIFF header. PreparedSound wraps such a buffer in a preloaded SoundPlayer. SoundPlayback keeps
 * one prepared sound under a lock and rebuilds it only when the normalized id or volume changes,
 * so Configure must run before Play makes any sound.
 */
using System;
using System.IO;
using System.Media;
using System.Text;

namespace MixSwitch {
	internal static class SoundCatalog {
		public const int SampleRate = 44100;
		public const int DefaultVolume = 70;
		public const string DefaultName = "click";

		/// <summary>
		/// BuildWave picks the waveform by array position and Dump numbers files by it, so
		/// reordering entries changes both; the third value is the duration in milliseconds.
		/// </summary>
		public static readonly SoundDefinition[] All = new SoundDefinition[] {
			new SoundDefinition("click", "Щелчок", 70),
			new SoundDefinition("tick", "Тик", 55),
			new SoundDefinition("drop", "Капля", 100),
			new SoundDefinition("bubble", "Пузырёк", 110),
			new SoundDefinition("wood", "Деревянный стук", 80),
			new SoundDefinition("bell", "Колокольчик", 140),
			new SoundDefinition("rise", "Два тона вверх", 120),
			new SoundDefinition("fall", "Два тона вниз", 120),
			new SoundDefinition("blip", "Мягкий блип", 95),
			new SoundDefinition("chord", "Короткий аккорд", 125)
		};

		/// <summary>
		/// Unknown or null ids fall back to the default, matched case-sensitively.
		/// </summary>
		public static string NormalizeName(string id) {
			foreach (SoundDefinition sound in All) if (sound.Id == id) return id;
			return DefaultName;
		}

		/// <summary>
		/// Out-of-range values reset rather than clamp: 150 becomes 70, not 100, while 0 is kept.
		/// </summary>
		public static int NormalizeVolume(int value) { return value < 0 || value > 100 ? DefaultVolume : value; }
		private static double Sine(double cycles) { return Math.Sin(2 * Math.PI * cycles); }

		public static byte[] BuildWave(string id, int volume) {
			id = NormalizeName(id); volume = NormalizeVolume(volume);
			int definition = Array.FindIndex(All, delegate(SoundDefinition sound) { return sound.Id == id; });
			// For the 70 ms click: 44100 * 70 / 1000 = 3087 samples.
			int n = SampleRate * All[definition].Milliseconds / 1000;
			double[] raw = new double[n];
			double peak = 0; uint noiseState = 1298757715u;
			for (int i = 0; i < n; i++) {
				double time = i / (double)SampleRate, t = i / (double)(n - 1), value;
				// A linear congruential generator with a fixed seed makes the noise, and so every
				// rendered buffer, identical on each call.
				noiseState = unchecked(noiseState * 1664525u + 1013904223u);
				// The top 24 bits scaled by half of 2^24 - 1 give roughly -1 to 1.
				double noise = ((noiseState >> 8) / 8388607.5) - 1.0;
				switch (definition) {
					case 0: value = 0.65 * Sine(1700 * time) + 0.25 * Sine(2900 * time) + 0.3 * noise; break;
					case 1: value = Sine(3200 * time) + 0.3 * Sine(4800 * time); break;
					// The quadratic phase sweeps the pitch: frequency is 1500 - 8600 * time Hz,
					// about 640 Hz at the 100 ms end.
					case 2: value = Sine(1500 * time - 4300 * time * time) + 0.2 * Sine(3000 * time - 8600 * time * time); break;
					case 3: value = Sine(550 * time + 3500 * time * time) * (0.75 + 0.25 * Sine(45 * time)); break;
					case 4: value = Sine(780 * time) + 0.55 * Sine(1267 * time) + 0.22 * noise; break;
					case 5: value = Sine(2100 * time) + 0.5 * Sine(3370 * time) + 0.25 * Sine(4910 * time); break;
					case 6: case 7: {
						double cycleTime = time % 0.06;
						// Two 60 ms segments: rise plays 1000 then 1600 Hz, fall the reverse, each
						// shaped by a squared-sine window.
						bool upper = (time >= 0.06) == (definition == 6);
						value = Sine((upper ? 1600 : 1000) * cycleTime) * Math.Pow(Math.Sin(Math.PI * cycleTime / 0.06), 2); break;
					}
					case 8: value = Sine(700 * time) + 0.15 * Sine(1400 * time); break;
					default: value = Sine(1040 * time) + 0.7 * Sine(1310 * time) + 0.6 * Sine(1560 * time); break;
				}
				// Raised-cosine fades over the first 3 ms and last 12 ms keep the edges from
				// clicking.
				double attack = 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, time / 0.003));
				double release = 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, (n - 1 - i) / (double)SampleRate / 0.012));
				// Bell and the last four sounds decay with the gentler 0.8 rate; the rest use 2.5.
				double decay = Math.Exp(-t * (definition == 5 || definition >= 6 ? 0.8 : 2.5));
				raw[i] = value * attack * release * decay;
				peak = Math.Max(peak, Math.Abs(raw[i]));
			}
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true)) {
				// Standard 44-byte PCM header; the RIFF size is 36 plus the data bytes.
				writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + n * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(SampleRate);
				writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
				writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(n * 2);
				// Dividing by the peak puts the loudest sample at 70% of full scale times the
				// volume percentage, e.g. 22937 at volume 100.
				foreach (double sample in raw) writer.Write((short)Math.Round(sample / peak * 0.7 * short.MaxValue * volume / 100.0));
				return stream.ToArray();
			}
		}

		public static void Dump(string directory) {
			Directory.CreateDirectory(directory);
			// Files are named like 01-click.wav and rendered at the default volume.
			for (int i = 0; i < All.Length; i++) File.WriteAllBytes(Path.Combine(directory, (i + 1).ToString("00") + "-" + All[i].Id + ".wav"), BuildWave(All[i].Id, DefaultVolume));
		}
	}

	internal interface IPreparedSound : IDisposable {
		void Play();
	}

	internal sealed class PreparedSound : IPreparedSound, IDisposable {
		private readonly MemoryStream stream; private readonly SoundPlayer player;
		public PreparedSound(byte[] wave) {
			stream = new MemoryStream(wave, false); player = new SoundPlayer(stream);
			// Loading up front means Play does not parse the data; on failure both objects are
			// released before rethrowing.
			try { player.Load(); } catch { player.Dispose(); stream.Dispose(); throw; }
		}
		public void Play() { player.Play(); }
		public void Dispose() { try { player.Stop(); } finally { player.Dispose(); stream.Dispose(); } }
	}

	internal sealed class SoundPlayback : IDisposable {
		private readonly Func<byte[], IPreparedSound> prepare;
		private readonly object sync = new object();
		private IPreparedSound current; private string name; private int volume; private bool disposed;
		public SoundPlayback(Func<byte[], IPreparedSound> prepare) { this.prepare = prepare; }
		public void Configure(string id, int level) {
			id = SoundCatalog.NormalizeName(id); level = SoundCatalog.NormalizeVolume(level);
			lock (sync) if (disposed || (name == id && volume == level && current != null)) return;
			// Synthesis runs outside the lock so Play is not blocked, and disposal is rechecked
			// afterwards because Dispose may run in between.
			IPreparedSound replacement = prepare(SoundCatalog.BuildWave(id, level));
			lock (sync) {
				if (disposed) { replacement.Dispose(); return; }
				IPreparedSound old = current; current = replacement; name = id; volume = level;
				if (old != null) old.Dispose();
			}
		}
		public void Play() {
			lock (sync) {
				if (disposed || current == null || volume == 0) return;
				// Playback errors are ignored so a sound failure does not reach the caller.
				try { current.Play(); } catch { }
			}
		}
		public void Dispose() {
			lock (sync) {
				if (disposed) return; disposed = true;
				if (current != null) current.Dispose();
				current = null;
			}
		}
	}
	internal static class CorrectionSound {
		internal static readonly SoundPlayback Player = new SoundPlayback(delegate(byte[] wave) { return new PreparedSound(wave); });
	}
}
