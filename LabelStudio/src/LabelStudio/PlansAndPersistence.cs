/*
 * Turns an editable label job into a frozen print plan and stores jobs, plans and production
 * history as JSON. Freeze deep-copies the job, validates it, sorts the usable sheet positions into
 * feed reading order and gives each copy of each selected record a page and a position. Feed,
 * Place and PageSize map stock coordinates onto the rotated page. Expand and Manifest turn
 * allocations into text. Reprint repacks chosen labels from an existing plan, and Persistence
 * supplies the cloning, hashing, replace-on-write files and history events.
 */
using System.Collections;
using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LabelStudio;

public static class Plans
{
   public static JobPlan Freeze(LabelJob source)
   {
      // Works on a JSON round-trip copy, so later edits to the source job do not reach the plan.
      var j = Persistence.Clone(source);
      j.Stock.Validate();
      j.Calibration.Validate();
      j.Imprint.Validate(j.ImprintExtra);
      LayoutSettings.Validate(j);
      if (j.Schema != 1 || !Enum.IsDefined(j.Ink) || j.FeedRotation is not (0 or 90 or 180 or 270)
         || j.Bleed < 0 || j.Bleed > j.Stock.MaxBleed || j.Start < 0 || j.Increment < 1 || j.Padding is < 0 or > 18)
         throw new ArgumentException("Invalid job settings. Use non-negative numbers, positive increments and at most 10,000 records.");
      if (j.Records.Count > 10000 || j.Objects.Count > 500) throw new ArgumentException("Invalid job settings. Use non-negative numbers, positive increments and at most 10,000 records.");
      // An applied calibration must match this stock's id and version, a sheet size within 0.001,
      // and the orientation that the feed rotation produces.
      if (j.Calibration.Applied && (j.Calibration.StockId != j.Stock.Id || j.Calibration.StockVersion != j.Stock.Version
         || Math.Abs(j.Calibration.SheetWidth - j.Stock.SheetWidth) > .001 || Math.Abs(j.Calibration.SheetHeight - j.Stock.SheetHeight) > .001 || j.Calibration.Orientation != FeedOrientation(j)))
         throw new ArgumentException("Calibration belongs to a different stock, version, sheet size or feed orientation. Choose a matching profile or reset calibration.");
      var positions = j.Stock.Positions();
      if (j.ExcludedPositions.Any(i => i < 0 || i >= positions.Count)) throw new ArgumentException("An excluded position is outside this stock.");
      var usable = Enumerable.Range(0, positions.Count).Where(i => !j.ExcludedPositions.Contains(i)).ToList();
      if (usable.Count == 0) throw new ArgumentException("Choose at least one sheet position.");
      var feed = Feed(j);
      // Sorts positions by each label's centre after the feed transform. Y is rounded to four
      // decimals so labels in one printed row group together, and ties are then ordered left to
      // right by X.
      usable = usable.OrderBy(i => Math.Round(feed.Transform(new Point(positions[i].X + positions[i].Width / 2, positions[i].Y + positions[i].Height / 2)).Y, 4))
         .ThenBy(i => feed.Transform(new Point(positions[i].X + positions[i].Width / 2, positions[i].Y + positions[i].Height / 2)).X).ToList();
      var plan = new JobPlan { Job = j };
      long rank = 0;
      int labelCount = 0;
      var ids = new HashSet<string>(StringComparer.Ordinal);
      foreach (var selectedRecord in j.Records.Where(r => r.Selected))
      {
         if (selectedRecord.Quantity is < 1 or > 1000)
            throw new ArgumentException($"Row {selectedRecord.SourceRow}: quantity must be 1–1,000.");
         // Without an IdField, identifiers are numbered by record rank, not by copy. Example:
         // Prefix "A", Start 5, Increment 2 and Padding 3 give "A005", "A007", "A009". The checked
         // arithmetic throws OverflowException instead of wrapping.
         var identifier = j.IdField.Length > 0
            ? (selectedRecord.Fields.TryGetValue(j.IdField, out var sourceIdentifier) ? sourceIdentifier
               : throw new ArgumentException($"Row {selectedRecord.SourceRow}: missing identifier field {j.IdField}."))
            : j.Prefix + checked(j.Start + rank * j.Increment).ToString("D" + j.Padding, System.Globalization.CultureInfo.InvariantCulture) + j.Suffix;
         if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException($"Row {selectedRecord.SourceRow}: identifier is empty.");
         if (!ids.Add(identifier) && !j.AllowDuplicateIds) throw new ArgumentException($"Row {selectedRecord.SourceRow}: identifier {identifier} is repeated. Correct the data or explicitly allow duplicate identifiers. Quantity copies are already allowed.");
         for (var copy = 1; copy <= selectedRecord.Quantity; copy++)
         {
            if (labelCount >= 20000) throw new ArgumentException("Maximum 20,000 labels per plan. Split this job into smaller runs.");
            // Labels fill the usable positions in order and wrap to the next page. With 3 usable
            // positions, labelCount 5 goes to page 1 at usable[2]. Each copy gets its own
            // case-insensitive copy of the record's fields.
            plan.Labels.Add(new(labelCount / usable.Count, usable[labelCount % usable.Count], selectedRecord.Key, selectedRecord.SourceRow, identifier, copy,
               new Dictionary<string, string>(selectedRecord.Fields, StringComparer.OrdinalIgnoreCase)));
            labelCount++;
         }
         rank++;
      }
      return labelCount == 0 ? throw new ArgumentException("Select at least one record.") : plan;
   }
   public static string FeedOrientation(LabelJob j) => j.FeedRotation is 90 or 270
      ? (j.Stock.SheetWidth > j.Stock.SheetHeight ? "Portrait" : "Landscape") : j.Stock.Orientation;
   /// <summary>
   /// For 90, (x, y) maps to (SheetHeight − y, x). For 180, it maps to (SheetWidth − x, SheetHeight
   /// − y). For 270, it maps to (y, SheetWidth − x). In each case the result lands inside the
   /// rectangle that PageSize returns.
   /// </summary>
   public static Matrix Feed(LabelJob j) => j.FeedRotation switch
   {
      90 => new(0, 1, -1, 0, j.Stock.SheetHeight, 0),
      180 => new(-1, 0, 0, -1, j.Stock.SheetWidth, j.Stock.SheetHeight),
      270 => new(0, -1, 1, 0, 0, j.Stock.SheetWidth),
      _ => Matrix.Identity
   };
   public static Matrix Place(LabelJob j, LabelPosition p, bool corrected = true)
   {
      var feed = Feed(j);
      // Translates to the position's origin, then applies the feed rotation, with no calibration.
      if (!corrected) { var m = new Matrix(1, 0, 0, 1, p.X, p.Y); m.Append(feed); return m; }
      var all = j.Stock.Positions();
      int rows = all.Max(h => h.Row) + 1, cols = all.Max(k => k.Column) + 1;
      // Converts the grid cell to its row and column on the rotated page. Example: at 90 on a
      // 3-row sheet, row 0 column 1 becomes row 1 column 2.
      var (row, column) = j.FeedRotation switch { 90 => (p.Column, rows - 1 - p.Row), 180 => (rows - 1 - p.Row, cols - 1 - p.Column), 270 => (cols - 1 - p.Column, p.Row), _ => (p.Row, p.Column) };
      return j.Calibration.Transform(p, feed, row, column);
   }
   public static Size PageSize(LabelJob j) => j.FeedRotation is 90 or 270 ? new(j.Stock.SheetHeight, j.Stock.SheetWidth) : new(j.Stock.SheetWidth, j.Stock.SheetHeight);
   /// <summary>
   /// Replaces each {name} token. The names id, row, copy and sheet match in any case, and sheet is
   /// 1-based. Any other name must be a field of the allocation, or the call throws.
   /// </summary>
   public static string Expand(string pattern, Allocation a) => System.Text.RegularExpressions.Regex.Replace(pattern, @"\{([^{}]+)\}", m =>
      m.Groups[1].Value.ToLowerInvariant() switch { "id" => a.Identifier, "row" => a.SourceRow.ToString(), "copy" => a.Copy.ToString(), "sheet" => (a.Page + 1).ToString(),
         var _ => a.Fields.TryGetValue(m.Groups[1].Value, out var v) ? v : throw new ArgumentException($"Row {a.SourceRow}: missing field {m.Groups[1].Value}.") });
   public static JobPlan Reprint(JobPlan old, IEnumerable<string> recordKeys)
   {
      var selected = recordKeys.ToHashSet();
      var p = Persistence.Clone(old);
      p.PlanId = Guid.NewGuid().ToString("N")[..12];
      p.FrozenAt = DateTimeOffset.Now;
      p.ReprintOf = old.PlanId;
      var chosen = old.Labels.Where(l => selected.Contains(l.RecordKey)).ToList();
      if (chosen.Count == 0) throw new ArgumentException("Select records to reprint.");
      // The slots are the distinct positions that a fresh freeze of the original job fills, in
      // first-use order. The chosen labels are packed into them from page 0 and keep their
      // identifiers, copies and fields.
      var slots = Plans.Freeze(old.Job).Labels.Select(l => l.Position).Distinct().ToList();
      p.Labels = chosen.Select((l, i) => l with { Page = i / slots.Count, Position = slots[i % slots.Count] }).ToList();
      return p;
   }
   /// <summary>
   /// Rows are separated by CRLF, and page and position are 1-based. Q wraps text in double quotes
   /// and doubles any embedded quote, so a"b becomes "a""b".
   /// </summary>
   public static string Manifest(JobPlan p) => "plan,page,position,source_row,record_key,identifier,copy\r\n" + string.Join("\r\n", p.Labels.Select(l =>
      string.Join(",", [Q(p.PlanId), l.Page + 1, l.Position + 1, l.SourceRow, Q(l.RecordKey), Q(l.Identifier), l.Copy])));
   internal static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}

public static class Persistence
{
   public static string Root { get; set; } =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LabelPrintingStudio");
   public static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
   /// <summary>
   /// Only members that the serializer writes survive the copy.
   /// </summary>
   public static T Clone<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value, Options), Options)!;
   /// <summary>
   /// Upper-case hex SHA-256 of the job's indented JSON. Any change to a serialized value changes
   /// the fingerprint.
   /// </summary>
   public static string Fingerprint(LabelJob j) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(j, Options))));
   public static void Save<T>(string path, T value)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
      // The target is replaced only by a fully written file. If the write or the move fails, the
      // finally block deletes the leftover temporary file.
      var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try { File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value, Options)); File.Move(temp, path, true); }
      finally { if (File.Exists(temp)) File.Delete(temp); }
   }
   public static T Read<T>(string path)
   {
      // A document that deserializes to null, such as the literal null, is rejected as empty.
      if (new FileInfo(path).Length > 80_000_000) throw new ArgumentException("File exceeds 80 MB. Use a smaller job.");
      return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new ArgumentException("The file is empty.");
   }
   public static void Event(JobPlan p, string kind, string detail)
   {
      // Each event rewrites the plan snapshot in the plan's history folder. Each event file is
      // named by the current UTC tick count, so the files sort by write time.
      var directory = Path.Combine(Root, "History", p.PlanId);
      Save(Path.Combine(directory, "plan.labelplan"), p);
      Save(Path.Combine(directory, DateTime.UtcNow.Ticks + ".event.json"), new ProductionEvent(DateTimeOffset.Now, p.PlanId, kind, detail));
   }
   public static List<Stock> Catalogue() { using var db = new StockDatabase(); return db.All(); }
}
