/*
 * Builds the label design workspace and draws its on-canvas guides. The workspace has a toolbar of
 * object, edit and output commands. A left column holds templates, editing scope, layers and
 * arrangement tools, the centre holds a ruled canvas with preview-record buttons, and the right
 * column holds the inspector. Most edits are wrapped in Change, and RefreshDesign rebuilds the
 * layer list, the scope list and a one-label preview from a cloned job whose objects are the ones
 * being edited. The refreshing and selecting flags stop the controls' own change handlers from
 * reacting while code is setting those controls. DrawSelection paints guides and handles over that
 * preview in the same bleed-offset coordinates.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LabelStudio;

public sealed partial class MainWindow
{
    /// <summary>
    /// Arranges and wires controls held in fields (designZoom, layers, scope, outputColour,
    /// template, designView, inspector) and returns the tab's root element.
    /// </summary>
    UIElement DesignTab()
    {
        var root = new DockPanel();
        var toolbar = new WrapPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        // One add button per ObjectKind value; only QR gets a caption other than its enum name.
        foreach (ObjectKind k in Enum.GetValues<ObjectKind>())
            toolbar.Children.Add(UI.Button("+ " + (k == ObjectKind.QR ? "QR code" : k.ToString()), () => AddObject(k)));
        toolbar.Children.Add(UI.Button("Undo", () => Undo(false)));
        toolbar.Children.Add(UI.Button("Redo", () => Undo(true)));
        toolbar.Children.Add(UI.Button("Duplicate", Duplicate));
        toolbar.Children.Add(UI.Button("Delete", DeleteSelected));
        toolbar.Children.Add(UI.Button("Images…", AssetLibrary));
        toolbar.Children.Add(UI.Button("Imprint…", ImprintDialog));
        var outputText = UI.Text("Output", 12, true);
        outputText.Margin = new Thickness(8, 8, 8, 0);
        toolbar.Children.Add(outputText);
        HoverHelp.Attach(designZoom, "Label view");
        HoverHelp.Attach(layers, "Layers");
        HoverHelp.Attach(outputColour, "Output colour");
        HoverHelp.Attach(template, "Apply template");
        HoverHelp.Attach(scope, "Layer editing scope");
        outputColour.ItemsSource = LayoutSettings.ColourNames;
        Localisation.Options(outputColour);
        // Ignores updates made while refreshing and selections equal to the current ink, so
        // RefreshDesign setting SelectedIndex records no change. The index is cast straight to
        // InkMode, so ColourNames must follow InkMode's order.
        outputColour.SelectionChanged += (_, _) => { if (!refreshing && outputColour.SelectedIndex >= 0 && outputColour.SelectedIndex != (int)Job.Ink) Change(() => Job.Ink = (InkMode)outputColour.SelectedIndex); };
        toolbar.Children.Add(outputColour);
        toolbar.Children.Add(UI.Button("Bleed / text artbox…", LayoutDialog));
        var colourTools = new StackPanel { Margin = new Thickness(8, 0, 8, 4) };DockPanel.SetDock(colourTools, Dock.Top);root.Children.Add(colourTools);AddColourTools(colourTools);
        // Added last, so with DockPanel's default last-child fill the grid takes the space below
        // the docked toolbar and colour tools.
        var grid = new Grid();root.Children.Add(grid);
        // Fixed 240-wide left column, star-sized centre, fixed 300-wide right column.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(300) });

        var left = new StackPanel();
        left.Children.Add(UI.Text("Make your label", 22, true));
        left.Children.Add(UI.Text("Original templates", 12, true));
        left.Children.Add(template);
        var mono = UI.Check(left, "Start with black & white", false);
        left.Children.Add(UI.Button("Apply template", () => Change(() =>
        {
            var objects = Templates.Build(template.Text, Job.Stock, mono.IsChecked == true);
            // When an override is being edited, the template replaces only that override's
            // objects; the master design is left alone.
            if (editOverride.Length > 0) Job.Overrides[editOverride] = objects; else Job.Objects = objects;
            if (mono.IsChecked == true) Job.Ink = InkMode.BlackAndWhite;
        })));
        left.Children.Add(UI.Text("Editing scope", 12, true));
        // "Master design" maps to an empty editOverride; any other entry has the "Position "
        // prefix stripped to recover the key, e.g. "Position 1:3" becomes "1:3".
        scope.SelectionChanged += (_, _) => { if (refreshing) return; string value=scope.SelectedItem?.ToString()??"Master design";editOverride=value=="Master design"?"":value.Replace("Position ",""); RefreshDesign(); };
        Localisation.Options(scope);
        left.Children.Add(scope);
        // The entry must be two integers split by a colon, with page 1–20000 and position 1 up to
        // the stock's position count. For example, "2:5" needs at least five positions. Bad input
        // throws and cancelling does nothing. The new override starts as a clone of the master
        // objects, keyed by the text as typed, and becomes the edit scope.
        left.Children.Add(UI.Button("Add position override…", () => {string target=UI.Ask(this,"Position override","Enter page:position, for example 1:3. This design applies only to that physical position on that page.","1:1");if(target==null)return;var parts=target.Split(':');if(parts.Length!=2||!int.TryParse(parts[0],out int page)||!int.TryParse(parts[1],out int position)||page<1||page>20000||position<1||position>Job.Stock.Positions().Count)throw new ArgumentException("Use a valid page:position.");Change(()=>{Job.Overrides[target]=Persistence.Clone(Job.Objects);editOverride=target;});}));
        // Does nothing when editing the master; otherwise drops the override and returns to the
        // master design.
        left.Children.Add(UI.Button("Remove this override", () => {if(editOverride.Length==0)return;Change(()=>{Job.Overrides.Remove(editOverride);editOverride="";});}));
        left.Children.Add(UI.Text("Layers · back at top, front at bottom", 12, true));
        left.Children.Add(layers);
        // Selecting any grouped object adds the rest of its group. Adding to SelectedItems raises
        // SelectionChanged again, so the selecting flag blocks re-entry, and the finally block
        // clears it even on error.
        layers.SelectionChanged += (_, _) =>
        {
            if (selecting) return;
            selecting = true;
            try
            {
                var groups = Selected.Where(o => !string.IsNullOrEmpty(o.Group)).Select(o => o.Group).ToHashSet();
                foreach (var o in Editing.Where(o => groups.Contains(o.Group)))
                    if (!layers.SelectedItems.Contains(o)) layers.SelectedItems.Add(o);
            }
            finally { selecting = false; }
            BuildInspector(); designView.InvalidateVisual(); };
        var layerTools = new WrapPanel();left.Children.Add(layerTools);
        layerTools.Children.Add(UI.Button("Back one", () => LayerMove(-1)));
        layerTools.Children.Add(UI.Button("Forward one", () => LayerMove(1)));
        layerTools.Children.Add(UI.Button("Send to back", () => MoveToEdge(false)));
        layerTools.Children.Add(UI.Button("Bring to front", () => MoveToEdge(true)));
        layerTools.Children.Add(UI.Button("Group", GroupSelected));
        layerTools.Children.Add(UI.Button("Ungroup", UngroupSelected));
        left.Children.Add(UI.Text("Arrange selected objects", 12, true));
        var arrange = new WrapPanel();left.Children.Add(arrange);
        foreach (var command in new[]{"Left","Top","Right","Bottom","Centre X","Centre Y","Space X","Space Y"}) { string action=command; arrange.Children.Add(UI.Button(command, () => Arrange(action))); }
        left.Children.Add(UI.Text("Align selection to printable area", 12, true));
        var align = new UniformGrid { Columns = 3 };
        // Row is vertical and column horizontal; e.g. row 1, col 2 is "Middle Right" →
        // AlignArea(1, 2), the same call family "Centre on label" uses with (1, 1).
        for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++) { int r = row, c = col; string name = new[] { "Top", "Middle", "Bottom" }[row] + " " + new[] { "Left", "Centre", "Right" }[col]; align.Children.Add(UI.Button(name, () => AlignArea(r, c))); }
        left.Children.Add(align);
        left.Children.Add(snap);
        left.Children.Add(UI.Text("Drag a box to select. Ctrl-click adds objects. Drag the eight handles to size; corners keep proportions. Groups resize together. Arrow keys nudge; Shift uses a larger step.", 12, false));
        grid.Children.Add(UI.Card(UI.Scroll(left)));

        var centre = new DockPanel();
        var centreTools = new WrapPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(centreTools, Dock.Top); centre.Children.Add(centreTools);
        centreTools.Children.Add(UI.Text("Label view", 14, true));
        centreTools.Children.Add(designZoom);
        centreTools.Children.Add(UI.Button("Fit view", FitView));
        centreTools.Children.Add(UI.Button("Centre on label", () => AlignArea(1, 1)));
        centreTools.Children.Add(UI.Button("Auto fit", () => FitSelection()));
        // Scales the selection by 5%. The minus step is the exact inverse, so one press of each
        // returns to the original size.
        centreTools.Children.Add(UI.Button("Size -", () => SizeSelection(1 / 1.05)));
        centreTools.Children.Add(UI.Button("Size +", () => SizeSelection(1.05)));
        designZoom.ValueChanged += (_, _) => { designView.Zoom = designZoom.Value; designView.Refresh(); RefreshRulers(); };
        foreach (var name in new[] { "First", "Middle", "Last" })
        {
            string captured = name;
            // With 7 records these give indices 0, 3 and 6. With no records "Last" yields -1,
            // which PreviewAllocation clamps back to 0.
            centreTools.Children.Add(UI.Button(name, () => { int count = Job.Records.Count; previewRecord = captured == "First" ? 0 : captured == "Middle" ? count / 2 : count - 1; RefreshDesign(); }));
        }
        var info = new StackPanel {}; info.Children.Add(mouseCoordinates); info.Children.Add(designInfo); info.Children.Add(designIssues);DockPanel.SetDock(info, Dock.Bottom);centre.Children.Add(info);
        // A 2×2 grid with 30-wide ruler strips along the top and left; the view sits in the
        // lower-right cell and the top-left corner stays empty.
        var artworkGrid = new Grid { Margin = new Thickness(16), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        artworkGrid.ColumnDefinitions.Add(new() { Width = new GridLength(30) });artworkGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        artworkGrid.RowDefinitions.Add(new() { Height = new GridLength(30) });artworkGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rulerX.Height = 30;rulerY.Width = 30;
        Grid.SetColumn(rulerX, 1);Grid.SetRow(rulerY, 1);
        Grid.SetColumn(designView, 1);Grid.SetRow(designView, 1);
        artworkGrid.Children.Add(rulerX);artworkGrid.Children.Add(rulerY);artworkGrid.Children.Add(designView);
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = artworkGrid };
        centre.Children.Add(scroller);
        var designCard = UI.Card(centre);
        Grid.SetColumn(designCard, 1); grid.Children.Add(designCard);
        designCanvas = scroller;
        // A requested fit waits until the scroller has a size, then runs once.
        scroller.SizeChanged += (_, _) => { if (fitViewPending) { fitViewPending = false; FitView(); } };

        var propertiesCard = UI.Card(UI.Scroll(inspector));
        Grid.SetColumn(propertiesCard, 2);grid.Children.Add(propertiesCard);
        designView.Focusable = true;
        designView.Overlay = DrawSelection;
        designView.MouseLeftButtonDown += DesignDown;designView.MouseMove += DesignMove;designView.MouseLeftButtonUp += DesignUp;
        // Ends any drag or marquee if mouse capture is lost before the button is released.
        designView.LostMouseCapture += (_,_) => FinishGesture();
        // Right-click selects under the pointer first, Ctrl adding to the selection, so the
        // context menu acts on that object.
        designView.MouseRightButtonDown += (_,e)=>SelectAt(DesignPoint(e),Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        designView.ContextMenu =DesignMenu(null);layers.ContextMenu=DesignMenu(null);
        // Escape is consumed only when a paint tool is active; otherwise it passes on to other
        // handlers.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && paintTool != PaintTool.Select) { paintTool = PaintTool.Select; RefreshPaintInfo(); designView.Cursor = System.Windows.Input.Cursors.Arrow; e.Handled = true; } };
        designView.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { DeleteSelected(); e.Handled = true; return; }
            if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
            {
                // Nudge step is 0.5 design units, or 5 with Shift. Only the movable subset of the
                // selection moves, inside one Change per key press.
                double d = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 0.5;
                var objects = EditorGeometry.Movable(Selected);
                Change(() => objects.ForEach(o => { o.X += e.Key == Key.Left ? -d : e.Key == Key.Right ? d : 0; o.Y += e.Key == Key.Up ? -d : e.Key == Key.Down ? d : 0; }));
                e.Handled = true;
            }
        };
        return root;
    }

    void RefreshDesign()
    {
        // A key that no longer exists, e.g. after undo or removal, falls back to the master
        // design.
        if (editOverride.Length > 0 && !Job.Overrides.ContainsKey(editOverride)) editOverride = "";
        // Saves and restores refreshing instead of clearing it, so a refresh nested inside another
        // keeps the outer suppression.
        bool previous = refreshing; refreshing = true; outputColour.SelectedIndex = (int)Job.Ink; refreshing = previous;
        // Selection is carried over by Id because the layer list is rebound to a fresh Editing
        // list.
        var ids = Selected.Select(o => o.Id).ToHashSet();
        selecting = true; layers.ItemsSource = null; layers.ItemsSource = Editing;
        foreach (var o in Editing.Where(o => ids.Contains(o.Id))) layers.SelectedItems.Add(o);
        selecting = false;
        previous = refreshing; refreshing = true; scope.ItemsSource = new[] { "Master design" }.Concat(Job.Overrides.Keys.Select(k => "Position " + k)); scope.SelectedItem = editOverride.Length == 0 ? "Master design" : "Position " + editOverride; refreshing = previous;
        var allocation = PreviewAllocation();
        var position = new LabelPosition(0, 0, Job.Stock.Width, Job.Stock.Height, 0, 0);
        // The preview renders a clone with the edited objects as its base and no overrides, so an
        // override shows as a plain design and the real Job is never touched.
        var job = Persistence.Clone(Job);
        job.Objects = Persistence.Clone(Editing);
        job.Overrides.Clear();
        var preview = Artwork.Label(job, allocation, position);
        var placed = System.Windows.Media.Matrix.Identity; placed.Translate(Job.Bleed, Job.Bleed); preview.Transform = placed;
        // The canvas is the stock plus bleed on every side, e.g. 50 × 30 with 2 bleed gives 54 ×
        // 34, and the preview is shifted by the bleed to sit inside it.
        designView.Art = new() { Width = Job.Stock.Width + 2 * Job.Bleed, Height = Job.Stock.Height + 2 * Job.Bleed, Labels = [preview] };
        designView.Paper = Artwork.Parse(Job.SubstrateColour);
        designView.Refresh(); RefreshRulers();
        // Math.Min keeps the shown record number within the count, so zero records reads "record 0
        // of 0".
        designInfo.Text = $"{Number(Job.Stock.Width)} × {Number(Job.Stock.Height)} {Units} · {Job.Stock.Code} · record {Math.Min(previewRecord + 1, Job.Records.Count)} of {Job.Records.Count}\nPrinted identifier: {allocation.Identifier} · {LayoutSettings.ColourNames[(int)Job.Ink]} · bleed {Number(Job.Bleed)} {Units}";
        designIssues.Text = string.Join("\n", preview.Issues.Take(4).Select(i => i.Message));
        designIssues.Foreground = preview.Issues.Count == 0 ? Brushes.DarkGreen : Brushes.Firebrick;
        if (preview.Issues.Count == 0) designIssues.Text = "This label fits. The full print check also examines every selected record and page.";
        BuildInspector();
    }

    /// <summary>
    /// Tries the full frozen plan first and picks the label for the preview record, or else the
    /// first label. Any failure, including an empty plan, drops to a directly built allocation.
    /// </summary>
    Allocation PreviewAllocation()
    {
        previewRecord = Math.Clamp(previewRecord, 0, Math.Max(0, Job.Records.Count - 1));
        try
        {
            var plan = Plans.Freeze(Job);
            var record = Job.Records.ElementAtOrDefault(previewRecord);
            return plan.Labels.FirstOrDefault(l => l.RecordKey == record?.Key) ?? plan.Labels[0];
        }
        catch
        {
            var record = Job.Records.ElementAtOrDefault(previewRecord) ?? new DataRecord();
            // Without an IdField the identifier is prefix + (Start + index × Increment)
            // zero-padded + suffix. For example, "A", start 1, increment 2, padding 4 and index 3
            // give "A0007". checked makes an overflow throw.
            string id = Job.IdField.Length > 0 ? record.Fields.GetValueOrDefault(Job.IdField, "") : Job.Prefix + checked(Job.Start + previewRecord * Job.Increment).ToString("D" + Job.Padding) + Job.Suffix;
            return new(0, 0, record.Key, record.SourceRow, id, 1, record.Fields);
        }
    }

    /// <summary>
    /// Draws, in order, the bleed edge (a negative inset pushes the outline outward), the text
    /// artbox, the safe area, the stock outline, each selected object's rotated bounds, resize
    /// handles and the marquee.
    /// </summary>
    void DrawSelection(DrawingContext dc)
    {
        dc.PushTransform(new TranslateTransform(Job.Bleed, Job.Bleed));
        if (Job.Bleed > 0) dc.DrawGeometry(null, new(Brushes.Magenta, .15) { DashStyle = DashStyles.Dash }, Artwork.Outline(Job.Stock, Job.Stock.Width, Job.Stock.Height, -Job.Bleed));
        if (Job.TextArea is {} area) dc.DrawRectangle(null, new(Brushes.DarkOrange, .2) { DashStyle = DashStyles.Dash }, area.Rect());
        var safe = Artwork.Outline(Job.Stock, Job.Stock.Width, Job.Stock.Height, Job.Stock.SafeInset);
        var safetyPen = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 22, 122, 120)), .15) { DashStyle = DashStyles.Dash };
        dc.DrawGeometry(null, safetyPen, safe);
        dc.DrawGeometry(null, new(Brushes.SlateGray, .2), Artwork.Outline(Job.Stock, Job.Stock.Width, Job.Stock.Height));
        foreach (var o in Selected)
        {
            dc.PushTransform(new MatrixTransform(EditorGeometry.Rotation(o)));
            dc.DrawRectangle(null, new(Brushes.DodgerBlue, .18), new(o.X, o.Y, o.Width, o.Height));
            dc.Pop();
        }
        // Handles appear only if nothing selected is locked. 3.7795… is pixels per millimetre at
        // 96 DPI, so dividing by it and the zoom keeps handles about 4 pixels across at any zoom.
        if (Selected.Count > 0 && Selected.All(o => !o.Locked)) { double size = 4 / (3.7795275590551185 * designView.Zoom); foreach (var p in SelectionHandles()) dc.DrawRectangle(Brushes.White, new(Brushes.DodgerBlue, 1 / (3.7795275590551185 * designView.Zoom)), new Rect(p.X - size, p.Y - size, size * 2, size * 2)); }
        if (marqueeStart is {} start) dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(25, 20, 120, 190)), new Pen(Brushes.SteelBlue, .15), new Rect(start, marqueeEnd));
        // Pops the bleed translation pushed at the start; each per-object rotation was already
        // popped inside the loop.
        dc.Pop();
    }
}
