/*
 * Draws the app logo as a frozen WPF vector drawing on a 64×64 unit canvas and exports it as PNG,
 * ICO and SVG files. The other members are fixed text constants, with WindowTitle built from two
 * of them. Export reuses the Logo drawing for the PNG, puts that same PNG inside the ICO, and
 * writes the SVG from a string that repeats the same shapes and colours.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LabelStudio;

/// <summary>Official PrintLabelStudio brand identity.</summary>
public static class Brand
{
    public const string Name = "PRINT LABEL STUDIO";
    public const string Company = "EXAMPLE VENDOR";
    public const string Website = "https://vendor.example/";
    public const string Version = "0.5.1";
    public const string Product = "print-label-studio";
    public static string WindowTitle => Name + " · " + Version;

    /// <summary>
    /// Each get builds a new DrawingGroup, so callers get separate instances of the same image.
    /// </summary>
    public static DrawingImage Logo
    {
        get
        {
            DrawingGroup g = new();
            using (DrawingContext c = g.Open())
            {
                // Shapes are drawn in order and later ones paint over earlier ones: the background
                // square, the offset darker tag as a shadow, the white tag, the orange dot, then
                // two bars on the white tag.
                c.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15,48,59)), null, new Rect(0,0,64,64), 13, 13);
                c.DrawGeometry(new SolidColorBrush(Color.FromRgb(33,168,163)), null, Geometry.Parse("M12,23 L39,23 L53,37 L39,51 L12,51 Z"));
                c.DrawGeometry(Brushes.White, null, Geometry.Parse("M12,12 L38,12 L52,26 L38,40 L12,40 Z"));
                c.DrawEllipse(new SolidColorBrush(Color.FromRgb(238,126,49)), null, new Point(39,26), 4, 4);
                c.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15,48,59)), null, new Rect(19,20,13,4), 1,1);
                c.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15,48,59)), null, new Rect(19,28,9,4), 1,1);
            }
            // Freezing makes the drawing read-only, which lets WPF share it across threads and
            // skip change tracking.
            g.Freeze();
            return new DrawingImage(g);
        }
    }

    /// <summary>Writes EXE/installer assets from the same vector drawing used in the app.</summary>
    public static void Export(string directory)
    {
        Directory.CreateDirectory(directory);
        DrawingVisual v = new();
        using (DrawingContext c = v.RenderOpen())
        {
            // The 4× scale maps the 64-unit drawing onto the 256×256 bitmap below, which at 96 DPI
            // is one unit per pixel.
            c.PushTransform(new ScaleTransform(4,4));
            c.DrawImage(Logo, new Rect(0,0,64,64));
        }

        RenderTargetBitmap bmp = new(256,256,96,96,PixelFormats.Pbgra32);
        bmp.Render(v);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using MemoryStream ms = new();
        encoder.Save(ms);
        byte[] png = ms.ToArray();
        File.WriteAllBytes(Path.Combine(directory, "print-label-studio.png"), png);
        using FileStream fs = File.Create(Path.Combine(directory, "print-label-studio.ico"));
        using BinaryWriter w = new(fs);
        // The ICO header has a reserved zero, type 1 for icon, and an image count of 1.
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)1);
        // In the single directory entry, a width and height byte of 0 means 256 pixels, followed
        // by a colour count of 0 and a reserved 0.
        w.Write(new byte[4]);
        w.Write((ushort)1);
        w.Write((ushort)32);
        w.Write(png.Length);
        // The image data starts after the 6-byte header and one 16-byte entry, so the offset is 6
        // + 16 = 22.
        w.Write(22);
        w.Write(png);
        // The hex colours match the RGB values above, for example 15,48,59 gives #0f303b.
        File.WriteAllText(Path.Combine(directory, "print-label-studio.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\"><title>PRINT LABEL STUDIO</title><rect width=\"64\" height=\"64\" rx=\"13\" fill=\"#0f303b\"/><path d=\"M12 23H39L53 37 39 51H12Z\" fill=\"#21a8a3\"/><path d=\"M12 12H38L52 26 38 40H12Z\" fill=\"white\"/><circle cx=\"39\" cy=\"26\" r=\"4\" fill=\"#ee7e31\"/><rect x=\"19\" y=\"20\" width=\"13\" height=\"4\" rx=\"1\" fill=\"#0f303b\"/><rect x=\"19\" y=\"28\" width=\"9\" height=\"4\" rx=\"1\" fill=\"#0f303b\"/></svg>");
    }
}
