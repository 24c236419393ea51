namespace RangeRat.Tests;

/// <summary>The console modes, started as users start them.</summary>
public class ProgramTests
{
    [Fact]
    public void List_names_each_camera_with_its_formats_largest_first()
    {
        using var cam = new CamFolder();
        var (code, output) = cam.Run("--list --fake");
        Assert.Equal(0, code);
        Assert.Contains("\nTest camera\n  960x600 MJPG 120 fps\n", output);
        Assert.Contains("\nStand-in camera 1\n  1280x720 MJPG 30 fps\n  640x480 YUY2 30 fps\n", output);
    }

    [Fact]
    public void Test_recording_writes_a_clip_and_a_still_for_each_camera()
    {
        using var cam = new CamFolder();
        var (code, output) = cam.Run("--test --fake");
        Assert.Equal(0, code);
        Assert.Matches("Impact \\(most motion\\) \\d+ ms before the end|Nothing moved", output);
        for (int id = 0; id < 2; id++)
        {
            // With --fake there are two cameras, ids 0 and 1, and each must leave exactly one clip
            // matching test-*-id.
            var clip = Assert.Single(Directory.GetFiles(cam.Path, $"test-*-{id}.rrclip"));
            // Each clip begins with the 8-byte magic, and the still beside it begins with 0xFF
            // 0xD8, JPEG's start-of-image marker.
            Assert.Equal("RRCLIP1\n", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(clip), 0, 8));
            Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(Path.ChangeExtension(clip, ".jpg")).Take(2));
        }
    }

    [Fact]
    public void Settings_come_from_the_template_and_choose_cameras_by_name_label_and_size()
    {
        using var cam = new CamFolder();
        // The folder starts without settings.json, so this run writes the template and reports the
        // path.
        var (_, output) = cam.Run("--list");
        Assert.Contains("Wrote " + cam.File("settings.json"), output);
        Assert.Contains("\"cameras\": []", File.ReadAllText(cam.File("settings.json")));

        // Where the template can't be written (here, as nobody), the defaults serve.
        using (var locked = new CamFolder())
        {
            // The user runs the cam through setpriv, and that user can't write the copied folder.
            var (lockedCode, lockedOutput) = locked.Run("--list", user: 65534);
            Assert.Equal(0, lockedCode);
            Assert.Contains("settings.json couldn't be written", lockedOutput);
            Assert.Contains("\nStand-in camera 1\n", lockedOutput);
        }

        // Comments and trailing commas are allowed; the device matches part of the name, any case.
        File.WriteAllText(cam.File("settings.json"), """
            { // the uncompressed format, turned into JPEG by the cam
              "cameras": [ { "device": "STAND-IN", "label": "Face on", "width": 640, "height": 480, "fps": 30 }, { "device": "Nowhere" }, ],
            }
            """);
        (var code, output) = cam.Run("--test");
        Assert.Equal(0, code);
        Assert.Contains("Face on: Stand-in camera 1, 640x480 YUY2 30 fps", output);
        Assert.Contains("Not plugged in: Nowhere", output);
        // The pattern accepts 110 to 129 frames from the 30 fps YUY2 format chosen above.
        Assert.Matches("Face on: 1[12]\\d frames", output);
    }

    [Fact]
    public void No_camera_started_gives_the_reason()
    {
        using var cam = new CamFolder("""{ "cameras": [ { "device": "Nowhere" } ] }""");
        var (code, output) = cam.Run("--console");
        Assert.Equal(1, code);
        Assert.Contains("None of the cameras in settings.json are plugged in", output);

        File.WriteAllText(cam.File("settings.json"), "{ \"port\": nope");
        (code, output) = cam.Run("--console", cameras: 0);
        Assert.Equal(1, code);
        Assert.Contains("settings.json couldn't be read", output);
        Assert.Contains("No cameras found.", output);
    }
}
