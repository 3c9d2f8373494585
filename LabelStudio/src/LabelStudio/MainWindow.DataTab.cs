/*
 * Runs the window's data tab: the records grid, CSV/XLSX import and export, the identifier
 * settings panel, and the right-click and keyboard handling shared with the other tabs.
 * RefreshData rebuilds a DataTable from Job.Records, and each row keeps its record's key in a
 * hidden column. SyncData uses that key to copy grid edits back onto the matching records. The
 * shared refreshing flag stops edits raised during a rebuild from taking snapshots or syncing.
 * Most changes to the job go through Change, and imported file paths are kept in
 * Job.ImportedDataSources so export can pass them on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LabelStudio {
public sealed partial class MainWindow : Window {
 /// <summary>
 /// The tab at index 1 gets the design menu and every other tab gets the action menu, because the
 /// keyboard shortcuts below also act only on tab 1.
 /// </summary>
 void InstallContextActions() {
  foreach (TabItem tab in tabs.Items.Cast<TabItem>()) {
   if (tab.Content is FrameworkElement host) {
    if (tabs.Items.IndexOf(tab) == 1) host.ContextMenu = DesignMenu(host);
    else AttachActionMenu(host);
   }
  }
  // Right-clicking an item that is not selected replaces the selection with that item, so the menu
  // acts on what was clicked. Right-clicking an item that is already selected keeps a
  // multi-selection intact.
  foreach (ListBox picker in new[] { stockList, historyList, layers })
   picker.PreviewMouseRightButtonDown += (_, e) => {
    // The hit element is usually a text or border inside the item, so the loop walks up the visual
    // tree to the containing ListBoxItem, or to null when the click was on empty space.
    DependencyObject source = e.OriginalSource as DependencyObject;
    while (source != null && source is not ListBoxItem) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
    if (source is ListBoxItem item && !item.IsSelected) { picker.SelectedItems.Clear(); item.IsSelected = true; }
   };
  // This is the same right-click rule for grid rows, so "Remove selected records" removes the row
  // under the pointer.
  dataGrid.PreviewMouseRightButtonDown += (_, e) => {
   DependencyObject source = e.OriginalSource as DependencyObject;
   while (source != null && source is not DataGridRow) source = System.Windows.Media.VisualTreeHelper.GetParent(source);
   if (source is DataGridRow row && !row.IsSelected) { dataGrid.UnselectAll(); row.IsSelected = true; }
  };
  var records = new ContextMenu { };
  // Items are rebuilt on each opening, so the enabled state of the remove entry follows the
  // current selection count.
  records.Opened += (_, _) => {
   records.Items.Clear(); records.Items.Add(Item("Copy selected cells", () => ApplicationCommands.Copy.Execute(null, dataGrid), true));
   // Records are matched by the hidden _key value and not by row position, so the grid's sort
   // order does not matter.
   records.Items.Add(Item("Remove selected records", () => { var keys = dataGrid.SelectedItems.Cast<DataRowView>().Select(r => (string)r.Row["_key"]).ToHashSet(); Change(() => Job.Records.RemoveAll(r => keys.Contains(r.Key))); }, dataGrid.SelectedItems.Count > 0));
   records.Items.Add(Item("Import CSV / XLSX…", ImportData, true));
  };
  dataGrid.ContextMenu = records;
  PreviewKeyDown += (_, e) => {
   // Shortcuts work only on tab 1 and never while a TextBox has focus, so Ctrl+C, V, X and A keep
   // their normal text behaviour in fields.
   if (tabs.SelectedIndex != 1 || Keyboard.FocusedElement is TextBox) return;
   if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
    // Ctrl+Shift+G ungroups and Ctrl+G groups. Ctrl+X copies and deletes only when no selected
    // object is locked, but it marks the key handled either way.
    if (e.Key == Key.G) { if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) UngroupSelected(); else GroupSelected(); e.Handled = true; }
    else if (e.Key == Key.D) { Duplicate(); e.Handled = true; }
    else if (e.Key == Key.C) { CopyObjects(); e.Handled = true; }
    else if (e.Key == Key.V) { PasteObjects(); e.Handled = true; }
    else if (e.Key == Key.X) { if (Selected.All(o => !o.Locked)) { CopyObjects(); DeleteSelected(); } e.Handled = true; }
    else if (e.Key == Key.A) { layers.SelectAll(); e.Handled = true; }
   }
  };
 }
 /// <summary>
 /// Export runs SyncData first so that uncommitted grid edits are included. Any exception from the
 /// steps below, including the licence check, ends in the handlers at the bottom, and cancellation
 /// leaves the status message instead of a dialog.
 /// </summary>
 async void ExportData() {
  try {
   SyncData();
   await LicensingClient.RequireProduction();
   // The records are captured before the prompts, and that captured table is what gets written.
   DesktopInterchange.Table captured = DataExport.Capture(Job.Records);
   if (MessageBox.Show(
    this,
    Localisation.T("Export every user data column from all records, including records not selected for printing? Print selection, copy quantities, artwork and allocation history remain in the saved job. CSV prefixes formula-like text; XLSX preserves literal values."),
    Localisation.T("Export data CSV / XLSX"),
    MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
   var dialog = new Microsoft.Win32.SaveFileDialog {
    Filter = Localisation.T("Excel workbook") + "|*.xlsx|" + Localisation.T("CSV data") + "|*.csv",
    FileName = "label-data.xlsx"
   };
   if (dialog.ShowDialog(this) != true) return;
   // All imported source paths, plus the current job path, go to the writer with the table.
   string[] originals = Job.ImportedDataSources.Append(jobPath).ToArray();
   OperationProgress.Run(this, Localisation.T("Export data CSV / XLSX"), (report, token) => {
    // Progress values below 100 are forwarded. The 100% state is shown in the status line only
    // after Run returns.
    DataExport.Write(dialog.FileName, captured, originals, token, new InlineExportProgress(n => { if (n < 100) report(Localisation.T("Writing data"), n, 100); }));
    return true;
   });
   status.Text = "100% — " + Localisation.T("Data export complete. Keep the saved job for print settings and history.");
  } catch (OperationCanceledException) { status.Text = Localisation.T("Data export cancelled; previous output retained."); }
  catch (Exception ex) { MessageBox.Show(this, Localisation.T(ex.Message), "PRINT LABEL STUDIO"); }
 }
 /// <summary>
 /// The tab is a two-column grid: the records card fills the left, and the identifier settings sit
 /// in a fixed 310-pixel column on the right.
 /// </summary>
 UIElement DataTab() {
  var part = new Grid { };
  part.ColumnDefinitions.Add(new ColumnDefinition { });
  part.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
  var left = new DockPanel { };
  var head = new StackPanel { };
  DockPanel.SetDock(head, Dock.Top);
  left.Children.Add(head);
  head.Children.Add(UI.Text("Your records and numbers", 24, true));
  head.Children.Add(UI.Text("Each row is one record. Quantity makes deliberate copies of that record's identifier. All imported values stay local.", 14, false));
  var tools = new WrapPanel { };
  head.Children.Add(tools);
  tools.Children.Add(UI.Button("Import CSV / XLSX…", () => ImportData()));
  tools.Children.Add(UI.Button("Export data CSV / XLSX…", () => ExportData()));
  tools.Children.Add(UI.Button("Add record", () => Change(() => {
   // A new record gets every field name used by any record, merged case-insensitively, with empty
   // values. Its source row is one past the highest existing one: rows 3 and 7 give 8, and no
   // records gives 1.
   var fields = Job.Records.SelectMany(r => r.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(k => k, _ => "", StringComparer.OrdinalIgnoreCase);
   Job.Records.Add(new DataRecord { SourceRow = Job.Records.Select(r => r.SourceRow).DefaultIfEmpty(0).Max() + 1, Fields = fields });
  })));
  tools.Children.Add(UI.Button("Add column", () => {
   string name = UI.Ask(this, "Add data column", "Column name, without braces:", "Notes");
   if (string.IsNullOrWhiteSpace(name)) return;
   // Braces are refused because {ColumnName} is the placeholder syntax shown under the grid.
   if (name.Contains('{') || name.Contains('}') || Job.Records.Any(r => r.Fields.ContainsKey(name))) throw new ArgumentException("Choose a new column name without braces.");
   Change(() => Job.Records.ForEach(r => r.Fields[name] = ""));
  }));
  tools.Children.Add(UI.Button("Remove selected records", () => { var keys = dataGrid.SelectedItems.Cast<DataRowView>().Select(r => (string)r.Row["_key"]).ToHashSet(); Change(() => Job.Records.RemoveAll(r => keys.Contains(r.Key))); }));
  tools.Children.Add(UI.Button("Select all", () => Change(() => Job.Records.ForEach(r => r.Selected = true))));
  tools.Children.Add(UI.Button("Select none", () => Change(() => Job.Records.ForEach(r => r.Selected = false))));
  var second = new WrapPanel { };
  head.Children.Add(second);
  second.Children.Add(UI.Text("Filter contains", 12, true));
  second.Children.Add(dataFilter);
  // Matching records are selected and every other record is deselected. An empty filter selects
  // every record that has at least one field, since every string contains "".
  second.Children.Add(UI.Button("Select matching", () => Change(() => Job.Records.ForEach(r => r.Selected = r.Fields.Values.Any(v => v.Contains(dataFilter.Text, StringComparison.OrdinalIgnoreCase))))));
  second.Children.Add(sortColumn);
  // Sorting reorders Job.Records itself, not just the view. A record without the chosen column
  // sorts as an empty string, so it comes first in A → Z.
  second.Children.Add(UI.Button("Sort A → Z", () => Change(() => Job.Records = Job.Records.OrderBy(r => r.Fields.GetValueOrDefault(sortColumn.Text, ""), StringComparer.OrdinalIgnoreCase).ToList())));
  second.Children.Add(UI.Button("Sort Z → A", () => Change(() => Job.Records = Job.Records.OrderByDescending(r => r.Fields.GetValueOrDefault(sortColumn.Text, ""), StringComparer.OrdinalIgnoreCase).ToList())));
  DockPanel.SetDock(dataInfo, Dock.Bottom);
  left.Children.Add(dataInfo);
  left.Children.Add(dataGrid);
  part.Children.Add(UI.Card(left));
  var right = UI.Card(UI.Scroll(numberPanel));
  Grid.SetColumn(right, 1);
  part.Children.Add(right);
  // _key is never shown, and "Source row" cannot be edited because it is not copied back by
  // SyncData.
  dataGrid.AutoGeneratingColumn += (_, e) => { if (e.PropertyName == "_key") e.Cancel = true; if (e.PropertyName == "Source row") e.Column.IsReadOnly = true; };
  // Snapshot is called when an edit starts, before the value changes, and not while a rebuild is
  // in progress.
  dataGrid.BeginningEdit += (_, _) => { if (!refreshing) Snapshot(); };
  // CellEditEnding fires before the new value reaches the DataRow, so SyncData is queued on the
  // dispatcher to run after the commit.
  dataGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(SyncData);
  return part;
 }
 void RefreshData() {
  // The previous flag value is saved and restored at the end, so a nested refresh does not clear
  // the flag early.
  bool old = refreshing; refreshing = true; table = new DataTable();
  table.Columns.Add("_key", typeof(string)); table.Columns.Add("Print", typeof(bool)); table.Columns.Add("Quantity", typeof(int)); table.Columns.Add("Source row", typeof(int));
  var columns = Job.Records.SelectMany(r => r.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  // A user field named like a fixed column gets a "Field: " prefix, so a field "Quantity" becomes
  // column "Field: Quantity". SyncData applies the same mapping when it reads values back.
  foreach (string c in columns) table.Columns.Add(c is "Print" or "Quantity" or "Source row" or "_key" ? "Field: " + c : c, typeof(string));
  foreach (DataRecord r in Job.Records) { var row = table.NewRow(); row["_key"] = r.Key; row["Print"] = r.Selected; row["Quantity"] = r.Quantity; row["Source row"] = r.SourceRow; foreach (string c in columns) row[c is "Print" or "Quantity" or "Source row" or "_key" ? "Field: " + c : c] = r.Fields.GetValueOrDefault(c, ""); table.Rows.Add(row); }
  dataGrid.ItemsSource = table.DefaultView;
  sortColumn.ItemsSource = columns;
  sortColumn.SelectedIndex = 0;
  // The label total is summed as long, so large quantities across many records cannot overflow
  // int.
  dataInfo.Text =
     $"{Job.Records.Count} records · {Job.Records.Count(r => r.Selected)} selected · {Job.Records.Where(r => r.Selected).Sum(r => (long)r.Quantity)} labels requested\nUse {{ColumnName}} in text or codes. Use {{id}} as the common printed and encoded identifier.";
  numberPanel.Children.Clear();
  numberPanel.Children.Add(UI.Text("Identifier settings", 23, true));
  // Index 0, "Sequential number", stands for an empty IdField. The apply button maps index 0 back
  // to "".
  var id = UI.Choice(numberPanel, "Identifier source", new[] { "Sequential number" }.Concat(columns), Job.IdField.Length == 0 ? "Sequential number" : Job.IdField);
  var prefix = UI.Field(numberPanel, "Prefix", Job.Prefix);
  var start = UI.Field(numberPanel, "Starting number", Job.Start.ToString());
  var increment = UI.Field(numberPanel, "Increment per record", Job.Increment.ToString());
  var padding = UI.Field(numberPanel, "Zero padding", Job.Padding.ToString());
  var suffix = UI.Field(numberPanel, "Suffix", Job.Suffix);
  var dup = UI.Check(numberPanel, "Allow duplicate IDs across records", Job.AllowDuplicateIds);
  // Bad input falls back to defaults. An invalid start gives 1, and an increment of 0 or invalid
  // gives 1. Padding is clamped to 0–18, as Freeze allows, so "35" gives 18 and "-3" gives 0.
  numberPanel.Children.Add(UI.Button("Apply identifier settings", () => { Change(() => { Job.IdField = id.SelectedIndex == 0 ? "" : id.SelectedItem?.ToString() ?? ""; Job.Prefix = prefix.Text; Job.Start = uint.TryParse(start.Text, out uint s) ? s : 1u; Job.Increment = uint.TryParse(increment.Text, out uint inc) && inc > 0 ? inc : 1u; Job.Padding = int.Clamp(int.TryParse(padding.Text, out int pad) ? pad : 0, 0, 18); Job.Suffix = suffix.Text; Job.AllowDuplicateIds = dup.IsChecked == true; }); }));
  // New source rows continue from the record count, so 5 existing records and 3 new ones give rows
  // 6, 7 and 8. Each new record has an empty "Identifier" field.
  numberPanel.Children.Add(UI.Button("Create sequential records…", () => {
   // A cancelled prompt returns null and does nothing. Values outside 1–10,000, the most records Freeze accepts, throw.
   string count = UI.Ask(this, Localisation.T("Create records"), Localisation.T("How many records?"), "50"); if (count == null) return; int n = int.TryParse(count, out int v) && v is >= 1 and <= 10000 ? v : 0; if (n == 0) throw new ArgumentException(Localisation.T("Enter 1 to 10,000 records."));
   // Identifier settings are reset to the sequential number, so the new records are numbered from
   // 1 with no padding or affixes.
   Change(() => { int first = Job.Records.Count + 1; for (int i = 0; i < n; i++) Job.Records.Add(new DataRecord { SourceRow = first + i, Fields = { ["Identifier"] = "" } }); Job.IdField = ""; Job.Start = 1; Job.Increment = 1; Job.Padding = 0; Job.Prefix = ""; Job.Suffix = ""; Job.AllowDuplicateIds = false; });
  }));
  numberPanel.Children.Add(UI.Text("Previewing and reopening never advance the start number. Frozen plans in History preserve every issued allocation. Use explicit reprints to keep those identifiers.", 12, false));
  // Restoring refreshing here lets later grid edits sync again.
  refreshing = old;
 }
 void SyncData() {
  // SyncData does nothing during a rebuild, or before RefreshData has built a table.
  if (refreshing || table == null) return;
  // Committing the cell and then the row pushes any half-typed value into the DataTable before it
  // is read.
  dataGrid.CommitEdit(DataGridEditingUnit.Cell, true); dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
  foreach (DataRow row in table.Rows) {
   // A row whose key matches no record is skipped.
   var record = Job.Records.FirstOrDefault(r => r.Key == (string)row["_key"]); if (record == null) continue;
   // A cleared or non-integer quantity cell becomes 1.
   record.Selected = (bool)row["Print"]; record.Quantity = row["Quantity"] is int q ? q : 1;
   // Only existing field names are copied back, and a DBNull cell becomes "". The keys are listed
   // first because the loop writes to the same dictionary.
   foreach (string name in record.Fields.Keys.ToList()) { string column = name is "Print" or "Quantity" or "Source row" or "_key" ? "Field: " + name : name; record.Fields[name] = row[column]?.ToString() ?? ""; }
  }
  // Any edit drops the frozen plan and saves recovery data.
  frozen = null; SaveRecovery(); dataInfo.Text = $"{Job.Records.Count} records · {Job.Records.Count(r => r.Selected)} selected · {Job.Records.Where(r => r.Selected).Sum(r => (long)r.Quantity)} labels requested";
 }
 /// <summary>
 /// For an XLSX with several worksheets the user types a sheet name, and cancelling aborts the
 /// import. A single-sheet workbook uses that sheet, and CSV passes null.
 /// </summary>
 void ImportData() {
  var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Local data (*.csv;*.xlsx)|*.csv;*.xlsx" };
  if (dialog.ShowDialog(this) != true) return;
  string worksheet = null;
  if (Path.GetExtension(dialog.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) {
   var sheets = DataImport.SheetNames(dialog.FileName);
   if (sheets.Count > 1) { worksheet = UI.Ask(this, "Worksheet", "Enter the worksheet name to import:\n" + string.Join("\n", sheets), sheets[0]); if (worksheet == null) return; } else worksheet = sheets.FirstOrDefault();
  }
  var imported = DataImport.Read(dialog.FileName, worksheet);
  var mapper = new ImportWindow(imported) { Owner = this };
  if (mapper.ShowDialog() != true) return;
  Change(() => {
   // Each full path is recorded once, compared case-insensitively.
   if (!Job.ImportedDataSources.Contains(Path.GetFullPath(dialog.FileName), StringComparer.OrdinalIgnoreCase)) Job.ImportedDataSources.Add(Path.GetFullPath(dialog.FileName));
   // Import replaces every existing record rather than appending to them.
   Job.Records = imported.Records; Job.IdField = mapper.Identifier;
   // Each mapping copies the source column (Value) into the target field (Key). An empty source or
   // a self-mapping is skipped.
   foreach (var map in mapper.Mapping) if (map.Value.Length > 0 && map.Key != map.Value) foreach (DataRecord r in Job.Records) r.Fields[map.Key] = r.Fields[map.Value];
   // Each quantity must parse to a value from 1 to 1,000, or an exception names the record's
   // source row.
   if (mapper.QuantityColumn.Length > 0) foreach (DataRecord r in Job.Records) { if (!int.TryParse(r.Fields[mapper.QuantityColumn], out int q) || q is < 1 or > 1000) throw new ArgumentException($"Row {r.SourceRow}: quantity must be 1–1,000."); r.Quantity = q; }
   Job.Overrides.Clear();
  });
  status.Text = "Imported " + imported.Records.Count + " rows from " + Path.GetFileName(dialog.FileName) + " · identifiers remain text";
 }
 /// <summary>
 /// Editing points to the override's object list when editOverride is set, and to the job's base
 /// objects otherwise.
 /// </summary>
 List<DesignObject> Editing => editOverride.Length > 0 ? Job.Overrides[editOverride] : Job.Objects;
 /// <summary>
 /// Selected is a new list built from the layer selection on every read.
 /// </summary>
 List<DesignObject> Selected => layers.SelectedItems.Cast<DesignObject>().ToList();
}
}
