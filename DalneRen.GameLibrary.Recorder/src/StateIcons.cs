using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalneRen.GameLibrary.Core.Diagnostics;
using DalneRen.GameLibrary.Core.Sessions;
using Icon = System.Drawing.Icon;
using Size = System.Drawing.Size;

namespace DalneRen.GameLibrary.Recorder;

/// <summary>
/// The tray icon drawn for each state: the brand mark with a badge in the state's colour.
/// </summary>
internal static class StateIcons
{
    /// <summary>
    /// The sizes the ICO carries, so Windows can pick the frame that matches the notification-area cell at each display scale.
    /// </summary>
    private static readonly int[] Sizes = [16, 20, 24, 32];

    /// <summary>
    /// The brand viewbox the badge positions are expressed in.
    /// </summary>
    private const double DesignSize = 32;

    /// <summary>
    /// The badge is centred at (25, 25) in the 32-unit box. A white disc of radius 7.5 sits under a
    /// coloured disc of radius 6.
    /// </summary>
    private const double BadgeRadius = 6.0;
    private const double BadgeInset = 7.0;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Setup and Uploading share a palette. Any state not listed here, including Error, takes the
    /// final entry.
    /// </summary>
    private static StatePalette PaletteFor(UiState state) => state switch
    {
        UiState.Paused => new StatePalette(Color.FromRgb(0x6B, 0x72, 0x80), Color.FromRgb(0xF3, 0xF4, 0xF6), Color.FromRgb(0x9C, 0xA3, 0xAF)),
        UiState.Ready => new StatePalette(Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0xEF, 0xF6, 0xFF), Color.FromRgb(0x3B, 0x82, 0xF6)),
        UiState.Recording => new StatePalette(Color.FromRgb(0xDC, 0x26, 0x26), Color.FromRgb(0xFE, 0xF2, 0xF2), Color.FromRgb(0xEF, 0x44, 0x44)),
        UiState.Setup => new StatePalette(Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0xFF, 0xFB, 0xEB), Color.FromRgb(0xF5, 0x9E, 0x0B)),
        UiState.Uploading => new StatePalette(Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0xFF, 0xFB, 0xEB), Color.FromRgb(0xF5, 0x9E, 0x0B)),
        _ => new StatePalette(Color.FromRgb(0x99, 0x1B, 0x1B), Color.FromRgb(0xFE, 0xE2, 0xE2), Color.FromRgb(0xDC, 0x26, 0x26)),
    };

    private static Color Rgb(int hex) => Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    private readonly record struct StatePalette(Color Ink, Color Tint, Color Dot);

    /// <summary>
    /// Foreground ink for a state. Shared so the window's hero and the tray icon change together, which is the point of one accent.
    /// </summary>
    internal static Color ColorFor(UiState state) => PaletteFor(state).Ink;

    /// <summary>
    /// The pale wash behind a state's hero and its indicator pill.
    /// </summary>
    internal static Color TintFor(UiState state) => PaletteFor(state).Tint;

    /// <summary>
    /// Colour of the small dot in a pill, lighter than the ink so it reads against that pill's wash.
    /// </summary>
    internal static Color DotFor(UiState state) => PaletteFor(state).Dot;

    internal static Icon For(UiState state)
    {
        using (MemoryStream stream = new MemoryStream(BuildIco(state), writable: false))
        {
            return new Icon(stream, NotificationAreaIconSize());
        }
    }

    /// <summary>
    /// The icon's pixel size in the notification area, asked of the system rather than assumed.
    /// </summary>
    private static Size NotificationAreaIconSize()
    {
        // A non-positive metric falls back to 16 pixels, the smallest frame in Sizes.
        int width = GetSystemMetrics(49);
        int height = GetSystemMetrics(50);
        return new Size(width > 0 ? width : 16, height > 0 ? height : 16);
    }

    private static byte[] BuildIco(UiState state)
    {
        List<(int Size, byte[] Png)> sizes = [];
        foreach (int size in Sizes)
        {
            // Each frame is drawn at its own pixel size rather than scaled down from a single
            // bitmap.
            sizes.Add((size, RenderPng(state, size)));
        }

        return IcoWriter.Build(new System.Collections.ObjectModel.ReadOnlyCollection<(int Size, byte[] Png)>(sizes));
    }

    /// <summary>
    /// Composites the current brand mark with the state's badge onto a canvas of exactly
    /// <paramref name="size"/> pixels.
    /// </summary>
    private static byte[] RenderPng(UiState state, int size)
    {
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            DrawBrandMark(context);
            DrawStateBadge(context, state);
        }

        // For example, a size of 20 gives a scale of 0.625, placing the badge centre at 15.625
        // pixels.
        double scale = size / DesignSize;
        visual.Transform = new ScaleTransform(scale, scale);

        // At 96 DPI one unit is one pixel. RenderTargetBitmap requires Pbgra32.
        RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (MemoryStream stream = new MemoryStream())
        {
            encoder.Save(stream);
            return stream.ToArray();
        }
    }

    private static Drawing? BrandMark()
    {
        // Without a running Application or the resource, this returns null and the icon shows only
        // the badge.
        return Application.Current?.TryFindResource("BrandMark") is DrawingImage image
            ? image.Drawing
            : null;
    }

    /// <summary>
    /// Draws the mark scaled uniformly to fit 30 units and centred in the 32-unit viewbox.
    /// </summary>
    private static void DrawBrandMark(DrawingContext context)
    {
        Drawing? mark = BrandMark();
        if (mark is null)
        {
            return;
        }

        Rect source = mark.Bounds;
        // Empty bounds would divide by zero in the scale factor below.
        if (source.Width <= 0 || source.Height <= 0)
        {
            return;
        }

        const double markSpan = 30.0;
        // Min preserves the aspect ratio. For example, bounds of 60×40 give a factor of 0.5, so
        // the mark is drawn 30×20 at an offset of (1, 6).
        double factor = Math.Min(markSpan / source.Width, markSpan / source.Height);

        TransformGroup placement = new TransformGroup();
        // The order matters: move the mark's origin to zero, then scale it, then centre it.
        placement.Children.Add(new TranslateTransform(-source.X, -source.Y));
        placement.Children.Add(new ScaleTransform(factor, factor));
        placement.Children.Add(new TranslateTransform(
            (DesignSize - (source.Width * factor)) / 2.0,
            (DesignSize - (source.Height * factor)) / 2.0));

        context.PushTransform(placement);
        context.DrawDrawing(mark);
        context.Pop();
    }

    private static void DrawStateBadge(DrawingContext context, UiState state)
    {
        System.Windows.Point center = new System.Windows.Point(DesignSize - BadgeInset, DesignSize - BadgeInset);

        SolidColorBrush ring = new SolidColorBrush(ColorFor(state));
        ring.Freeze();

        // The white disc is drawn first and slightly larger, leaving a 1.5-unit outline that
        // separates the badge from the mark.
        context.DrawEllipse(Brushes.White, null, center, BadgeRadius + 1.5, BadgeRadius + 1.5);
        context.DrawEllipse(ring, null, center, BadgeRadius, BadgeRadius);
    }
}
