/*
 * Edits a catalogue of reusable codes held by a CodeCatalogueSession. The grid shows a searched
 * view of session.Document, and selecting one row loads that record into the draft boxes on the
 * right. Apply record writes the draft back through CodeCatalogue.Upsert and session.Replace. The
 * loading flag marks changes made by code, so they neither mark the draft dirty nor reload the
 * draft from a grid selection. LeaveDraft must run before any action that replaces the document or
 * the draft. File work runs through Work, which sets busy, and on close unsaved changes can go to
 * recovery.json, which Restore reads back on the next construction.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DesktopInterchange;
using Microsoft.Win32;

namespace LabelStudio;

/// <summary>
/// The barcode / QR catalogue window, built like ScanReviewWindow: a searchable record list, a
/// record draft applied or discarded, SQLite files, CSV/XLSX interchange, image decoding for review
/// and hand-off to labels. Unsaved catalogue work is kept in a recovery file in folder on close and
/// restored the next time the window opens.
/// </summary>
public sealed class CodeCatalogueWindow : Window
{
    /// <summary>
    /// Display-only projection of a record for the grid: Id has no column but drives selection,
    /// deletion and hand-off, Code is escaped for display, and Fields is flattened to "name=value;
    /// name=value".
    /// </summary>
    sealed record Row(string Id, string Code, string Symbology, string Title, string Fields);
    /// <summary>
    /// When testing is true every question takes its scripted answer: Confirm returns true,
    /// LeaveDraft discards the draft, and PrepareOwnerClose keeps a recovery copy.
    /// </summary>
    readonly MainWindow owner; readonly CodeCatalogueSession session; readonly Action<string[], bool> handoff; readonly string folder; readonly bool testing;
    /// <summary>
    /// Extended selection lets Delete selected and the label buttons take several rows, while the
    /// draft only loads when exactly one row is selected.
    /// </summary>
    readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, CanUserAddRows = false };
    /// <summary>
    /// fields accepts line breaks because ApplyDraft reads it as one name=value pair per line.
    /// </summary>
    readonly TextBox query = new(), code = new() { MaxLength = 2048 }, title = new() { MaxLength = 500 }, fields = new() { AcceptsReturn = true, MinHeight = 110, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The box is editable and Load sets its Text, so a stored symbology other than the two listed
    /// items still shows and can be typed.
    /// </summary>
    readonly ComboBox symbology = new() { ItemsSource = new[] { "QR", "Code128" }, SelectedIndex = 0, IsEditable = true };
    /// <summary>
    /// Item 0 is a prompt, so the handler maps index n to CodeCatalogue.Example(n - 1) and then
    /// resets to 0 so the same example can be picked again.
    /// </summary>
    readonly ComboBox examples = new() { ItemsSource = new[] { "Choose catalogue example…", "Workshop assets", "Garden seed lots", "Library equipment loans" }, SelectedIndex = 0, Margin = new Thickness(4) };
    readonly TextBlock status = UI.Text("");
    readonly WrapPanel actions = new();
    /// <summary>
    /// An empty draftId means the draft will become a new record; loading is true while code fills
    /// controls; busy is true while a Work task runs.
    /// </summary>
    string draftId = ""; bool dirty, loading, busy;

    public event Action? LayoutChanged;
    /// <summary>
    /// A running operation also counts as unapplied work, so the owner can hold its close until the
    /// operation ends.
    /// </summary>
    public bool HasUnappliedWork => dirty || busy;
    string RecoveryPath => Path.Combine(folder, "recovery.json");

    public CodeCatalogueWindow(MainWindow owner, CodeCatalogueSession session, Action<string[], bool> handoff, Action settings, string folder, bool testing)
    {
        this.owner = owner; this.session = session; this.handoff = handoff; this.folder = folder; this.testing = testing;
        Owner = owner; Title = Localisation.T("Barcode / QR catalogue"); Width = 1240; Height = 880; MinWidth = 940; MinHeight = 680; Background = Brushes.White; FontSize = 14;
        var panel = new DockPanel { Margin = new Thickness(14) }; Content = panel;
        var head = new StackPanel(); DockPanel.SetDock(head, Dock.Top); panel.Children.Add(head);
        head.Children.Add(UI.Text("Keep reusable codes with titles and fields. Decoded images are previewed as drafts; nothing is added until you apply it."));
        head.Children.Add(actions);
        // Every action button ignores clicks while busy and sends any exception to the status line
        // through Error, so a failing action never escapes the click handler.
        void B(string text, Action action) { var b = UI.Button(text, () => { if (busy) return; try { action(); } catch (Exception e) { Error(e); } }); b.Margin = new Thickness(3); actions.Children.Add(b); }
        // LeaveDraft runs first, so a dirty draft is applied, discarded or the whole action
        // cancelled before the document is replaced.
        B("New catalogue", () => { if (LeaveDraft() && Confirm("Start an empty catalogue? Undo restores the current records; named files are unchanged.")) { session.New(CodeCatalogue.Empty()); Refresh(); } });
        B("Open catalogue…", () => { if (LeaveDraft() && Pick(new OpenFileDialog { Filter = "Code catalogue|*.codesdb" }) is { } path) { session.Open(path); Refresh(); } });
        // A dialog only appears when the session has no file name; otherwise Save gets null and
        // writes to the open file.
        B("Save catalogue", () => Save(session.PathName.Length > 0 ? null : Pick(new SaveFileDialog { Filter = "Code catalogue|*.codesdb", FileName = "Codes.codesdb" })));
        B("Save catalogue as…", () => Save(Pick(new SaveFileDialog { Filter = "Code catalogue|*.codesdb", FileName = "Codes.codesdb" })));
        B("Discard unsaved changes", () => { if (Confirm("Reload the saved catalogue and drop unsaved changes?")) { session.Discard(); Refresh(); } });
        // The returned task is dropped, but Work catches everything thrown inside Import, so a
        // failure still reaches the status line.
        B("Import CSV / XLSX…", () => { if (LeaveDraft() && Pick(new OpenFileDialog { Filter = "Catalogue data|*.csv;*.xlsx" }) is { } path) _ = Import(path); });
        B("Export CSV / XLSX…", () => { if (LeaveDraft() && Pick(new SaveFileDialog { Filter = "CSV|*.csv|Excel workbook|*.xlsx", FileName = "Codes.csv" }) is { } path) _ = Export(path); });
        B("Undo", () => { if (LeaveDraft()) { session.Undo(false); Refresh(); } });
        B("Redo", () => { if (LeaveDraft()) { session.Undo(true); Refresh(); } });
        // An empty selection matches no pattern case and does nothing; otherwise every selected
        // record id is removed in one replacement.
        B("Delete selected", () => { if (LeaveDraft() && Selected() is { Length: > 0 } ids) { session.Replace(CodeCatalogue.Delete(session.Document, ids)); Refresh(); } });
        B("Decode image…", () => { if (LeaveDraft() && Pick(new OpenFileDialog { Filter = "PNG/JPEG|*.png;*.jpg;*.jpeg" }) is { } path) _ = Decode(path); });
        // The hand-off gets the selected ids and true for QR or false for Code 128; it does not go
        // through LeaveDraft, so unapplied draft edits are not applied first.
        B("Make Code 128 labels", () => handoff(Selected(), false));
        B("Make QR labels", () => handoff(Selected(), true));
        B("Desktop preferences", settings);
        Localisation.Options(examples); HoverHelp.Attach(examples, "Examples");
        // Resetting the index to 0 in finally raises SelectionChanged again, which returns at the
        // first check; the reset also runs when the user declines or the example fails.
        examples.SelectionChanged += (_, _) => { if (examples.SelectedIndex <= 0) return; var index = examples.SelectedIndex - 1; try { if (LeaveDraft() && Confirm("Replace the working catalogue with an example? Undo restores it; named files are unchanged.")) { session.New(CodeCatalogue.Example(index)); Refresh(); } } catch (Exception e) { Error(e); } finally { examples.SelectedIndex = 0; } };
        head.Children.Add(examples);
        var foot = new StackPanel(); DockPanel.SetDock(foot, Dock.Bottom); panel.Children.Add(foot); foot.Children.Add(status);
        var body = new Grid(); panel.Children.Add(body);
        // Three columns: the list at 1.4 star, a 6-pixel splitter, and the draft at 1 star, so the
        // list starts at about 58% of the shared width (1.4 / 2.4).
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1.4, GridUnitType.Star) }); body.ColumnDefinitions.Add(new() { Width = new(6) }); body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var left = new DockPanel(); body.Children.Add(left);
        // Typing in the search box rebuilds only the list; the draft and its dirty flag are
        // untouched.
        DockPanel.SetDock(query, Dock.Top); left.Children.Add(query); query.ToolTip = Localisation.T("Search codes, titles and fields"); query.TextChanged += (_, _) => RefreshList(); left.Children.Add(grid);
        // Column order is Code, Symbology, Title, Fields; ApplyLayout addresses them by index.
        foreach (var (path, caption) in new[] { ("Code", "Code"), ("Symbology", "Symbology"), ("Title", "Title"), ("Fields", "Fields") })
            grid.Columns.Add(new DataGridTextColumn { Header = Localisation.T(caption), Binding = new System.Windows.Data.Binding(path), Width = new(path == "Fields" ? 230 : 150) });
        var split = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch }; Grid.SetColumn(split, 1); body.Children.Add(split);
        var side = new StackPanel(); var right = UI.Scroll(side); right.Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(right, 2); body.Children.Add(right);
        side.Children.Add(UI.Text("Record draft", 16, true));
        side.Children.Add(UI.Text("Code", 12, true)); side.Children.Add(code);
        side.Children.Add(UI.Text("Symbology", 12, true)); side.Children.Add(symbology);
        side.Children.Add(UI.Text("Title", 12, true)); side.Children.Add(SpeechEntry.WithButton(title, "Title"));
        side.Children.Add(UI.Text("Fields, one name=value per line", 12, true)); side.Children.Add(fields);
        var draft = new WrapPanel(); side.Children.Add(draft);
        draft.Children.Add(UI.Button("Apply record", () => { try { ApplyDraft(); } catch (Exception e) { Error(e); } }));
        // Reloads the record the draft came from while it still exists in the document; for a new
        // draft, or one whose record was deleted, the boxes are cleared.
        draft.Children.Add(UI.Button("Discard draft", () => { dirty = false; if (draftId.Length > 0 && session.Document.Records.Any(r => r.Id == draftId)) Load(draftId); else Clear(); }));
        draft.Children.Add(UI.Button("New record", () => { if (LeaveDraft()) Clear(); }));
        // Edits made while loading is true come from Load, Clear or Decode and must not count as
        // user changes.
        foreach (var box in new[] { code, title, fields }) box.TextChanged += (_, _) => { if (!loading) dirty = true; };
        symbology.SelectionChanged += (_, _) => { if (!loading) dirty = true; };
        // Rebuilding the list sets loading, so reselection in RefreshList never reaches this;
        // clicking the draft's own row again does not reload it.
        grid.SelectionChanged += (_, _) => { if (loading) return; if (grid.SelectedItems.Count == 1 && grid.SelectedItem is Row row && row.Id != draftId) { if (LeaveDraft()) Load(row.Id); } };
        session.Changed += OnChanged;
        SizeChanged += (_, _) => LayoutChanged?.Invoke(); grid.ColumnReordered += (_, _) => LayoutChanged?.Invoke();
        // Closing this window asks the same draft and recovery questions as closing the owner, and
        // cancels when PrepareOwnerClose refuses.
        Closing += (_, e) => { if (!PrepareOwnerClose()) e.Cancel = true; };
        Closed += (_, _) => session.Changed -= OnChanged;
        // Restore runs before the first Refresh so the restored records and status appear at once.
        Restore();
        Refresh();
    }

    /// <summary>
    /// A session change raised while this window is loading controls is skipped; Refresh rebuilds
    /// the list itself.
    /// </summary>
    void OnChanged() { if (!loading) RefreshList(); }
    /// <summary>
    /// In testing no dialog is shown and every question counts as Yes.
    /// </summary>
    bool Confirm(string text) => testing || SharedDesktop.ReviewInteraction.Show(this, Localisation.T(text), Localisation.T("Barcode / QR catalogue"), MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    void Error(Exception e) => status.Text = Localisation.T("Operation held; existing data is unchanged. ") + e.Message;
    string? Pick(FileDialog dialog) => dialog.ShowDialog(this) == true ? dialog.FileName : null;
    string[] Selected() => grid.SelectedItems.OfType<Row>().Select(r => r.Id).ToArray();

    void RefreshList()
    {
        loading = true;
        // loading stays true while ItemsSource is replaced and the selection is reset, so neither
        // step loads a draft nor marks it dirty.
        grid.ItemsSource = CodeCatalogue.Search(session.Document, query.Text).Select(r => new Row(r.Id, ScanReviewData.Escape(r.Code), r.Symbology, r.Title, string.Join("; ", r.Fields.Select(f => f.Key + "=" + f.Value)))).ToArray();
        // Keeps the draft's row highlighted when it survives the search; when it is filtered out,
        // or the draft is new, nothing is selected.
        grid.SelectedItem = grid.Items.Cast<Row>().FirstOrDefault(x => x.Id == draftId);
        loading = false;
    }

    void Refresh()
    {
        RefreshList();
        // A dirty draft is left as typed; a clean one is reloaded so it shows the stored values
        // after undo, redo or open, or is cleared when its record is gone.
        if (!dirty) { if (session.Document.Records.Any(r => r.Id == draftId)) Load(draftId); else Clear(); }
        // For a dirty, unnamed catalogue titled "Codes" with 3 records this reads "Codes · 3
        // records · unsaved changes".
        status.Text = $"{session.Document.Title} · {session.Document.Records.Count} " + Localisation.T("records") + (session.PathName.Length > 0 ? " · " + session.PathName : "") + (session.Dirty ? " · " + Localisation.T("unsaved changes") : "");
    }

    void Load(string id)
    {
        var r = session.Record(id); loading = true;
        // Fields are joined with newlines in the same name=value form that ApplyDraft parses back.
        draftId = r.Id; code.Text = r.Code; symbology.Text = r.Symbology; title.Text = r.Title; fields.Text = string.Join("\n", r.Fields.Select(f => f.Key + "=" + f.Value));
        loading = false; dirty = false;
    }

    void Clear() { loading = true; draftId = ""; code.Text = title.Text = fields.Text = ""; symbology.SelectedIndex = 0; loading = false; dirty = false; }

    /// <summary>A draft without an id becomes a new record; otherwise it replaces the record it was loaded from.</summary>
    void ApplyDraft()
    {
        // Names are compared ignoring case, so "Shelf=1" and "shelf=2" on two lines count as a
        // duplicate.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Carriage returns are stripped so CRLF text splits cleanly, and blank lines are skipped.
        foreach (var line in fields.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = line.IndexOf('=');
            // A line without '=' or starting with '=' has no name and stops the whole apply before
            // anything changes.
            if (equals <= 0) throw new ArgumentException("Write each field as name=value.");
            // Only the name is trimmed; "Shelf = A1" stores key "Shelf" and value " A1" with its
            // leading space.
            if (!values.TryAdd(line[..equals].Trim(), line[(equals + 1)..])) throw new ArgumentException("Field names must be unique.");
        }
        // A new draft gets a fresh 32-character hex id; a loaded draft keeps its id, so Upsert
        // replaces that record.
        var id = draftId.Length > 0 ? draftId : Guid.NewGuid().ToString("N");
        session.Replace(CodeCatalogue.Upsert(session.Document, new CodeRecord(id, code.Text, symbology.Text, title.Text, values)));
        // Keeping the id means a newly added record stays loaded as the draft when Refresh reloads
        // it.
        draftId = id; dirty = false; Refresh();
    }

    /// <summary>Yes applies the draft, No discards it, Cancel keeps it. In testing the draft is discarded.</summary>
    bool LeaveDraft()
    {
        if (!dirty) return true;
        var answer = testing ? MessageBoxResult.No : SharedDesktop.ReviewInteraction.Show(this, Localisation.T("Apply the record draft first? Yes applies; No discards; Cancel keeps the draft."), Localisation.T("Record draft"), MessageBoxButton.YesNoCancel);
        if (answer == MessageBoxResult.Cancel) return false;
        // A failed apply is reported and returns false, so the caller abandons its action and the
        // draft stays dirty for correction.
        if (answer == MessageBoxResult.Yes) { try { ApplyDraft(); } catch (Exception e) { Error(e); return false; } }
        dirty = false; return true;
    }

    async Task Work(Func<CancellationToken, Task> action)
    {
        // A second call while busy returns at once; only the action bar is disabled, so the draft
        // buttons stay usable during the work.
        if (busy) return; busy = true; actions.IsEnabled = false;
        try { await action(CancellationToken.None); } catch (Exception e) { Error(e); } finally { busy = false; actions.IsEnabled = true; }
    }

    /// <summary>Saves to path, or to the open file when path is null; the recovery copy is then no longer needed.</summary>
    internal void Save(string? path)
    {
        // With no path and no file name there is nowhere to write, so nothing happens.
        if (path == null && session.PathName.Length == 0) return;
        session.Save(path);
        // The recovery copy is removed only after session.Save returns; if saving throws, the copy
        // stays.
        if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath);
        Refresh();
    }

    Task Import(string path) => Work(async token =>
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is checked inside the Work task, so a wrong type is reported like any
        // other import failure.
        if (ext is not (".csv" or ".xlsx")) throw new ArgumentException("Choose CSV or XLSX catalogue data.");
        // Reading runs off the UI thread; an XLSX file must have exactly one sheet, because Single
        // throws for none or several.
        var imported = await Task.Run(() => CodeCatalogue.Import(ext == ".csv" ? Tabular.ReadCsv(path, null, ',', token) : Tabular.ReadXlsx(path, Tabular.ListSheets(path).Single().Name, token)), token);
        // The imported file's full path is recorded in ImportedSources so Export later refuses to
        // write over it.
        session.New(imported with { ImportedSources = [Path.GetFullPath(path)] }); Refresh();
    });

    /// <summary>Needs a production licence, as every export does; never writes over a source.</summary>
    Task Export(string path) => Work(async token =>
    {
        // The licence check is skipped in testing.
        if (!testing) await LicensingClient.RequireProduction();
        var full = Path.GetFullPath(path);
        // The output path is compared, ignoring case, with every imported source and the
        // catalogue's own file.
        if (session.Document.ImportedSources.Append(session.PathName).Contains(full, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Choose a new output filename to preserve existing and imported files.");
        var table = CodeCatalogue.Table(session.Document);
        // Only a .xlsx extension writes a workbook; any other name is written as CSV.
        await Task.Run(() => { if (Path.GetExtension(full).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) Tabular.WriteXlsx(full, table, token); else Tabular.WriteCsv(full, table, false, token); }, token);
        status.Text = Localisation.T("Saved") + " " + full;
    });

    /// <summary>The first decoded value fills a new draft for review; nothing is added until Apply record.</summary>
    Task Decode(string path) => Work(async token =>
    {
        // Decoding runs off the UI thread; only the first decoded value is used, and the count
        // goes to the status line.
        var decoded = await Task.Run(() => CodeScan.Image(path, token), token);
        if (decoded.Length == 0) throw new ArgumentException("No supported code was found in the image.");
        // Clear empties draftId so applying adds a new record; the boxes are filled under loading,
        // then dirty is set so LeaveDraft asks before the decoded draft is dropped.
        Clear(); loading = true; code.Text = decoded[0].Code; symbology.Text = decoded[0].Symbology; title.Text = Path.GetFileNameWithoutExtension(path); loading = false; dirty = true;
        status.Text = $"{decoded.Length} " + Localisation.T("decoded value(s); review the draft and choose Apply record.");
    });

    /// <summary>
    /// Called before the main window closes. A running operation or a kept draft stops the close;
    /// unsaved catalogue changes can be kept in the recovery copy for next time.
    /// </summary>
    public bool PrepareOwnerClose()
    {
        // A close during a Work task is refused outright rather than waiting for it.
        if (busy) { status.Text = Localisation.T("Wait for the catalogue operation to finish, then close again."); return false; }
        // A kept or failed draft stops the close before the catalogue itself is considered.
        if (!LeaveDraft()) return false;
        // With nothing unsaved, a recovery copy left from an earlier session would restore stale
        // work, so it is deleted.
        if (!session.Dirty) { if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath); return true; }
        var answer = testing ? MessageBoxResult.Yes : SharedDesktop.ReviewInteraction.Show(this, Localisation.T("Keep the unsaved catalogue changes for next time? Yes keeps a recovery copy; No discards them; Cancel keeps the window open."), Localisation.T("Barcode / QR catalogue"), MessageBoxButton.YesNoCancel);
        if (answer == MessageBoxResult.Cancel) return false;
        // The copy holds exactly the Document, PathName and SavedRevision that Restore reads back;
        // folder is created first because it may not exist yet.
        if (answer == MessageBoxResult.Yes) { Directory.CreateDirectory(folder); Tabular.AtomicWrite(RecoveryPath, s => JsonSerializer.Serialize(s, new { session.Document, session.PathName, session.SavedRevision }, Persistence.Options)); }
        else if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath);
        return true;
    }

    /// <summary>Brings back the recovery copy into an untouched session.</summary>
    void Restore()
    {
        // Restore only fills an untouched session, so it never overwrites changes already made in
        // this run.
        if (session.Dirty || !File.Exists(RecoveryPath)) return;
        try
        {
            // A missing property or malformed JSON throws here and is reported; the file is left
            // in place.
            using var json = JsonDocument.Parse(File.ReadAllText(RecoveryPath));
            var v = json.RootElement;
            // A null PathName becomes empty, meaning the restored catalogue has no file yet.
            session.Restore(v.GetProperty("Document").Deserialize<CodeCatalogueDocument>(Persistence.Options)!, v.GetProperty("PathName").GetString() ?? "", v.GetProperty("SavedRevision").GetInt64());
            status.Text = Localisation.T("Unsaved catalogue changes were restored.");
        }
        catch (Exception e) { Error(e); }
    }

    /// <summary>
    /// When the window is maximised or minimised, RestoreBounds supplies the normal size; column
    /// widths are clamped to 20–4000.
    /// </summary>
    public ScanReviewLayout CaptureLayout() => new() { Width = WindowState == WindowState.Normal ? Width : RestoreBounds.Width, Height = WindowState == WindowState.Normal ? Height : RestoreBounds.Height, Columns = grid.Columns.Select(x => Math.Clamp(x.ActualWidth, 20, 4000)).ToArray(), Order = grid.Columns.Select(x => x.DisplayIndex).ToArray() };

    public void ApplyLayout(ScanReviewLayout v)
    {
        // On a screen smaller than 940×680 the minimums shrink to the work area; with a 1280×720
        // area, a saved height of 900 becomes 720.
        v.Validate(); var area = SystemParameters.WorkArea; MinWidth = Math.Min(940, area.Width); MinHeight = Math.Min(680, area.Height);
        Width = Math.Clamp(v.Width, MinWidth, area.Width); Height = Math.Clamp(v.Height, MinHeight, area.Height);
        // The four indices match the column order built in the constructor.
        for (var i = 0; i < 4; i++) { grid.Columns[i].Width = v.Columns[i]; grid.Columns[i].DisplayIndex = v.Order[i]; }
    }

    /// <summary>Drives the window's own controls and throws on the first failed check.</summary>
    internal async Task VerifyNative(string path, List<string> checks)
    {
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add("PASS native catalogue " + label); }
        // Waiting for ApplicationIdle lets the window finish layout and loading before its
        // controls are driven.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        // Choosing item 1 loads CodeCatalogue.Example(0), which the check expects to hold 24
        // records.
        examples.SelectedIndex = 1; Check(session.Document.Records.Count == 24, "example chosen");
        grid.SelectedIndex = 0; var first = session.Document.Records[0];
        Check(code.Text == first.Code && !HasUnappliedWork, "record loads into draft");
        // Typing outside a load marks the draft dirty, which HasUnappliedWork reports.
        title.Text = "Native catalogue café"; Check(HasUnappliedWork, "edited draft is unapplied work");
        ScanReviewWindow.ClickButton(this, "Apply record"); Check(session.Document.Records[0].Title == "Native catalogue café" && !HasUnappliedWork, "Apply record");
        ScanReviewWindow.ClickButton(this, "Undo"); Check(session.Document.Records[0].Title == first.Title, "Undo");
        query.Text = "Shelf 01"; Check(grid.Items.Count == 6, "search"); query.Text = "";
        var saved = Path.Combine(path, "native.codesdb"); if (File.Exists(saved)) File.Delete(saved);
        Save(saved); Check(session.PathName == Path.GetFullPath(saved) && !session.Dirty, "save");
        // A change applied after saving makes the session dirty again, so the close below has work
        // to keep.
        grid.SelectedIndex = 1; title.Text = "Kept for recovery"; ScanReviewWindow.ClickButton(this, "Apply record");
        var v = CaptureLayout(); v.Columns = [180, 160, 200, 240]; v.Order = [2, 0, 1, 3]; ApplyLayout(v); UpdateLayout(); Check(CaptureLayout().Order.SequenceEqual(v.Order), "saved column order");
        // In testing PrepareOwnerClose answers Yes, so it must return true and write the recovery
        // copy.
        Check(PrepareOwnerClose() && File.Exists(RecoveryPath), "unsaved work kept on close");
        var restored = new CodeCatalogueSession();
        // The second window uses a fresh session and the same folder, so its constructor's Restore
        // loads the copy just written.
        var again = new CodeCatalogueWindow(owner, restored, handoff, () => { }, folder, true);
        try
        {
            Check(restored.Document.Records[1].Title == "Kept for recovery" && restored.Dirty, "recovery restored");
            // Saving the restored session with null writes to the restored file name, and Save
            // then removes the recovery copy.
            again.Save(null); Check(!restored.Dirty && CodeCatalogue.Open(saved).Document.Records[1].Title == "Kept for recovery" && !File.Exists(RecoveryPath), "restored catalogue saves over its file");
        }
        finally { again.Close(); }
        // The window is rendered at its current pixel size and saved as a PNG next to the saved
        // catalogue.
        var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); bmp.Render(this);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bmp)); using var png = File.Create(Path.Combine(path, "code-catalogue.png")); encoder.Save(png);
    }
}
