using System.Buffers.Binary;

namespace JalmeTia.ViewModels.Feedback;

/// <summary>
/// The cues as WAV bytes, generated rather than shipped as files: 22 kHz, 16-bit mono PCM,
/// a few kilobytes a piece.
/// </summary>
public static class ToneWave
{
	public const int SampleRate = 22050;

	/// <summary>The notes of a cue as frequency and duration; a frequency of 0 is a pause.</summary>
	public static IReadOnlyList<(double Hz, int Ms)> Notes(SoundCue cue) => cue switch
	{
		SoundCue.LinePosted => [(1320, 45)],
		SoundCue.Error => [(220, 140), (0, 60), (220, 140)],
		SoundCue.SaleComplete => [(660, 90), (880, 90), (1320, 160)],
		SoundCue.CardApproved => [(880, 90), (1320, 140)],
		_ => [(440, 160), (294, 260)]
	};

	public static byte[] Create(SoundCue cue)
	{
		List<short> samples = [];
		foreach ((double hz, int ms) in Notes(cue))
		{
			// Integer maths truncates. A 45 ms note gives 22050 * 45 / 1000 = 992 samples.
			int count = SampleRate * ms / 1000;
			// A ramp of at most 110 samples, about 5 ms, or a quarter of a short note. For 992
			// samples the ramp is 110.
			int edge = Math.Min(count / 4, 110);
			for (int i = 0; i < count; i++)
			{
				// faded in and out, or a click at every boundary
				double level = Math.Min(1, (double)Math.Min(i, count - 1 - i) / Math.Max(1, edge));
				// 0.35 of full scale leaves headroom, and a pause writes silence of the same
				// length.
				double v = hz <= 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / SampleRate) * level * 0.35;
				samples.Add((short)(v * short.MaxValue));
			}
		}
		using MemoryStream stream = new();
		using BinaryWriter w = new(stream);
		int dataLength = samples.Count * 2;
		w.Write("RIFF"u8);
		// The RIFF size excludes the 8-byte RIFF header: 4 for "WAVE", 24 for the fmt chunk and 8
		// for the data header come to 36, plus the sample bytes.
		w.Write(36 + dataLength);
		w.Write("WAVE"u8);
		w.Write("fmt "u8);
		// The fmt chunk body is 16 bytes, the size for plain PCM.
		w.Write(16);
		w.Write((short)1);          // PCM
		w.Write((short)1);          // mono
		w.Write(SampleRate);
		w.Write(SampleRate * 2);    // byte rate
		w.Write((short)2);          // block align
		w.Write((short)16);         // bits a sample
		w.Write("data"u8);
		w.Write(dataLength);
		foreach (short s in samples)
			w.Write(s);
		w.Flush();
		return stream.ToArray();
	}
}
