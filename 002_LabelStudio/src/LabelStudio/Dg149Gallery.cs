using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LabelStudio;

internal sealed class Dg149GalleryState
{
    internal MainWindow owner = null!;
    internal Window window = null!;
    internal ComboBox choice = null!;
    internal TextBox search = null!;
    internal Slider textSize = null!;
    internal TextBlock[] blocks = [];
    internal void LoadSelected() => throw new NotImplementedException();
    internal void SearchChanged(object sender, TextChangedEventArgs e) => throw new NotImplementedException();
    internal void TextSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => throw new NotImplementedException();
    internal void Retranslate() => throw new NotImplementedException();
    internal void DetachLanguage(object? sender, EventArgs e) => throw new NotImplementedException();
    internal void ForgetGallery(object? sender, EventArgs e) => throw new NotImplementedException();
    internal void GalleryKeyDown(object sender, KeyEventArgs e) => throw new NotImplementedException();
}

internal static class Dg149ExampleGuide
{
    internal static readonly string[] Paragraphs = [];
    internal static Window Build() => throw new NotImplementedException();
    internal static (TextBlock[] block, UIElement panel) BuildPage(Window gallery) => throw new NotImplementedException();
}
