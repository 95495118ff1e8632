// Stand-in for SignaturePad.Forms: the pad keeps the strokes the host draws (Host.Sign) and renders them into a PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;
using Point = Xamarin.Forms.Point;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png, Jpeg }
    public enum SizeOrScaleType { Size, Scale }

    public struct SizeOrScale
    {
        public SizeOrScale(float x, float y, SizeOrScaleType type)
        {
            X = x;
            Y = y;
            Type = type;
        }

        public SizeOrScale(float scale, SizeOrScaleType type) : this(scale, scale, type)
        {
        }

        public float X { get; set; }
        public float Y { get; set; }
        public SizeOrScaleType Type { get; set; }
    }

    public struct ImageConstructionSettings
    {
        public bool? ShouldCrop { get; set; }
        public SizeOrScale? DesiredSizeOrScale { get; set; }
        public Color? StrokeColor { get; set; }
        public Color? BackgroundColor { get; set; }
        public float? StrokeWidth { get; set; }
    }

    public class SignaturePadView : View
    {
        readonly List<Point[]> _strokes = new List<Point[]>();

        public float StrokeWidth { get => Get(2f); set => Set(value); }
        public Color StrokeColor { get => Get(Color.Black); set => Set(value); }
        public string PromptText { get => Get<string>(); set => Set(value); }
        public string CaptionText { get => Get<string>(); set => Set(value); }
        public IEnumerable<IEnumerable<Point>> Strokes => _strokes;
        public IEnumerable<Point> Points => _strokes.SelectMany(s => s);
        public bool IsBlank => _strokes.Count == 0;
        public event EventHandler StrokeCompleted;
        public event EventHandler Cleared;

        public void Clear()
        {
            _strokes.Clear();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        internal void AddStroke(IEnumerable<Point> stroke)
        {
            _strokes.Add(stroke.ToArray());
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// settings.ShouldCrop is never read, so the image always spans the whole view (Width by
        /// Height times the scale, 360 by 40 by default), where the library can crop it to the
        /// strokes.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, ImageConstructionSettings settings)
        {
            var size = settings.DesiredSizeOrScale ?? new SizeOrScale(1, SizeOrScaleType.Scale);
            double sx = size.Type == SizeOrScaleType.Scale ? size.X : size.X / Width, sy = size.Type == SizeOrScaleType.Scale ? size.Y : size.Y / Height;
            var fg = Pixel(settings.StrokeColor ?? StrokeColor);
            var r = Math.Max(1, (settings.StrokeWidth ?? StrokeWidth) * sx / 2);
            using (var image = new Image<Rgba32>(Math.Max(1, (int)(Width * sx)), Math.Max(1, (int)(Height * sy)), Pixel(settings.BackgroundColor ?? Color.Transparent)))
            {
                foreach (var s in _strokes)
                {
                    for (var i = 0; i < s.Length; i++)
                    {
                        var a = s[Math.Max(0, i - 1)];
                        var steps = (int)Math.Ceiling(Math.Max(Math.Abs(s[i].X - a.X) * sx, Math.Abs(s[i].Y - a.Y) * sy)) + 1;
                        for (var t = 0; t <= steps; t++)
                        {
                            double x = (a.X + (s[i].X - a.X) * t / steps) * sx, y = (a.Y + (s[i].Y - a.Y) * t / steps) * sy;
                            for (var px = (int)(x - r); px <= (int)(x + r); px++)
                            {
                                for (var py = (int)(y - r); py <= (int)(y + r); py++)
                                {
                                    if (px >= 0 && py >= 0 && px < image.Width && py < image.Height)
                                    {
                                        image[px, py] = fg;
                                    }
                                }
                            }
                        }
                    }
                }
                var ms = new MemoryStream();
                if (format == SignatureImageFormat.Png)
                {
                    image.SaveAsPng(ms);
                }
                else
                {
                    image.SaveAsJpeg(ms);
                }
                ms.Position = 0;
                return Task.FromResult<Stream>(ms);
            }
        }

        static Rgba32 Pixel(Color c) => c.IsDefault ? new Rgba32(0, 0, 0, 0) : new Rgba32((float)c.R, (float)c.G, (float)c.B, (float)c.A);
    }
}
