/*
 * Plays a looping soundtrack while the local player is in the chamber and fades it out after they
 * leave. Tick drives everything: on first use it builds the AudioSource and loads the clip from an
 * embedded 16-bit PCM WAV, it restarts the track from the start whenever the entering flag is
 * clear, and it mutes the music manager's sources while the track plays. Stop tears down the
 * source and restores those mutes. Leave only clears the flag, so the next chamber tick restarts
 * the track. Destroy also frees the clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace HelResurrection;
public static class ChamberMusic
	{
		private static AudioSource source;
		private static AudioClip clip;
		private static float gain;
		private static bool entering;
		/// <summary>
		/// Maps each muted music-manager source to the mute state it had before the first mute, so
		/// Stop can restore it.
		/// </summary>
		private static readonly Dictionary<AudioSource, bool> muted = new Dictionary<AudioSource, bool>();
		public const float FadeSeconds = 3;
		public static bool Active => source && source.isPlaying;
		public static float Volume => source ? source.volume : 0;
		public static float Duration => clip ? clip.length : 0;
		public static bool Fading => !Client.InChamber && Active;
		public static void Tick()
		{
			if (!Game.instance) { Stop(); return; }
			if (!Client.InChamber)
			{
				entering = false;
				if (!source) return;
				// Gain falls by 1/FadeSeconds per unscaled second, so from 1 the track is silent
				// and stopped after 3 seconds, whatever the time scale. Volume is gain times the
				// master music volume, e.g. 0.5 × 0.8 = 0.4.
				gain = Mathf.MoveTowards(gain, 0, Time.unscaledDeltaTime / FadeSeconds);
				source.volume = gain * Mathf.Clamp01(MusicMan.m_masterMusicVolume);
				if (gain <= 0) Stop();
				return;
			}
			if (!source)
			{
				if (!clip) clip = LoadWav("HelResurrection.Theme.wav", "The Threshold of Hel");
				source = new GameObject("Hel chamber soundtrack").AddComponent<AudioSource>();
				source.clip = clip;
				source.loop = true;
				source.spatialBlend = 0;
				source.playOnAwake = false;
				source.volume = 0;
			}
			if (!entering)
			{
				source.Stop();
				source.timeSamples = 0;
				gain = 1;
				source.Play();
				entering = true;
			}
			source.volume = gain * Mathf.Clamp01(MusicMan.m_masterMusicVolume);
			// Hold the vanilla music manager's sources muted while the chamber track plays.
			if (MusicMan.instance)
				foreach (var audio in MusicMan.instance.GetComponentsInChildren<AudioSource>(true))
				{
					// Record the original state only the first time a source is seen; otherwise
					// later ticks would save the forced true as the original.
					if (!muted.ContainsKey(audio)) muted.Add(audio, audio.mute);
					audio.mute = true;
				}
		}
		public static void Leave() => entering = false;
		public static void Stop()
		{
			if (source) { source.Stop(); UnityEngine.Object.Destroy(source.gameObject); }
			source = null; gain = 0; entering = false;
			// Restore every source muted above to its previous state.
			foreach (var audio in muted)
				if (audio.Key) audio.Key.mute = audio.Value;
			muted.Clear();
		}
		public static void Destroy() { Stop(); if (clip) UnityEngine.Object.Destroy(clip); clip = null; }
		internal static AudioClip LoadWav(string resource, string title)
		{
			using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource);
			using var reader = new BinaryReader(stream);
			if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Invalid Hel soundtrack RIFF header");
			reader.ReadUInt32();
			if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid Hel soundtrack WAV header");
			int rate = 0, channels = 0, dataLength = 0;
			long dataStart = 0;
			while (stream.Position + 8 <= stream.Length)
			{
				string id = new string(reader.ReadChars(4));
				uint size = reader.ReadUInt32();
				// Chunks are padded to an even length, so a 5-byte chunk advances 6 bytes.
				long next = stream.Position + size + size % 2;
				if (next > stream.Length) throw new InvalidDataException("Truncated Hel soundtrack");
				if (id == "fmt ")
				{
					if (size < 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Hel soundtrack requires PCM WAV");
					channels = reader.ReadUInt16();
					rate = reader.ReadInt32();
					reader.ReadInt32();
					reader.ReadUInt16();
					if (reader.ReadUInt16() != 16) throw new InvalidDataException("Hel soundtrack requires 16-bit PCM");
				}
				if (id == "data") { dataStart = stream.Position; dataLength = checked((int)size); }
				stream.Position = next;
			}
			// Only mono or stereo is accepted, with whole 2-byte-per-channel frames. For example,
			// 88200 stereo bytes give 44100 samples and 22050 frames. A missing fmt or data chunk
			// leaves zeros here and throws.
			if (channels < 1 || channels > 2 || rate <= 0 || dataLength == 0 || dataLength % (channels * 2) != 0) throw new InvalidDataException("Invalid Hel soundtrack audio format");
			stream.Position = dataStart;
			var samples = new float[dataLength / 2];
			for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
			var result = AudioClip.Create(title, samples.Length / channels, channels, rate, false);
			typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(result, new object[] { samples, 0 });
			return result;
		}
	}
