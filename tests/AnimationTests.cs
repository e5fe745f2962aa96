using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using NorlaZa.Borne.Media;

namespace NorlaZa.Borne.Tests;

public sealed class AnimationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it with everything written there.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "anim-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Les flux du MP4 vus par ffprobe, une ligne « codec|type|largeur|hauteur|images » par flux.</summary>
    private static string Probe(string mp4, string entries = "codec_type,codec_name,width,height,nb_frames")
    {
        // ffprobe must be on the PATH. compact=p=0:nk=1 prints only the values, joined by '|'. The
        // assertions show the codec name coming before the type, although the list names the type
        // first.
        var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream={entries} -of compact=p=0:nk=1 \"{mp4}\"")
            { RedirectStandardOutput = true })!;
        // Read the whole output before WaitForExit, so a full pipe cannot stall ffprobe.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>
    /// Frame i is stamped i / fps seconds, so 10 frames at 10 fps span 0 to 0.9 s. The red channel
    /// changes with i, so no two frames are the same.
    /// </summary>
    private static List<TimedFrame> Timed(int count, double fps) =>
        Enumerable.Range(0, count).Select(i => new TimedFrame(ImagingTests.Jpeg(480, 320, Color.FromArgb(20 * i % 255, 100, 200)), i / fps)).ToList();

    [Fact]
    public void GifOfThreePhotosWritesGifAndMp4AndPreview()
    {
        var photos = new[] { Color.Red, Color.Green, Color.Blue }.Select(c => ImagingTests.Jpeg(600, 400, c)).ToList();
        string gif = Path.Combine(_dir, "a.gif"), mp4 = Path.Combine(_dir, "a.mp4");
        var preview = AnimationBuilder.BuildGif(photos, new AnimationOptions { Mirror = true }, gif, mp4);
        Assert.Equal((3, 720, 480, 500), (preview.Frames.Count, preview.Width, preview.Height, preview.DelayMs));
        using (var image = Image.FromFile(gif)) Assert.Equal(3, image.GetFrameCount(FrameDimension.Time));
        Assert.Equal("h264|video|1080|720|108", Probe(mp4).Trim());  // 12 images par photo, trois fois
    }

    [Fact]
    public void BoomerangFromTimedFrames()
    {
        string gif = Path.Combine(_dir, "b.gif"), mp4 = Path.Combine(_dir, "b.mp4");
        var preview = AnimationBuilder.BuildBoomerang(Timed(10, 10), new AnimationOptions(), gif, mp4);
        // Au ralenti : 34 pas d'aller sur 0,9 s (1,36 s à 25 img/s) puis 32 de retour, sans les extrémités ;
        // le GIF en garde une sur deux.
        Assert.Equal((33, 540, 360, 80), (preview.Frames.Count, preview.Width, preview.Height, preview.DelayMs));
        Assert.True(File.Exists(gif));
        Assert.Equal("h264|video|1080|720|198", Probe(mp4).Trim());  // trois allers-retours de 66
    }

    [Fact]
    public void VideoHasAnAudioTrackOnlyWhenSoundIsGiven()
    {
        var frames = Timed(20, 10);
        var pcm = new byte[48_000 * 4 * 2];
        // 48 000 × 4 × 2 bytes is 2 s of 16-bit stereo at 48 kHz. Because i / 2 is integer
        // division, both channels of a sample frame get the same value.
        for (var i = 0; i < pcm.Length / 2; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i / 2 * 0.05)));
        string withSound = Path.Combine(_dir, "son.mp4"), silent = Path.Combine(_dir, "muet.mp4");
        AnimationBuilder.BuildVideo(frames, 2, pcm, new AnimationOptions(), withSound);
        AnimationBuilder.BuildVideo(frames, 2, null, new AnimationOptions(), silent);
        Assert.Contains("aac|audio", Probe(withSound));
        // The 2 s of stereo sound last as long as the picture, within a frame.
        var seconds = Probe(withSound, "codec_type,duration").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('|')).ToDictionary(f => f[0], f => double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture));
        Assert.InRange(seconds["audio"], seconds["video"] - 0.1, seconds["video"] + 0.1);
        Assert.Equal("h264|video|1080|720|20", Probe(silent).Trim());
        // Only the two requested files remain; nothing intermediate is left in the folder.
        Assert.Equal(new[] { "muet.mp4", "son.mp4" }, Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
        Assert.Null(MicRecorder.TryStart());
    }
}
