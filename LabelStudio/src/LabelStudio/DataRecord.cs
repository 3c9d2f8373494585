namespace LabelStudio;

public sealed class DataRecord
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public int SourceRow { get; set; } = 1;
    public bool Selected { get; set; } = true;
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Field lookups ignore case, so names differing only in case share one entry. Any dictionary
    /// assigned, including one rebuilt by JSON reading or cloning, is copied to ignore case too.
    /// </summary>
    public Dictionary<string, string> Fields { get => fields; set => fields = new(value, StringComparer.OrdinalIgnoreCase); }
    Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);
}
