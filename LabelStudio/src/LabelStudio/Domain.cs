using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using SharedPrinting;

namespace LabelStudio;

/// <summary>Sheet-level print alignment. Operators trim labels after a calibration
/// print, so this is four deltas, not one per label. <c>Name</c> identifies the
/// printer+tray combination in the library — the physical truth that an offset
/// belongs to is which sheet goes through which tray, not the suggestion text.
/// Page margins and label size are deliberately absent: grain and finishing differ
/// between sheets, so those belong to the stock, fixed once proven.</summary>
public sealed class Calibration
{
    public string Name { get; set; } = "Uncalibrated";

    // The exact path descriptor the operator selected when this was measured, plus
    // the sheet it was measured on. The calibration stops applying the moment any
    // of them stops matching — not the printer alone (correct tray, different
    // driver profile) and not the tray alone (same tray name, different orientation
    // or media: physically a different path), and a measurement made on one sheet
    // does not hold for another.
    public string Printer  { get; set; } = "";
    public string Driver   { get; set; } = "";
    public string Tray     { get; set; } = "";
    public string Media    { get; set; } = "";
    public string StockId  { get; set; } = "";
    public string StockVersion { get; set; } = "";
    public string Orientation  { get; set; } = "Portrait";

    /// <summary>Sheet size this was measured on. Including it matters: the same
    /// sizes repeat across families with different dimensions (letter vs half-Letter,
    /// A-series vs US), and they can land on driver names that match.</summary>
    public double SheetWidth  { get; set; }
    public double SheetHeight { get; set; }

    public double OffsetX  { get; set; }  // mm, + right
    public double OffsetY  { get; set; }  // mm, + down
    public double PitchX   { get; set; }  // horizontal adjustment per column, mm
    public double PitchY   { get; set; }  // vertical adjustment per row, mm
    public double Rotation { get; set; }  // degrees, positive clockwise
    public double AnchorX  { get; set; }  // mm, pivot for rotation
    public double AnchorY  { get; set; }

    [JsonIgnore]
    public bool Applied => new[] { OffsetX, OffsetY, PitchX, PitchY, Rotation }.Any(n => n != 0);

    /// <summary>Applies only when every identity field matches, so measurements do
    /// not leak between orientations or sheets that share a driver and tray name.</summary>
    public bool Matches(Stock s, string printer, string driver, string tray, string media, string orientation)
        => StockId == s.Id && StockVersion == s.Version
           && Math.Abs(SheetWidth - s.SheetWidth) < 0.01
           && Math.Abs(SheetHeight - s.SheetHeight) < 0.01
           && Printer == printer && Driver == driver
           && Tray == tray && Media == media && Orientation == orientation;

    /// <summary>Where a label's cut goes on the sheet, in millimetres. A feed
    /// rotation moves the GRID, not the page, so the stock maps coordinates first
    /// and the calibration pitches then follow the physical row and column — no
    /// per-plan pitch swapping anywhere.</summary>
    public Matrix Transform(LabelPosition p, Matrix? feed = null, int? physicalRow = null, int? physicalColumn = null)
    {
        var m = Matrix.Identity;
        m.Translate(p.X, p.Y);
        if (feed is { } f) m.Append(f);
        // Pitch is added after the feed matrix, so it scales with the physical column and row the
        // sheet travels through. For example, physical column 3 with PitchX 0.4 shifts the cut 1.2
        // mm right; when no physical index is given, the layout row or column is used.
        m.Translate((physicalColumn ?? p.Column) * PitchX, (physicalRow ?? p.Row) * PitchY);
        // WPF's RotateAt takes degrees. Rotating after the pitch skews the whole adjusted grid
        // about the anchor rather than each label about its own corner.
        m.RotateAt(Rotation, AnchorX, AnchorY);
        // The offset is appended last, so it stays a plain shift in sheet axes and is never turned
        // by the skew.
        m.Translate(OffsetX, OffsetY);
        return m;
    }

    /// <summary>Movements, pitch per label and skew are different kinds of error:
    /// one is a whole-sheet shift, one accumulates across the sheet, one rotates it.
    /// Limits keep a misplaced keystroke from becoming a reprint.</summary>
    public void Validate()
    {
        // The finiteness check must run first: NaN fails every greater-than comparison and would
        // otherwise pass the limits. The anchor is only required to be finite, not range-limited.
        if (!new[] { OffsetX, OffsetY, PitchX, PitchY, Rotation, AnchorX, AnchorY }.All(double.IsFinite)
            || Math.Abs(OffsetX) > 30 || Math.Abs(OffsetY) > 30
            || Math.Abs(PitchX) > 3 || Math.Abs(PitchY) > 3
            || Math.Abs(Rotation) > 3)
            throw new ArgumentException("Calibration limits: movement ±30 mm, pitch ±3 mm per row/column, skew ±3 degrees.");
    }
}

/// <summary>Optional pre-planned safe zone in stock space. It is applied before
/// export, so browser, PDF and thumbnails all see the same object positions;
/// the operator should not then draw or edit labels in a parallel hidden area.</summary>
public sealed record TextArtBox(double X, double Y, double Width, double Height)
{
    public Rect Rect() => new(X, Y, Width, Height);
}

/// <summary>How the output is inked; the order matches LayoutSettings.ColourNames, whose index is cast to it.</summary>
public enum InkMode { Colour, Greyscale, BlackAndWhite, Cmyk }

public sealed class LabelJob
{
    public int Schema { get; set; } = 1;
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "Workshop labels";
    public Stock Stock { get; set; } = new();
    public List<DesignObject> Objects { get; set; } = [];
    public List<DataRecord> Records { get; set; } = [];
    public Dictionary<string, string> Assets { get; set; } = [];

    /// <summary>How each distinct customer, revision and outcome is identified.
    /// Empty means records are compared field by field before anything is labelled.</summary>
    public string IdField { get; set; } = "";

    /// <summary>Data sources imported into this job.</summary>
    public List<string> ImportedDataSources { get; set; } = [];
    /// <summary>Customer, version or finished-article overrides keyed by identity.</summary>
    public Dictionary<string, List<DesignObject>> Overrides { get; set; } = [];

    /// <summary>First number printed. Pads out to <see cref="Padding"/> digits so a later
    /// batch in the same series never repeats an earlier number.</summary>
    public long Start { get; set; } = 1;

    /// <summary>Gap between consecutive labels in the series. Only used when an object
    /// is bound to the label number.</summary>
    public long Increment { get; set; } = 1;
    public int Padding { get; set; } = 5;
    public string Prefix { get; set; } = "AS-";
    public string Suffix { get; set; } = "";

    /// <summary>One-based positions demonstrated but unused on a partially damaged
    /// stock. This is explicit allocation state; it never blanks a field.</summary>
    public List<int> ExcludedPositions { get; set; } = [];

    /// <summary>Whether the same identifier may appear on more than one label.</summary>
    public bool AllowDuplicateIds { get; set; }
    public string SubstrateColour { get; set; } = "#FFFFFF";
    public Calibration Calibration { get; set; } = new();
    public PrinterImprint Imprint { get; set; } = new() { Placement = "Every page", BandMm = 10, InsetMm = 3, FontSize = 8 };
    public string ImprintExtra { get; set; } = "";
    public string Currency { get; set; } = "GBP";
    public decimal SheetCost { get; set; }
    public decimal PrintingCost { get; set; }

    /// <summary>Rotation of the layout grid as it is fed through the printer.</summary>
    public int FeedRotation { get; set; }

    /// <summary>The ink mode this job is asking for.</summary>
    public InkMode Ink { get; set; }

    /// <summary>Whether the stock is transparent rather than an opaque substrate.</summary>
    public bool TransparentStock { get; set; }

    /// <summary>Margin between artwork and the cut, in millimetres.</summary>
    public double Bleed { get; set; }
    public TextArtBox? TextArea { get; set; }
}

public sealed record Allocation(int Page, int Position, string RecordKey, int SourceRow, string Identifier, int Copy, Dictionary<string, string> Fields);

public sealed class JobPlan
{
    /// <summary>
    /// This keeps only the first 12 of the 32 hex digits of a new GUID.
    /// </summary>
    public string PlanId { get; set; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Now records the local offset along with the instant.
    /// </summary>
    public DateTimeOffset FrozenAt { get; set; } = DateTimeOffset.Now;
    public LabelJob Job { get; set; } = new();
    public List<Allocation> Labels { get; set; } = [];
    /// <summary>Populated only for repeat jobs — an auditable reprint is
    /// distinguishable from a mistake.</summary>
    public string ReprintOf { get; set; } = "";

    /// <summary>
    /// Pages are zero-based, so labels on pages 0 to 2 give 3. An empty plan returns 0 instead of
    /// calling Max on an empty list, which would throw.
    /// </summary>
    [JsonIgnore] public int PageCount => Labels.Count == 0 ? 0 : Labels.Max(l => l.Page) + 1;
    /// <summary>
    /// Every page is counted as a full sheet, so excluded positions and the tail of the last page
    /// both count as unused. For example, 3 pages of 24 positions with 60 labels leaves 12 unused.
    /// </summary>
    [JsonIgnore] public int Unused => PageCount * Job.Stock.Positions().Count - Labels.Count;
    /// <summary>
    /// The cost is charged per page for both sheet and printing, in decimal to avoid rounding
    /// drift. For example, 3 pages at 0.40 + 0.15 gives 1.65. The currency is not applied here.
    /// </summary>
    [JsonIgnore] public decimal Estimate => PageCount * (Job.SheetCost + Job.PrintingCost);
}

public sealed record ProductionEvent(DateTimeOffset At, string PlanId, string Kind, string Detail);
