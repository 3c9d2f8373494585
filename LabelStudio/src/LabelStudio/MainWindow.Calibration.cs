/*
 * Builds the Align tab and the dialogs that change the job's printer calibration and imprint.
 * CalibrationTab creates a CalibrationControls holding the form's boxes and stores it in
 * calibrationControls, and RefreshCalibration copies Job.Calibration into those boxes.
 * SelectCalibration and the guided measurement replace Job.Calibration through Change, and
 * ImprintDialog replaces Job.Imprint and Job.ImprintExtra the same way. VerifyMeasuredWizard
 * drives the wizard's controls on a sample job, then undoes both its changes.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SharedPrinting;

namespace LabelStudio;

/// <summary>
/// The Align tab (printer calibration, saved profiles and the guided measurement) and the printer's
/// imprint dialog.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The calibration form that CalibrationControls drives. Printers are the Windows print queues;
    /// with no print service the list is empty and a printer name can still be typed.
    /// </summary>
    UIElement CalibrationTab()
    {
        List<PrintQueue> queues;
        // Both local queues and connected network queues are listed; any failure to reach the
        // print server leaves an empty list.
        try { queues = new LocalPrintServer().GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]).ToList(); }
        catch (Exception) { queues = []; }
        var form = new StackPanel();
        form.Children.Add(UI.Text("Printer calibration", 24, true));
        form.Children.Add(UI.Text("Print the calibration sheet at actual size, measure how far the labels are off and enter the corrections. A profile applies only to the printer, driver, tray, media, stock and orientation it was measured on.", 14, false));
        // The controls call back into RefreshCalibration to redraw the form after a change.
        var c = new CalibrationControls { owner = this, queues = queues, update = RefreshCalibration };
        form.Children.Add(UI.Text("Printer", 12, true));
        c.printers = new ComboBox { ItemsSource = queues.Select(q => q.FullName).ToList(), IsEditable = true };
        HoverHelp.Attach(c.printers, "Printer");
        // The editable box updates its Text only after SelectionChanged, so the handler runs once it has.
        c.printers.SelectionChanged += (s, e) => Dispatcher.InvokeAsync(() => c.PrinterChanged(s, e));
        form.Children.Add(c.printers);
        c.name = UI.Field(form, "Profile name", "");
        c.tray = UI.Field(form, "Tray", "");
        c.media = UI.Field(form, "Media", "");
        // The choices are the invariant text of the feed rotation, so RefreshCalibration can
        // select the job's value by string.
        c.feed = UI.Choice(form, "Feed rotation", ["0", "90", "180", "270"], "0");
        c.x = UI.Field(form, "Move X", "0"); c.y = UI.Field(form, "Move Y", "0");
        c.px = UI.Field(form, "Pitch X correction per column", "0"); c.py = UI.Field(form, "Pitch Y correction per row", "0");
        c.rotation = UI.Field(form, "Skew rotation (degrees)", "0");
        c.ax = UI.Field(form, "Anchor X", "0"); c.ay = UI.Field(form, "Anchor Y", "0");
        var buttons = new WrapPanel();
        form.Children.Add(buttons);
        buttons.Children.Add(UI.Button("Apply calibration", c.Apply));
        buttons.Children.Add(UI.Button("Save calibration profile", c.SaveProfile));
        buttons.Children.Add(UI.Button("Choose saved profile…", c.ChooseProfile));
        buttons.Children.Add(UI.Button("Reset calibration", c.Reset));
        buttons.Children.Add(UI.Button("Export calibration test PDF", c.ExportTestPdf));
        buttons.Children.Add(UI.Button("Open guided measurement…", c.OpenWizard));
        // Stored only now, after every box exists; RefreshCalibration returns early until then.
        calibrationControls = c;
        var root = new Grid();
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(UI.Card(UI.Scroll(form)));
        var info = new StackPanel();
        info.Children.Add(UI.Text("Current calibration", 18, true));
        info.Children.Add(calibrationInfo);
        var right = UI.Card(UI.Scroll(info));
        Grid.SetColumn(right, 1);
        root.Children.Add(right);
        return root;
    }

    /// <summary>Shows the job's calibration in the form, in the chosen units.</summary>
    void RefreshCalibration()
    {
        // Does nothing until the tab has been built.
        if (calibrationControls is not { } c) return;
        var k = Job.Calibration;
        // The printer name falls back from the profile's own, to the target printer, to whatever
        // text the box already holds.
        c.name.Text = k.Name; c.printers.Text = k.Printer.Length > 0 ? k.Printer : targetPrinter?.FullName ?? c.printers.Text;
        c.tray.Text = k.Tray.Length > 0 ? k.Tray : targetTray; c.media.Text = k.Media.Length > 0 ? k.Media : targetMedia;
        c.feed.SelectedItem = Job.FeedRotation.ToString(CultureInfo.InvariantCulture);
        c.x.Text = Number(k.OffsetX); c.y.Text = Number(k.OffsetY); c.px.Text = Number(k.PitchX); c.py.Text = Number(k.PitchY);
        // Skew shows up to three decimals in invariant form, so 1.23456 becomes "1.235" and 0.5
        // stays "0.5".
        c.rotation.Text = k.Rotation.ToString("0.###", CultureInfo.InvariantCulture); c.ax.Text = Number(k.AnchorX); c.ay.Text = Number(k.AnchorY);
        // TrimEnd drops the trailing spaces left when tray or media is empty.
        calibrationInfo.Text = (k.Applied ? $"Applied: {k.Name} · {k.Printer} {k.Tray} {k.Media}".TrimEnd() : "No correction applied.")
            + $"\nStock {Job.Stock.Code} · feed {Job.FeedRotation}° · {Plans.FeedOrientation(Job)}\nMoves, pitch and anchor are in {Units}; skew in degrees.";
    }

    /// <summary>
    /// Lists the saved profiles that match the target printer and driver, tray, media, stock and
    /// orientation, and applies the chosen one.
    /// </summary>
    void SelectCalibration()
    {
        // Without a target printer, the name comes from the form's box and the driver is empty.
        string printer = targetPrinter?.FullName ?? calibrationControls?.printers.Text ?? "", driver = targetPrinter?.QueueDriver.Name ?? "";
        // Profiles are read from every JSON file in Calibration under Persistence.Root.
        var folder = Path.Combine(Persistence.Root, "Calibration");
        var matches = new List<Calibration>();
        if (Directory.Exists(folder))
            foreach (var file in Directory.GetFiles(folder, "*.json"))
                try { var k = Persistence.Read<Calibration>(file); k.Validate(); if (k.Matches(Job.Stock, printer, driver, targetTray, targetMedia, Plans.FeedOrientation(Job))) matches.Add(k); }
                catch (Exception) { }
        // The exception goes to the caller before any window opens.
        if (matches.Count == 0) throw new ArgumentException("No saved profile matches this printer, driver, tray, media, stock and orientation.");
        var w = new Window { Owner = this, Title = "Saved calibration profiles", Width = 560, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(20) };
        w.Content = UI.Scroll(panel);
        // The list is built from matches in the same order, so a list index maps straight back to
        // its profile.
        var list = new ListBox { Height = 220, ItemsSource = matches.Select(k => $"{k.Name} · X {Number(k.OffsetX)} Y {Number(k.OffsetY)} {Units} · pitch {Number(k.PitchX)}/{Number(k.PitchY)} · skew {k.Rotation:0.###}°").ToList(), SelectedIndex = 0 };
        panel.Children.Add(list);
        // Math.Max turns a cleared selection (-1) into the first profile.
        panel.Children.Add(UI.Button("Apply selected profile", () => { var chosen = matches[Math.Max(0, list.SelectedIndex)]; Change(() => Job.Calibration = Persistence.Clone(chosen)); w.Close(); }));
        panel.Children.Add(UI.Button("Cancel", w.Close));
        w.ShowDialog();
    }

    void ShowCalibrationWizard(Calibration identity) => CalibrationWizard(identity).ShowDialog();

    /// <summary>
    /// The guided measurement: export the uncorrected test sheet, measure it, work out the
    /// correction with MeasuredCalibration.Solve and apply it. Mistakes show in the result line.
    /// </summary>
    Window CalibrationWizard(Calibration identity)
    {
        var w = new Window { Owner = this, Title = "Guided measurement", Width = 620, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(22) };
        w.Content = UI.Scroll(panel);
        panel.Children.Add(UI.Text("1. Print the test sheet at 100% / actual size, single-sided.", 14, true));
        panel.Children.Add(UI.Button("Export test sheet PDF…", async () =>
        {
            try
            {
                // Exporting the test sheet needs a production licence; any failure is shown in a
                // message box owned by the wizard.
                await LicensingClient.RequireProduction();
                // The sheet's file name starts with the plan's id.
                var plan = MeasuredCalibration.TestPlan(Job);
                var dialog = new SaveFileDialog { Filter = "PDF document|*.pdf", FileName = plan.PlanId + "-measured-test.pdf" };
                if (dialog.ShowDialog(w) == true) File.WriteAllBytes(dialog.FileName, PdfOutput.Create(plan, false, true));
            }
            catch (Exception ex) { MessageBox.Show(w, ex.Message, "PRINT LABEL STUDIO"); }
        }));
        panel.Children.Add(UI.Text("2. Measure with a ruler, in millimetres. Errors are positive to the right and down.", 14, true));
        var ruler = UI.Field(panel, "The 100 mm line measures (mm)", "100");
        var firstX = UI.Field(panel, "First label X error (mm)", "0");
        var firstY = UI.Field(panel, "First label Y error (mm)", "0");
        var lastX = UI.Field(panel, "Last column X error (mm)", "0");
        var lastY = UI.Field(panel, "Last row Y error (mm)", "0");
        var result = UI.Text("", 14, false);
        // Holds the last successful calculation; Apply correction does nothing while it is null.
        Calibration? solved = null;
        var apply = UI.Button("Apply correction", () => { if (solved is { } value) { Change(() => Job.Calibration = value); w.Close(); } });
        apply.IsEnabled = false;
        panel.Children.Add(UI.Button("Calculate correction", () =>
        {
            // Each calculation starts by clearing the old result, so a failed one leaves nothing
            // to apply.
            solved = null; apply.IsEnabled = false;
            try
            {
                // Parsing the five boxes with UI.Number and solving both report problems as
                // ArgumentException, shown below as "Held: …".
                solved = MeasuredCalibration.Solve(Job, identity, UI.Number(ruler.Text, "100 mm line"), UI.Number(firstX.Text, "First X"), UI.Number(firstY.Text, "First Y"), UI.Number(lastX.Text, "Last column X"), UI.Number(lastY.Text, "Last row Y"));
                // The shown figures are in millimetres, whatever units the form uses.
                result.Text = $"Correction: move X {solved.OffsetX:0.###} mm, move Y {solved.OffsetY:0.###} mm, pitch X {solved.PitchX:0.###} mm per column, pitch Y {solved.PitchY:0.###} mm per row.";
                apply.IsEnabled = true;
            }
            catch (ArgumentException ex) { result.Text = "Held: " + ex.Message; }
        }));
        panel.Children.Add(result);
        panel.Children.Add(apply);
        panel.Children.Add(UI.Button("Cancel", w.Close));
        return w;
    }

    /// <summary>
    /// Drives the wizard's own boxes and buttons on a sample LP21/63 job: a scaled ruler is held,
    /// then known errors give the expected correction, which Undo removes again.
    /// </summary>
    internal void VerifyMeasuredWizard(string path, List<string> checks)
    {
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add("PASS " + label); }
        // Replacing the job through Change lets the final Undo bring back the job from before the
        // check.
        Change(() => Job = Templates.Sample(Persistence.Catalogue().Single(s => s.Code == "LP21/63"), 1));
        var wizard = CalibrationWizard(new Calibration { Name = "Wizard check", Printer = "Verification printer" });
        wizard.Show();
        try
        {
            wizard.UpdateLayout();
            // The boxes come in the order they were added: ruler, first X, first Y, last X, last
            // Y.
            var boxes = Descendants(wizard).OfType<TextBox>().ToArray();
            void Click(string caption) => Descendants(wizard).OfType<Button>().Single(b => (b.Content as TextBlock)?.Text == Localisation.T(caption)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A 100 mm line measured as 98 mm must be held, leaving the calibration unapplied.
            boxes[0].Text = "98"; Click("Calculate correction");
            Check(!Job.Calibration.Applied && Descendants(wizard).OfType<TextBlock>().Any(t => t.Text.StartsWith("Held:")), "Wizard holds a scaled 100 mm line");
            // With these measurements the check expects move X -0.4 and move Y 0.3, the negated
            // first-label errors, and pitch corrections of -0.3 and -0.1.
            string[] values = ["100.2", "0.4", "-0.3", "1.0", "0.3"];
            for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
            Click("Calculate correction"); Click("Apply correction");
            var k = Job.Calibration;
            Check(Math.Abs(k.OffsetX + .4) < 1e-9 && Math.Abs(k.OffsetY - .3) < 1e-9 && Math.Abs(k.PitchX + .3) < 1e-9 && Math.Abs(k.PitchY + .1) < 1e-9 && k.Name == "Wizard check" && k.StockId == Job.Stock.Id, "Wizard applies the measured correction to the job");
            Plans.Freeze(Job);
            // The first Undo removes the applied correction.
            Undo(false);
            Check(!Job.Calibration.Applied, "Wizard correction is undoable");
        }
        finally { if (wizard.IsVisible) wizard.Close(); }
        // The job from before the check comes back too.
        Undo(false);
    }

    /// <summary>
    /// Edits the job's printer imprint. This computer's printer details are kept (switched off)
    /// in PrinterProfile and can be restored into the form.
    /// </summary>
    void ImprintDialog()
    {
        // The form starts from the job's current imprint; nothing changes until Apply imprint.
        var i = Job.Imprint;
        var w = new Window { Owner = this, Title = "Printer's imprint", Width = 600, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(22) };
        w.Content = UI.Scroll(panel);
        panel.Children.Add(UI.Text("Printer's imprint", 22, true));
        panel.Children.Add(UI.Text("Adds who printed the labels to the bottom band of each label on the chosen pages. Artwork must stay above the band.", 14, false));
        var enabled = UI.Check(panel, "Include printer's imprint", i.Enabled);
        var name = UI.Field(panel, "Printer's name", i.Name);
        var address = UI.Field(panel, "Printer's full postal address", i.Address, true);
        var legacy = UI.Check(panel, "Use legacy imprint text instead of name and address", i.UseLegacyText);
        var extra = UI.Field(panel, "Legacy / extra imprint text", Job.ImprintExtra, true);
        var placement = UI.Choice(panel, "Imprint placement", ["First page", "Last page", "Every page"], i.Placement);
        var band = UI.Field(panel, "Imprint band (mm)", i.BandMm.ToString(CultureInfo.InvariantCulture));
        var inset = UI.Field(panel, "Imprint inset (mm)", i.InsetMm.ToString(CultureInfo.InvariantCulture));
        var size = UI.Field(panel, "Imprint font size (pt)", i.FontSize.ToString(CultureInfo.InvariantCulture));
        // Reading throws on an unparsable number, and a cleared placement becomes an empty string.
        PrinterImprint Read() => new() { Enabled = enabled.IsChecked == true, Name = name.Text, Address = address.Text, UseLegacyText = legacy.IsChecked == true, Placement = placement.SelectedItem as string ?? "", BandMm = UI.Number(band.Text, "Imprint band"), InsetMm = UI.Number(inset.Text, "Imprint inset"), FontSize = UI.Number(size.Text, "Imprint font size") };
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        // Validate runs before Change, so if it throws, the job keeps its old imprint and the
        // window stays open.
        buttons.Children.Add(UI.Button("Apply imprint", () => { var next = Read(); var text = extra.Text; next.Validate(text); Change(() => { Job.Imprint = next; Job.ImprintExtra = text; }); w.Close(); }));
        // Stores what the form currently reads, including its enabled box; a bad number stops it
        // before anything is saved.
        buttons.Children.Add(UI.Button("Remember printer details on this computer", () => { PrinterProfile.Save(Read()); status.Text = "Printer details kept on this computer (switched off until you include them)."; }));
        buttons.Children.Add(UI.Button("Restore this computer's printer details", () =>
        {
            // Only the name, address, placement and the three numbers are refilled; the enabled
            // and legacy boxes and the extra text keep what the form holds.
            var saved = PrinterProfile.Load();
            name.Text = saved.Name; address.Text = saved.Address; placement.SelectedItem = saved.Placement;
            band.Text = saved.BandMm.ToString(CultureInfo.InvariantCulture); inset.Text = saved.InsetMm.ToString(CultureInfo.InvariantCulture); size.Text = saved.FontSize.ToString(CultureInfo.InvariantCulture);
        }));
        buttons.Children.Add(UI.Button("Cancel", w.Close));
        w.ShowDialog();
    }
}
