/*
 * Holds helper types for the main window: a frame list with a delay for animated previews, a
 * recorder that timestamps JPEG frames, a template lookup that falls back to the first entry, and
 * an exception for a session the guest cancels. The recorder's Add appends under a lock, and
 * Snapshot copies the list under that same lock, so callers get a separate list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using InputBinding = System.Windows.Input.InputBinding;
using Key = System.Windows.Input.Key;
using KeyBinding = System.Windows.Input.KeyBinding;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Mouse = System.Windows.Input.Mouse;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using PixelFormats = System.Windows.Media.PixelFormats;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Media;
using NorlaZa.Borne.Remote;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Slider = System.Windows.Controls.Slider;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;

namespace NorlaZa.Borne;

public partial class MainWindow
{
    private sealed record AnimatedPreview(IReadOnlyList<BitmapSource> Frames, int DelayMs);

    // Enregistreur d'images horodatées, borné en fréquence et en durée
    private sealed class FrameRecording
    {
        private readonly double _minInterval;
        private readonly double _maxSeconds;
        private readonly object _gate = new();
        private readonly List<TimedFrame> _frames = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at negative infinity lets the first frame pass the interval check.
        /// </summary>
        private double _last = double.NegativeInfinity;

        public FrameRecording(int maxFps, double maxSeconds)
        {
            // Sixty percent of the frame period, so frames arriving a little early still count:
            // maxFps 10 gives 0.06 s, about 16 frames per second at most; maxFps 0 or less is
            // treated as 1, giving 0.6 s.
            _minInterval = 1.0 / Math.Max(1, maxFps) * 0.6;
            _maxSeconds = maxSeconds;
        }

        public void Add(byte[] jpeg)
        {
            var t = _clock.Elapsed.TotalSeconds;
            // Time is measured from construction, so every frame after maxSeconds is dropped, as
            // is any frame closer than the minimum interval to the last accepted one.
            if (t > _maxSeconds || t - _last < _minInterval) return;
            _last = t;
            lock (_gate) _frames.Add(new TimedFrame(jpeg, t));
        }

        public List<TimedFrame> Snapshot()
        {
            // Returns a copy so callers can enumerate it while recording goes on.
            lock (_gate) return new List<TimedFrame>(_frames);
        }
    }
}

internal static class TemplateListExtensions
{
    public static TemplateConfig ByIdOrFirst(this IReadOnlyList<TemplateConfig> list, string? id)
    {
        // An empty list yields null despite the non-nullable return type, so callers must check
        // for it.
        if (list.Count == 0) return null!;
        foreach (var c in list)
            if (string.Equals(c.Identifiant, id, StringComparison.OrdinalIgnoreCase)) return c;
        Log.Warn($"Modèle « {id} » introuvable, utilisation de « {list[0].Nom} ».");
        return list[0];
    }
}

public sealed class SessionCancelledException : Exception
{
    public SessionCancelledException() : base("Séance annulée par l'invité.")
    {
    }
}
