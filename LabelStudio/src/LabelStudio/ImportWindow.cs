/*
 * Collects, for one imported table, which column supplies identifiers, which supplies quantities,
 * and the design field name for each column. The results reach the three public properties only
 * when OK passes its checks, and DialogResult tells the caller whether to read them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LabelStudio;

/// <summary>
/// Maps an imported table onto the job: the identifier column (or the sequential number), a field
/// name for each source column, and an optional quantity column. Nothing changes until OK.
/// </summary>
public sealed class ImportWindow : Window
{
    /// <summary>
    /// Empty means identifiers come from the sequential number rather than a column.
    /// </summary>
    public string Identifier { get; private set; } = "";
    /// <summary>Target field name → source column, for every column given another name.</summary>
    public Dictionary<string, string> Mapping { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty means no quantity column was chosen.
    /// </summary>
    public string QuantityColumn { get; private set; } = "";

    public ImportWindow(ImportedTable table)
    {
        Title = Localisation.T("Import data"); Width = 640; Height = 680; Background = Brushes.White; FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(22) };
        Content = UI.Scroll(panel);
        panel.Children.Add(UI.Text("Map imported columns", 22, true));
        panel.Children.Add(UI.Text($"{table.Records.Count} records · {table.Columns.Count} columns. Every value is kept as text, so identifiers keep their leading zeros.", 14, false));
        foreach (var note in table.Notes) panel.Children.Add(UI.Text(note, 12, false));
        // Item 0 is the prompt, so column i sits at index i + 1; OK subtracts one to map back.
        var identifier = UI.Choice(panel, "Identifier source", new[] { "Sequential number" }.Concat(table.Columns).ToList(), "Sequential number");
        var quantity = UI.Choice(panel, "Quantity column (optional)", new[] { "None" }.Concat(table.Columns).ToList(), "None");
        panel.Children.Add(UI.Text("Field name used in the design for each column", 16, true));
        // Each box starts with the column's own name, so a column left alone keeps that name.
        var names = table.Columns.Select(column => (column, box: UI.Field(panel, column, column))).ToList();
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(buttons);
        buttons.Children.Add(UI.Button("OK", () =>
        {
            var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (column, box) in names)
            {
                var target = box.Text.Trim();
                // Names are trimmed before the checks, so a box holding only spaces counts as
                // empty.
                if (target.Length == 0) throw new ArgumentException("Give every column a field name.");
                // Targets are compared ignoring case, so naming two columns "Code" and "code" is
                // rejected.
                if (!mapping.TryAdd(target, column)) throw new ArgumentException("Field names must be unique: " + target);
            }
            Mapping.Clear();
            // Only renamed columns are stored: "SKU" left as "SKU" is omitted, while "Part No"
            // renamed to "Part" stores Part → Part No; a change in case alone is stored, because
            // this comparison is exact.
            foreach (var map in mapping.Where(m => m.Key != m.Value)) Mapping[map.Key] = map.Value;
            // An index of 0 (the prompt) or -1 (nothing selected) gives an empty identifier.
            Identifier = identifier.SelectedIndex <= 0 ? "" : table.Columns[identifier.SelectedIndex - 1];
            QuantityColumn = quantity.SelectedIndex <= 0 ? "" : table.Columns[quantity.SelectedIndex - 1];
            DialogResult = true;
        }));
        buttons.Children.Add(UI.Button("Cancel", () => DialogResult = false));
    }
}
