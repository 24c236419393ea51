/*
 * Captures video from Media Foundation capture devices, or from a drawn test source, into an
 * in-memory ring of JPEG frames stamped with Stopwatch ticks. All lists the devices, Modes reads
 * one device's native formats, and Pick chooses the closest to a request. Start applies the chosen
 * mode by its index and launches a background thread that fills the ring until Dispose sets the
 * stop flag. Between and Latest read the ring under the same lock the capture thread writes with,
 * so readers get whole frames and a consistent count.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Vortice.MediaFoundation;

namespace RangeRat.Cam;

public sealed class Camera : IDisposable
{
	/// <summary>
	/// Public because Mode compares its subtype against it; the other identifiers are only used
	/// inside this class for media type attributes and subtypes.
	/// </summary>
	public static readonly Guid Mjpg = new("47504A4D-0000-0010-8000-00AA00389B71");
	private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
	private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
	private static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
	private static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
	private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
	private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
	private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
	private static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");

	/// <summary>
	/// Null for the test camera, which is why every device-facing method branches on _fake first.
	/// </summary>
	private readonly IMFActivate _activate;
	private readonly bool _fake;
	private readonly int _quality;
	/// <summary>
	/// Kept alongside the reader so Dispose can shut the source down explicitly.
	/// </summary>
	private IMFMediaSource _source;
	private IMFSourceReader _reader;

	/// <summary>
	/// Circular buffer: _next is the slot written next, and _count grows to the length and then
	/// stays there while the oldest frames are overwritten. All three are guarded by _gate.
	/// </summary>
	private Frame[] _ring = [];
	private int _next;
	private int _count;
	private Thread _thread;
	private volatile bool _stop;
	private readonly object _gate = new();
	private long _seen;
	/// <summary>
	/// Bytes per row of the RGB32 output, negative for a bottom-up buffer; unused for MJPEG.
	/// </summary>
	private int _stride;

	public string Name { get; }
	public string Label { get; set; }
	public string Link { get; }
	public Mode Mode { get; private set; }
	public double MeasuredFps { get; private set; }
	public string Error { get; private set; }
	/// <summary>
	/// Counts every frame stored since Start, including those the ring has since overwritten.
	/// </summary>
	public long FramesSeen => _seen;

	public static Camera Fake(int jpegQuality) => new(null, "Test camera", "fake", jpegQuality, true);

	private Camera(IMFActivate activate, string name, string link, int quality, bool fake = false)
	{
		_fake = fake;
		_activate = activate;
		Name = name;
		Label = name;
		Link = link;
		_quality = quality;
	}

	public static List<Camera> All(int jpegQuality)
	{
		var cameras = new List<Camera>();
		foreach (var activate in MediaFactory.MFEnumVideoDeviceSources())
		{
			// Either property may throw on a device, so failures become null; a missing link falls
			// back to the name.
			string name = SafeString(() => activate.FriendlyName) ?? "Camera";
			string link = SafeString(() => activate.SymbolicLink) ?? name;
			cameras.Add(new Camera(activate, name, link, jpegQuality));
		}
		return cameras;
	}

	private static string SafeString(Func<string> get)
	{
		try { return get(); } catch { return null; }
	}

	private IMFSourceReader Reader()
	{
		// Created lazily and shared by Modes and Start, so listing formats and capturing use one
		// reader and one activated source.
		if (_reader != null) return _reader;
		_source = _activate.ActivateObject<IMFMediaSource>();
		using var attributes = MediaFactory.MFCreateAttributes(2);
		// Goes in the attributes passed at creation, because the reader cannot be configured
		// afterwards. Start later asks it for RGB32 output for formats other than MJPEG.
		attributes.Set(EnableVideoProcessing, 1);
		_reader = MediaFactory.MFCreateSourceReaderFromMediaSource(_source, attributes);
		return _reader;
	}

	/// What the camera itself offers.
	public List<Mode> Modes()
	{
		if (_fake) return [new Mode(0, Mjpg, 960, 600, 120)];
		var reader = Reader();
		var modes = new List<Mode>();
		// Stops at the first index the reader rejects; a type whose size or rate cannot be read is
		// skipped, but later modes keep their own index so Start can reselect them.
		for (int i = 0; i < 500; i++)
		{
			IMFMediaType type;
			try { type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, i); }
			catch { break; }
			using (type)
			{
				try
				{
					MediaFactory.UnpackSize(type.GetUInt64(FrameSize), out uint width, out uint height);
					MediaFactory.UnpackRatio(type.GetUInt64(FrameRate), out uint num, out uint den);
					// A rate with a zero denominator becomes 0 fps rather than a division error.
					modes.Add(new Mode(i, type.GetGUID(Subtype), (int)width, (int)height, den == 0 ? 0 : (double)num / den));
				}
				catch { }
			}
		}
		return modes;
	}

	/// The format nearest to the requested size and rate.
	public static Mode Pick(List<Mode> modes, int width, int height, double fps)
	{
		// Fit comes first, so a request of 1280x720 prefers 640x480 over 1920x1080 even though
		// 1920x1080 is nearer in pixel count.
		if (modes.Count == 0) throw new InvalidOperationException("the camera offers no video formats");
		// Formats that fit inside the requested size come first, then the closest pixel count.
		// Rates are capped at fps, so with a request of 60, both 60 and 120 score 60 and tie,
		// while 59.94 loses to them. MJPEG breaks any remaining tie.
		return modes
			.OrderBy(m => m.Width <= width && m.Height <= height ? 0 : 1)
			.ThenBy(m => Math.Abs(m.Width * m.Height - width * height))
			.ThenByDescending(m => Math.Min(m.Fps, fps))
			.ThenByDescending(m => m.Mjpeg)
			.First();
	}

	/// Switch to one mode and keep `seconds` of these frames.
	public void Start(Mode mode, double seconds)
	{
		if (_fake)
		{
			Mode = mode;
			lock (_gate)
			{
				// Twenty percent of headroom, e.g. 3 seconds at 120 fps gives 432 slots.
				_ring = new Frame[(int)(seconds * mode.Fps * 1.2)];
				_next = _count = 0;
			}
			_thread = new Thread(FakeLoop) { IsBackground = true, Name = "fake camera" };
			_thread.Start();
			return;
		}
		var reader = Reader();
		// The native type is selected first; a non-MJPEG mode then gets an RGB32 output of the
		// same size so Encode can wrap the buffer as a bitmap.
		using (var type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, mode.Index))
			reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
		if (!mode.Mjpeg)
		{
			using var output = MediaFactory.MFCreateMediaType();
			output.Set(MajorType, Video);
			output.Set(Subtype, Rgb32);
			output.Set(FrameSize, MediaFactory.PackSize((uint)mode.Width, (uint)mode.Height));
			reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
			using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
			// The stride is read back from the negotiated type, with four bytes per pixel as the
			// fallback.
			try { _stride = (int)current.GetUInt32(DefaultStride); }
			catch { _stride = mode.Width * 4; }
		}

		Mode = mode;
		lock (_gate)
		{
			// Rates below 30 count as 30 and at least 16 slots are kept, e.g. 3 seconds at 15 fps
			// gives ceil(3 × 30 × 1.2) = 108.
			_ring = new Frame[Math.Max(16, (int)Math.Ceiling(seconds * Math.Max(mode.Fps, 30) * 1.2))];
			_next = _count = 0;
		}
		_thread = new Thread(Loop) { IsBackground = true, Name = "camera " + Name, Priority = ThreadPriority.AboveNormal };
		_thread.Start();
	}

	private void Loop()
	{
		var window = new Queue<long>();
		long span = Stopwatch.Frequency * 2;
		while (!_stop)
		{
			try
			{
				using var sample = _reader.ReadSample(SourceReaderIndex.FirstVideoStream,
					SourceReaderControlFlag.None, out _, out var flags, out _);
				// Taken right after the read, before any encoding, so encoding time does not shift
				// the stamp.
				long arrived = Stopwatch.GetTimestamp();
				// Error or end of stream ends the thread for good; other exceptions below are
				// retried every 200 ms, and Error is cleared by the next good frame.
				if (flags.HasFlag(SourceReaderFlag.Error) || flags.HasFlag(SourceReaderFlag.EndOfStream))
				{
					Error = "the camera stopped";
					break;
				}
				if (sample == null) continue;
				using var buffer = sample.ConvertToContiguousBuffer();
				buffer.Lock(out var data, out _, out int length);
				byte[] jpeg;
				// The buffer is unlocked in finally either way; MJPEG samples are already JPEG and
				// are copied as they are.
				try { jpeg = Mode.Mjpeg ? Copy(data, length) : Encode(data); }
				finally { buffer.Unlock(); }
				if (jpeg == null) continue;

				lock (_gate)
				{
					_ring[_next] = new Frame(arrived, jpeg);
					_next = (_next + 1) % _ring.Length;
					_count = Math.Min(_count + 1, _ring.Length);
				}
				_seen++;

				window.Enqueue(arrived);
				while (window.Count > 0 && arrived - window.Peek() > span) window.Dequeue();
				if (window.Count > 1)
					MeasuredFps = (window.Count - 1) * (double)Stopwatch.Frequency / (arrived - window.Peek());
				Error = null;
			}
			catch (Exception e)
			{
				Error = e.Message;
				Thread.Sleep(200);
			}
		}
	}

	/// A moving line on a plain background paired with its own frame number.
	private void FakeLoop()
	{
		int width = Mode.Width, height = Mode.Height;
		long start = Stopwatch.GetTimestamp();
		long number = 0;
		var window = new Queue<long>();
		using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
		using var graphics = Graphics.FromImage(bitmap);
		graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		using var silver = new Pen(Color.Silver, 6);
		using var orange = new Pen(Color.FromArgb(200, 120, 60), 14);
		using var font = new Font("Segoe UI", 18);
		var pivot = new PointF(width / 2f, height * 0.3f);

		while (!_stop)
		{
			// Frames are scheduled from the start time rather than from the previous frame, so
			// drift does not accumulate; at 120 fps frame 240 is due two seconds in.
			long due = start + (long)(number * Stopwatch.Frequency / Mode.Fps);
			while (Stopwatch.GetTimestamp() < due) Thread.SpinWait(200);

			double t = (due - start) / (double)Stopwatch.Frequency % 3;
			// Each three-second cycle rests until 0.5 s, turns linearly to 250 degrees by 1.6 s
			// (125 at 1.05 s), falls back quadratically to 0 by 2.3 s, then rises at 230 per 0.4
			// s, capped at 250.
			double angle = t < 0.5 ? 0 : t < 1.6 ? (t - 0.5) / 1.1 * 250 : t < 2.3 ? 250 - Math.Pow((t - 1.6) / 0.7, 2) * 250 : Math.Min(250, (t - 2.3) / 0.4 * 230);
			if (t >= 2.3) angle = -angle;  // and through
			double a = (angle + 90) * Math.PI / 180;
			var grip = new PointF(pivot.X + (float)(Math.Cos(a) * height * 0.25), pivot.Y + (float)(Math.Sin(a) * height * 0.25));
			var end = new PointF(pivot.X + (float)(Math.Cos(a) * height * 0.6), pivot.Y + (float)(Math.Sin(a) * height * 0.6));

			graphics.Clear(Color.FromArgb(40, 70, 40));
			graphics.FillRectangle(Brushes.DarkOliveGreen, 0, height * 0.85f, width, height * 0.15f);
			graphics.FillEllipse(Brushes.White, width / 2f - 8, height * 0.9f - 8, 16, 16);
			graphics.DrawLine(orange, pivot.X, pivot.Y - 60, pivot.X, pivot.Y + 120);
			graphics.DrawLine(orange, pivot, grip);
			graphics.DrawLine(silver, grip, end);
			// The number is in the picture, so verification needs no extra track.
			graphics.DrawString($"TEST CAMERA  frame {number}  t {t:0.000}", font, Brushes.White, 12, 10);

			var jpeg = Jpeg.Encode(bitmap, _quality);
			long now = Stopwatch.GetTimestamp();
			lock (_gate)
			{
				// Stamped with the scheduled time, not the encoding finish, so spacing stays
				// exact.
				_ring[_next] = new Frame(due, jpeg);
				_next = (_next + 1) % _ring.Length;
				_count = Math.Min(_count + 1, _ring.Length);
			}
			_seen++;
			number++;
			window.Enqueue(now);
			while (window.Count > 0 && now - window.Peek() > Stopwatch.Frequency * 2) window.Dequeue();
			if (window.Count > 1)
				MeasuredFps = (window.Count - 1) * (double)Stopwatch.Frequency / (now - window.Peek());
			// If encoding losses push us behind, drop to the present rather than
			// flooding the ring with frames already in the past.
			if (now - due > Stopwatch.Frequency / 10)
				number = (long)((now - start) * Mode.Fps / Stopwatch.Frequency);
		}
	}

	private static byte[] Copy(IntPtr data, int length)
	{
		var buffer = new byte[length];
		Marshal.Copy(data, buffer, 0, length);
		return buffer;
	}

	/// Writes a top-down RGB32 image to a JPEG. The image reports a negative stride
	/// for bottom-up buffers, which is also the convention Graphics expects.
	private byte[] Encode(IntPtr data)
	{
		int width = Mode.Width, height = Mode.Height;
		// With a negative stride the first picture row is the last in memory, so the scan pointer
		// moves there, e.g. stride −3840 and height 1080 add 3840 × 1079 bytes.
		var scan = _stride < 0 ? (IntPtr)(data.ToInt64() - _stride * (height - 1)) : data;
		using var bitmap = new Bitmap(width, height, _stride, PixelFormat.Format32bppRgb, scan);
		return Jpeg.Encode(bitmap, _quality);
	}

	/// Frames whose arrival time falls inside the window, oldest first.
	public List<Frame> Between(long from, long to)
	{
		var taken = new List<Frame>();
		lock (_gate)
		{
			for (int i = 0; i < _count; i++)
			{
				// Starts at the oldest slot, e.g. _next 2, _count 5, length 5 gives slot 2, then
				// 3, 4, 0, 1.
				var frame = _ring[(_next - _count + i + _ring.Length) % _ring.Length];
				if (frame.Ticks >= from && frame.Ticks <= to) taken.Add(frame);
			}
		}
		return taken;
	}

	public Frame? Latest()
	{
		// The slot before _next, wrapping to the end when _next is 0.
		lock (_gate) return _count == 0 ? null : _ring[(_next - 1 + _ring.Length) % _ring.Length];
	}

	public void Dispose()
	{
		_stop = true;
		// The join is bounded at one second; the test camera owns no device objects, so it returns
		// after that.
		_thread?.Join(1000);
		if (_fake) return;
		_reader?.Dispose();
		if (_source != null)
		{
			// Shutdown failures are ignored so disposal still reaches the source and the
			// activation object.
			try { _source.Shutdown(); } catch { }
			_source.Dispose();
		}
		_activate.Dispose();
	}

	public static string FourCC(Guid subtype)
	{
		// These subtypes are just the four-character code in the first four
		// bytes, followed by the fixed Microsoft suffix.
		var bytes = subtype.ToByteArray();
		// Bytes outside printable ASCII show as '?'; RGB32 gets its name explicitly instead of its
		// byte text.
		var text = new string(bytes.Take(4).Select(c => c >= 32 && c < 127 ? (char)c : '?').ToArray());
		return subtype == Rgb32 ? "RGB32" : text;
	}
}

internal static class Jpeg
{
	/// <summary>
	/// Looked up once; First throws if the platform lists no JPEG encoder.
	/// </summary>
	private static readonly ImageCodecInfo Codec =
		ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

	public static byte[] Encode(Bitmap bitmap, int quality)
	{
		using var parameters = new EncoderParameters(1);
		// The quality value is the only encoder parameter passed.
		parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
		using var stream = new MemoryStream();
		bitmap.Save(stream, Codec, parameters);
		return stream.ToArray();
	}
}

/// <summary>
/// One format a camera offers. Index is the device's own number for it and is left out of
/// equality, so a format the device lists twice counts once.
/// </summary>
public sealed record Mode(int Index, Guid Subtype, int Width, int Height, double Fps)
{
	public bool Mjpeg => Subtype == Camera.Mjpg;

	public bool Equals(Mode? other) => other is not null
		&& (Subtype, Width, Height, Fps) == (other.Subtype, other.Width, other.Height, other.Fps);

	/// <summary>
	/// Built from the same four fields as Equals, so duplicate formats also hash alike.
	/// </summary>
	public override int GetHashCode() => (Subtype, Width, Height, Fps).GetHashCode();

	/// <summary>
	/// The rate prints with at most two decimals, e.g. 59.94 stays and 30.0 shows as 30.
	/// </summary>
	public override string ToString() => $"{Width}x{Height} {Camera.FourCC(Subtype)} {Fps:0.##} fps";
}

/// One JPEG frame stamped with its arrival in Stopwatch ticks.
public sealed record Frame(long Ticks, byte[] Jpeg);
