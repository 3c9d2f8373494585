/*
 * Geometry helpers for the label editor measure design objects as their rotated, axis-aligned
 * boxes, then move, align, scale, fit and resize them in place by writing X, Y, Width, Height and
 * related properties. Bounds and Units underlie most operations: objects that share a non-empty
 * Group act as one unit, and a unit with any locked member is left out of alignment. PrintArea or
 * a text area supplies the target rectangle for AlignToArea and Fit, which throw ArgumentException
 * with user-facing messages on locked or unsuitable selections. Resize reads a snapshot list and
 * writes into a live list matched by Id.
 */
using System.Windows;
using System.Windows.Media;
namespace LabelStudio;

public static class EditorGeometry
{
    /// <summary>
    /// Rotation is in degrees about the object's centre, as WPF's RotateAt takes it; Bounds and
    /// Resize build on this matrix.
    /// </summary>
    public static Matrix Rotation(DesignObject o)
    { var matrix = Matrix.Identity; matrix.RotateAt(o.Rotation, o.X + o.Width / 2, o.Y + o.Height / 2); return matrix; }
    /// <summary>
    /// Gives the rotated rectangle's axis-aligned box, so a 10 by 2 object turned 90 degrees
    /// measures 2 by 10 around the same centre.
    /// </summary>
    public static Rect Bounds(DesignObject o) => new MatrixTransform(Rotation(o)).TransformBounds(new Rect(o.X, o.Y, o.Width, o.Height));
    /// <summary>
    /// Starts from Rect.Empty, so an empty sequence yields Rect.Empty and each union just adds one
    /// box.
    /// </summary>
    public static Rect Bounds(IEnumerable<DesignObject> objects) { var result = Rect.Empty; foreach (var o in objects) result.Union(Bounds(o)); return result; }
    /// <summary>
    /// Eight handles run clockwise from top-left, with corners at even indices and edge midpoints
    /// at odd ones, so (i + 4) % 8 is always the opposite handle.
    /// </summary>
    public static Point[] Handles(Rect r) => [r.TopLeft, new(r.Left + r.Width / 2, r.Top), r.TopRight, new(r.Right, r.Top + r.Height / 2), r.BottomRight, new(r.Left + r.Width / 2, r.Bottom), r.BottomLeft, new(r.Left, r.Top + r.Height / 2)];
    /// <summary>
    /// The key prefixes keep a group name from colliding with an object Id; each ungrouped object
    /// forms a unit of one.
    /// </summary>
    public static List<List<DesignObject>> Units(IEnumerable<DesignObject> objects) => objects.GroupBy(o => o.Group.Length > 0 ? "group:" + o.Group : "object:" + o.Id).Select(g => g.ToList()).ToList();
    /// <summary>
    /// A unit is dropped whole when any member is locked, so grouped objects never move apart.
    /// </summary>
    public static List<DesignObject> Movable(IEnumerable<DesignObject> objects) => Units(objects).Where(g => g.All(o => !o.Locked)).SelectMany(g => g).ToList();
    public static void Align(IEnumerable<DesignObject> objects, string alignment)
    {
        // Locked units are removed before counting, so fewer than two free units makes alignment a
        // no-op.
        var units = Units(objects).Where(g => g.All(o => !o.Locked)).ToList(); if (units.Count < 2) return;
        var bounds = Bounds(units.SelectMany(g => g));
        // Names starting with Space distribute units; a name ending in X spreads them
        // horizontally, and anything else spreads them vertically.
        if (alignment.StartsWith("Space"))
        {
            if (units.Count < 3) return; var horizontal = alignment.EndsWith("X");
            units = units.OrderBy(g => horizontal ? Bounds(g).Left : Bounds(g).Top).ToList();
            // For example, a span of 100 with unit widths 10, 20 and 10 gives (100 - 40) / 2 = 30,
            // so the units start at 0, 40 and 90 from the left edge and the outer units stay put.
            var gap = ((horizontal ? bounds.Width : bounds.Height) - units.Sum(g => horizontal ? Bounds(g).Width : Bounds(g).Height)) / (units.Count - 1);
            var position = horizontal ? bounds.Left : bounds.Top;
            foreach (var unit in units) { var r = Bounds(unit); Move(unit, horizontal ? position - r.Left : 0, horizontal ? 0 : position - r.Top); position += (horizontal ? r.Width : r.Height) + gap; }
            return;
        }
        foreach (var unit in units)
        {
            // Each unit is shifted against the combined bounds of all units; alignment names not
            // matched here leave that axis unchanged.
            var r = Bounds(unit); var dx = alignment switch { "Left" => bounds.Left - r.Left, "Right" => bounds.Right - r.Right, "Centre X" => bounds.Left + (bounds.Width - r.Width) / 2 - r.Left, _ => 0 };
            var dy = alignment switch { "Top" => bounds.Top - r.Top, "Bottom" => bounds.Bottom - r.Bottom, "Centre Y" => bounds.Top + (bounds.Height - r.Height) / 2 - r.Top, _ => 0 }; Move(unit, dx, dy);
        }
    }
    /// <summary>
    /// Only X and Y shift; because rotation is about each object's centre, the rotation moves along
    /// with the object.
    /// </summary>
    public static void Move(IEnumerable<DesignObject> objects, double dx, double dy) { foreach (var o in objects) { o.X += dx; o.Y += dy; } }
    public static Rect PrintArea(Stock stock)
    {
        var inset = stock.SafeInset;
        var rect = new Rect(inset, inset, stock.Width - inset * 2, stock.Height - inset * 2);
        // A circle or oval gets the centred rectangle of the same proportions with its corners on
        // the inset ellipse, so each side is divided by the square root of 2.
        if (stock.Shape is DieShape.Circle or DieShape.Oval)
        {
            var width = rect.Width / Math.Sqrt(2);
            var height = rect.Height / Math.Sqrt(2);
            rect = new((stock.Width - width) / 2, (stock.Height - height) / 2, width, height);
        }
        else if (stock.Shape == DieShape.RoundedRectangle)
        {
            // Corner radius defaults to 3 when unset; the radius left beyond the inset pulls the
            // box in until its corners touch the curve's 45-degree point, so radius 3 and inset 1
            // give 2 × (1 - 0.707) ≈ 0.59.
            var offset = Math.Max(0, (stock.CornerRadius ?? 3) - inset) * (1 - 1 / Math.Sqrt(2));
            rect.Inflate(-offset, -offset);
        }
        return rect;
    }
    public static void AlignToArea(IEnumerable<DesignObject> objects, Stock stock, int row, int column, TextArtBox? textArea = null)
    {
        var items = objects.ToList(); if (items.Count == 0) return;
        // A locked object raises an error here rather than being skipped as in Align.
        if (items.Any(o => o.Locked)) throw new ArgumentException("Unlock the selected objects before aligning the selection.");
        const double epsilon = 0.001;
        var r = Bounds(items);
        // A text area takes priority; otherwise an all-image selection uses the plain inset
        // rectangle and anything else uses PrintArea.
        var target = textArea is null ? items.All(o => o.Kind == ObjectKind.Image) ? new Rect(stock.SafeInset, stock.SafeInset, stock.Width - stock.SafeInset * 2, stock.Height - stock.SafeInset * 2) : PrintArea(stock) : textArea.Rect();
        // Row and column values 0, 1 and 2 pick start, centre and end; only centring (1, 1) is
        // allowed for a selection larger than the target, which then overhangs evenly.
        if ((row != 1 || column != 1) && (r.Width > target.Width + epsilon || r.Height > target.Height + epsilon)) throw new ArgumentException("Use Auto fit first, or Centre on label to centre without changing size.");
        // For example, column 2 with a target 40 wide and a selection 10 wide moves the
        // selection's left edge to target.Left + 30.
        Move(items, target.Left + (target.Width - r.Width) * column / 2 - r.Left, target.Top + (target.Height - r.Height) * row / 2 - r.Top);
    }
    public static void ScaleSelection(IReadOnlyList<DesignObject> objects, double factor)
    {
        if (objects.Count == 0) return;
        if (objects.Any(o => o.Locked)) throw new ArgumentException("Unlock the selected objects before changing size.");
        if (!double.IsFinite(factor) || factor <= 0) throw new ArgumentException("Enter a positive scale.");
        // Every object's scaled size is checked before any object changes, so a failure leaves the
        // selection untouched.
        if (objects.Any(o => o.Width * factor < .2 || o.Height * factor < .05 || o.Width * factor > 5000 || o.Height * factor > 5000)) throw new ArgumentException("The resulting object size is outside the supported range.");
        // Scaling is about the centre of the rotated bounds, so the selection grows or shrinks in
        // place.
        var around = Bounds(objects); var origin = new Point(around.X + around.Width / 2, around.Y + around.Height / 2);
        foreach (var o in objects)
        {
            // For example, factor 2 with origin X 20 moves X from 10 to 20 + (10 - 20) × 2 = 0.
            o.X = origin.X + (o.X - origin.X) * factor; o.Y = origin.Y + (o.Y - origin.Y) * factor;
            // Font size and stroke scale with the box so text and outlines keep their proportions.
            o.Width *= factor; o.Height *= factor; o.FontSize *= factor; o.Stroke *= factor;
        }
    }
    public static void Fit(IReadOnlyList<DesignObject> objects, Stock stock, bool imageBounds = false, bool fill = false, TextArtBox? textArea = null)
    {
        if (objects.Count == 0) return;
        if (objects.Any(o => o.Locked)) throw new ArgumentException("Unlock the selected objects before fitting.");
        if (imageBounds && (objects.Count != 1 || objects[0].Kind != ObjectKind.Image)) throw new ArgumentException("Select one image for image fitting.");
        // Fill ignores the safe inset and covers the target; otherwise the selection must fit
        // inside it.
        var inset = fill ? 0 : stock.SafeInset;
        var target = textArea is null ? imageBounds ? new Rect(inset, inset, stock.Width - inset * 2, stock.Height - inset * 2) : PrintArea(stock) : textArea.Rect();
        // For example, a 100 by 20 selection in a 50 by 30 target scales by min(0.5, 1.5) = 0.5 to
        // fit, or by the max, 1.5, to fill.
        var r = Bounds(objects); var scale = fill ? Math.Max(target.Width / r.Width, target.Height / r.Height) : Math.Min(target.Width / r.Width, target.Height / r.Height);
        // ScaleSelection applies its size-range check, so an extreme fit can still throw.
        ScaleSelection(objects, scale);
        // Bounds are measured again after scaling, then the selection is centred on the target.
        r = Bounds(objects); Move(objects, target.X + (target.Width - r.Width) / 2 - r.X, target.Y + (target.Height - r.Height) / 2 - r.Y);
    }
    public static void Resize(IReadOnlyList<DesignObject> original, IReadOnlyList<DesignObject> target, int handle, Point pointer, bool constrain)
    {
        // Original is the state at drag start and target holds the objects being edited; computing
        // from the original on each pointer move keeps moves from compounding.
        if (original.Count == 0 || original.Any(o => o.Locked)) return;
        if (original.Count == 1)
        {
            // Single throws unless exactly one target object has the source's Id.
            var source = original[0]; var result = target.Single(t => t.Id == source.Id);
            // The pointer is mapped into the object's unrotated frame so the handle arithmetic can
            // use plain axis-aligned maths.
            var rotation = Rotation(source); var inverse = rotation; inverse.Invert(); var local = inverse.Transform(pointer);
            var points = Handles(new Rect(source.X, source.Y, source.Width, source.Height));
            const int opposites = 4;
            // The anchor is the opposite handle and stays fixed; dragging handle 2 (top-right)
            // anchors handle 6 (bottom-left).
            var anchor = points[(handle + opposites) % 8];
            // Edge handles 1 and 5 change only height, and 3 and 7 change only width.
            var varyWidth = handle != 1 && handle != 5; var varyHeight = handle != 3 && handle != 7;
            var left = handle is 0 or 6 or 7; var top = handle is 0 or 1 or 2;
            var width = varyWidth ? Math.Max(.2, left ? anchor.X - local.X : local.X - anchor.X) : source.Width;
            var height = varyHeight ? Math.Max(.2, top ? anchor.Y - local.Y : local.Y - anchor.Y) : source.Height;
            // Corner drags, a constrain request and QR codes keep the aspect ratio; a corner uses
            // the larger of the two ratios, so the box follows the pointer's farther axis.
            if ((varyWidth && varyHeight) || constrain || source.Kind == ObjectKind.QR)
            { var scale = varyWidth && varyHeight ? Math.Max(width / source.Width, height / source.Height) : varyWidth ? width / source.Width : height / source.Height; width = source.Width * scale; height = source.Height * scale; }
            // An edge drag keeps the unchanged axis centred on the anchor, which is an edge
            // midpoint.
            var localX = varyWidth ? left ? anchor.X - width : anchor.X : anchor.X - width / 2; var localY = varyHeight ? top ? anchor.Y - height : anchor.Y : anchor.Y - height / 2;
            // The new centre is rotated back with the old matrix; storing an unrotated box around
            // it keeps the anchor at the same screen point once the object is drawn rotated about
            // its new centre.
            var center = rotation.Transform(new Point(localX + width / 2, localY + height / 2));
            result.X = center.X - width / 2; result.Y = center.Y - height / 2; result.Width = width; result.Height = height; return;
        }
        // Multiple objects scale uniformly about the opposite handle of their combined bounds.
        var bounds = Bounds(original); var anchor2 = Handles(bounds)[(handle + 4) % 8]; var handle2 = Handles(bounds)[handle];
        var dx = handle2.X - anchor2.X; var dy = handle2.Y - anchor2.Y;
        // The factor comes from whichever axis the handle spans farther from the anchor, floored
        // at 0.02; anchor X 0, handle X 50 and pointer X 75 give 1.5.
        var factor = Math.Max(.02, Math.Abs(dx) > Math.Abs(dy) ? (pointer.X - anchor2.X) / dx : (pointer.Y - anchor2.Y) / dy);
        foreach (var source in original)
        {
            var result = target.Single(t => t.Id == source.Id);
            // Positions and sizes are scaled from the anchor, while rotation is left as it was.
            result.X = anchor2.X + (source.X - anchor2.X) * factor; result.Y = anchor2.Y + (source.Y - anchor2.Y) * factor;
            result.Width = source.Width * factor; result.Height = source.Height * factor;
        }
    }
}
