namespace LabelStudio;

public sealed class DataRecord
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public int SourceRow { get; set; } = 1;
    public bool Selected { get; set; } = true;
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Field lookups ignore case, so names differing only in case share one entry.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
