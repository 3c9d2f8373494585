/*
 * Implements the design tab's colour and layer actions: picking or sampling a paint colour,
 * filling rectangle and ellipse layers, reordering layers, copying and pasting objects through the
 * clipboard, and building context menus. Menu items made by Item run each action inside a handler
 * that shows any exception in a message box, so the actions report user mistakes by throwing
 * ArgumentException with the text to display. The order of the Editing list is the stacking order,
 * with later objects drawn above earlier ones, and layer edits go through Change. paintColour and
 * paintTool are shared state: PickColour and the eyedropper set the colour and put the tool back
 * to Select, while PaintAt reads the tool to decide what a canvas click does. VerifyColourTools
 * runs these paths end to end and writes screenshots, PDFs and a saved job to a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LabelStudio;

public sealed partial class MainWindow : Window
{
    private void PickColour()
    {
        var picker = new ColourPickerWindow(paintColour) { Owner = this };
        // Only a confirmed dialog changes anything; cancelling leaves the colour, the tool and the
        // cursor as they were.
        if (picker.ShowDialog() == true)
        {
            paintColour = picker.Colour;
            paintTool = PaintTool.Select;
            designView.Cursor = System.Windows.Input.Cursors.Arrow;
            RefreshPaintInfo();
        }
    }

    internal static System.Windows.Media.Color SampleArtwork(
        PageArt page, System.Windows.Point point, double zoom, System.Windows.Media.Color paper)
    {
        // Rejects a non-finite or non-positive zoom and any point outside the page, including
        // points on the right or bottom edge, because such points have no pixel to sample.
        if (!double.IsFinite(zoom) || zoom <= 0 ||
            point.X < 0 || point.Y < 0 || point.X >= page.Width || point.Y >= page.Height)
            throw new ArgumentException("Click inside the label artwork.");
        // Renders the artwork into a single pixel. The pixel is painted opaque white first, so the
        // alpha is always 255 and the premultiplied Pbgra32 values equal the plain colour.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, 1, 1));
            double factor = 3.7795275590551185 * zoom;
            // The translation is applied after scaling, so the sampled point lands on (0.5, 0.5),
            // the centre of the only pixel. With factor f and point (x, y), x·f − x·f + 0.5 = 0.5.
            dc.PushTransform(new System.Windows.Media.TranslateTransform(0.5 - point.X * factor, 0.5 - point.Y * factor));
            dc.PushTransform(new System.Windows.Media.ScaleTransform(factor, factor));
            dc.DrawDrawing(Artwork.Drawing(page, true, paper)); dc.Pop();
            dc.Pop();
        }
        System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new(1, 1, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        byte[] pixel = new byte[4];
        bitmap.CopyPixels(pixel, 4, 0);
        // Pbgra32 stores bytes in blue, green, red, alpha order, so the bytes are read back in
        // reverse to build the RGB colour.
        return System.Windows.Media.Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }

    private void FillShapes(IEnumerable<DesignObject> objects, bool clear = false)
    {
        // Images and text are filtered out here rather than rejected, so a mixed selection still
        // fills its shapes.
        var shapes = objects.Where(o => o.Kind is ObjectKind.Rectangle or ObjectKind.Ellipse).ToList();
        if (shapes.Count == 0) throw new ArgumentException("Select a rectangle or ellipse layer to fill. Images and text are left unchanged.");
        // A shape counts as locked if it is locked itself or if any object in Editing that shares
        // its non-empty group is locked.
        if (shapes.Any(o => o.Locked || (o.Group.Length > 0 && Editing.Any(m => m.Group == o.Group && m.Locked))))
            throw new ArgumentException("Unlock the shape and its group before filling.");
        // VerifyColourTools relies on Undo reverting this change, and "Transparent" is the value
        // used to mean no fill.
        Change(() => shapes.ForEach(o => o.Fill = clear ? "Transparent" : paintColour), true);
        status.Text = clear ? "Shape fill removed. Layer order is unchanged."
            : "Filled shape layer(s) with " + paintColour + ". Use Send to back for a background.";
    }

    private bool PaintAt(System.Windows.Point p)
    {
        // Returns false only for the Select tool, so the caller can handle the click normally.
        // Every other tool consumes the click, even when it fails.
        if (paintTool == PaintTool.Select) return false;
        try
        {
            if (paintTool == PaintTool.Eyedropper)
            {
                // The hit area is the stock outline built with the negated bleed, so clicks in the
                // bleed margin are accepted as well as clicks on the label.
                if (!Artwork.Outline(Job.Stock, Job.Stock.Width, Job.Stock.Height, -Job.Bleed).FillContains(p))
                    throw new ArgumentException("Click inside the label or bleed outline.");
                // Design coordinates are shifted by the bleed on both axes before sampling,
                // because the rendered page is offset by that amount. Job.SubstrateColour is
                // passed as the paper colour.
                System.Windows.Media.Color sample = SampleArtwork(designView.Art, p + new System.Windows.Vector(Job.Bleed, Job.Bleed),
                    designView.Zoom, Artwork.Parse(Job.SubstrateColour));
                // Stores the sample as uppercase #RRGGBB hex, the same string form that FillShapes
                // writes into Fill. For example, RGB (234, 217, 176) becomes #EAD9B0.
                paintColour = $"#{sample.R:X2}{sample.G:X2}{sample.B:X2}";
                paintTool = PaintTool.Select;
                designView.Cursor = System.Windows.Input.Cursors.Arrow;
                RefreshPaintInfo();
                status.Text = "Sampled " + paintColour + ". Use Fill selected for the selected shape, or Bucket fill then click a shape.";
                return true;
            }
            // LastOrDefault over Editing finds the topmost visible object under the point. Hidden
            // objects are skipped.
            DesignObject target = Editing.LastOrDefault(o =>
            {
                if (o.Hidden) return false;
                // The click is mapped through the inverse of the object's rotation into its
                // unrotated frame. It is then tested against the axis-aligned rectangle, or the
                // inscribed ellipse for ellipses.
                var transform = EditorGeometry.Rotation(o);
                transform.Invert();
                var q = transform.Transform(p);
                var r = new System.Windows.Rect(o.X, o.Y, o.Width, o.Height);
                return o.Kind == ObjectKind.Ellipse ? new System.Windows.Media.EllipseGeometry(r).FillContains(q) : r.Contains(q);
            });
            // Only the topmost hit is considered. A text or image on top makes the bucket fail
            // rather than fall through to a shape underneath.
            if (target == null || target.Kind is not (ObjectKind.Rectangle or ObjectKind.Ellipse))
                throw new ArgumentException("That top layer is not a shape. Select the rectangle in Layers and use Fill selected.");
            FillShapes([target]); SelectObjects([target]);
            return true;
        }
        catch (Exception ex) { status.Text = ex.Message; return true; }
    }

    internal void VerifyColourTools(string path)
    {
        // Drawing must never be able to write over the user's actual autosave or
        // state while automated validation exercises layer and fill changes.
        autosave.Stop();
        // Builds a job from catalogue code L4853REV with a generated 20×20 image: a beige square
        // with a green 8×8 square in the middle. The image is encoded as a PNG asset.
        Job = Templates.Sample(Persistence.Catalogue().Single(s => s.Code == "L4853REV"), 1);
        var art = new PageArt { Width = 20, Height = 20, Marks = [
            new VectorInk(new RectangleGeometry(new System.Windows.Rect(0, 0, 20, 20)), System.Windows.Media.Color.FromRgb(234, 217, 176)),
            new VectorInk(new RectangleGeometry(new System.Windows.Rect(6, 6, 8, 8)), System.Windows.Media.Color.FromRgb(24, 83, 48))
        ]};
        string png = Convert.ToBase64String(Artwork.Png(art, 254, false)); Job.Assets["sample.png"] = png;
        var imageObject = new DesignObject { Kind = ObjectKind.Image, Name = "Product image", AssetId = "sample.png", X = 8, Y = 8, Width = 30, Height = 30 };
        var background = new DesignObject { Kind = ObjectKind.Rectangle, Name = "Background", X = 0, Y = 0, Width = 51, Height = 51, Fill = "Transparent", Stroke = 0 };
        // The background is listed second, so it starts above the image. It is transparent, which
        // means the eyedropper sees the image through it.
        Job.Objects = [imageObject, background]; tabs.SelectedIndex = 1; RefreshAll(); SelectObjects([background]);
        // Colour sampling and filling targets only the selected/top shape and preserves objects beneath.
        SetPaintTool(PaintTool.Eyedropper);
        // The point (11, 11) lies on the image's beige border, so the sample must be #EAD9B0. The
        // selection must stay on the background.
        if (!PaintAt(new System.Windows.Point(11, 11)) || paintColour != "#EAD9B0" || Selected.Single().Id != background.Id)
            throw new Exception("Eyedropper colour or target selection incorrect");
        FillShapes(Selected); if (background.Fill != "#EAD9B0" || Job.Objects[1].Id != background.Id || Job.Assets["sample.png"] != png)
            throw new Exception("Fill changed image or stacking");
        // Sending the background to the back must put it at index 0, below the image.
        MoveToEdge(false); if (Job.Objects[0].Id != background.Id) throw new Exception("Background did not move behind image");
        // Rendering has to respect the layer order, so the small image stays
        // visible above the filled background.
        if (SampleArtwork(designView.Art, new System.Windows.Point(23, 23), 1, System.Windows.Media.Colors.White) != System.Windows.Media.Color.FromRgb(24, 83, 48))
            throw new Exception("Foreground image obscured by background");
        // Two undos revert the reorder and then the fill. The rectangle is looked up again from
        // Job.Objects so the check reads the restored object.
        Undo(false); Undo(false); background = Job.Objects.Single(o => o.Kind == ObjectKind.Rectangle);
        if (background.Fill != "Transparent") throw new Exception("Fill undo failed");
        SelectObjects([background]); background.Locked = true;
        // A fill on a locked shape must throw ArgumentException and leave the fill unchanged.
        bool rejectedLocked = false; try { FillShapes(Selected); } catch (ArgumentException) { rejectedLocked = true; }
        if (!rejectedLocked || background.Fill != "Transparent") throw new Exception("Locked fill changed");
        background.Locked = false; FillShapes(Selected); MoveToEdge(false); FillShapes(Selected, true);
        if (background.Fill != "Transparent") throw new Exception("No fill failed");
        // The point (25.5, 45) is inside the 51×51 background but below the image, which ends at
        // 38. The bucket therefore hits the background even though it is at the back.
        paintColour = "#EAD9B0"; SetPaintTool(PaintTool.Bucket); PaintAt(new System.Windows.Point(25.5, 45));
        if (background.Fill != "#EAD9B0") throw new Exception("Bucket did not fill background shape");
        SetPaintTool(PaintTool.Bucket); SelectObjects([background]); RefreshAll(); FitView();
        SaveUi(System.IO.Path.Combine(path, "ui-colour-layers.png"));
        // Writes the design as a PDF, then again after switching to CMYK ink, so both ink modes
        // can be checked.
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(path, "layer-fill.pdf"), PdfOutput.Create(Plans.Freeze(Job), false, false));
        Job.Ink = InkMode.Cmyk;
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(path, "layer-fill-cmyk.pdf"), PdfOutput.Create(Plans.Freeze(Job), false, false));
        Persistence.Save(System.IO.Path.Combine(path, "layer-fill.labeljob"), Job);
        // A save and reload round trip must keep the fill on the bottom layer and the embedded
        // image unchanged.
        var loaded = Persistence.Read<LabelJob>(System.IO.Path.Combine(path, "layer-fill.labeljob"));
        if (loaded.Objects[0].Fill != "#EAD9B0" || loaded.Assets["sample.png"] != png) throw new Exception("Fill/layers did not persist");
        var picker = new ColourPickerWindow(paintColour);
        try
        {
            // The picker is never shown. Its content is measured, arranged and rendered off screen
            // at 450×540 into a PNG, and the window is closed in finally.
            var host = (FrameworkElement)picker.Content;
            host.Measure(new System.Windows.Size(450, 540)); host.Arrange(new System.Windows.Rect(0, 0, 450, 540)); host.UpdateLayout();
            var bitmap = new RenderTargetBitmap(450, 540, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(host); PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(System.IO.Path.Combine(path, "ui-colour-picker.png")); encoder.Save(stream);
        }
        finally { picker.Close(); }
    }

    MenuItem Item(string caption, Action action, bool enabled = true)
    {
        // The header is localised, but hover help is keyed by the untranslated caption.
        var item = new MenuItem { Header = Localisation.Caption(caption), IsEnabled = enabled };
        HoverHelp.Attach(item, caption);
        // Every exception from the action is caught and shown in a message box with its message.
        // This is how the ArgumentException texts in this class reach the user.
        item.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, "PRINT LABEL STUDIO"); }
        };
        return item;
    }

    MenuItem Submenu(string caption, params object[] entries)
    {
        var menu = new MenuItem { Header = Localisation.Caption(caption) };
        foreach (object entry in entries) menu.Items.Add(entry);
        return menu;
    }

    ContextMenu DesignMenu(FrameworkElement? workspace = null)
    {
        var menu = new ContextMenu();
        // Items are rebuilt each time the menu opens, so their enabled states match the current
        // selection, undo and redo stacks, and clipboard.
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            // editable requires a non-empty selection in which no object is locked.
            bool any = Selected.Count > 0, editable = any && Selected.All(o => !o.Locked);
            menu.Items.Add(Item("↖ Pick / resize", () => SetPaintTool(PaintTool.Select), true));
            var addMenu = Submenu("Add object");
            foreach (var kind in Enum.GetValues<ObjectKind>())
                addMenu.Items.Add(Item(kind == ObjectKind.QR ? "QR code" : kind.ToString(), () => AddObject(kind)));
            menu.Items.Add(addMenu);
            menu.Items.Add(Submenu("Edit",
                Item("Undo", () => Undo(false), undo.Count > 0), Item("Redo", () => Undo(true), redo.Count > 0),
                new Separator(), Item("Cut", () => { CopyObjects(); DeleteSelected(); }, editable),
                Item("Copy", CopyObjects, any), Item("Paste", PasteObjects, Clipboard.ContainsData("PrintLabelStudio.Objects.v1")),
                Item("Duplicate", Duplicate, any), Item("Delete", DeleteSelected, editable),
                Item("Select all", () => layers.SelectAll())));
            menu.Items.Add(Submenu("Layers", Item("Group", GroupSelected, editable && Selected.Count > 1),
                Item("Ungroup", UngroupSelected, editable && Selected.Any(o => o.Group.Length > 0)),
                Item(!any || !Selected.All(o => o.Locked) ? "Lock" : "Unlock", () => {
                    var all = Selected; bool locked = !all.All(o => o.Locked);
                    Change(() => all.ForEach(o => o.Locked = locked), true);
                }, any), new Separator(), Item("Back one", () => LayerMove(-1), editable),
                Item("Forward one", () => LayerMove(1), editable), Item("Bring to front", () => MoveToEdge(true), editable),
                Item("Send to back", () => MoveToEdge(false), editable)));
            var size = Submenu("Size and fit",
                Item("Centre on label", () => AlignArea(1, 1), editable),
                Item("Auto fit inside safe area", () => FitSelection(false, false), editable),
                Item("Size + (5%)", () => SizeSelection(1.05), editable),
                Item("Size - (reverse 5%)", () => SizeSelection(1 / 1.05), editable));
            if (Selected.Count == 1 && Selected[0].Kind == ObjectKind.Image)
            {
                size.Items.Add(Item("Restore image proportions", RestoreImageProportions, editable));
                size.Items.Add(Item("Fit image to label", () => FitSelection(true, false), editable));
                size.Items.Add(Item("Fill label (crop edges)", () => FitSelection(true, true), editable));
            }
            menu.Items.Add(size);
            menu.Items.Add(Submenu("Colour and images",
                Item("Choose fill colour…", PickColour), Item("Sample colour (eyedropper)", () => SetPaintTool(PaintTool.Eyedropper)),
                Item("Bucket fill", () => SetPaintTool(PaintTool.Bucket)),
                Item("Fill selected shapes", () => FillShapes(Selected), editable && Selected.Any(o => o.Kind is ObjectKind.Rectangle or ObjectKind.Ellipse)),
                Item("Remove shape fill", () => FillShapes(Selected, true), editable && Selected.Any(o => o.Kind is ObjectKind.Rectangle or ObjectKind.Ellipse)),
                Item("Remove white background…", RemoveWhiteBackground, editable && Selected.Count == 1 && Selected[0].Kind == ObjectKind.Image),
                Item("Images…", AssetLibrary)));
            var arrange = Submenu("Align / distribute objects");
            arrange.IsEnabled = editable;
            // The foreach variable is new on each pass, so each menu item keeps its own caption.
            foreach (string capture in new[] { "Left", "Centre X", "Right", "Top", "Centre Y", "Bottom", "Space X", "Space Y" })
                arrange.Items.Add(Item(capture, () => Arrange(capture)));
            menu.Items.Add(arrange);
            var grid = Submenu("Align to printable area");
            grid.IsEnabled = editable;
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
            {
                // The loop counters are copied because for-loop variables are shared across
                // passes. Without the copies, every lambda would see the final values. Row 1,
                // column 1 is Middle Centre, the same call as Centre on label.
                int r = row, c = col;
                grid.Items.Add(Item(new[] { "Top", "Middle", "Bottom" }[row] + " " + new[] { "Left", "Centre", "Right" }[col], () => AlignArea(r, c)));
            }
            menu.Items.Add(grid);
            menu.Items.Add(Submenu("View", Item("Fit view", FitView),
                Item("First", () => { previewRecord = 0; RefreshDesign(); }),
                Item("Middle", () => { previewRecord = Job.Records.Count / 2; RefreshDesign(); }),
                Item("Last", () => { previewRecord = Math.Max(0, Job.Records.Count - 1); RefreshDesign(); })));
            var settings = Submenu("Design settings", Item("Bleed / text artbox…", LayoutDialog), Item("Imprint…", ImprintDialog));
            // Without a workspace, the buttons are searched in the content of the second tab.
            var design = workspace ?? (FrameworkElement)((TabItem)tabs.Items[1]).Content;
            string[] names = ["Apply template", "Add position override…", "Remove this override", "Apply object changes"];
            foreach (string caption in names)
            {
                // Buttons are matched by their localised text, either a TextBlock's Text or the
                // content string. An action whose button is not found is left out, and each item
                // mirrors its button's enabled state.
                var button = Buttons(design).FirstOrDefault(z => (z.Content is System.Windows.Controls.TextBlock tb ? tb.Text : z.Content?.ToString()) == Localisation.T(caption));
                if (button != null) settings.Items.Add(Item(caption, () => button.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent)), button.IsEnabled));
            }
            menu.Items.Add(settings);
        };
        return menu;
    }

    void CopyObjects()
    {
        if (Selected.Count == 0) return;
        // The selection is serialised together with the job's asset dictionary under a private
        // clipboard format, so embedded images can travel with the objects.
        System.Windows.Clipboard.SetData("PrintLabelStudio.Objects.v1", System.Text.Json.JsonSerializer.Serialize(
            new ObjectClipboard(Selected, Job.Assets), Persistence.Options));
    }

    void PasteObjects()
    {
        // A missing or non-string payload is ignored silently, with no error shown.
        if (System.Windows.Clipboard.GetData("PrintLabelStudio.Objects.v1") is not string payload) return;
        // Payloads over 80,000,000 characters are refused before any parsing is attempted.
        if (payload.Length > 80_000_000)
            throw new ArgumentException("Clipboard artwork is too large.");
        var data = System.Text.Json.JsonSerializer.Deserialize<ObjectClipboard>(payload, Persistence.Options)
            ?? throw new ArgumentException("Clipboard artwork is invalid.");
        // The 500-object limit counts the pasted objects plus those already in Editing.
        if (data.Objects.Count + Editing.Count > 500) throw new ArgumentException("A design supports at most 500 objects.");
        var copy = CopyForInsertion(data.Objects);
        Change(() =>
        {
            // An asset with the same name and identical data is reused. The same name with
            // different data aborts the paste.
            foreach (var asset in data.Assets)
                if (Job.Assets.TryGetValue(asset.Key, out string? existing) && existing != asset.Value)
                    throw new ArgumentException("An embedded image name conflicts with this job. Rename the source image before copying.");
                else Job.Assets[asset.Key] = asset.Value;
            Editing.AddRange(copy);
        }, true);
        SelectObjects(copy);
    }

    List<DesignObject> CopyForInsertion(IEnumerable<DesignObject> source)
    {
        var groups = new Dictionary<string, string>();
        // Each copy gets a fresh Id, moves by 1 on both axes so it does not sit exactly on its
        // source, and is unlocked. Groups are renamed consistently, so two sources in group "a"
        // share one new group id that is distinct from "a".
        return source.Select(s =>
        {
            var copy = Persistence.Clone(s);
            copy.Id = Guid.NewGuid().ToString("N");
            copy.X += 1;
            copy.Y += 1;
            copy.Locked = false;
            if (copy.Group.Length > 0)
            {
                if (!groups.ContainsKey(copy.Group)) groups[copy.Group] = Guid.NewGuid().ToString("N");
                copy.Group = groups[copy.Group];
            }
            return copy;
        }).ToList();
    }

    void SelectObjects(IEnumerable<DesignObject> objects)
    {
        // The selecting flag is true only while the Layers selection is rewritten. The inspector
        // and canvas are refreshed once afterwards.
        selecting = true;
        layers.SelectedItems.Clear();
        foreach (DesignObject o in objects) layers.SelectedItems.Add(o);
        selecting = false;
        BuildInspector();
        designView.InvalidateVisual();
    }

    void MoveToEdge(bool front)
    {
        // Returns without effect if any selected object is locked.
        var all = Selected; if (all.Any(o => o.Locked)) return;
        // ordered keeps the current stacking order, not the selection order. With Editing [A, B,
        // C, D] and D, B selected, front gives [A, C, B, D] and back gives [B, D, A, C].
        var ordered = Editing.Where(all.Contains).ToList();
        Change(() =>
        {
            Editing.RemoveAll(all.Contains);
            if (front) Editing.AddRange(ordered); else Editing.InsertRange(0, ordered);
        }, true);
    }

    static IEnumerable<Button> Buttons(DependencyObject root)
    {
        // Walks the visual tree depth first and yields buttons lazily. It does not look inside a
        // button for nested buttons.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Button b) yield return b; else foreach (Button nested in Buttons(child)) yield return nested;
        }
    }

    void AttachActionMenu(FrameworkElement view)
    {
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            // The menu is rebuilt on each open. It lists only the buttons visible at that moment,
            // labelled by their TextBlock text, content string or "Action", and raising Click runs
            // each button's own handlers.
            menu.Items.Clear();
            foreach (Button b in Buttons(view).Where(z => z.IsVisible))
            {
                string label = (b.Content as System.Windows.Controls.TextBlock)?.Text ?? b.Content?.ToString() ?? "Action";
                menu.Items.Add(Item(label, () => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)), b.IsEnabled));
            }
        };
        view.ContextMenu = menu;
    }
}
