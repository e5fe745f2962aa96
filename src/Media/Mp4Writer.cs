using System.Diagnostics;
using System.Text;

namespace NorlaZa.Borne.Media;

/// <summary>
/// Vidéo MP4 H.264 (son AAC en option) écrite par ffmpeg : les images NV12 lui arrivent brutes par
/// son entrée standard, le son PCM 16 bits stéréo passe par un fichier temporaire puis est joint à
/// la vidéo dans <see cref="Finish"/>. ffmpeg est pris à côté du programme (ffmpeg.exe sur la
/// borne), sinon dans le PATH.
/// </summary>
public sealed class Mp4Writer : IDisposable
{
    private readonly string _path, _videoPath;
    private readonly int _audioSampleRate;
    private readonly string? _audioPath;
    private readonly FileStream? _audio;
    private readonly Process _ffmpeg;
    private readonly StringBuilder _errors = new();
    private bool _finished;

    public Mp4Writer(string path, int width, int height, int fps, int bitrate, int audioSampleRate = 0)
    {
        _path = path;
        _audioSampleRate = audioSampleRate;
        // Avec du son, la vidéo seule est d'abord écrite à côté, puis réunie au son à la fin.
        _videoPath = audioSampleRate > 0 ? path + ".video.mp4" : path;
        if (audioSampleRate > 0)
        {
            _audioPath = path + ".pcm";
            _audio = new FileStream(_audioPath, FileMode.Create, FileAccess.Write);
        }
        _ffmpeg = Start($"-f rawvideo -pix_fmt nv12 -s {width}x{height} -r {fps} -i - "
            + $"-c:v libx264 -b:v {bitrate} -pix_fmt yuv420p -movflags +faststart \"{_videoPath}\"", _errors);
    }

    public static int Nv12Size(int w, int h) => w * h * 3 / 2;

    public void WriteNv12(byte[] frame) => _ffmpeg.StandardInput.BaseStream.Write(frame, 0, frame.Length);

    /// <summary>Son 16 bits stéréo à la fréquence donnée au constructeur.</summary>
    public void WriteAudio(byte[] pcm, int offset, int count) =>
        (_audio ?? throw new InvalidOperationException("Vidéo créée sans son.")).Write(pcm, offset, count);

    public void Finish()
    {
        _ffmpeg.StandardInput.Close();
        Wait(_ffmpeg, _errors);
        if (_audio != null)
        {
            _audio.Dispose();
            var errors = new StringBuilder();
            Wait(Start($"-i \"{_videoPath}\" -f s16le -ar {_audioSampleRate} -ac 2 -i \"{_audioPath}\" "
                + $"-map 0:v -map 1:a -c:v copy -c:a aac -b:a 160k -movflags +faststart \"{_path}\"", errors), errors);
        }
        _finished = true;
        DeleteTemporaries();
    }

    /// <summary>BGRA 32 bits vers NV12 (BT.601, plage vidéo) : Y plein, puis U et V entrelacés par blocs de 2×2.</summary>
    public static void ConvertToNv12(byte[] bgra, int w, int h, byte[] nv12)
    {
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                nv12[y * w + x] = (byte)(((66 * bgra[i + 2] + 129 * bgra[i + 1] + 25 * bgra[i] + 128) >> 8) + 16);
            }
        var uv = w * h;
        for (var y = 0; y < h / 2; y++)
            for (var x = 0; x < w / 2; x++)
            {
                int r = 0, g = 0, b = 0;
                for (var dy = 0; dy < 2; dy++)
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var i = ((2 * y + dy) * w + 2 * x + dx) * 4;
                        b += bgra[i]; g += bgra[i + 1]; r += bgra[i + 2];
                    }
                r /= 4; g /= 4; b /= 4;
                nv12[uv + y * w + 2 * x] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                nv12[uv + y * w + 2 * x + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
    }

    /// <summary>Sans <see cref="Finish"/> (échec), ffmpeg est arrêté et les fichiers temporaires effacés.</summary>
    public void Dispose()
    {
        if (!_finished)
        {
            try { if (!_ffmpeg.HasExited) _ffmpeg.Kill(); _ffmpeg.WaitForExit(); } catch (InvalidOperationException) { }
            _audio?.Dispose();
            DeleteTemporaries();
        }
        _ffmpeg.Dispose();
    }

    private void DeleteTemporaries()
    {
        if (_audioPath == null) return;
        try { File.Delete(_audioPath); File.Delete(_videoPath); } catch (IOException) { }
    }

    private static Process Start(string arguments, StringBuilder errors)
    {
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        var psi = new ProcessStartInfo(File.Exists(local) ? local : "ffmpeg", "-y -hide_banner -loglevel error " + arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true,
        };
        var process = Process.Start(psi) ?? throw new IOException("ffmpeg n'a pas démarré.");
        // L'erreur standard est lue au fil de l'eau pour que ffmpeg ne bloque jamais dessus.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        return process;
    }

    private static void Wait(Process process, StringBuilder errors)
    {
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new IOException($"ffmpeg a échoué ({process.ExitCode}) : {errors.ToString().Trim()}");
    }
}
