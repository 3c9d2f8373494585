using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LabelStudio;

public sealed partial class MainWindow
{
    /// <summary>
    /// The open examples gallery (ShowLabelExamples builds it): its controls and the handlers that
    /// search, scale, translate, load and forget it.
    /// </summary>
    internal sealed class ExampleGalleryState
    {
        internal MainWindow owner = null!;
        internal Window window = null!;
        internal ComboBox choice = null!;
        internal TextBox search = null!;
        internal Slider textSize = null!;
        internal TextBlock[] blocks = [];

        /// <summary>
        /// Asks before replacing the current job: Yes saves it first, No replaces it with Undo
        /// available, Cancel keeps it. A loaded example closes the gallery.
        /// </summary>
        internal void LoadSelected()
        {
            if (choice.SelectedIndex < 0) return;
            var decision = MessageBox.Show(window, Localisation.T("Load this example into the current editor? Choose Yes to save your current job first, No to replace it with Undo available, or Cancel to keep working."), Localisation.T("Review example replacement"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            string? target = null;
            if (decision == MessageBoxResult.Yes)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Portable label job|*.labeljob", FileName = owner.Job.Title + ".labeljob" };
                if (dialog.ShowDialog(window) == true) target = dialog.FileName;
            }
            if (owner.ApplyLabelExample(choice.SelectedIndex, decision, target!)) window.Close();
        }

        /// <summary>Shows the paragraphs whose translated text holds the search text.</summary>
        internal void SearchChanged(object sender, TextChangedEventArgs e) => Filter();

        internal void TextSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { foreach (var block in blocks) block.FontSize = textSize.Value; }

        internal void Retranslate() { window.Title = Localisation.T("Examples and workflows"); Filter(); }

        internal void DetachLanguage(object? sender, EventArgs e) => Localisation.LanguageChanged -= Retranslate;

        internal void ForgetGallery(object? sender, EventArgs e) { if (ReferenceEquals(owner.exampleGallery, window)) owner.exampleGallery = null; }

        /// <summary>F1 opens the operator manual and Escape closes the gallery.</summary>
        internal void GalleryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1) { owner.Guide(); e.Handled = true; }
            else if (e.Key == Key.Escape) { window.Close(); e.Handled = true; }
        }

        void Filter()
        {
            for (int i = 0; i < blocks.Length; i++)
                blocks[i].Visibility = Localisation.T(LabelExampleGuide.Paragraphs[i]).Contains(search.Text, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Keeps the open examples gallery's title in the language just chosen.</summary>
    void RetitleExampleGallery() { if (exampleGallery != null) exampleGallery.Title = Localisation.T("Examples and workflows"); }
}

/// <summary>
/// Who the examples are for and the scenarios they show, one paragraph each; the interface
/// translations hold every paragraph.
/// </summary>
internal static class LabelExampleGuide
{
    internal static readonly string[] Paragraphs =
    [
        "Who this is for: offices, workshops and community groups that print labels on standard sheets.",
        "Warehouse QR: 42 storage locations get QR codes from a spreadsheet, ready to scan.",
        "Workshop tools: 30 tools get Code 128 barcodes whose identifiers keep their leading zeros.",
        "Community mailing: 63 address labels are merged from a member list and checked before printing.",
    ];

    /// <summary>The gallery window, titled in the current language.</summary>
    internal static Window Build() => new() { Title = Localisation.T("Examples and workflows") };

    /// <summary>One text block per paragraph, stacked in a panel.</summary>
    internal static (TextBlock[] block, UIElement panel) BuildPage(Window gallery)
    {
        var blocks = Paragraphs.Select(text => UI.Text(text, 16, false)).ToArray();
        var panel = new StackPanel { Margin = new Thickness(8) };
        foreach (var block in blocks) panel.Children.Add(block);
        return (blocks, panel);
    }
}
