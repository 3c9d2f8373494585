/*
 * Loads a tab-separated translation table from an embedded resource when the class is first used.
 * Each row holds an English phrase followed by its translations, in the order of Codes. T
 * translates a phrase into the current Language and falls back to a few composition rules; any
 * other text comes back unchanged. Bind and Caption register TextBlocks, and Options gives combo
 * boxes an item template, so that both refresh when Set changes the language. Set can save the
 * choice to language.json, which Initialize reads back at startup.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LabelStudio;

/// <summary>
/// Applies a complete translation when a language is selected. User content is never translated.
/// </summary>
public static class Localisation
{
    /// <summary>
    /// Codes, Names and the columns of each phrase row are parallel, so index i refers to the same
    /// language in all three.
    /// </summary>
    public static readonly string[] Codes = ["en", "es", "fr", "de", "pt", "it", "ar", "hi", "zh-Hans", "ja"];
    public static readonly string[] Names = ["English", "Español", "Français", "Deutsch", "Português", "Italiano", "العربية", "हिन्दी", "简体中文", "日本語"];
    public static string Language { get; private set; } = "en";

    private static string SettingsPath => Path.Combine(Persistence.Root, "language.json");
    /// <summary>
    /// A malformed table makes this initialiser throw, so the first use of the class fails with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, string[]> phrases = Load();
    /// <summary>
    /// Weak references keep registration from holding closed controls alive; Set removes dead
    /// entries.
    /// </summary>
    private static readonly List<(WeakReference<TextBlock> block, string source)> labels = [];
    private static readonly List<WeakReference<ComboBox>> choices = [];
    private static readonly LanguageNotifier notifier = new();

    public static event Action? LanguageChanged;

    private static Dictionary<string, string[]> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PrintLabelStudio.Languages")!;
        using var reader = new StreamReader(stream);
        var values = new Dictionary<string, string[]>();
        // Blank lines are skipped, and a repeated first column makes Add throw.
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var columns = line.Split('\t');
            if (columns.Length != Codes.Length)
                throw new InvalidDataException("Language row has an incorrect number of translations: " + columns[0]);
            values.Add(columns[0], columns);
        }
        return values;
    }

    /// <summary>
    /// Raising PropertyChanged for Key makes every option binding run its converter again, even
    /// though the items themselves stay the same.
    /// </summary>
    private sealed class LanguageNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Key => Language;

        public void Notify()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Key)));
        }
    }

    private sealed class OptionConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // values[0] is the combo item itself; the notifier value only triggers a refresh.
            return T(values[0]?.ToString() ?? "");
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
            object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Examples: "+ Save" becomes "+ " plus the translation of "Save", "Width (mm)" keeps " (mm)"
    /// after the translated "Width", and "Top Left" translates each word. Lookups are
    /// case-sensitive.
    /// </summary>
    private static string Translate(string source, int index)
    {
        if (phrases.TryGetValue(source, out var row)) return row[index];
        if (source.StartsWith("+ "))
            return "+ " + Translate(source[2..], index);
        foreach (var suffix in new[] { " (mm)", " (in)", "…", " (F1)", " (this session)", " object" })
            if (source.EndsWith(suffix) &&
                phrases.TryGetValue(source[..^suffix.Length], out row)) return row[index] + suffix;
        var words = source.Split(' ');
        if (words.Length == 2 && new[] { "Top", "Middle", "Bottom" }.Contains(words[0]) &&
            new[] { "Left", "Centre", "Right" }.Contains(words[1]))
            return Translate(words[0], index) + " " + Translate(words[1], index);
        return source;
    }

    public static string T(string source)
    {
        // Set accepts only entries in Codes, so this index is never -1.
        return Translate(source, Array.IndexOf(Codes, Language));
    }

    public static TextBlock Bind(TextBlock block, string source)
    {
        // Only text the table can translate is tracked. Index 1 is a probe for the fallback rules,
        // so "Customer artwork" stays as written and untracked.
        if (phrases.ContainsKey(source) || Translate(source, 1) != source)
        { labels.Add((new(block), source)); Apply(block, source); }
        return block;
    }
    private static void Apply(TextBlock block, string source)
    { block.Text = T(source); block.FlowDirection = Language == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight; }

    public static void Initialize()
    {
        // A missing file keeps the current language. Unreadable JSON or an unsupported code falls
        // back to English, and nothing is written back.
        try { if (File.Exists(SettingsPath)) Set(JsonSerializer.Deserialize<string>(File.ReadAllText(SettingsPath)) ?? "en", false); }
        catch { Set("en", false); }
    }

    public static void Set(string code, bool save = true)
    {
        if (!Codes.Contains(code)) throw new ArgumentException("Unsupported interface language.");
        if (save)
        {
            Directory.CreateDirectory(Persistence.Root);
            // The new content is written in full before it replaces language.json.
            var temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(code));
            File.Move(temp, SettingsPath, true);
        }
        // This is computed before Language changes. Only labels still showing the old translation
        // are updated, so text that other code has since replaced is kept.
        var changed = labels.Where(x => x.block.TryGetTarget(out var b) && b.Text == T(x.source)).ToList();
        Language = code;
        foreach (var (weak, source) in changed)
            if (weak.TryGetTarget(out var block)) Apply(block, source);
        labels.RemoveAll(x => !x.block.TryGetTarget(out _));
        choices.RemoveAll(x => !x.TryGetTarget(out _));
        notifier.Notify();
        LanguageChanged?.Invoke();
    }

    public static void Show(Window owner)
    {
        var window = new Window { Owner = owner, Title = Brand.WindowTitle + " · Language", Width = 600, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = System.Windows.Media.Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(24) };
        window.Content = UI.Scroll(panel);
        panel.Children.Add(UI.Text("Language", 24, true));
        var list = new ComboBox { ItemsSource = Names, SelectedIndex = Array.IndexOf(Codes, Language), MinWidth = 280, FontSize = 18 };
        panel.Children.Add(list);
        panel.Children.Add(UI.Text("Operator manuals and hover help follow your language. Detailed API reference and some technical messages remain in English.", 14, false));
        // Names and Codes are parallel, so the selected index picks the matching code.
        panel.Children.Add(UI.Button("Apply", () => { Set(Codes[list.SelectedIndex]); window.Close(); }));
        panel.Children.Add(UI.Button("Cancel", window.Close));
        window.ShowDialog();
    }

    /// <summary>Fails if a supported language omitted a translation. Restores the original language.</summary>
    internal static void Verify()
    {
        // Checks each language, that data-like strings pass through unchanged, that replaced text
        // survives a switch, that Arabic flows right to left, and that a saved choice persists.
        // The finally block also saves the original language.
        var original = Language;
        try
        {
            foreach (var code in Codes)
            {
                Set(code, false);
                if (string.IsNullOrWhiteSpace(T("Save")) ||
                    (code != "en" && T("Save") == "Save"))
                    throw new Exception("Missing language: " + code);
                if (T("L7173") != "L7173" || T("{id}") != "{id}")
                    throw new Exception("Non-interface data translated");
            }

            Set("en", false);
            var control = Bind(new TextBlock(), "Save");
            control.Text = "Customer artwork";
            Set("fr", false);
            if (control.Text != "Customer artwork")
                throw new Exception("Dynamic content overwritten");

            var rtl = Bind(new TextBlock(), "Save");
            Set("ar", false);
            if (rtl.FlowDirection != System.Windows.FlowDirection.RightToLeft)
                throw new Exception("Arabic text direction");
            Set("ja");
            Set("en", false);
            Initialize();
            if (Language != "ja") throw new Exception("Language preference did not persist");
        }
        finally { Set(original); }
    }

    public static void Options(ComboBox combo)
    {
        choices.Add(new(combo));
        OptionTemplate(combo);
    }

    private static void OptionTemplate(ComboBox combo)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        var binding = new MultiBinding { Converter = new OptionConverter() };
        // The empty Binding supplies the item; the second binding ties the template to
        // notifier.Notify.
        binding.Bindings.Add(new Binding());
        binding.Bindings.Add(new Binding(nameof(LanguageNotifier.Key)) { Source = notifier });
        text.SetBinding(TextBlock.TextProperty, binding);
        combo.ItemTemplate = new DataTemplate { VisualTree = text };
    }
    public static void ConfigureUi()
    {
        // This runs for every MenuItem's Loaded event. String headers become bound TextBlocks, so
        // later loads find a TextBlock and leave it alone.
        EventManager.RegisterClassHandler(typeof(MenuItem), FrameworkElement.LoadedEvent, new RoutedEventHandler(
            (sender, e) =>
            {
                if (sender is MenuItem item && item.Header is string source)
                    item.Header = Caption(source);
            }));
    }
    /// <summary>
    /// The text is preset to the source, so untracked phrases still display.
    /// </summary>
    public static TextBlock Caption(string source) => Bind(new TextBlock { Text = source }, source);
}
