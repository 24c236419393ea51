/*
 * Checks three rules of the cam against inputs built in the test itself: Camera.Pick choosing a
 * capture mode, Clip.Write laying out a .rrclip byte array, and Clip.MostMotion finding where the
 * picture changes. No camera, file or server is involved. The motion test draws its JPEG frames
 * with System.Drawing through Picture.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using RangeRat.Cam;

namespace RangeRat.Tests;

/// <summary>The rules the program rests on: which format a camera records in, the .rrclip layout,
/// and where impact is.</summary>
public class RulesTests
{
    /// <summary>
    /// Format of the modes that lose to MJPEG when sizes and rates tie.
    /// </summary>
    private static readonly Guid Yuy2 = new("32595559-0000-0010-8000-00AA00389B71");

    [Fact]
    public void Pick_prefers_fitting_size_then_nearest_size_then_rate_then_mjpeg()
    {
        var mjpg60 = new Mode(0, Camera.Mjpg, 1280, 800, 60);
        var yuy120 = new Mode(1, Yuy2, 1280, 800, 120);
        var yuy5994 = new Mode(2, Yuy2, 1280, 800, 59.94);
        var larger = new Mode(3, Camera.Mjpg, 1280, 960, 120);
        var smaller = new Mode(4, Camera.Mjpg, 640, 480, 120);
        List<Mode> all = [yuy5994, larger, smaller, mjpg60, yuy120];

        // All three 1280x800 modes fit exactly, and 120 beats both 60 and 59.94, so the format
        // never decides this one.
        Assert.Equal(yuy120, Camera.Pick(all, 1280, 800, 120));
        // 60 and 120 both count as 60 for a request of 60, and MJPEG breaks the tie.
        Assert.Equal(mjpg60, Camera.Pick(all, 1280, 800, 60));
        // A size that fits wins over a nearer one that doesn't.
        Assert.Equal(smaller, Camera.Pick([larger, smaller], 1280, 800, 120));
        // With no modes there is nothing to return, so Pick throws.
        Assert.Throws<InvalidOperationException>(() => Camera.Pick([], 1280, 800, 120));
    }

    [Fact]
    public void Write_lays_out_magic_meta_and_length_prefixed_frames()
    {
        long ms = Stopwatch.Frequency / 1000;
        // Frame times are in Stopwatch ticks: four 2-byte frames at 1000, 1010, 1020 and 1030 ms,
        // which are 10 ms apart and so give 100 fps.
        var frames = Enumerable.Range(0, 4).Select(i => new Frame(1000 * ms + i * 10 * ms, [(byte)i, 0xAB])).ToList();
        // Halfway between frames 1 and 2: the earlier one is impact.
        var clip = Clip.Write("s1", 1, "Face on", new Mode(0, Camera.Mjpg, 640, 480, 120), frames, 1015 * ms, 990 * ms);

        Assert.Equal(Clip.Magic, clip.Take(8));
        // After the 8-byte magic, a 4-byte length in BitConverter's byte order gives the size of
        // the JSON metadata.
        int metaLength = BitConverter.ToInt32(clip, 8);
        using var meta = JsonDocument.Parse(clip.AsMemory(12, metaLength));
        var root = meta.RootElement;
        Assert.Equal("s1", root.GetProperty("id").GetString());
        Assert.Equal(1, root.GetProperty("camera").GetInt32());
        Assert.Equal("Face on", root.GetProperty("name").GetString());
        Assert.Equal(640, root.GetProperty("width").GetInt32());
        Assert.Equal(100, root.GetProperty("fps").GetDouble());
        Assert.Equal(1, root.GetProperty("impact").GetInt32());
        // Times are taken from the shot at 1015 ms: the swing start is 990 − 1015 = −25, and the
        // frames run from 1000 − 1015 = −15 to 1030 − 1015 = 15.
        Assert.Equal(-25, root.GetProperty("swingStart").GetDouble());
        Assert.Equal([-15.0, -5, 5, 15], root.GetProperty("times").EnumerateArray().Select(t => t.GetDouble()));

        // Each frame is a 4-byte length followed by its bytes, and nothing follows the last frame.
        int at = 12 + metaLength;
        foreach (var frame in frames)
        {
            Assert.Equal(frame.Jpeg.Length, BitConverter.ToInt32(clip, at));
            Assert.Equal(frame.Jpeg, clip.Skip(at + 4).Take(frame.Jpeg.Length));
            at += 4 + frame.Jpeg.Length;
        }
        Assert.Equal(clip.Length, at);
    }

    [Fact]
    public void MostMotion_finds_a_spike_and_nothing_in_a_still_scene()
    {
        var still = Picture(false);
        var flash = Picture(true);
        // Twelve frames 1000 apart show the same still picture, except the flash at spikeAt; −1
        // puts the flash nowhere.
        List<Frame> Frames(int spikeAt) => Enumerable.Range(0, 12).Select(i => new Frame(i * 1000, i == spikeAt ? flash : still)).ToList();

        // The result is the flash frame's time, 6 × 1000, not its index.
        Assert.Equal(6000, Clip.MostMotion(Frames(6)));
        Assert.Null(Clip.MostMotion(Frames(-1)));
        // Two frames with a change between them still give null.
        Assert.Null(Clip.MostMotion(Frames(1).Take(2).ToList()));
    }

    private static byte[] Picture(bool withBox)
    {
        using var bitmap = new Bitmap(320, 200);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.DimGray);
            if (withBox) graphics.FillRectangle(Brushes.White, 100, 50, 120, 100);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }
}
