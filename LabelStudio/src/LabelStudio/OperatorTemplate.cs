/*
 * Locks a master LabelJob into a template that lists which data fields operators may fill.
 * Validate checks the list against the fields the design actually uses and then passes the design
 * to Plans.Freeze. Prepare runs Validate again, clones the design and builds fresh records where
 * only approved fields take operator values. EditableRows gives the design's rows cut down to
 * those fields. OperatorRun pairs a template with rows, and BusinessFiles writes bytes through a
 * temporary file.
 */
using System.IO;

namespace LabelStudio;

/// <summary>Approved in-app editor field; the master design still owns every layout property.</summary>
public sealed class OperatorField
{
    public string Name { get; set; } = "";
    public bool Required { get; set; } = true;
}

/// <summary>Locked production sheet that non-designers can use without design controls.</summary>
public sealed class OperatorTemplate
{
    public int Version { get; set; } = 1;
    public LabelJob Design { get; set; } = new();
    public List<OperatorField> Fields { get; set; } = new();

    /// <summary>
    /// Gathers field names from record keys, from {name} placeholders in Text and AssetId of all
    /// objects including overrides, and from IdField. It drops id, row, sheet and copy, removes
    /// duplicates ignoring case and sorts the rest. For example, "{Product} {id}" contributes only
    /// Product.
    /// </summary>
    public static string[] AvailableFields(LabelJob job) => job.Records.SelectMany(r => r.Fields.Keys).Concat(job.Objects.Concat(job.Overrides.Values.SelectMany(x => x)).SelectMany(o => System.Text.RegularExpressions.Regex.Matches(o.Text + " " + o.AssetId, @"\{([^{}]+)\}").Select(m => m.Groups[1].Value))).Concat(string.IsNullOrWhiteSpace(job.IdField) ? Array.Empty<string>() : new[] { job.IdField }).Where(x => !new[]{"id","row","sheet","copy"}.Contains(x,StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();

    public void Validate()
    {
        // The template is rejected for a version other than 1, a null design or list, more than 40
        // fields, a blank name or one over 100 characters, or two names that differ only in case.
        if (Version != 1 || Design == null || Fields == null || Fields.Count > 40 || Fields.Any(f => string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 100) || Fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Fields.Count) throw new ArgumentException("Invalid operator template or duplicate field names (maximum 40 fields).");
        var available = AvailableFields(Design); if (Fields.Any(f => !available.Contains(f.Name, StringComparer.OrdinalIgnoreCase))) throw new ArgumentException("An approved field is not part of this design.");
        if (Design.Overrides.Count > 0) throw new ArgumentException("Operator templates require one master design. Remove position overrides before saving this template.");
        Plans.Freeze(Design);
    }

    /// <summary>Converts untrusted operator rows into a copy where only approved fields can change.</summary>
    public LabelJob Prepare(IEnumerable<DataRecord> input)
    {
        Validate();
        List<DataRecord> rows = input.ToList();
        if (rows.Count > 10000) throw new ArgumentException("Maximum 10,000 operator records.");
        LabelJob job = Persistence.Clone(Design);
        HashSet<string> allowed = Fields.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if the design has two records with the same key.
        var prototypes = Design.Records.ToDictionary(r => r.Key, StringComparer.Ordinal);
        job.Records = new();
        HashSet<string> keys = new();
        foreach (DataRecord row in rows)
        {
            if (!keys.Add(row.Key)) throw new ArgumentException("Duplicate operator record identity.");
            // A row whose key is unknown copies the first design record, or an empty one if there
            // is none. Unapproved fields keep the prototype's values, and SourceRow is renumbered
            // 1, 2, 3… in input order.
            DataRecord r = Persistence.Clone(prototypes.GetValueOrDefault(row.Key) ?? Design.Records.FirstOrDefault() ?? new DataRecord()); r.Key = row.Key; r.SourceRow = job.Records.Count + 1; r.Selected = row.Selected; r.Quantity = row.Quantity;
            foreach (var field in Fields)
            {
                // Keys are matched ignoring case. A missing key gives a default pair whose null
                // Value becomes "".
                string value = row.Fields.FirstOrDefault(p => p.Key.Equals(field.Name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
                if (value.Length > 4000) throw new ArgumentException($"Row {r.SourceRow}: {field.Name} exceeds 4,000 characters.");
                // The required check applies only to selected rows, so unselected rows may leave
                // approved fields blank.
                if (row.Selected && field.Required && string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"Row {r.SourceRow}: {field.Name} is required.");
                r.Fields[field.Name] = value;
            }
            // Any extra key throws, and the whole call fails with no job returned even if earlier
            // rows were accepted.
            if (row.Fields.Keys.Any(k => !allowed.Contains(k))) throw new ArgumentException("An operator record tried to change a field outside the approved template.");
            job.Records.Add(r);
        }
        Plans.Freeze(job);
        return job;
    }

    /// <summary>
    /// Each copy keeps only approved fields, and a field the design record lacks gets "".
    /// </summary>
    public List<DataRecord> EditableRows() => Design.Records.Select(r => new DataRecord { Key = r.Key, SourceRow = r.SourceRow, Selected = r.Selected, Quantity = r.Quantity, Fields = Fields.ToDictionary(f => f.Name, f => r.Fields.GetValueOrDefault(f.Name, ""), StringComparer.OrdinalIgnoreCase) }).ToList();

    public static OperatorTemplate Example(bool workshop)
    {
        // The manufacturer layout: a personal copy keeps the code but is not the example's stock.
        Stock stock = Persistence.Catalogue().Single(s => s.Code == "LP21/63" && !s.IsPersonal);
        LabelJob job = new() { Title = workshop ? "Workshop asset labels" : "Shop price labels", Stock = stock, IdField = "Code",
            Objects = new() { new DesignObject { Name = "Product", X = 4, Y = 4, Width = 31, Height = 12, FontSize = 14, AutoFitText = true, MinimumFontSize = 8, Bold = true, Text = "{Product}" },
            new DesignObject { Name = "Detail", X = 4, Y = 18, Width = 31, Height = 8, FontSize = 10, AutoFitText = true, MinimumFontSize = 7, Text = workshop ? "{Location}" : "{Price}" },
            new DesignObject { Name = "Batch", X = 4, Y = 28, Width = 31, Height = 6, FontSize = 8, Text = "{Batch}" },
            new DesignObject { Name = "QR", Kind = ObjectKind.QR, X = 38, Y = 7, Width = 20, Height = 20, Text = "{id}" } } };
        // Quantity is 2 on every fourth row (4, 8, …), Code is zero-padded (7 → "000007"), the
        // price is 3 + i % 4 (row 1 → £4.50), and the shelf is i % 6 + 1 (row 6 → Shelf 1).
        for (int i = 1; i <= 24; i++) job.Records.Add(new DataRecord { SourceRow = i, Quantity = i % 4 == 0 ? 2 : 1, Fields = new(StringComparer.OrdinalIgnoreCase) { ["Code"] = i.ToString("D6"), ["Product"] = workshop ? $"Workshop tool {i}" : i % 5 == 0 ? "Handmade lavender soap — large" : "Handmade soap " + i, ["Batch"] = "DEMO-26", [workshop ? "Location" : "Price"] = workshop ? "Shelf " + (i % 6 + 1) : "£" + (3 + i % 4) + ".50" } });
        // For the shop example this gives Batch, Code, Price and Product, all required by default.
        // {id} is excluded.
        return new OperatorTemplate { Design = job, Fields = AvailableFields(job).Select(n => new OperatorField { Name = n }).ToList() };
    }
}

/// <summary>Batch of clean operator rows and the locked template they use.</summary>
public sealed class OperatorRun
{
    public int Version { get; set; } = 1;
    public OperatorTemplate Template { get; set; } = new();
    public List<DataRecord> Rows { get; set; } = new();
}

public static class BusinessFiles
{
    public static void WriteBytes(string path, byte[] bytes)
    {
        // The temporary name sits beside the target and includes a fresh GUID, so concurrent
        // writes don't collide. The move then replaces any existing file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // If the write or move throws, the finally block removes the leftover temporary file.
        // After a successful move it no longer exists.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
