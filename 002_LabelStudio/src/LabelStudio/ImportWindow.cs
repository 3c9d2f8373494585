using System.Windows;

namespace LabelStudio;

public sealed class ImportWindow : Window
{
    public ImportWindow(ImportedTable table) => throw new NotImplementedException();
    public string Identifier { get; private set; } = "";
    public Dictionary<string, string> Mapping { get; } = [];
    public string QuantityColumn { get; private set; } = "";
}
