using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LabelStudio;

/// <summary>
/// How every window of the program is presented. Software rendering is set once for the whole
/// process, as SharedDesktop.ReviewInteraction.Window sets it for a single window, so remote and
/// software-rendered sessions draw every window the same way.
/// </summary>
public static class WindowPresentation
{
    /// <summary>Must run before the first window is created.</summary>
    public static void Initialize() => RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

    /// <summary>
    /// Opens the registration window twice. Each time it must be presented in software, lay out
    /// its whole form (the trial, activation and close buttons) and render to a PNG in path.
    /// </summary>
    internal static void Verify(string path)
    {
        if (RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly) throw new Exception("Software presentation is not set for the program.");
        for (int open = 1; open <= 2; open++)
        {
            var window = new RegistrationWindow { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0 };
            try
            {
                window.Show();
                window.UpdateLayout();
                var buttons = MainWindow.Descendants(window).OfType<Button>().Select(b => (b.Content as TextBlock)?.Text ?? b.Content?.ToString()).ToList();
                foreach (var caption in new[] { "Start my 7-day email trial now", "Start my separate 30-day full trial now", "Activate registered copy", "Close" })
                    if (!buttons.Contains(Localisation.T(caption))) throw new Exception("Registration form is incomplete: " + caption);
                if (window.ActualWidth < 200 || window.ActualHeight < 200) throw new Exception("Registration window did not lay out.");
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render((Visual)window.Content);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var file = File.Create(Path.Combine(path, $"registration-{open}.png"));
                encoder.Save(file);
            }
            finally { window.Close(); }
        }
    }
}
