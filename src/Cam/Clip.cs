using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RangeRat.Cam;

public static class Clip
{
	/// <summary>
	/// Eight bytes that a reader checks first.
	/// </summary>
	public static readonly byte[] Magic = Encoding.ASCII.GetBytes("RRCLIP1\n");

	/// Meta header, then every frame prefixed with its length.
	public static byte[] Write(string id, int camera, string name, Mode mode,
		List<Frame> frames, long impactTicks, long? startTicks = null)
	{
		// The frame closest to the marked instant.
		int impact = 0;
		// The comparison is strict, so on a tie the earlier frame wins. An empty list leaves
		// impact at 0.
		for (int i = 0; i < frames.Count; i++)
			if (Math.Abs(frames[i].Ticks - impactTicks) < Math.Abs(frames[impact].Ticks - impactTicks)) impact = i;

		// The rate the camera was actually delivering, derived from the frame times
		// themselves.
		double fps = frames.Count > 1
			? (frames.Count - 1) * (double)Stopwatch.Frequency / (frames[^1].Ticks - frames[0].Ticks)
			: mode.Fps;

		using var meta = new MemoryStream();
		// The JSON writer must be disposed, which flushes it, before meta.Length is read below.
		using (var json = new Utf8JsonWriter(meta))
		{
			json.WriteStartObject();
			json.WriteString("id", id);
			json.WriteNumber("camera", camera);
			json.WriteString("name", name);
			json.WriteNumber("width", mode.Width);
			json.WriteNumber("height", mode.Height);
			json.WriteNumber("fps", Math.Round(fps, 2));
			json.WriteNumber("impact", impact);
			if (startTicks is { } start)
				json.WriteNumber("swingStart", Math.Round((start - impactTicks) * 1000.0 / Stopwatch.Frequency, 1));
			json.WriteStartArray("times");
			foreach (var f in frames)
				json.WriteNumberValue(Math.Round((f.Ticks - impactTicks) * 1000.0 / Stopwatch.Frequency, 2));
			json.WriteEndArray();
			json.WriteEndObject();
		}

		using var output = new MemoryStream();
		using var writer = new BinaryWriter(output);
		writer.Write(Magic);
		// BinaryWriter writes int32 values little-endian. There is no frame count, so frames run
		// to the end of the file.
		writer.Write((int)meta.Length);
		writer.Write(meta.ToArray());
		foreach (var f in frames)
		{
			writer.Write(f.Jpeg.Length);
			writer.Write(f.Jpeg);
		}
		writer.Flush();
		return output.ToArray();
	}

	/// The arrival time of the frame with the most picture change, which is the
	/// frame most likely to contain the impact. Averaging over three frames keeps a
	/// fan or an eyelid from being mistaken for it. Null when nothing changed, so
	/// the caller falls back to the detection time.
	public static long? MostMotion(List<Frame> frames)
	{
		if (frames.Count < 3) return null;
		// Small greyscale frames, so motion between frames is one number each.
		byte[] previous = null;
		var scores = new List<(long Time, double Motion)>();
		foreach (var frame in frames)
		{
			var sample = Thumbnail(frame.Jpeg, 64, 40);
			if (sample == null) continue;
			if (previous != null)
			{
				double motion = 0;
				for (int i = 0; i < sample.Length; i++) motion += Math.Abs(sample[i] - previous[i]);
				scores.Add((frame.Ticks, motion));
			}
			previous = sample;
		}
		if (scores.Count < 3) return null;

		// Score each spell of motion by its own value plus its neighbours', so a
		// single noisy frame cannot win against a steady swing.
		double best = 0;
		long? when = null;
		for (int i = 0; i < scores.Count; i++)
		{
			// The ends of the list lack one neighbour, so at most 0.75 of their motion counts.
			double around = scores[i].Motion * 0.5 + (i > 0 ? scores[i - 1].Motion * 0.25 : 0) + (i + 1 < scores.Count ? scores[i + 1].Motion * 0.25 : 0);
			if (around > best)
			{
				best = around;
				when = scores[i].Time;
			}
		}
		// Required to stand clear of the camera's usual noise, or there was none.
		double typical = scores.Select(s => s.Motion).OrderBy(s => s).ElementAt(scores.Count / 2);
		// On a 64 × 40 thumbnail, the 512 floor is about 0.2 grey levels of change per pixel.
		return best > Math.Max(typical * 3, 512) ? when : null;
	}

	private static byte[] Thumbnail(byte[] jpeg, int w, int h)
	{
		try
		{
			using var stream = new MemoryStream(jpeg);
			using var image = System.Drawing.Image.FromStream(stream, false, false);
			using var small = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			using (var g = System.Drawing.Graphics.FromImage(small))
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
				g.DrawImage(image, 0, 0, w, h);
			}
			var data = small.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			try
			{
				var pixels = new byte[data.Stride];
				var grey = new byte[w * h];
				for (int y = 0; y < h; y++)
				{
					// Copied row by row because rows may carry padding beyond w × 3 bytes.
					System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, 0, data.Stride);
					// Pixels are stored blue, green, red, and green is weighted twice. For
					// example, (10 + 2 × 20 + 30) >> 2 = 20.
					for (int x = 0; x < w; x++) grey[y * w + x] = (byte)((pixels[x * 3] + pixels[x * 3 + 1] * 2 + pixels[x * 3 + 2]) >> 2);
				}
				return grey;
			}
			finally { small.UnlockBits(data); }
		}
		catch { return null; }
	}

}
