/*
 * Builds the stock tab of the main window: a left column for searching, filtering, favouriting,
 * importing and exporting label stocks, a middle preview of the sheet outline, and a right panel
 * of stock details. Search text and filter changes re-run the database search, list selection
 * renders the details and preview, and using a stock copies it into the job and resets settings
 * tied to the old layout. Custom, tweaked or imported stocks are validated, stored as personal
 * entries, mirrored into the in-memory catalogue and then used. A small-business menu opens staff
 * templates and operator runs, and a helper waits on a task while keeping the dispatcher running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZXing;
using ZXing.QrCode.Internal;

namespace LabelStudio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Lays out three columns: fixed 360 px controls, a star-sized preview, and fixed 350 px
        /// details. Handlers attached here write to the shared fields stockSearch, stockFilter and
        /// stockList, so other methods read the user's current choices from those fields.
        /// </summary>
        UIElement StockTab()
        {
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(350) });
            var left = new StackPanel();
            left.Children.Add(UI.Text("Find your label packet", 24, true));
            left.Children.Add(UI.Text("Search brand, code, dimensions, shape, sheet size or labels per sheet.", 14));
            stockSearch.Margin = new Thickness(0, 4, 0, 8);
            // Every keystroke re-runs the search; RefreshStocks keeps the earlier selection when
            // it is still in the results.
            stockSearch.TextChanged += (_, _) => RefreshStocks();
            left.Children.Add(SpeechEntry.WithButton(stockSearch, "Stock search"));
            Localisation.Options(stockFilter);
            HoverHelp.Attach(stockFilter, "Stock filter");
            HoverHelp.Attach(stockSearch, "Stock search");
            HoverHelp.Attach(stockList, "Stock catalogue");
            stockFilter.SelectionChanged += (_, _) => RefreshStocks();
            left.Children.Add(stockFilter);
            left.Children.Add(stockList);
            // Selecting only previews the stock; the job changes only through "Use this stock" or
            // the details button.
            stockList.SelectionChanged += (_, _) => { if (stockList.SelectedItem is Stock s) ShowStock(s); };
            left.Children.Add(UI.Button("Use this stock", () => { if (stockList.SelectedItem is Stock s) UseStock(s); }));
            left.Children.Add(UI.Button("☆ Add / remove favourite", () =>
            {
                if (!(stockList.SelectedItem is Stock s)) return;
                // The favourite flag is toggled by reading its current state, then the list is
                // rebuilt so the filter reflects the change.
                stockDb.SetFavourite(s.Id, !stockDb.IsFavourite(s.Id));
                RefreshStocks();
            }));
            left.Children.Add(UI.Button("Tweak selected layout / favourite…", () => CustomStock()));
            left.Children.Add(UI.Button("Create new label layout…", () => CustomStock(blank: true)));
            left.Children.Add(UI.Button("Import stock JSON…", () =>
            {
                var d = new OpenFileDialog { Filter = "Stock geometry (*.json)|*.json" };
                if (d.ShowDialog(this) == true)
                {
                    var s = Persistence.Read<Stock>(d.FileName);
                    // The imported entry records its own id and version as its origin, then gets a
                    // fresh "custom-" id with 32 hex digits from the "N" GUID format, so it is
                    // stored beside any catalogue entry sharing the old id.
                    s.BasedOnId = s.Id;
                    s.BasedOnVersion = s.Version;
                    s.Id = "custom-" + Guid.NewGuid().ToString("N");
                    s.IsPersonal = true;
                    // Keeps a non-blank reference; otherwise code "L7160" becomes "L7160
                    // imported".
                    s.PersonalReference = string.IsNullOrWhiteSpace(s.PersonalReference) ? s.Code + " imported" : s.PersonalReference;
                    // Aliases are cleared and verification marked as user measured because the
                    // geometry came from a file.
                    s.ExactAliases = new List<string>();
                    s.Verification = "User measured";
                    s.Validate();
                    SaveCustom(s);
                }
            }));
            left.Children.Add(UI.Button("Export selected stock JSON…", () =>
            {
                if (!(stockList.SelectedItem is Stock s)) return;
                // Slashes in the code are replaced so the suggested name stays a single file name,
                // e.g. code "A/4" gives "A-4.json".
                var d = new SaveFileDialog { Filter = "Stock geometry (*.json)|*.json", FileName = s.Code.Replace('/', '-') + ".json" };
                if (d.ShowDialog(this) == true) Persistence.Save(d.FileName, s);
            }));
            left.Children.Add(UI.Button("Catalogue import report", () =>
            {
                var issues = stockDb.MigrationIssues();
                MessageBox.Show(this, $"{catalogue.Count} catalogue entries. Database: {StockDatabase.DatabasePath}\n\n" + (issues.Count == 0 ? "Older custom layouts, favourites and recent choices migrated successfully (if present)." : string.Join("\n", issues)), "Catalogue");
            }));
            left.Children.Add(UI.Button("Recover last workspace", () =>
            {
                // Opens the recovery copy only when the file exists; otherwise the status bar
                // explains why nothing happened.
                if (File.Exists(recovery)) OpenJob(recovery);
                else status.Text = "No recovery copy is available.";
            }));
            var unit = unitChoice;
            // Index 1 selects inches; any other index, including none, selects the metric display,
            // and all views are redrawn.
            unit.SelectionChanged += (_, _) => { inches = unit.SelectedIndex == 1; RefreshAll(); PreferencesChanged(); };
            left.Children.Add(UI.Text("Measurement display", 12, true));
            left.Children.Add(unit);
            root.Children.Add(UI.Card(UI.Scroll(left)));
            var artPanel = new DockPanel();
            var label = UI.Text("SHEET OUTLINE · NOMINAL STOCK GEOMETRY", 12, true);
            DockPanel.SetDock(label, Dock.Top);
            artPanel.Children.Add(label);
            var scroll = new ScrollViewer { Content = stockView, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            artPanel.Children.Add(scroll);
            var middle = UI.Card(artPanel);
            Grid.SetColumn(middle, 1);
            root.Children.Add(middle);
            var right = UI.Card(UI.Scroll(stockDetails));
            Grid.SetColumn(right, 2);
            root.Children.Add(right);
            return root;
        }
        void RefreshStocks()
        {
            // Remembers the selected id before ItemsSource is replaced, then reselects it; failing
            // that it picks the job's current stock, and failing that the first result.
            var prior = (stockList.SelectedItem as Stock)?.Id;
            stockList.ItemsSource = stockDb.Search(stockSearch.Text, stockFilter.SelectedIndex);
            stockList.SelectedItem = stockList.Items.Cast<Stock>().FirstOrDefault(s => s.Id == (prior ?? Job.Stock.Id)) ?? stockList.Items.Cast<Stock>().FirstOrDefault();
            // With no results the details and preview are cleared so they do not keep showing a
            // stock that is no longer listed.
            if (stockList.SelectedItem == null)
            {
                stockDetails.Children.Clear();
                stockDetails.Children.Add(UI.Text("No matching layouts. Try the packet code or create a new layout.", 14));
                stockView.Art = null;
                stockView.Refresh();
            }
        }
        void ShowStock(Stock s)
        {
            stockDetails.Children.Clear();
            // The personal reference is the title when non-empty, otherwise brand and code.
            stockDetails.Children.Add(UI.Text(s.PersonalReference.Length == 0 ? s.Brand + " " + s.Code : s.PersonalReference, 24, true));
            // An empty BasedOnId marks a layout that came from the user's own measurements rather
            // than a catalogue entry.
            if (s.IsPersonal) stockDetails.Children.Add(UI.Text("Personal favourite · " + s.Brand + " " + s.Code + "\nBased on: " + (s.BasedOnId.Length == 0 ? "Your own measurements" : s.BasedOnId + " / " + s.BasedOnVersion), 12));
            if (!s.ShapeConfirmed) stockDetails.Children.Add(UI.Text("Die shape is unconfirmed. Use Tweak selected layout to check the shape, corners and measurements, then save your personal favourite.", 13, true));
            stockDetails.Children.Add(UI.Text(s.Verification + (s.Reviewed.Length == 0 ? "" : " · geometry review " + s.Reviewed), 12, true));
            stockDetails.Children.Add(UI.Text($"{Number(s.Width)} × {Number(s.Height)} {Units}\n{s.Shape} · {s.Positions().Count} labels\n{s.SheetName}: {Number(s.SheetWidth)} × {Number(s.SheetHeight)} {Units}\n{s.Orientation}", 14));
            // The last label's far edge is the sheet size minus the right and bottom margins, e.g.
            // a 210 wide sheet with Right 7.2 ends at 202.8.
            stockDetails.Children.Add(UI.Text($"First label: {Number(s.Left)}, {Number(s.Top)} {Units}\nPitch: {Number(s.PitchX)} × {Number(s.PitchY)} {Units}\nGaps (regular grid only): {Number(s.GapX)} × {Number(s.GapY)} {Units}\nLast label ends: {Number(s.SheetWidth - s.Right)}, {Number(s.SheetHeight - s.Bottom)} {Units}\nSafe inset: {Number(s.SafeInset)} {Units}", 13));
            stockDetails.Children.Add(UI.Text(s.SafeAreaBasis + ". " + s.Notes, 12));
            stockDetails.Children.Add(UI.Text("Material: " + s.Material + "\nPrinter: " + s.PrinterCompatibility, 12));
            if (s.NearMatches.Count > 0) stockDetails.Children.Add(UI.Text("Near matches only: " + string.Join(", ", s.NearMatches) + ". These are not exact aliases.", 12));
            stockDetails.Children.Add(UI.Text("Hardware qualification: pending. Make a plain-paper outline proof at actual size before using labels.", 13, true));
            foreach (var source in s.Sources)
            {
                // Only absolute http or https addresses become buttons that open in the default
                // shell handler; any other source string is shown as plain text.
                if (Uri.TryCreate(source, UriKind.Absolute, out var url) && (url.Scheme == "https" || url.Scheme == "http"))
                    stockDetails.Children.Add(UI.Button("Open supplier source", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })));
                else stockDetails.Children.Add(UI.Text("Source: " + source, 12));
            }
            stockDetails.Children.Add(UI.Button("Use stock → Design", () => { UseStock(s); tabs.SelectedIndex = 1; }));
            // The preview is a sample job with its design objects removed, so the page shows only
            // the sheet and label outlines.
            var sample = Templates.Sample(s, 1);
            sample.Objects = new List<DesignObject>();
            var plan = Plans.Freeze(sample);
            stockView.Art = Artwork.Page(plan, 0, true, false, true);
            // Sheet millimetres are converted to pixels at 96 px per 25.4 mm and fitted into 380 ×
            // 650 px, capped at 0.65; for a 210 × 297 sheet, 380 / 793.7 ≈ 0.479 and 650 / 1122.5
            // ≈ 0.579, so zoom is 0.479.
            stockView.Zoom = Math.Min(.65, Math.Min(380 / (s.SheetWidth * 96.0 / 25.4), 650 / (s.SheetHeight * 96.0 / 25.4)));
            stockView.Refresh();
        }
        void UseStock(Stock s)
        {
            // A stock with an unconfirmed die shape cannot be used directly; the editor opens
            // instead, and only an accepted edit is saved, which then uses the edited copy.
            if (!s.ShapeConfirmed)
            {
                var edit = new StockWindow(s, inches, false) { Owner = this };
                if (edit.ShowDialog() == true) SaveCustom(edit.Result);
                return;
            }
            Change(() =>
            {
                // The job gets a clone so later job edits never alter the catalogue entry.
                Job.Stock = Persistence.Clone(s);
                // Calibration, excluded positions, overrides, bleed and text area all belong to
                // the previous layout, so they are reset here.
                Job.Calibration = new Calibration();
                Job.ExcludedPositions = new List<int>();
                Job.Overrides.Clear();
                // Only "Blue" and "Transparent" substrates change the defaults; any other value
                // gives a white, opaque sheet.
                Job.SubstrateColour = s.Substrate == "Blue" ? "#B0CFE7" : "#FFFFFF";
                Job.TransparentStock = s.Substrate == "Transparent";
                Job.Bleed = 0;
                Job.TextArea = null;
            }, true);
            // Usage is recorded only for stocks the database knows, so unsaved stocks are not
            // recorded.
            if (stockDb.Get(s.Id) != null) stockDb.Used(s.Id);
            status.Text = "Using " + s + " · check the design fits this label";
        }
        void SaveCustom(Stock s)
        {
            // Validation runs first, so an invalid stock throws before anything is stored or the
            // catalogue changes.
            s.Validate();
            stockDb.SavePersonal(s, true);
            // Removing by id before adding keeps a single catalogue copy when a personal stock is
            // saved again.
            catalogue.RemoveAll(x => x.Id == s.Id);
            catalogue.Add(Persistence.Clone(s));
            // Clearing the search fires TextChanged, which refreshes the list; the filter is then
            // set to index 1 before the stock is used.
            stockSearch.Text = "";
            stockFilter.SelectedIndex = 1;
            UseStock(s);
            // The saved stock is selected explicitly once the list has been rebuilt, if it appears
            // there.
            stockList.SelectedItem = stockList.Items.Cast<Stock>().FirstOrDefault(x => x.Id == s.Id);
        }
        void CustomStock(bool blank = false)
        {
            // A blank layout starts from a new stock coded "Custom" by "User"; otherwise the
            // selected stock, or the job's stock when nothing is selected, is edited.
            var src = blank ? new Stock { Code = "Custom", Brand = "User" } : (stockList.SelectedItem as Stock ?? Job.Stock);
            var edit = new StockWindow(src, inches, blank) { Owner = this };
            if (edit.ShowDialog() == true) SaveCustom(edit.Result);
        }

        void InitializeBusiness(Menu menu)
        {
            var business = new MenuItem { Header = Localisation.Caption("Small business") };
            menu.Items.Add(business);
            business.Items.Add(Item("Create staff template…", CreateStaffTemplate, true));
            business.Items.Add(Item("Open staff template / run…", () =>
            {
                var dialog = new OpenFileDialog { Filter = "Staff template or run|*.labeltemplate;*.labelrun" };
                if (dialog.ShowDialog(this) != true) return;
                // The extension is compared without case, as the dialog filter matches it; any other
                // file is read as a template.
                if (Path.GetExtension(dialog.FileName).Equals(".labelrun", StringComparison.OrdinalIgnoreCase))
                {
                    var run = Persistence.Read<OperatorRun>(dialog.FileName);
                    // Only run version 1 is accepted; any other version throws before the window
                    // opens.
                    if (run.Version != 1) throw new ArgumentException("Unsupported operator run version.");
                    new OperatorWindow(this, run.Template, run.Rows, dialog.FileName).ShowDialog();
                }
                else new OperatorWindow(this, Persistence.Read<OperatorTemplate>(dialog.FileName), null, "").ShowDialog();
            }, true));
            business.Items.Add(Item("Recover a staff run…", () =>
            {
                // The recovery folder is created first so the dialog's initial directory exists.
                var folder = Path.Combine(Persistence.Root, "OperatorRecovery"); Directory.CreateDirectory(folder);
                var dialog = new OpenFileDialog { Filter = "Recovered operator run|*.labelrun", InitialDirectory = folder };
                if (dialog.ShowDialog(this) != true) return;
                var run = Persistence.Read<OperatorRun>(dialog.FileName);
                if (run.Version != 1) throw new ArgumentException("Unsupported run version.");
                // A recovered run is opened without a file name, unlike a run opened from the menu
                // above.
                new OperatorWindow(this, run.Template, run.Rows, "").ShowDialog();
            }, true));
            business.Items.Add(Item("Shop labels example", () => new OperatorWindow(this, OperatorTemplate.Example(false), null, "").ShowDialog(), true));
            business.Items.Add(Item("Workshop labels example", () => new OperatorWindow(this, OperatorTemplate.Example(true), null, "").ShowDialog(), true));
            business.Items.Add(Item("Small-business guide", () => new OperatorManualWindow("SMALL-BUSINESS-GUIDE.md", "Small-business guide") { Owner = this }.Show(), true));
        }
        /// <summary>
        /// Builds a modal dialog in which each available field gets an editable and a required
        /// checkbox, then saves an operator template holding the cloned design and the chosen
        /// fields.
        /// </summary>
        void CreateStaffTemplate()
        {
            // Copy the current job so the designer's original stays editable.
            var design = Persistence.Clone(Job);
            var builtIn = OperatorTemplate.AvailableFields(design);
            // More than 40 fields throws before the dialog is built.
            if (builtIn.Length > 40) throw new ArgumentException("Use at most 40 fields in an operator template.");
            var window = new Window { Owner = this, Title = Localisation.T("Create staff template"), Width = 600, Height = 700, Background = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(22) }; window.Content = UI.Scroll(panel);
            panel.Children.Add(UI.Text("Create staff template", 24, true));
            panel.Children.Add(UI.Text("Choose which data fields staff can change. Unchecked fields keep their saved values. Layout, stock and calibration are fixed in the staff print desk. The original designer job remains editable.", 14));
            var choices = new List<(string Name, CheckBox Editable, CheckBox Required)>();
            // Both checkboxes start checked, so by default every field is editable and required.
            foreach (var name in builtIn) choices.Add((name, UI.Check(panel, name, true), UI.Check(panel, "Required: " + name, true)));
            panel.Children.Add(UI.Button("Save staff template…", () =>
            {
                // Only fields marked editable are included; a Required box is read only for those
                // fields, and the template is validated before the save dialog appears.
                var staff = new OperatorTemplate { Design = design, Fields = choices.Where(c => c.Editable.IsChecked == true).Select(c => new OperatorField { Name = c.Name, Required = c.Required.IsChecked == true }).ToList() };
                staff.Validate();
                var save = new SaveFileDialog { Filter = "Staff template|*.labeltemplate", FileName = design.Title + ".labeltemplate" };
                if (save.ShowDialog(window) != true) return;
                // Setting DialogResult closes the dialog once the file is written; cancelling the
                // save dialog leaves it open.
                Persistence.Save(save.FileName, staff); window.DialogResult = true;
            }));
            panel.Children.Add(UI.Button("Cancel", () => window.DialogResult = false));
            window.ShowDialog();
        }

    /// <summary>
    /// Waits for a task on the UI thread by pushing a nested dispatcher frame, so messages keep
    /// being processed while the task runs. A 20 ms timer ends the frame once the task completes or
    /// 40 seconds of UTC time have passed. An unfinished task raises TimeoutException; otherwise
    /// GetResult returns the value or rethrows the task's own exception without an
    /// AggregateException wrapper.
    /// </summary>
    static T Pump<T>(Task<T> task)
        {
            var frame = new DispatcherFrame();
            var end = DateTime.UtcNow.AddSeconds(40);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += (_, _) => { if (task.IsCompleted || DateTime.UtcNow > end) frame.Continue = false; };
            timer.Start();
            // The timer is stopped in finally so it stops even when the nested frame exits with an
            // exception.
            try { Dispatcher.PushFrame(frame); } finally { timer.Stop(); }
            if (!task.IsCompleted) throw new TimeoutException("MCP test response timed out.");
            return task.GetAwaiter().GetResult();
        }
    }
}
