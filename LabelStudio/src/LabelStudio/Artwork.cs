/*
 * Builds die-cut label artwork in millimetres as vector geometry and PNG image ink, checks it
 * against the die, safe area and sheet, and renders it. Page picks the allocations of one page,
 * calls Label for each to turn its design objects into ink, and places each label on the sheet
 * with a matrix from Plans.Place. Label catches failures per object and records them as Issues, so
 * one bad object does not stop the rest, and Check gathers the issues of every page. Drawing
 * replays a PageArt into a DrawingGroup, and Png rasterises that at a chosen DPI.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
namespace LabelStudio;

/// <summary>Die-cut label artwork in millimetres. Drawings and the PNG proof use the same vector primitives.</summary>
public static class Artwork
{
    /// <summary>
    /// 96 / 25.4 ≈ 3.78 DIPs per millimetre; Png scales the millimetre drawing by this. Pt is 72 /
    /// 25.4 ≈ 2.835 points per millimetre, so FormatAt turns 12 pt into an em size of about 4.23
    /// mm.
    /// </summary>
    public const double Dip = 96.0 / 25.4;  // WPF device-independent pixels per millimetre
    public const double Pt = 72.0 / 25.4;   // points per millimetre

    /// <summary>
    /// A positive inset shrinks the outline on every side and a negative one grows it, which is how
    /// Label builds the bleed clip. Width and height are clamped to 0.01 mm so a large inset never
    /// yields a negative rectangle.
    /// </summary>
    public static Geometry Outline(LabelStudio.Stock stock, double width, double height, double inset = 0)
    {
        var rect = new Rect(inset, inset, Math.Max(0.01, width - 2 * inset), Math.Max(0.01, height - 2 * inset));
        switch (stock.Shape)
        {
            case DieShape.RoundedRectangle:
                // The radius defaults to 3 mm and is reduced by the inset so inset outlines stay
                // concentric: radius 3 with inset 1 gives 2, and a bleed of 2 (inset −2) gives 5.
                // It is clamped at zero.
                return new RectangleGeometry(rect, Math.Max(0, (stock.CornerRadius ?? 3) - inset),
                    Math.Max(0, (stock.CornerRadius ?? 3) - inset));
            // Circle and oval are both the ellipse inscribed in the rectangle, so a circle is only
            // round when width equals height.
            case DieShape.Circle:
            case DieShape.Oval:
                return new EllipseGeometry(rect);
            default:
                return new RectangleGeometry(rect);
        }
    }
    /// <summary>
    /// Uses WPF's ColorConverter, so hex and named colours are accepted; a string it rejects
    /// throws, which Label reports as an issue for that object.
    /// </summary>
    public static Color Parse(string s) => (Color)ColorConverter.ConvertFromString(s);
    public static Color ConvertInk(Color c, InkMode mode)
    {
        // Colour and CMYK modes leave the colour unchanged.
        if (mode is InkMode.Colour or InkMode.Cmyk) return c;
        // Rec. 709 luma weights; pure red (255, 0, 0) gives 54.
        byte l = (byte)Math.Round(.2126 * c.R + .7152 * c.G + .0722 * c.B);
        // Black-and-white mode thresholds at 160, so red's 54 becomes black and a light grey of
        // 200 becomes white. Alpha is kept.
        if (mode == InkMode.BlackAndWhite) l = l < 160 ? (byte)0 : (byte)255;
        return Color.FromArgb(c.A, l, l, l);
    }
    public static Geometry Move(Geometry g, Matrix m)
    {
        // The input is cloned so it is never modified. Its existing transform is applied first and
        // m after it.
        var c = g.Clone();
        var t = c.Transform?.Value ?? Matrix.Identity; t.Append(m); c.Transform = new MatrixTransform(t);
        return c;
    }
    /// <summary>
    /// Ink counts as inside the region when the part of it outside the region has an area below
    /// 0.0001 mm²; curves are flattened to 0.001 mm. Empty ink always counts as contained.
    /// </summary>
    public static bool Contains(Geometry region, Geometry ink) => Geometry.Combine(ink, region, GeometryCombineMode.Exclude, null).GetArea(.001, ToleranceType.Absolute) < .0001;

    public static FormattedText Format(string text, DesignObject o) => FitText(text, o).Text;

    public static (FormattedText Text, double Points) FitText(string text, DesignObject o)
    {
        // The box allows 0.001 mm of slack. MinWidth is the widest line that cannot be broken, so
        // this also catches a single word wider than the box.
        bool Fits(FormattedText f) => f.Height <= o.Height + .001 && f.MinWidth <= o.Width + .001;
        // Without auto-fit, the text is laid out at the set size even if it overflows; callers
        // check the fit.
        if (!o.AutoFitText) return (FormatAt(text, o, o.FontSize), o.FontSize);
        if (!double.IsFinite(o.MinimumFontSize) || o.MinimumFontSize < 4 || o.MinimumFontSize > o.FontSize)
            throw new ArgumentException("Minimum text size must be between 4 points and the chosen type size.");
        var first = FormatAt(text, o, o.FontSize);
        if (Fits(first)) return (first, o.FontSize);
        // The minimum size is tested first so the search below starts with lo fitting and hi not
        // fitting.
        if (!Fits(FormatAt(text, o, o.MinimumFontSize)))
            throw new ArgumentException($"Text still does not fit at the minimum {o.MinimumFontSize:0.##} pt. Enlarge the box or shorten this record.");
        var lo = o.MinimumFontSize; var hi = o.FontSize;
        // Eighteen halvings narrow the range to (FontSize − Minimum) / 2^18; 24 pt down to 6 pt
        // ends within about 0.00007 pt.
        for (int i = 0; i < 18; i++) { var mid = (lo + hi) / 2; if (Fits(FormatAt(text, o, mid))) lo = mid; else hi = mid; }
        // Flooring to 0.01 pt keeps the size at or below the fitting lo. The clamp stops flooring
        // from dropping below the minimum: a minimum of 6.005 would floor to 6.00 and is raised
        // back to 6.005.
        double pt = Math.Max(o.MinimumFontSize, Math.Floor(lo * 100) / 100);
        return (FormatAt(text, o, pt), pt);
    }

    static FormattedText FormatAt(string text, DesignObject o, double points)
    {
        // The font name is checked case-insensitively against the installed families, so a missing
        // font fails instead of being replaced by WPF's fallback.
        if (!FontsAvailable.Contains(o.Font))
            throw new ArgumentException("Font '" + o.Font + "' is missing. Choose an installed font; no substitute was printed.");
        // Dividing points by Pt gives an em size in millimetres, the drawing unit. Callers use
        // only the metrics and BuildGeometry, so the black brush does not set the printed colour;
        // AddInk does.
        var f = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(o.Font), FontStyles.Normal, o.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            points / Pt, Brushes.Black, 1);
        // Limiting the width to the box makes the text wrap, so overflow shows up as extra Height.
        f.MaxTextWidth = o.Width;
        // Only "Center" and "Right" are recognised; any other value, including null, aligns left.
        f.TextAlignment = o.Alignment switch { "Center" => TextAlignment.Center, "Right" => TextAlignment.Right, _ => TextAlignment.Left };
        // No trimming, so overflowing text is measured in full rather than being cut short with an
        // ellipsis.
        f.Trimming = TextTrimming.None;
        return f;
    }

    public static BitMatrix Encode(string value, bool qr)
    {
        // QR accepts 1–1,200 characters. Code 128 accepts 1–80 characters from space to tilde.
        if (string.IsNullOrEmpty(value) || value.Length > (qr ? 1200 : 80) || !qr && value.Any(c => c < ' ' || c > '~'))
            throw new ArgumentException(qr ? "QR requires 1–1,200 characters. Keep URLs complete." : "Code 128 requires 1–80 printable ASCII characters; it is not GS1-128.");
        // The margin is the quiet zone in modules (4 for QR, 20 for Code 128) and is part of the
        // returned matrix, so Label's module size and white backing include it. Error correction
        // level M affects QR only.
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = qr ? 4 : 20, [EncodeHintType.CHARACTER_SET] = "UTF-8", [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M };
        // Requesting width 0 lets ZXing return the smallest matrix, one cell per module. Height 1
        // gives Code 128 a single row, which Label stretches to the bar height.
        return new MultiFormatWriter().encode(value, qr ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, 0, qr ? 0 : 1, hints);
    }

    public static byte[] ImportImage(string path)
    {
        // The extension is compared in lower case, so ".PNG" is accepted.
        if (!new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
            throw new ArgumentException("Choose a PNG, JPEG or BMP image.");
        var fi = new FileInfo(path); if (fi.Length > 15_000_000) throw new ArgumentException("Images are limited to 15 MB.");
        // A crop width and height of 1 keeps the full image width and height, and colour mode
        // leaves the pixels unchanged. The stored asset is therefore the image re-encoded as PNG,
        // whatever its source format.
        return ProcessImage(File.ReadAllBytes(path), new DesignObject { CropWidth = 1, CropHeight = 1 }, InkMode.Colour);
    }

    public static byte[] ProcessImage(byte[] bytes, DesignObject o, InkMode mode)
    {
        using var input = new MemoryStream(bytes);
        // OnLoad decodes fully before the stream is disposed. Only the first frame is used.
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource src = decoder.Frames[0];
        if (src.PixelWidth > 8000 || src.PixelHeight > 8000 || (long)src.PixelWidth * src.PixelHeight > 32_000_000)
            throw new ArgumentException("Image dimensions exceed 32 megapixels / 8,000 pixels per side.");
        // Crop values are fractions of the pixel size, truncated: on a 1000 px side, CropX 0.25
        // gives 250 and CropWidth 0.5 gives 500. Width and height are at least one pixel.
        int x = (int)(o.CropX * src.PixelWidth), y = (int)(o.CropY * src.PixelHeight);
        int w = Math.Max(1, (int)(o.CropWidth * src.PixelWidth)), h = Math.Max(1, (int)(o.CropHeight * src.PixelHeight));
        // For example, CropX 0.6 with CropWidth 0.5 on 1000 px reaches 1100 px and is rejected.
        if (x < 0 || y < 0 || w < 1 || h < 1 || x + w > src.PixelWidth || y + h > src.PixelHeight)
            throw new ArgumentException("Image crop must stay inside the original image.");
        src = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
        if (mode is InkMode.BlackAndWhite or InkMode.Greyscale)
        {
            // Converting to Bgra32 fixes the byte order as B, G, R, A with a stride of four bytes
            // per pixel.
            var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            var px = new byte[w * h * 4]; conv.CopyPixels(px, w * 4, 0);
            for (int i = 0; i < px.Length; i += 4)
            {
                // Same luma and threshold as ConvertInk, with index 2 as red and 0 as blue. Alpha
                // at i + 3 is untouched.
                byte l = (byte)Math.Round(.2126 * px[i + 2] + .7152 * px[i + 1] + .0722 * px[i]);
                if (mode == InkMode.BlackAndWhite) l = l < 160 ? (byte)0 : (byte)255;
                px[i] = px[i + 1] = px[i + 2] = l;
            }
            // The pixels are rebuilt at 96 dpi. Only the pixel size matters, because Drawing draws
            // the image into its box in millimetres.
            src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        }
        // CMYK mode also converts to Bgra32 but keeps the colours; colour mode keeps the cropped
        // pixel format.
        if (mode == InkMode.Cmyk) src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(src)); using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    /// <summary>
    /// The set is built once when the type initialises, so fonts installed later are not seen until
    /// the program restarts.
    /// </summary>
    static readonly HashSet<string> FontsAvailable = Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static LabelArt Label(LabelJob j, Allocation allocation, LabelPosition pos, int pageCount = 1)
    {
        // The clip is the die outline grown by the bleed; Drawing clips each label's ink to it.
        var art = new LabelArt { Position = allocation.Position, Clip = Outline(j.Stock, pos.Width, pos.Height, -j.Bleed) };
        // Override keys are 1-based "page:position": page index 0 at position 2 looks up "1:3".
        // Without a match, the job's shared objects are used.
        var objects = j.Overrides.GetValueOrDefault($"{allocation.Page + 1}:{allocation.Position + 1}", j.Objects);
        var safe = Outline(j.Stock, pos.Width, pos.Height, j.Stock.SafeInset);
        // Codes and object bounds are collected for the overlap pass that runs after every object
        // has been drawn.
        var codes = new List<(DesignObject Definition, Geometry Bounds, Geometry Code)>();
        var objectShapes = new List<(DesignObject Definition, Geometry Transformed)>();
        // Hidden objects produce no ink and take no part in overlap checks.
        foreach (var o in objects.Where(o => !o.Hidden))
        {
            try
            {
                // Rejects unknown kinds, non-finite numbers, non-positive sizes, type sizes
                // outside 4–300 pt, strokes outside 0–10 mm and rotations beyond ±360°.
                if (!Enum.IsDefined(o.Kind) || new[] { o.X, o.Y, o.Width, o.Height, o.Rotation, o.FontSize, o.Stroke, o.CropX, o.CropY, o.CropWidth, o.CropHeight }.Any(v => !double.IsFinite(v)) || o.Width <= 0 || o.Height <= 0 || o.FontSize is < 4 or > 300 || o.Stroke is < 0 or > 10 || Math.Abs(o.Rotation) > 360)
                    throw new ArgumentException("Invalid position, size, font or stroke settings.");
                // The rotation is in degrees about the box centre and is applied to all of this
                // object's ink.
                var rotation = Matrix.Identity; rotation.RotateAt(o.Rotation, o.X + o.Width / 2, o.Y + o.Height / 2);
                var core = new Rect(o.X, o.Y, o.Width, o.Height);
                var boundsGeometry = Move(new RectangleGeometry(core), rotation);
                objectShapes.Add((o, boundsGeometry));
                var stroke = Parse(o.Colour);
                var fill = Parse(o.Fill);
                // Only text and code objects expand placeholders from the record; other kinds get
                // an empty value.
                string value = o.Kind is ObjectKind.Text or ObjectKind.QR or ObjectKind.Code128 ? Plans.Expand(o.Text, allocation) : "";
                if (o.Kind == ObjectKind.Text)
                {
                    var formatted = Format(value, o);
                    // With auto-fit off, Format does not check the fit, so overflow is caught here
                    // with 0.01 mm of slack.
                    if (formatted.Height > o.Height + .01 || formatted.MinWidth > o.Width + .01)
                        throw new ArgumentException("Text does not fit. Enlarge the text box, shorten the text or choose a smaller type size.");
                    // When the job sets a text area, text must lie inside that rectangle instead
                    // of the die safe outline.
                    var bar = j.TextArea is { } area ? new RectangleGeometry(area.Rect()) : safe;
                    var geometry = formatted.BuildGeometry(new Point(o.X, o.Y));
                    AddInk(geometry, stroke, j, art, rotation);
                    // The ink is added before the check, so text outside the area is still drawn
                    // and the problem is reported as an issue.
                    if (!Contains(bar, Move(geometry, rotation))) art.Issues.Add(new Issue($"Row {allocation.SourceRow}, {o.Name}: text crosses the text artbox / safe area. Move it inward.", true));
                }
                else if (o.Kind is ObjectKind.QR or ObjectKind.Code128)
                {
                    bool qr = o.Kind == ObjectKind.QR;
                    var code = Encode(value, qr);
                    // 4 mm under the bars is kept for the human-readable line, only for Code 128.
                    double textReserve = !qr && o.HumanReadable ? 4 : 0;
                    double barRegion = o.Height - textReserve;
                    // QR uses the smaller of the modules that fit the width and the height; a
                    // 33-cell matrix in a 20 mm box gives about 0.606 mm. Code 128 uses the width
                    // alone: 120 cells in 40 mm give 0.333 mm.
                    double module = qr ? Math.Min(o.Width / code.Width, barRegion / code.Height) : o.Width / code.Width;
                    if (module < .25 || !qr && barRegion < 10) throw new ArgumentException($"Code is too small: module {module:0.000} mm. Use modules of at least 0.25 mm and Code 128 bars at least 10 mm high.");
                    if (qr && Math.Abs(o.Width - o.Height) > .01) throw new ArgumentException("Use equal width and height for QR codes so modules remain square.");
                    // Any transparent stock, or a substrate whose string is not exactly "#FFFFFF",
                    // adds this issue.
                    if (j.TransparentStock || j.SubstrateColour != "#FFFFFF") art.Issues.Add(new Issue($"Row {allocation.SourceRow}: codes need an opaque white substrate in this version. Ordinary printers cannot add a white underprint.", true));
                    var codeW = code.Width * module;
                    var codeH = qr ? code.Height * module : barRegion;
                    // The code is centred horizontally and aligned to the top of the box.
                    var x = o.X + (o.Width - codeW) / 2;
                    var barY = o.Y;
                    // The white backing covers the full matrix, quiet zone included. White
                    // converts to white in every ink mode.
                    AddInk(new RectangleGeometry(new Rect(x, barY, codeW, codeH)), Colors.White, j, art, rotation);
                    var bars = new GeometryGroup();
                    for (int yy = 0; yy < code.Height; yy++)
                        for (int xx = 0; xx < code.Width; xx++)
                        {
                            // Runs of dark cells in a row are merged into one rectangle. If cells
                            // 5–8 are dark, one rectangle starts at 5 × module and is 4 modules
                            // wide. The inner loop leaves xx on the last dark cell, and the outer
                            // loop's increment steps past it.
                            if (!code[xx, yy]) continue; int start = xx;
                            for (; xx + 1 < code.Width && code[xx + 1, yy]; xx++) { }
                            // Code 128 rows use the full bar height; QR rows use one module.
                            bars.Children.Add(new RectangleGeometry(new Rect(x + start * module, barY + yy * module, (xx - start + 1) * module, (qr ? module : barRegion))));
                        }
                    AddInk(bars, Colors.Black, j, art, rotation);
                    // Bounds is the whole object box; Code is the drawn code area, which the
                    // overlap pass treats as covered.
                    codes.Add((o, boundsGeometry, Move(new RectangleGeometry(new Rect(x, barY, codeW, codeH)), rotation)));
                    // The whole object box, not just the bars, must stay inside the safe outline.
                    if (!Contains(safe, boundsGeometry)) art.Issues.Add(new Issue($"Row {allocation.SourceRow}, {o.Name}: the code or quiet zone crosses the safe area.", true));
                    if (textReserve > 0)
                    {
                        // Working on a clone keeps the original object unchanged while reusing its
                        // font and weight.
                        var readable = Persistence.Clone(o);
                        readable.Kind = ObjectKind.Text;
                        readable.FontSize = 8;
                        readable.Alignment = "Center";
                        readable.Width = codeW;
                        readable.Height = textReserve;
                        var humanReadable = Format(value, readable);
                        if (humanReadable.Height > textReserve || humanReadable.MinWidth > codeW) throw new ArgumentException("Human-readable code text does not fit. Enlarge the code box.");
                        // Human-readable text starts 0.4 mm below the bars, or closer when a taller
                        // line would otherwise run past the bottom of the object box.
                        AddInk(humanReadable.BuildGeometry(new Point(x, barY + codeH + Math.Min(.4, textReserve - humanReadable.Height))), Colors.Black, j, art, rotation);
                    }
                }
                else if (o.Kind == ObjectKind.Image)
                {
                    // Asset ids containing '{' are expanded per record, so each record can pick
                    // its own image.
                    string assetId = o.AssetId.Contains('{') ? Plans.Expand(o.AssetId, allocation) : o.AssetId;
                    if (!j.Assets.TryGetValue(assetId, out var base64))
                            throw new ArgumentException("Missing embedded image '" + assetId + "'. Select that image in the asset library.");
                    // Each image is cropped and ink-converted per label. ImageInk keeps the box
                    // and rotation separately from the pixels.
                    var image = new ImageInk(ProcessImage(Convert.FromBase64String(base64), o, j.Ink), core, rotation);
                    art.Ink.Add(image);
                }
                else
                {
                    // A line runs from the box's top-left corner to its bottom-right corner; kinds
                    // other than ellipse and line draw a rectangle.
                    Geometry g = o.Kind switch { ObjectKind.Ellipse => new EllipseGeometry(core), ObjectKind.Line => new LineGeometry(new Point(o.X, o.Y), new Point(o.X + o.Width, o.Y + o.Height)), _ => new RectangleGeometry(core) };
                    // Lines are never filled, and a fully transparent fill adds no ink.
                    if (o.Kind != ObjectKind.Line && fill.A > 0) AddInk(g, fill, j, art, rotation);
                    // The stroke is widened into an area so it is filled like other ink. The pen
                    // is centred on the outline, so half its width lies outside the box.
                    if (o.Stroke > 0) AddInk(g.GetWidenedPathGeometry(new Pen(new SolidColorBrush(stroke), o.Stroke)), stroke, j, art, rotation);
                }
            }
            catch (Exception ex) { art.Issues.Add(new Issue($"Row {allocation.SourceRow}, {o.Name}: {ex.Message}", true)); }
        }
        foreach (var code in codes)
            foreach (var other in objectShapes.Where(a => a.Definition.Id != code.Definition.Id))
            {
                var area = Geometry.Combine(code.Bounds, other.Transformed, GeometryCombineMode.Intersect, null);
                // An overlap is reported when the other object comes at or after the code in list
                // order, so it is drawn on top, or when part of the overlap lies outside the
                // code's white area. An object behind the code passes only if the backing hides
                // all of it.
                if (area.GetArea(.001, ToleranceType.Absolute) >= .0001 && (objects.IndexOf(other.Definition) >= objects.IndexOf(code.Definition) || !Contains(code.Code, area)))
                    art.Issues.Add(new Issue($"Row {allocation.SourceRow}: '{other.Definition.Name}' overlaps the protected area of '{code.Definition.Name}'. Move it behind the code or outside its quiet zone.", true));
            }
        // The placement chooses the pages: first, last or every page of the plan.
        if (j.Imprint.OnPage(allocation.Page, pageCount))
        {
            try
            {
                // The imprint inset is never less than the die's safe inset.
                double inset = Math.Max(j.Imprint.InsetMm, j.Stock.SafeInset), band = j.Imprint.BandMm;
                // The band sits at the bottom of the label. The optional extra text goes on a
                // second line.
                var box = new DesignObject { Name = "Printer's imprint", X = inset, Y = pos.Height - inset - band, Width = pos.Width - 2 * inset, Height = band, FontSize = j.Imprint.FontSize, Font = "Segoe UI", Colour = "#000000", Text = j.Imprint.Text("") + (string.IsNullOrWhiteSpace(j.ImprintExtra) ? "" : "\n" + j.ImprintExtra) };
                // Y drops below the inset when the band plus twice the inset is taller than the
                // label.
                if (box.Y < inset || box.Width <= 0) throw new ArgumentException("This label is too small for the selected imprint area.");
                var formatted = Format(box.Text, box);
                if (formatted.Height > band || formatted.MinWidth > box.Width) throw new ArgumentException("Full name/address does not fit. Increase the imprint band or choose larger stock.");
                var imprintBounds = new RectangleGeometry(new Rect(box.X, box.Y, box.Width, box.Height));
                if (!Contains(safe, imprintBounds)) throw new ArgumentException("Imprint area crosses the die safe area. Increase the inset.");
                // Any intersection between the band and an object's rotated bounds fails, so
                // artwork must stay above the band.
                if (objectShapes.Any(a => imprintBounds.FillContainsWithDetail(a.Transformed) != IntersectionDetail.Empty))
                    throw new ArgumentException("The imprint overlaps label artwork. Move the artwork above its reserved band.");
                // Imprint ink bypasses AddInk: it is neither rotated nor converted for the ink
                // mode.
                art.Ink.Add(new VectorInk(imprintBounds, Colors.White));
                art.Ink.Add(new VectorInk(formatted.BuildGeometry(new Point(box.X, box.Y)), Colors.Black));
            }
            catch (Exception ex) { art.Issues.Add(new Issue("Printer's imprint: " + ex.Message, true)); }
        }
        return art;
    }

    public static PageArt Page(JobPlan plan, int index, bool proof = false, bool calibration = false, bool applyCalibration = true)
    {
        var j = plan.Job; var size = Plans.PageSize(j); var page = new PageArt { Width = size.Width, Height = size.Height };
        var positions = j.Stock.Positions();
        // Plans.Feed is called on the job before any label is placed.
        Plans.Feed(j);
        foreach (var allocation in plan.Labels.Where(l => l.Page == index))
        {
            // The allocation's position indexes the stock's position list.
            var pos = positions[allocation.Position];
            var label = Label(j, allocation, pos, plan.PageCount);
            // m maps label millimetres to sheet millimetres, with calibration offsets when
            // applyCalibration is set.
            var m = Plans.Place(j, pos, applyCalibration);
            label.Transform = m;
            page.Labels.Add(label);
            var outer = new RectangleGeometry(new Rect(0, 0, page.Width, page.Height));
            foreach (var ink in label.Ink)
            {
                // Vector ink is already rotated; image ink is tested as its rotated box.
                var shape = ink is VectorInk v ? v.Shape : Move(new RectangleGeometry(((ImageInk)ink).Box), ((ImageInk)ink).Transform);
                // Only the part inside the bleed clip is tested, because Drawing clips the rest
                // away. Each crossing ink item adds its own issue.
                var combined = Geometry.Combine(shape, label.Clip, GeometryCombineMode.Intersect, null);
                if (!Contains(outer, Move(combined, m))) label.Issues.Add(new Issue($"Position {allocation.Position + 1}: calibrated artwork crosses the sheet edge.", true));
            }
        }
        // Proof and calibration sheets outline every stock position, including positions with no
        // label, with a 0.15 mm grey line.
        if (proof || calibration)
            foreach (var (p, i) in positions.Select((p, i) => (p, i)))
            {
                var m = Plans.Place(j, p, applyCalibration);
                page.Marks.Add(new VectorInk(Move(Outline(j.Stock, p.Width, p.Height).GetWidenedPathGeometry(new Pen(Brushes.Gray, .15)), m), Colors.Gray));
                if (calibration)
                {
                    // Draws a cross with 4 mm arms, 0.2 mm thick, at label coordinates, placed on
                    // the sheet by m.
                    void Cross(double x, double y)
                    {
                        var crossGroup = new GeometryGroup();
                        crossGroup.Children.Add(new RectangleGeometry(new Rect(x - 2, y - .1, 4, .2)));
                        crossGroup.Children.Add(new RectangleGeometry(new Rect(x - .1, y - 2, .2, 4)));
                        page.Marks.Add(new VectorInk(Move(crossGroup, m), Colors.Black));
                    }
                    // Marks the label's top-left and bottom-right corners.
                    Cross(0, 0); Cross(p.Width, p.Height);
                    // The caption box is at least 3 mm wide and shows the 1-based position number
                    // with its X and Y.
                    var d = new DesignObject { Width = Math.Max(3, p.Width - 4), FontSize = 7 };
                    page.Marks.Add(new VectorInk(Move(Format($"{i + 1}  ({p.X:0.##}, {p.Y:0.##}) mm", d).BuildGeometry(new Point(2, 2)), m), Colors.Black));
                }
            }
        if (calibration) // single-page ruler, independent of calibration offsets
        {
            // Labels are removed so the calibration sheet prints only marks.
            page.Labels.Clear(); const double x = 10;
            double y = page.Height / 2;
            // A 100 mm bar starts 10 mm from the left edge at half the page height. It is not
            // moved by m, so measuring it checks the printer's scaling.
            page.Marks.Add(new VectorInk(new RectangleGeometry(new Rect(x, y, 100, .2)), Colors.Black));
            foreach (double tx in new[] { x, x + 100 }) page.Marks.Add(new VectorInk(new RectangleGeometry(new Rect(tx - .1, y - 2, .2, 4)), Colors.Black));
            var d = new DesignObject { Width = page.Width - 20, FontSize = 9 };
            page.Marks.Add(new VectorInk(Format("100 mm between ticks · actual size / 100% · plain paper only", d).BuildGeometry(new Point(x, y + 3)), Colors.Black));
        }
        return page;
    }

    public static DrawingGroup Drawing(PageArt page, bool substrate = false, Color? paper = null)
    {
        var group = new DrawingGroup();
        using var dc = group.Open();
        // With substrate on, the whole sheet is painted white first.
        if (substrate) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, page.Width, page.Height));
        foreach (var label in page.Labels)
        {
            // The clip is pushed after the transform, so it is read in label coordinates.
            dc.PushTransform(new MatrixTransform(label.Transform));
            dc.PushClip(label.Clip);
            // The paper colour fills only the die plus bleed.
            if (substrate) dc.DrawGeometry(new SolidColorBrush(paper ?? Colors.White), null, label.Clip);
            foreach (var ink in label.Ink)
            {
                if (ink is VectorInk v)
                {
                    // In a substrate preview, white ink takes the paper colour, so white backings
                    // are shown in the paper colour.
                    var colour = substrate && v.Colour == Colors.White ? paper ?? Colors.White : v.Colour;
                    dc.DrawGeometry(new SolidColorBrush(colour), null, v.Shape);
                }
                else if (ink is ImageInk image)
                {
                    using var stream = new MemoryStream(image.Png);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the image before the stream is disposed at the end of this
                    // block.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    // The image's rotation applies to its box only and is popped right after
                    // drawing.
                    dc.PushTransform(new MatrixTransform(image.Transform));
                    dc.DrawImage(bitmap, image.Box);
                    dc.Pop();
                }
            }
            // Pops the clip and then the label transform, in reverse of the order they were
            // pushed.
            dc.Pop();
            dc.Pop();
        }
        // Marks are drawn last, unclipped, in sheet coordinates.
        foreach (var mark in page.Marks) dc.DrawGeometry(new SolidColorBrush(mark.Colour), null, mark.Shape);
        return group;
    }

    public static byte[] Png(PageArt page, double dpi = 144, bool substrate = false, Color? paper = null)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white background is sized in DIPs because the scale below has not been pushed
            // yet.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, page.Width * Dip, page.Height * Dip));
            dc.PushTransform(new ScaleTransform(Dip, Dip));
            dc.DrawDrawing(Drawing(page, substrate, paper));
            dc.Pop();
        }
        // Pixel size is millimetres × dpi / 25.4, rounded up: 210 mm at 144 dpi gives
        // ceil(1190.55) = 1191 px. At 144 dpi the bitmap maps 96 DIPs to 144 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(page.Width * dpi / 25.4), (int)Math.Ceiling(page.Height * dpi / 25.4), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bitmap)); using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    public static List<Issue> Check(JobPlan p)
    {
        // Every page is built with calibration applied, and repeated issues are dropped by
        // Distinct using Issue's own equality.
        var issues = Enumerable.Range(0, p.PageCount).SelectMany(i => Page(p, i, false, false, true).Issues).Distinct().ToList();
        // The stock confirmation issue is placed at the top of the list.
        if (!p.Job.Stock.ShapeConfirmed) issues.Insert(0, new Issue("Confirm the imported stock's die shape and measurements in a personal layout before printing.", true));
        return issues;
    }

    /// <summary>
    /// The object's rotation is applied first, then the colour is converted for the job's ink mode.
    /// </summary>
    static void AddInk(Geometry g, Color c, LabelJob j, LabelArt art, Matrix rotation)
    {
        var transformed = Move(g, rotation);
        art.Ink.Add(new VectorInk(transformed, ConvertInk(c, j.Ink)));
    }
}
