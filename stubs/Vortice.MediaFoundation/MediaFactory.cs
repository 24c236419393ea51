// Stand-in for Vortice.MediaFoundation, which wraps Windows Media Foundation, and for the camera
// devices behind it. No registry here serves the package, and this machine has neither Media
// Foundation nor cameras. It holds only what RangeRat Cam calls. It plays stand-in cameras, as
// many as RANGERAT_CAMERAS says (one when unset, zero allowed), each offering an MJPG format and
// an uncompressed one, and delivering a moving picture at the chosen rate.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

public readonly struct Result(int code)
{
	public void CheckError()
	{
		if (code < 0) throw new COMException("Media Foundation failed", code);
	}
}

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC) }

[Flags]
public enum SourceReaderControlFlag { None = 0 }

[Flags]
public enum SourceReaderFlag { None = 0, Error = 1, EndOfStream = 2 }

public static class MediaFactory
{
	internal static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
	internal static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
	internal static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
	internal static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
	internal static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
	internal static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
	internal static readonly Guid Mjpg = new("47504A4D-0000-0010-8000-00AA00389B71");
	internal static readonly Guid Yuy2 = new("32595559-0000-0010-8000-00AA00389B71");
	internal static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");

	public static Result MFStartup(bool lite = false) => new(0);

	public static void MFShutdown() { }

	public static IMFActivate[] MFEnumVideoDeviceSources()
	{
		int count = int.TryParse(Environment.GetEnvironmentVariable("RANGERAT_CAMERAS"), out var n) ? Math.Max(0, n) : 1;
		return Enumerable.Range(1, count).Select(i => new IMFActivate(i)).ToArray();
	}

	public static IMFAttributes MFCreateAttributes(int initialSize) => new();

	public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes attributes) => new(source);

	public static IMFMediaType MFCreateMediaType() => new();

	public static ulong PackSize(uint width, uint height) => (ulong)width << 32 | height;

	public static void UnpackSize(ulong packed, out uint width, out uint height)
	{
		width = (uint)(packed >> 32);
		height = (uint)packed;
	}

	public static void UnpackRatio(ulong packed, out uint numerator, out uint denominator) =>
		UnpackSize(packed, out numerator, out denominator);
}

/// Keyed values, as Media Foundation keeps them; a missing key throws as it does there.
public class IMFAttributes : IDisposable
{
	internal readonly Dictionary<Guid, object> Values = [];

	public void Set(Guid key, int value) => Values[key] = (uint)value;
	public void Set(Guid key, ulong value) => Values[key] = value;
	public void Set(Guid key, Guid value) => Values[key] = value;

	public uint GetUInt32(Guid key) => (uint)Get(key);
	public ulong GetUInt64(Guid key) => (ulong)Get(key);
	public Guid GetGUID(Guid key) => (Guid)Get(key);

	private object Get(Guid key) => Values.TryGetValue(key, out var value)
		? value : throw new COMException("The requested attribute was not found.", unchecked((int)0xC00D36E6));

	public void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes
{
	/// A new type: this one's values with other's laid over them.
	internal IMFMediaType With(IMFAttributes other)
	{
		var copy = new IMFMediaType();
		foreach (var pair in Values.Concat(other.Values)) copy.Values[pair.Key] = pair.Value;
		return copy;
	}
}

/// One stand-in camera as the system lists it.
public sealed class IMFActivate(int number) : IDisposable
{
	public string FriendlyName => $"Stand-in camera {number}";
	public string SymbolicLink => $"standin:{number}";

	/// The device's own formats: MJPG, and uncompressed YUY2 that the reader turns into RGB32.
	internal IMFMediaType[] Formats { get; } =
	[
		Format(MediaFactory.Mjpg, 1280, 720, 30),
		Format(MediaFactory.Yuy2, 640, 480, 30),
	];

	private static IMFMediaType Format(Guid subtype, uint width, uint height, uint fps)
	{
		var type = new IMFMediaType();
		type.Set(MediaFactory.MajorType, MediaFactory.Video);
		type.Set(MediaFactory.Subtype, subtype);
		type.Set(MediaFactory.FrameSize, MediaFactory.PackSize(width, height));
		type.Set(MediaFactory.FrameRate, MediaFactory.PackSize(fps, 1));
		return type;
	}

	public T ActivateObject<T>() where T : class => (T)(object)new IMFMediaSource(this);

	public void Dispose() { }
}

public sealed class IMFMediaSource(IMFActivate device) : IDisposable
{
	internal IMFActivate Device => device;
	internal volatile bool IsShutDown;

	public void Shutdown() => IsShutDown = true;

	public void Dispose() { }
}

public sealed class IMFSourceReader(IMFMediaSource source) : IDisposable
{
	private IMFMediaType? _current;
	private long _start, _number;

	public IMFMediaType GetNativeMediaType(SourceReaderIndex streamIndex, int mediaTypeIndex)
	{
		var formats = source.Device.Formats;
		if (mediaTypeIndex < 0 || mediaTypeIndex >= formats.Length)
			throw new COMException("No more media types.", unchecked((int)0xC00D36B9));
		return new IMFMediaType().With(formats[mediaTypeIndex]);
	}

	/// A native format is taken as it is; a partial type (RGB32 output) is laid over the current one.
	public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType)
	{
		var type = (_current ?? new IMFMediaType()).With(mediaType);
		var subtype = type.GetGUID(MediaFactory.Subtype);
		if (subtype == MediaFactory.Rgb32)
		{
			MediaFactory.UnpackSize(type.GetUInt64(MediaFactory.FrameSize), out uint width, out _);
			type.Set(MediaFactory.DefaultStride, (int)width * 4);
		}
		_current = type;
		_start = Stopwatch.GetTimestamp();
		_number = 0;
	}

	public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) =>
		new IMFMediaType().With(_current ?? throw new COMException("No media type is set.", unchecked((int)0xC00D36B4)));

	/// Waits for the next frame due at the format's rate. A frame that is already late is dropped,
	/// as a camera drops what nobody reads in time.
	public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags,
		out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
	{
		actualStreamIndex = 0;
		timestamp = 0;
		streamFlags = SourceReaderFlag.None;
		if (source.IsShutDown || _current == null)
		{
			streamFlags = SourceReaderFlag.Error;
			return null;
		}
		MediaFactory.UnpackRatio(_current.GetUInt64(MediaFactory.FrameRate), out uint num, out uint den);
		MediaFactory.UnpackSize(_current.GetUInt64(MediaFactory.FrameSize), out uint width, out uint height);
		long interval = Stopwatch.Frequency * den / num;
		long now = Stopwatch.GetTimestamp();
		if (now - (_start + _number * interval) > interval) _number = (now - _start) / interval + 1;
		long due = _start + _number * interval;
		if (due > now) Thread.Sleep(TimeSpan.FromTicks((due - now) * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
		timestamp = (due - _start) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
		var subtype = _current.GetGUID(MediaFactory.Subtype);
		return new IMFSample(Picture((int)width, (int)height, _number++, subtype));
	}

	/// A ball crossing the picture and a bar as long as the frame's number, so each frame differs
	/// from the last. No text: libgdiplus draws text safely on one thread only, and the cam's test
	/// camera draws its own.
	private static byte[] Picture(int width, int height, long number, Guid subtype)
	{
		using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
		using (var graphics = Graphics.FromImage(bitmap))
		{
			graphics.Clear(Color.FromArgb(30, 40, 60));
			float x = number * 8 % (width + 80) - 40;
			graphics.FillEllipse(Brushes.Gold, x, height / 2f - 40, 80, 80);
			graphics.FillRectangle(Brushes.White, 0, 0, number % width, 6);
		}
		if (subtype == MediaFactory.Mjpg)
		{
			using var stream = new MemoryStream();
			bitmap.Save(stream, ImageFormat.Jpeg);
			return stream.ToArray();
		}
		if (subtype != MediaFactory.Rgb32) throw new COMException("The stand-in converts only to RGB32.", unchecked((int)0xC00D5212));
		var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
		try
		{
			var pixels = new byte[width * 4 * height];
			for (int y = 0; y < height; y++)
				Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
			return pixels;
		}
		finally { bitmap.UnlockBits(data); }
	}

	public void Dispose() { }
}

public sealed class IMFSample(byte[] bytes) : IDisposable
{
	public IMFMediaBuffer ConvertToContiguousBuffer() => new(bytes);

	public void Dispose() { }
}

/// The frame's bytes in unmanaged memory, as Lock hands them out there.
public sealed class IMFMediaBuffer : IDisposable
{
	private readonly IntPtr _data;
	private readonly int _length;

	internal IMFMediaBuffer(byte[] bytes)
	{
		_length = bytes.Length;
		_data = Marshal.AllocHGlobal(_length);
		Marshal.Copy(bytes, 0, _data, _length);
	}

	public void Lock(out IntPtr data, out int maxLength, out int currentLength)
	{
		data = _data;
		maxLength = currentLength = _length;
	}

	public void Unlock() { }

	public void Dispose() => Marshal.FreeHGlobal(_data);
}
