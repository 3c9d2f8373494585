/*
 * Describes one label sheet: its size, the size and shape of each label, and either a regular grid
 * or a list of measured cells that replaces the grid. Positions produces the cell list that Right,
 * Bottom and Validate all rely on. Validate checks numeric ranges and shape rules, then that every
 * cell lies on the sheet, and finally that no two cells or their bleed areas overlap. ToString
 * gives the one-line text used in lists.
 */
using System.Text.Json.Serialization;

namespace LabelStudio;

/// <summary>The die-cut shape of each label on a sheet.</summary>
public enum DieShape { Rectangle, RoundedRectangle, Circle, Oval, Square }

public sealed class Stock
{
    public string Id { get; set; } = "custom";
    public string Brand { get; set; } = "User";
    public bool IsPersonal { get; set; }
    public string PersonalReference { get; set; } = "";
    public string BasedOnId { get; set; } = "";
    public string BasedOnVersion { get; set; } = "";
    public bool ShapeConfirmed { get; set; } = true;
    public string Code { get; set; } = "Custom";
    public string SheetName { get; set; } = "A4";
    public double SheetWidth { get; set; } = 210;
    public double SheetHeight { get; set; } = 297;
    public string Units { get; set; } = "mm";
    public string Orientation { get; set; } = "Portrait";
    public DieShape Shape { get; set; } = DieShape.RoundedRectangle;
    public double Width { get; set; } = 63.5;
    public double Height { get; set; } = 38.1;
    public int Rows { get; set; } = 7;
    public int Columns { get; set; } = 3;
    public double PitchX { get; set; } = 66;
    public double PitchY { get; set; } = 38.1;
    public double Left { get; set; } = 7.25;
    public double Top { get; set; } = 15.15;
    /// <summary>
    /// With the defaults, GapX is 66 - 63.5 = 2.5 and GapY is 0, so rows touch. Both values are
    /// derived, so they are not serialised.
    /// </summary>
    [JsonIgnore] public double GapX => PitchX - Width;
    [JsonIgnore] public double GapY => PitchY - Height;
    public double SafeInset { get; set; } = 3;
    public string SafeAreaBasis { get; set; } = "Studio conservative recommendation, not a supplier specification";
    /// <summary>
    /// Any entry here overrides Rows, Columns, pitch and offsets in Positions, Right, Bottom and
    /// ToString.
    /// </summary>
    public List<LabelPosition> ExplicitPositions { get; set; } = [];
    public string Verification { get; set; } = "User measured";
    public string Version { get; set; } = "2026.09.14.1";
    public string Reviewed { get; set; } = "2026-09-14";
    public List<string> Sources { get; set; } = [];
    public List<string> ExactAliases { get; set; } = [];
    public List<string> NearMatches { get; set; } = [];
    public string Notes { get; set; } = "";
    public string Material { get; set; } = "Check packet";
    public string PrinterCompatibility { get; set; } = "Check packet";
    public string Substrate { get; set; } = "White";
    public double MaxBleed { get; set; }
    public double? CornerRadius { get; set; }
    /// <summary>
    /// With the defaults, Right = 210 - (7.25 + 2 × 66 + 63.5) = 7.25, and Bottom = 297 - (15.15 +
    /// 6 × 38.1 + 38.1) = 15.15.
    /// </summary>
    [JsonIgnore]
    public double Right => SheetWidth -
        (ExplicitPositions.Count > 0 ? ExplicitPositions.Max(p => p.X + p.Width) :
            Left + (Columns - 1) * PitchX + Width);
    [JsonIgnore]
    public double Bottom => SheetHeight -
        (ExplicitPositions.Count > 0 ? ExplicitPositions.Max(p => p.Y + p.Height) :
            Top + (Rows - 1) * PitchY + Height);

    /// <summary>
    /// Returns the explicit measured cells when present. Otherwise returns the regular grid.
    /// </summary>
    public List<LabelPosition> Positions()
    {
        // The list itself is returned, so changes made by the caller change this stock.
        if (ExplicitPositions.Count > 0) return ExplicitPositions;
        // Cells come in row-major order: every column of row 0 comes first, so cell (r, c) sits at
        // index r × Columns + c.
        return Enumerable.Range(0, Rows).SelectMany(r => Enumerable.Range(0, Columns)
            .Select(c => new LabelPosition(Left + c * PitchX, Top + r * PitchY,
                Width, Height, r, c))).ToList();
    }

    /// <summary>
    /// Verifies physical geometry before a layout changes or a label is printed.
    /// </summary>
    public void Validate()
    {
        // A null CornerRadius counts as 0, and Enum.IsDefined rejects integers cast to DieShape.
        if (!Enum.IsDefined(Shape) || new[] { SheetWidth, SheetHeight, Width, Height, PitchX, PitchY, Left, Top, SafeInset, MaxBleed, CornerRadius ?? 0 }.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Stock dimensions must be finite numbers.");
        // Rows and Columns are range-checked even when explicit positions replace the grid.
        if (SheetWidth < 25 || SheetWidth > 1000 || SheetHeight < 25 || SheetHeight > 1500 ||
            Width < 3 || Height < 3 || Rows is < 1 or > 100 || Columns is < 1 or > 100 ||
            Rows * Columns > 2000 || ExplicitPositions.Count > 2000)
            throw new ArgumentException("Check the sheet size, label size and row/column count (maximum 2,000 positions).");
        // The inset must leave a positive safe area; for a 38.1 high label it must stay below
        // 19.05. A null CornerRadius makes both comparisons false, so it passes.
        if (SafeInset < 0 || SafeInset * 2 >= Math.Min(Width, Height) || MaxBleed < 0 ||
            MaxBleed > 5 || CornerRadius < 0 || CornerRadius > Math.Min(Width, Height) / 2)
            throw new ArgumentException("Check the safe inset, corner radius and bleed.");
        if ((Shape == DieShape.Circle || Shape == DieShape.Square) && Math.Abs(Width - Height) > 0.001)
            throw new ArgumentException("Circles and squares need equal width and height.");
        var positions = Positions();
        // The 0.001 tolerance absorbs rounding at the right and bottom sheet edges.
        foreach (var p in positions)
            if (!new[] { p.X, p.Y, p.Width, p.Height }.All(double.IsFinite) ||
                p.Width < 3 || p.Height < 3 ||
                p.X < 0 || p.Y < 0 || p.X + p.Width > SheetWidth + .001 || p.Y + p.Height > SheetHeight + .001 ||
                p.Row < 0 || p.Column < 0)
                throw new ArgumentException("A label falls outside the sheet. Check first and last label measurements.");
        // Every pair is compared, which is up to about two million pairs at 2,000 cells. Touching
        // edges give an overlap of 0 and pass.
        for (int i = 0; i < positions.Count; i++)
            for (int j = i + 1; j < positions.Count; j++)
            {
                var p = positions[i];
                var q = positions[j];
                var overlapX = Math.Min(p.X + p.Width, q.X + q.Width) - Math.Max(p.X, q.X);
                var overlapY = Math.Min(p.Y + p.Height, q.Y + q.Height) - Math.Max(p.Y, q.Y);
                if (overlapX > .001 && overlapY > .001)
                    throw new ArgumentException("Label bounds overlap. Correct the stock layout.");
                // For neighbours in one row the overlap is 2 × MaxBleed - gap. With a 2.5 gap, a
                // bleed of 1.25 passes and 1.3 fails, while touching rows fail on any bleed.
                if (MaxBleed > 0 &&
                    Math.Min(p.X + p.Width + MaxBleed, q.X + q.Width + MaxBleed) -
                        Math.Max(p.X - MaxBleed, q.X - MaxBleed) > 0 &&
                    Math.Min(p.Y + p.Height + MaxBleed, q.Y + q.Height + MaxBleed) -
                        Math.Max(p.Y - MaxBleed, q.Y - MaxBleed) > 0)
                    throw new ArgumentException("The proposed bleed would reach a neighbouring label. Reduce bleed or change the stock definition.");
            }
    }

    /// <summary>
    /// With the defaults this reads "User Custom · 21/sheet · A4".
    /// </summary>
    public override string ToString() => $"{(PersonalReference.Length > 0 ? PersonalReference + " · " : "")}{Brand} {Code} · {(ExplicitPositions.Count > 0 ? ExplicitPositions.Count : Rows * Columns)}/sheet · {SheetName}";
}
