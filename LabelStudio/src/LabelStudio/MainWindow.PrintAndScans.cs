/*
 * Sends a frozen label plan to a Windows printer, lists saved plans for history and reprint, and
 * runs the scan-review automation tools. PrintPrepared checks the plan, builds and validates a
 * print ticket, renders every page into a FixedDocument, then hands it to an XPS writer. The
 * writer's events clear the activeWriter guard and log outcome events, which RefreshHistory later
 * reads back as each plan's latest status. ScanApiCall dispatches named tools against the shared
 * Scans store, saving the scanner window's draft first and requiring the current revision for
 * every editing tool.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using ZXing;
using ZXing.Common;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Serialization;
using System.Windows.Xps;
using System.Printing;
using System.Reflection.Metadata;
using PdfSharp.Pdf.Content.Objects;

namespace LabelStudio;

public sealed partial class MainWindow : Window
{
    internal void PrintPrepared(JobPlan p)
    {
        // CMYK jobs are refused here because this path only goes through the Windows driver; they
        // must be exported as PDF instead.
        if (p.Job.Ink == InkMode.Cmyk)
            throw new ArgumentException("Export a CMYK PDF for CMYK output, or choose Colour RGB for Windows-driver printing.");
        // activeWriter is the single-submission guard. It is cleared only by the writer's
        // completion or cancellation events, or when WriteAsync throws.
        if (activeWriter is not null) throw new InvalidOperationException("A print submission is already active. Wait or cancel it first.");
        // Only the first ten issue messages are shown, one per line, so a badly broken plan still
        // gives a readable error.
        var issues = Artwork.Check(p); if (issues.Count > 0) throw new ArgumentException(string.Join("\n", issues.Take(10).Select(i => i.Message)));
        var size = Plans.PageSize(p.Job);
        var dialog = new PrintDialog(); if (targetPrinter is not null) dialog.PrintQueue = targetPrinter;
        // The factor equals 96/25.4, converting millimetres to WPF's 1/96-inch units. Media size
        // is always short edge first, and orientation carries the rotation. For example, a 150×100
        // page gives media of about 377.95×566.93 and Landscape. Duplex, copies and scaling are
        // forced so output is one single-sided copy at actual size.
        var ticket = dialog.PrintQueue?.DefaultPrintTicket ?? new PrintTicket(); ticket.Duplexing = System.Printing.Duplexing.OneSided; ticket.CopyCount = 1; ticket.PageScalingFactor = 100; ticket.PageMediaSize = new(Math.Min(size.Width, size.Height) * 3.7795275590551185, Math.Max(size.Width, size.Height) * 3.7795275590551185); ticket.PageOrientation = size.Width > size.Height ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
        // Tray and media names remembered from the last accepted ticket are reapplied only if they
        // parse as enum names; otherwise the queue's defaults stay.
        if (Enum.TryParse<InputBin>(targetTray, out var bin)) ticket.InputBin = bin; if (Enum.TryParse<PageMediaType>(targetMedia, out var mediaType)) ticket.PageMediaType = mediaType; dialog.PrintTicket = ticket;
        // Cancelling returns before any event is logged or identifier is used, so the plan stays
        // untouched.
        if (dialog.ShowDialog() != true) { status.Text = "Print dialog cancelled · no identifiers advanced"; return; }
        // The dialog's ticket is merged with the queue default so the driver can adjust
        // unsupported settings. From here on only the validated ticket is used.
        var queue = dialog.PrintQueue ?? throw new ArgumentException("Choose a Windows printer."); var validated = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, dialog.PrintTicket);
        // ValidateTicket gets the plan, the accepted ticket and the capabilities for that ticket,
        // and runs before any page is built.
        var acceptedTicket = validated.ValidatedPrintTicket; var acceptedCapabilities = queue.GetPrintCapabilities(acceptedTicket); ValidateTicket(p, acceptedTicket, acceptedCapabilities);
        // The printer, tray and media are remembered before the calibration check, so they are
        // kept even when it throws. An applied calibration must match stock, queue name, driver,
        // tray, media and feed orientation.
        targetPrinter = queue; targetTray = acceptedTicket.InputBin?.ToString() ?? ""; targetMedia = acceptedTicket.PageMediaType?.ToString() ?? ""; if (p.Job.Calibration.Applied && !p.Job.Calibration.Matches(p.Job.Stock, queue.FullName, queue.QueueDriver.Name, targetTray, targetMedia, Plans.FeedOrientation(p.Job))) throw new ArgumentException("The selected printer/driver, tray or media differs from this calibration profile. Go to Align and choose the matching profile or reset correction, then preview again.");
        // Pages are built under a progress dialog. Yielding at Background priority on each page
        // keeps the window responsive and gives the cancel token a check per page.
        var fixedDocument = OperationProgress.RunUi(this, "Prepare print pages", async (report, cancel) =>
        {
            // The paginator keeps the plan's own width and height, unlike the ticket's media size,
            // which is always short edge first.
            var prepared = new FixedDocument(); prepared.DocumentPaginator.PageSize = new Size(size.Width * 3.7795275590551185, size.Height * 3.7795275590551185);
            for (int i = 0; i < p.PageCount; i++)
            {
                report("Preparing pages", i, p.PageCount); await Dispatcher.Yield(DispatcherPriority.Background); cancel.ThrowIfCancellationRequested();
                // Each page hosts one ArtworkView at zoom 1 with simulation off. It is refreshed
                // before being added to the page.
                var page = new FixedPage { Width = size.Width * 3.7795275590551185, Height = size.Height * 3.7795275590551185 }; var view = new ArtworkView { Art = Artwork.Page(p, i, false, false, true), Zoom = 1, Simulate = false }; view.Refresh(); page.Children.Add(view); prepared.Pages.Add(new PageContent { Child = page });
            }
            report("Pages prepared", p.PageCount, p.PageCount); return prepared;
        });
        // The start event is logged before the writer exists. The writer is stored in activeWriter
        // before WriteAsync, so a second call is refused while this one runs.
        Persistence.Event(p, "Print submission started", queue.FullName + "; one copy; single-sided; actual size"); var writer = PrintQueue.CreateXpsDocumentWriter(queue); activeWriter = writer; submissionProgress.Visibility = Visibility.Visible; submissionProgress.IsIndeterminate = true;
        // Progress is clamped to 0–99, so the bar never shows 100 before WritingCompleted fires.
        writer.WritingProgressChanged += (_, e) => { submissionProgress.IsIndeterminate = false; submissionProgress.Value = Math.Clamp(e.ProgressPercentage, 0, 99); status.Text = $"Sending to print spooler · {submissionProgress.Value:0}% · physical printing not confirmed"; };
        // Completion is split into three outcomes: cancelled, failed, or submitted. Each one
        // clears the guard, hides the bar, logs an event and refreshes History, since a spooled
        // job is not proof of printed sheets.
        writer.WritingCompleted += (_, e) => { activeWriter = null; submissionProgress.Visibility = Visibility.Collapsed; Persistence.Event(p, e.Cancelled ? "Print submission cancelled" : e.Error is not null ? "Print submission failed" : "Print request submitted", e.Error?.Message ?? "Spooler submission is not proof of physical production. Inspect sheets before confirming."); status.Text = e.Cancelled ? "Submission cancelled; some sheets may already have printed. Reprint explicitly after checking." : e.Error is not null ? "Print failed: " + e.Error.Message : "Print request submitted. Confirm physical production in History after inspecting the sheets."; RefreshHistory(); };
        // This is a separate cancel path that also clears the guard, so a later print is not
        // blocked.
        writer.WritingCancelled += (_, _) => { activeWriter = null; submissionProgress.Visibility = Visibility.Collapsed; Persistence.Event(p, "Print submission cancelled", "Some sheets may already have printed. Issued identifiers remain in this plan."); RefreshHistory(); };
        // WriteAsync only starts the job. An exception thrown while starting undoes the guard and
        // the progress bar, logs the failure, then rethrows.
        try { writer.WriteAsync(fixedDocument.DocumentPaginator, acceptedTicket); }
        catch (Exception ex) { activeWriter = null; submissionProgress.Visibility = Visibility.Collapsed; Persistence.Event(p, "Print submission failed", ex.Message); throw; }
        // The completion events replace this status text later.
        status.Text = "Submitting frozen plan " + p.PlanId + " to " + queue.FullName;
    }

    /// <summary>
    /// Builds the History list from up to 60 saved plans, newest write time first, searching
    /// subfolders too. Each entry shows the frozen day, month and time, the label count, the plan
    /// id and the latest event kind. A plan with no event files shows "Frozen", and any unreadable
    /// plan is skipped silently.
    /// </summary>
    void RefreshHistory()
    {
        var folder = Path.Combine(Persistence.Root, "History");
        var items = new List<HistoryItem>();
        // Event files are sorted by name, and the last name in that order is taken as the latest
        // event.
        if (Directory.Exists(folder)) foreach (var path in Directory.GetFiles(folder, "*.labelplan", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).Take(60))
            {
                try { var plan = Persistence.Read<JobPlan>(path); var events = Directory.GetFiles(Path.GetDirectoryName(path)!, "*.event.json").Order().ToList(); var latest = events.Count > 0 ? Persistence.Read<ProductionEvent>(events[^1]).Kind : "Frozen"; items.Add(new(path, $"{plan.FrozenAt:dd MMM HH:mm} · {plan.Labels.Count} labels\n{plan.PlanId} · {latest}")); }
                catch { }
            }
        historyList.ItemsSource = items;
    }

    /// <summary>
    /// Builds a reprint plan from the selected saved plan. "all" (any case) takes every distinct
    /// source row. Otherwise each comma-separated entry must parse as an integer or int.Parse
    /// throws; for example, "2, 5" keeps labels whose SourceRow is 2 or 5, and rows not in the plan
    /// match nothing.
    /// </summary>
    void Reprint()
    {
        if (historyList.SelectedItem is not HistoryItem item) throw new ArgumentException("Select a saved plan from History.");
        var original = Persistence.Read<JobPlan>(item.Path); var rows = original.Labels.Select(l => l.SourceRow).Distinct().ToList();
        var raw = UI.Ask(this, "Explicit reprint", "Enter source row numbers, comma separated, or 'all'. Original identifiers and their quantity copies are preserved.", "all");
        // A null answer means the prompt was dismissed, so nothing changes.
        if (raw is null) return;
        var selected = raw.Trim().Equals("all", StringComparison.OrdinalIgnoreCase) ? rows : raw.Split(',').Select(s => int.Parse(s.Trim())).ToList();
        // Distinct record keys are passed, so a record spread over several quantity copies is
        // named once.
        var p = Plans.Reprint(original, original.Labels.Where(l => selected.Contains(l.SourceRow)).Select(l => l.RecordKey).Distinct());
        // The editor's Job becomes a clone of the reprint job, and the fingerprint is taken from
        // that clone so it matches the newly frozen plan before RefreshPrint runs.
        Change(() => Job = Persistence.Clone(p.Job), true); frozen = p; frozenFingerprint = Persistence.Fingerprint(Job); Persistence.Event(p, "Explicit reprint prepared", "Reprint of " + original.PlanId); RefreshPrint(); status.Text = "Reprint plan " + p.PlanId + " retains the original identifiers.";
    }

    /// <summary>
    /// This is the snapshot most tools return: a schema tag, the current revision, the document,
    /// and an analysis of every record, computed afresh on each call.
    /// </summary>
    object ScanState() => new
    {
        schema = "DG026",
        revision = Scans.Revision,
        document = Scans.Document,
        analyses = Scans.Document.Records.Select(r => new { id = r.Id, analysis = ScanReviewData.Analyse(r.Value) })
    };

    /// <summary>
    /// Runs one scanner automation tool by name. Only the three read-only tools skip the revision
    /// check; every other tool, undo included, must send the current revision string. The window
    /// draft is saved on the UI thread before anything else.
    /// </summary>
    async Task<object> ScanApiCall(string name, JsonElement args, CancellationToken token)
    {
        bool readOnly = name is "studio_scans_state" or "studio_scans_analyse" or "studio_scans_decode";
        Dispatcher.Invoke(PersistDetachedApiState);
        // Editing tools must send the history's current revision, as the label and code tools do.
        if (!readOnly && (!args.TryGetProperty("revision", out var sent) || sent.GetString() != Scans.Revision)) throw new ArgumentException("The scan history changed. Read studio_scans_state and send its revision.");
        switch (name)
        {
            case "studio_scans_state": return StudioApi.Text(ScanState());
            case "studio_scans_analyse": return StudioApi.Text(ScanReviewData.Analyse(args.GetProperty("value").GetString()!));
            // Decode and add share one path. The file is read off the UI thread, capped at
            // MaximumImportBytes, and only the first ten decoded results are kept.
            case "studio_scans_decode":
            case "studio_scans_add_decoded":
                {
                    var path = ApiPath(args, "", false); var bytes = await Task.Run(() => ApiReadLimitedFile(path, ScanReviewData.MaximumImportBytes), token);
                    var decoded = await Task.Run(() => ScanReviewCapture.Decode(bytes, "Image", path, token).Take(10).ToArray(), token); Dispatcher.Invoke(PersistDetachedApiState);
                    if (readOnly) return StudioApi.Text(new { decoded, analyses = decoded.Select(x => ScanReviewData.Analyse(x.Value)) });
                    // Adding needs an in-range index whose source SHA-256 matches, ignoring case,
                    // the hash the caller saw. This ensures the add uses the same image snapshot
                    // that was decoded and reviewed.
                    var index = args.GetProperty("index").GetInt32(); if (index < 0 || index >= decoded.Length || !decoded[index].SourceSha256.Equals(args.GetProperty("sourceSha256").GetString(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Image changed or selection invalid. Decode and review the new snapshot first.");
                    // The image path is recorded once in ImportedSources, compared without case,
                    // which lets export refuse to overwrite it.
                    var next = ScanReviewData.Add(Scans.Document, [decoded[index]]); if (!next.ImportedSources.Contains(path, StringComparer.OrdinalIgnoreCase)) next = next with { ImportedSources = next.ImportedSources.Append(path).ToList() }; Scans.Change(next, Scans.Revision, true); return StudioApi.Text(ScanState());
                }
            // A manual value becomes a decoded entry marked as manual input, with no source hash.
            case "studio_scans_add_manual": Scans.Change(ScanReviewData.Add(Scans.Document, [new ScanReviewDecoded(args.GetProperty("value").GetString()!, "Manual", "Manual", "Explicit MCP manual input", "")]), Scans.Revision, true); return StudioApi.Text(ScanState());
            // A review may only replace an existing record; an unknown Id is refused rather than
            // inserted.
            case "studio_scans_review":
                { var review = JsonSerializer.Deserialize<ScanReviewRecord>(args.GetProperty("record"), StudioApi.Json) ?? throw new ArgumentException("Missing review record."); if (!Scans.Document.Records.Any(r => r.Id == review.Id)) throw new ArgumentException("Choose an existing review event."); Scans.Change(ScanReviewData.Upsert(Scans.Document, review), Scans.Revision, true); return StudioApi.Text(ScanState()); }
            case "studio_scans_delete": Scans.Change(ScanReviewData.Delete(Scans.Document, args.GetProperty("id").GetString()!), Scans.Revision, true); return StudioApi.Text(ScanState());
            case "studio_scans_undo": Scans.Undo(args.GetProperty("redo").GetBoolean()); return StudioApi.Text(ScanState());
            case "studio_scans_example": Scans.Change(ScanReviewData.Example(args.GetProperty("example").GetInt32()), Scans.Revision, true); return StudioApi.Text(ScanState());
            // The history file must be non-empty strict UTF-8 within MaximumHistoryBytes. Only its
            // Records and ImportedSources are kept, layered onto an empty document.
            case "studio_scans_open":
                { var path = ApiPath(args, ".scanreview", false); var checkedDocument = await Task.Run(() => { var document = ApiReadLimitedFile(path, ScanReviewData.MaximumHistoryBytes, true, false); var loaded = JsonSerializer.Deserialize<ScanReviewDocument>(document, StudioApi.Json) ?? throw new ArgumentException("Missing history document."); return ScanReviewData.Empty() with { Records = loaded.Records, ImportedSources = loaded.ImportedSources }; }, token); Dispatcher.Invoke(PersistDetachedApiState); Scans.Change(checkedDocument, Scans.Revision, true); return StudioApi.Text(ScanState()); }
            // An existing file or folder at the path is refused. The document is captured before
            // the background write, so later edits do not reach this export.
            case "studio_scans_save":
                { var path = ApiPath(args, ".scanreview", true); if (File.Exists(path) || Directory.Exists(path)) throw new ArgumentException("Choose a new history filename; existing files are preserved."); var document = Scans.Document; await Task.Run(() => Scans.Export(path, document, Scans.Revision), token); return StudioApi.Text(new { path, revision = Scans.Revision }); }
            case "studio_scans_import":
                { var path = ApiPath(args, "", false); var ext = Path.GetExtension(path).ToLowerInvariant(); if (ext is not ".csv" and not ".xlsx") throw new ArgumentException("Choose literal input CSV/XLSX."); var importedDocument = await Task.Run(() => ScanReviewData.ImportInput(path), token); Dispatcher.Invoke(PersistDetachedApiState); Scans.Change(importedDocument, Scans.Revision, true); return StudioApi.Text(ScanState()); }
            // The output must be a new CSV, XLSX or HTML path that is not one of the imported
            // originals. A production licence is required before writing.
            case "studio_scans_export":
                { var path = ApiPath(args, "", true); var ext = Path.GetExtension(path).ToLowerInvariant(); if (ext is not ".csv" and not ".xlsx" and not ".html") throw new ArgumentException("Choose CSV, XLSX or HTML."); if (File.Exists(path) || Directory.Exists(path) || Scans.Document.ImportedSources.Contains(path, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Choose a new output filename; imported originals are protected."); await LicensingClient.RequireProduction(); Dispatcher.Invoke(PersistDetachedApiState); var document = Scans.Document; var report = args.GetProperty("report").GetBoolean(); await Task.Run(() => ScanReviewData.Export(path, document, report, ct: token), token); return StudioApi.Text(new { path, revision = Scans.Revision }); }
            // Any other name is rejected as an unknown tool.
            default: throw new ArgumentException("Unknown scanner tool.");
        }
    }

    /// <summary>
    /// Created lazily and shared by the scanner window and the automation tools, so both see the
    /// same history and revision.
    /// </summary>
    ScanReviewStore Scans => scanStore ??= new ScanReviewStore(Path.Combine(Persistence.Root, "ScanReview", "active.scanreview"));
    /// <summary>
    /// Saves the scanner window's unapplied review-note draft before an automation call changes
    /// the history under it, so the user's typing is kept on disk.
    /// </summary>
    void PersistDetachedApiState() => scanWindow?.SaveDraft();
    /// <summary>
    /// Reads a whole automation file of at most max bytes. Links, empty files where they are not
    /// allowed, and text that is not strict UTF-8 are refused.
    /// </summary>
    static byte[] ApiReadLimitedFile(string path, long max, bool text = false, bool allowEmpty = true)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new ArgumentException("Choose an existing file inside the automation folder.");
        // Only the file's own reparse flag is checked.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Linked files are not accepted.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked on the opened stream. For example, with a max of 1,000, a file of
        // 1,001 bytes is refused.
        if (stream.Length > max) throw new ArgumentException($"The file exceeds {max:N0} bytes.");
        if (stream.Length == 0 && !allowEmpty) throw new ArgumentException("The file is empty.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // The strict decoder throws on invalid UTF-8. The decoded string is discarded; only the
        // check matters.
        if (text) _ = new System.Text.UTF8Encoding(false, true).GetString(bytes);
        return bytes;
    }
    /// <summary>
    /// Adds the scanner menu item. The main window's close is cancelled when the scanner window's
    /// PrepareOwnerClose returns false.
    /// </summary>
    void InitializeScanReview(Menu menu)
    {
        menu.Items.Add(Item("Barcode / QR safety scanner", ShowScanReview, true));
        Closing += (_, e) => { if (scanWindow is not null && !scanWindow.PrepareOwnerClose()) e.Cancel = true; };
    }
    void ShowScanReview()
    {
        // Only one scanner window exists at a time; asking again brings the open one forward.
        if (scanWindow is not null) { scanWindow.Activate(); return; }
        scanWindow = new ScanReviewWindow(this, Scans, SettingsDialog, Path.Combine(Persistence.Root, "ScanReview"), false);
        scanWindow.ApplyLayout(scanLayout);
        scanWindow.LayoutChanged += PreferencesChanged;
        // On close, the window's layout is captured into scanLayout and the field is cleared, so
        // the next open builds a new window with the saved layout.
        scanWindow.Closed += (_, _) => { scanLayout = scanWindow.CaptureLayout(); scanWindow = null; PreferencesChanged(); }; scanWindow.Show();
    }

}
