/*
 * Runs the label design editor. It builds the inspector for the current selection, adds, copies,
 * deletes, reorders, groups, aligns and fits objects, and turns mouse gestures on the design view
 * into selection, marquee, drag and resize. Inspector and toolbar edits change the design inside
 * Change lambdas. A mouse gesture instead calls Snapshot once, when it first changes something,
 * then edits Editing directly and calls RefreshDesign. DesignDown sets exactly one of resize,
 * marquee or drag state, DesignMove acts on whichever is set, and FinishGesture clears it. View
 * pixels become design units by dividing by Artwork.Dip times the zoom and subtracting the bleed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;

namespace LabelStudio;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the panel from nothing on every call. With zero or several objects selected it
    /// shows job-wide output and stock settings. With exactly one it shows that object's fields,
    /// which are read back only when Apply is pressed.
    /// </summary>
    void BuildInspector()
    {
        inspector.Children.Clear();
        var selected = Selected;
        if (selected.Count != 1)
        {
            inspector.Children.Add(UI.Text(selected.Count == 0 ? "Select an object" : "Several objects selected", 21, true));
            inspector.Children.Add(UI.Text("Click the design or a layer to edit. Text fields accept {id} and imported column names in braces. Use {id} for both the printed identifier and its code.", 14, false));
            // The list index is cast straight to InkMode, so ColourNames must stay in the same
            // order as the InkMode values.
            var ink = UI.Choice(inspector, "Output colour", LayoutSettings.ColourNames, LayoutSettings.ColourNames[(int)Job.Ink]);
            // Ignores selection events raised while refreshing is set, and index -1, which means
            // nothing is chosen.
            ink.SelectionChanged += (_, _) => { if (!refreshing && ink.SelectedIndex >= 0) Change(() => Job.Ink = (InkMode)ink.SelectedIndex); };
            var substrate = UI.Field(inspector, "Stock preview colour (#RRGGBB)", Job.SubstrateColour);
            var clear = UI.Check(inspector, "Transparent stock", Job.TransparentStock);
            // Parse's result is discarded and the call acts only as a check. It runs before either
            // Job field is assigned, so if the colour is rejected, neither the substrate colour
            // nor the transparency flag changes.
            inspector.Children.Add(UI.Button("Apply substrate simulation", () => Change(() => { Artwork.Parse(substrate.Text); Job.SubstrateColour = substrate.Text.ToUpperInvariant(); Job.TransparentStock = clear.IsChecked == true; })));
            inspector.Children.Add(UI.Text("Substrate colour is a preview only. Ordinary printers do not print white ink. Grayscale appearance does not guarantee monochrome printer billing.", 12, false));
            return;
        }
        var o = selected[0];
        inspector.Children.Add(UI.Text(o.Kind + " object", 22, true));
        if (o.Kind == ObjectKind.Image)
        {
            var imageTools = new WrapPanel(); inspector.Children.Add(imageTools);
            imageTools.Children.Add(UI.Button("Restore proportions", RestoreImageProportions));
            imageTools.Children.Add(UI.Button("Fit image to label", () => FitSelection(true)));
            imageTools.Children.Add(UI.Button("Fill label (crop edges)", () => FitSelection(true, true)));
            inspector.Children.Add(UI.Text("Image fitting preserves proportions. Curved label edges clip the image corners; keep text and borders inside the dotted safe outline. Auto fit keeps the whole image rectangle inside the safe area.", 12, false));
        }
        var name = UI.Field(inspector, "Layer name", o.Name);
        var text = UI.Field(inspector, o.Kind is ObjectKind.QR or ObjectKind.Code128 ? "Exact encoded value / field pattern" : "Text / field pattern", o.Text, true);
        if (o.Kind is ObjectKind.QR or ObjectKind.Code128)
        {
            // Shows the code value expanded against the preview record. Any expansion error is
            // swallowed so the rest of the inspector still builds.
            try { inspector.Children.Add(UI.Text("Encodes: " + Plans.Expand(o.Text, PreviewAllocation()), 12, true)); } catch { }
        }
        // Offers the four built-in fields, then every field key found in any imported record, with
        // case ignored so "Name" and "name" appear once.
        var fields = UI.Choice(inspector, "Insert a field", new[] { "id", "row", "copy", "sheet" }.Concat(Job.Records.SelectMany(r => r.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase)), "id");
        // Replaces the selected text, or inserts at the caret, in the pattern box only; the object
        // changes once Apply runs.
        inspector.Children.Add(UI.Button("Insert {field}", () => { var v = "{" + fields.Text + "}"; text.SelectedText = v; }));
        var x = UI.Field(inspector, "Left (" + Units + ")", Number(o.X));
        var y = UI.Field(inspector, "Top (" + Units + ")", Number(o.Y));
        var w = UI.Field(inspector, "Width (" + Units + ")", Number(o.Width));
        var h = UI.Field(inspector, "Height (" + Units + ")", Number(o.Height));
        var angle = UI.Field(inspector, "Rotation (degrees)", o.Rotation.ToString());
        var font = UI.Choice(inspector, "Font", Fonts.SystemFontFamilies.Select(f => f.Source).Order(), o.Font);
        var size = UI.Field(inspector, "Type size (points)", o.FontSize.ToString());
        var bold = UI.Check(inspector, "Bold", o.Bold);
        var alignment = UI.Choice(inspector, "Text alignment", new[] { "Left", "Center", "Right" }, o.Alignment);
        // These stay null unless the object is Text, and the Apply handler uses that null to skip
        // the auto-fit settings.
        CheckBox? autoText = null; TextBox? minimumText = null;
        if (o.Kind == ObjectKind.Text)
        {
            autoText = UI.Check(inspector, "Fit each record to the text box", o.AutoFitText);
            minimumText = UI.Field(inspector, "Minimum readable size (points)", o.MinimumFontSize.ToString(CultureInfo.InvariantCulture));
            inspector.Children.Add(UI.Text("Text wraps and shrinks only as far as this minimum. Records that still do not fit block printing; artwork size stays unchanged.", 12, false));
        }
        var colour = UI.Field(inspector, "Text / stroke colour", o.Colour);
        var fill = UI.Field(inspector, "Shape fill (or Transparent)", o.Fill);
        var stroke = UI.Field(inspector, "Stroke width (" + Units + ")", Number(o.Stroke));
        var locked = UI.Check(inspector, "Lock object", o.Locked);
        var hidden = UI.Check(inspector, "Hide object from output", o.Hidden);
        var human = UI.Check(inspector, "Code 128 human-readable text", o.HumanReadable);
        // Asset and crop boxes exist only for images; asset being non-null tells Apply to read all
        // five.
        TextBox? asset = null, cx = null, cy = null, cw = null, ch = null;
        if (o.Kind == ObjectKind.Image)
        {
            asset = UI.Field(inspector, "Embedded image name or {column}", o.AssetId);
            cx = UI.Field(inspector, "Crop left (0–1)", o.CropX.ToString());
            cy = UI.Field(inspector, "Crop top (0–1)", o.CropY.ToString());
            cw = UI.Field(inspector, "Crop width (0–1)", o.CropWidth.ToString());
            ch = UI.Field(inspector, "Crop height (0–1)", o.CropHeight.ToString());
        }
        inspector.Children.Add(UI.Button("Apply object changes", () => Change(() =>
        {
            // Positions and sizes are typed in display units and converted back by FromUnits. The
            // second argument names the field for error messages.
            o.Name = name.Text; o.Text = text.Text; o.X = FromUnits(x.Text, "Left"); o.Y = FromUnits(y.Text, "Top");
            o.Width = FromUnits(w.Text, "Width"); o.Height = FromUnits(h.Text, "Height"); o.Rotation = UI.Number(angle.Text, "Rotation");
            o.Font = font.Text; o.FontSize = UI.Number(size.Text, "Type size"); o.Bold = bold.IsChecked == true;
            if (autoText != null)
            {
                o.AutoFitText = autoText.IsChecked == true; o.MinimumFontSize = UI.Number(minimumText!.Text, "Minimum readable size");
                // Checked only when auto-fit is on. For example, a 10-point type size with an
                // 11-point minimum is rejected, and so is a 3-point minimum.
                if (o.AutoFitText && (o.MinimumFontSize < 4 || o.MinimumFontSize > o.FontSize)) throw new ArgumentException("Minimum readable size must be between 4 points and the chosen type size.");
            }
            // Both colours are parsed before either is stored, so a bad fill also keeps the text
            // colour from being written.
            o.Alignment = alignment.Text; Artwork.Parse(colour.Text); Artwork.Parse(fill.Text); o.Colour = colour.Text; o.Fill = fill.Text;
            o.Stroke = FromUnits(stroke.Text, "Stroke"); o.Locked = locked.IsChecked == true; o.Hidden = hidden.IsChecked == true; o.HumanReadable = human.IsChecked == true;
            if (asset != null) { o.AssetId = asset.Text; o.CropX = UI.Number(cx!.Text, "Crop X"); o.CropY = UI.Number(cy!.Text, "Crop Y"); o.CropWidth = UI.Number(cw!.Text, "Crop width"); o.CropHeight = UI.Number(ch!.Text, "Crop height"); }
        })));
    }
    /// <summary>
    /// New objects start 3 units in from the top-left corner with a 6-unit total margin. For
    /// example, 50-unit-wide stock gives width 35, and 30-unit-wide stock gives 24. Text is 9 high;
    /// other kinds are at most 22 high.
    /// </summary>
    void AddObject(ObjectKind kind)
    {
        var o = new DesignObject { Kind = kind, Name = kind.ToString(), Width = Math.Min(35, Job.Stock.Width - 6), Height = kind == ObjectKind.Text ? 9 : Math.Min(22, Job.Stock.Height - 6), X = 3, Y = 3, Text = kind is ObjectKind.QR or ObjectKind.Code128 ? "{id}" : "Your text" };
        // QR codes are made square using the default height.
        if (kind == ObjectKind.QR) o.Width = o.Height;
        if (kind == ObjectKind.Code128) { o.Width = Job.Stock.Width - 6; o.Height = 16; }
        if (kind == ObjectKind.Line) { o.Height = .1; o.Width = Job.Stock.Width - 6; }
        if (kind == ObjectKind.Image)
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            // A cancelled file dialog returns before anything is added or selected.
            if (dialog.ShowDialog(this) != true) return;
            var image = Artwork.ImportImage(dialog.FileName);
            using (var imageStream = new MemoryStream(image))
            {
                var frame = BitmapFrame.Create(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Keeps the pixel aspect ratio. A 800×400 image at width 35 gets height 17.5.
                o.Height = o.Width * frame.PixelHeight / frame.PixelWidth;
            }
            EditorGeometry.Fit([o], Job.Stock);
            // The file name becomes the asset key. Importing another file with the same name
            // replaces the stored image that both objects then share.
            o.AssetId = System.IO.Path.GetFileName(dialog.FileName);
            Change(() => { Job.Assets[o.AssetId] = Convert.ToBase64String(image); Editing.Add(o); });
        }
        else Change(() => Editing.Add(o));
        layers.SelectedItem = o;
    }
    void Duplicate()
    {
        var copy = CopyForInsertion(Selected);
        // The 500-object limit is checked before Change, so an oversized copy throws with Editing
        // untouched.
        if (copy.Count + Editing.Count > 500) throw new ArgumentException("A design supports at most 500 objects.");
        Change(() => Editing.AddRange(copy));
        SelectObjects(copy);
    }
    void DeleteSelected()
    {
        // Only objects that EditorGeometry.Movable returns are deleted, matched by Id.
        var ids = EditorGeometry.Movable(Selected).Select(o => o.Id).ToHashSet();
        Change(() => Editing.RemoveAll(o => ids.Contains(o.Id)));
    }
    /// <summary>
    /// Editing order is stacking order; SelectAt takes the last hit as the topmost. Only the sign
    /// of amount matters, and each call moves the selection one place.
    /// </summary>
    void LayerMove(int amount)
    {
        var selected = Selected; if (selected.Count == 0) return;
        if (selected.Any(o => o.Locked)) throw new ArgumentException("Unlock selected layers before changing their order.");
        var ids = selected.Select(o => o.Id).ToHashSet();
        Change(() =>
        {
            // Each selected item swaps only with an unselected neighbour, so adjacent selected
            // items move as a block. With [A,S1,S2,B] and a negative amount, i=1 gives [S1,A,S2,B]
            // and i=2 gives [S1,S2,A,B]. A positive amount scans from the end.
            if (amount < 0) { for (int i = 1; i < Editing.Count; i++) if (ids.Contains(Editing[i].Id) && !ids.Contains(Editing[i - 1].Id)) (Editing[i - 1], Editing[i]) = (Editing[i], Editing[i - 1]); }
            else for (int i = Editing.Count - 2; i >= 0; i--) if (ids.Contains(Editing[i].Id) && !ids.Contains(Editing[i + 1].Id)) (Editing[i + 1], Editing[i]) = (Editing[i], Editing[i + 1]);
        });
    }
    void GroupSelected()
    {
        var all = Selected; if (all.Count < 2) return;
        if (all.Any(o => o.Locked)) throw new ArgumentException("Unlock objects before grouping.");
        // All selected objects share one fresh identifier. SelectAt uses it to select the whole
        // group on a click.
        Change(() => { var id = Guid.NewGuid().ToString("N"); all.ForEach(o => o.Group = id); });
    }
    void UngroupSelected()
    {
        var all = Selected; if (all.Any(o => o.Locked)) throw new ArgumentException("Unlock objects before ungrouping.");
        // An empty Group string marks an object as ungrouped.
        Change(() => all.ForEach(o => o.Group = ""));
    }
    void Arrange(string type)
    {
        var all = Selected;
        Change(() => EditorGeometry.Align(all, type));
    }
    void AlignArea(int row, int col)
    {
        var all = Selected;
        // The text area limit is passed only when the selection contains text.
        Change(() => EditorGeometry.AlignToArea(all, Job.Stock, row, col, all.Any(o => o.Kind == ObjectKind.Text) ? Job.TextArea : null));
    }
    /// <summary>
    /// Chooses the zoom at which the stock plus bleed on both sides fits the canvas, keeping 72
    /// pixels in reserve on each axis. It returns early before layout, while the canvas size is
    /// still zero.
    /// </summary>
    void FitView()
    {
        if (designCanvas is null) return;
        double available = designCanvas.ActualWidth - 72, availableHeight = designCanvas.ActualHeight - 72;
        if (available <= 0 || availableHeight <= 0) return;
        // Takes the smaller of the width and height ratios so both directions fit, then clamps to
        // the slider's range.
        designZoom.Value = Math.Clamp(Math.Min(available / ((Job.Stock.Width + 2 * Job.Bleed) * Artwork.Dip),
            availableHeight / ((Job.Stock.Height + 2 * Job.Bleed) * Artwork.Dip)), designZoom.Minimum, designZoom.Maximum);
    }
    void SizeSelection(double factor)
    {
        var all = Selected;
        if (all.Count == 0) return;
        Change(() => EditorGeometry.ScaleSelection(all, factor));
        SelectObjects(all);
        // Resizing is around the selection's centre; text, barcodes and line widths may now need
        // checking.
        status.Text = "Artwork resized around its centre. Check text and barcode warnings before printing.";
    }
    void FitSelection(bool imageBounds = false, bool fill = false)
    {
        var all = Selected;
        if (all.Count == 0) return;
        Change(() =>
        {
            if (imageBounds)
            {
                if (all.Count != 1 || all[0].Kind != ObjectKind.Image) throw new ArgumentException("Select one image.");
                // Image fitting first restores the cropped aspect ratio and clears rotation, so
                // the fit works on an upright rectangle.
                SetImageProportions(all[0]); all[0].Rotation = 0;
            }
            EditorGeometry.Fit(all, Job.Stock, imageBounds, fill, all.Any(o => o.Kind == ObjectKind.Text) ? Job.TextArea : null);
            // With bleed, a filled image is scaled again by the larger bleed ratio so it covers
            // the bleed too. Stock 50×30 with bleed 2 gives max(54/50, 34/30) ≈ 1.133.
            if (fill && Job.Bleed > 0) EditorGeometry.ScaleSelection(all, Math.Max(
                (Job.Stock.Width + 2 * Job.Bleed) / Job.Stock.Width, (Job.Stock.Height + 2 * Job.Bleed) / Job.Stock.Height));
        });
        SelectObjects(all);
        status.Text = fill ? "Image fills the label. Edges outside the label outline are cropped." : imageBounds
            ? "Image fitted with original proportions. Check curved corners and the safe outline."
            : "Selection fitted inside the safe area. Text, spacing and line widths scaled together.";
    }
    void SetImageProportions(DesignObject o)
    {
        if (o.Locked) throw new ArgumentException("Unlock this image first.");
        // A key containing a brace is a field pattern and is expanded against the preview record
        // to find the stored image.
        var key = o.AssetId.Contains('{') ? Plans.Expand(o.AssetId, PreviewAllocation()) : o.AssetId;
        if (!Job.Assets.TryGetValue(key, out var assetValue)) throw new ArgumentException("The embedded image is missing.");
        using var stream = new MemoryStream(Convert.FromBase64String(assetValue));
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Uses the cropped pixel size. A 1000×500 image cropped to width 0.5 and height 1 gives
        // 500/500 = 1, so the height becomes the width.
        double ratio = frame.PixelHeight * o.CropHeight / (frame.PixelWidth * o.CropWidth);
        // A zero or negative crop size, or one that yields NaN or infinity, is rejected before any
        // geometry changes.
        if (!double.IsFinite(ratio) || ratio <= 0) throw new ArgumentException("Check the image crop dimensions.");
        double newHeight = o.Width * ratio;
        // Width stays fixed and the height changes around the vertical centre, so Y moves by half
        // the difference.
        o.Y += (o.Height - newHeight) / 2; o.Height = newHeight;
    }
    void RestoreImageProportions()
    {
        var all = Selected; if (all.Count != 1 || all[0].Kind != ObjectKind.Image) return;
        Change(() => SetImageProportions(all[0]));
        SelectObjects(all);
    }
    void RefreshRulers()
    {
        // Rulers span the stock plus bleed on both sides and start at -Bleed, so zero lines up
        // with the trim edge.
        rulerX.Length = Job.Stock.Width + 2 * Job.Bleed; rulerY.Length = Job.Stock.Height + 2 * Job.Bleed;
        rulerX.Origin = rulerY.Origin = -Job.Bleed;
        rulerX.Zoom = rulerY.Zoom = designView.Zoom; rulerX.Inches = rulerY.Inches = inches;
        rulerX.Width = designView.Width; rulerY.Height = designView.Height;
        rulerX.InvalidateVisual(); rulerY.InvalidateVisual();
    }
    Point DesignPoint(MouseEventArgs e)
    {
        var p = e.GetPosition(designView);
        // Undoes the view mapping: pixels divided by Dip times zoom, minus the bleed. Points in
        // the bleed margin come out negative.
        return new Point(p.X / (Artwork.Dip * designView.Zoom) - Job.Bleed, p.Y / (Artwork.Dip * designView.Zoom) - Job.Bleed);
    }
    /// <summary>
    /// A single object's handles turn with its rotation; a multiple selection uses unrotated
    /// combined bounds.
    /// </summary>
    Point[] SelectionHandles()
    {
        if (Selected.Count == 1)
        {
            var o = Selected[0];
            var transform = EditorGeometry.Rotation(o);
            return EditorGeometry.Handles(new Rect(o.X, o.Y, o.Width, o.Height)).Select(transform.Transform).ToArray();
        }
        return EditorGeometry.Handles(EditorGeometry.Bounds(Selected));
    }
    /// <summary>
    /// Returns -1 when nothing is selected or any selected object is locked, so locked objects can
    /// never be resized. The 6-pixel hit radius is turned into design units so it stays the same
    /// size on screen at any zoom.
    /// </summary>
    int HandleAt(Point p)
    {
        if (Selected.Count == 0 || Selected.Any(o => o.Locked)) return -1;
        var tolerance = 6 / (Artwork.Dip * designView.Zoom);
        return Array.FindIndex(SelectionHandles(), h => (h - p).Length <= tolerance);
    }
    DesignObject? SelectAt(Point p, bool additive)
    {
        // Hit testing uses the unrotated rectangle and ignores hidden and locked objects.
        // LastOrDefault picks the topmost match.
        var hit = Editing.LastOrDefault(o => !o.Hidden && !o.Locked && p.X >= o.X && p.Y >= o.Y && p.X <= o.X + o.Width && p.Y <= o.Y + o.Height);
        selecting = true;
        // A plain click on an object already selected keeps the current selection, so the whole
        // set can be dragged.
        if (!additive && (hit == null || !Selected.Contains(hit))) layers.SelectedItems.Clear();
        // A hit on a grouped object selects every visible, unlocked member of the group. An
        // empty Group means ungrouped, so only the hit object is added.
        if (hit != null)
            foreach (var o in Editing.Where(x => !x.Hidden && !x.Locked && x.Group == hit.Group && (hit.Group != "" || x == hit)).ToList())
                if (!layers.SelectedItems.Contains(o)) layers.SelectedItems.Add(o);
        // The selecting flag is on only while the selection list is being rewritten above.
        selecting = false;
        BuildInspector(); designView.InvalidateVisual(); return hit;
    }
    void DesignDown(object? sender, MouseButtonEventArgs e)
    {
        var p = DesignPoint(e);
        // A paint tool takes the click first. After that come resize handles, then objects, and
        // then empty space starts a marquee.
        if (PaintAt(p)) { e.Handled = true; return; }
        resizeHandle = HandleAt(p);
        moved = false;
        // Clones the selection so each move resizes from the original geometry rather than adding
        // up changes.
        if (resizeHandle >= 0) resizeOriginal = Selected.Select(Persistence.Clone).ToList();
        else if (SelectAt(p, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) is null)
        {
            marqueeStart = p; marqueeEnd = p;
            marqueeAdd = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }
        else { dragStart = p; dragOrigins = EditorGeometry.Movable(Selected).ToDictionary(o => o.Id, o => new Point(o.X, o.Y)); }
        designView.Focus();
        // Mouse capture keeps moves and the release arriving even when the pointer leaves the
        // view.
        designView.CaptureMouse(); e.Handled = true;
    }
    void DesignMove(object? sender, MouseEventArgs e)
    {
        var p = DesignPoint(e);
        mouseCoordinates.Text = $"X: {Number(p.X)} {Units}    Y: {Number(p.Y)} {Units}";
        if (paintTool != PaintTool.Select) { designView.Cursor = Cursors.Cross; return; }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            int handle = HandleAt(p);
            // Handle indices map to cursors: 1 and 5 resize vertically, 3 and 7 horizontally, 0
            // and 4 on one diagonal, the rest on the other.
            designView.Cursor = handle < 0 ? Cursors.Arrow :
                handle is 1 or 5 ? Cursors.SizeNS : handle is 3 or 7 ? Cursors.SizeWE :
                handle is 0 or 4 ? Cursors.SizeNWSE : Cursors.SizeNESW;
            return;
        }
        if (marqueeStart != null)
        {
            marqueeEnd = p;
            designView.InvalidateVisual();
            return;
        }
        if (resizeOriginal != null)
        {
            // Takes one snapshot per gesture, and only once the gesture actually changes
            // something.
            if (!moved) { Snapshot(); moved = true; }
            EditorGeometry.Resize(resizeOriginal, Editing, resizeHandle, p, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            RefreshDesign();
            return;
        }
        if (dragOrigins is null || dragOrigins.Count == 0) return;
        double dx = p.X - dragStart.X, dy = p.Y - dragStart.Y;
        // A dead zone of 0.05 units, summed over both axes, so a click does not turn into a move:
        // dx 0.03 with dy 0.01 gives 0.04 and is ignored.
        if (!moved && Math.Abs(dx) + Math.Abs(dy) < .05) return;
        if (!moved) { Snapshot(); moved = true; }
        // Snapping rounds to half-unit steps: 1.26 becomes Math.Round(2.52)/2 = 1.5.
        if (snap.IsChecked == true) { dx = Math.Round(dx * 2) / 2; dy = Math.Round(dy * 2) / 2; }
        // Objects removed from Editing during the drag are skipped; objects are looked up by Id.
        foreach (var o in Editing.Where(o => dragOrigins.ContainsKey(o.Id)))
        {
            var origin = dragOrigins[o.Id]; o.X = origin.X + dx; o.Y = origin.Y + dy;
        }
        RefreshDesign();
    }
    void FinishGesture()
    {
        dragOrigins = null; resizeOriginal = null; resizeHandle = -1;
        marqueeStart = null;
        // Only a gesture that changed something clears the frozen state and fingerprint and saves
        // recovery data.
        if (moved) { frozen = null; frozenFingerprint = ""; SaveRecovery(); }
        moved = false;
        designView.InvalidateVisual();
    }
}
