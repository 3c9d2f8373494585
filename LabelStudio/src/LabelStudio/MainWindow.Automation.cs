/*
 * Self-checks for the scan review feature, plus the local named-pipe automation (MCP) server and
 * its settings dialog. VerifyScans runs checks in order: decoding and its failures, URL analysis,
 * file and table round trips, workspace and history behaviour, the native scan window, and finally
 * VerifyScanMcp. VerifyScanMcp drives the scan tools over JSON-RPC through a child copy of this
 * executable. It then inspects this window's Scans store, so tool calls must reach this instance
 * through the pipe that StartApi opens. StartApi and StopApi share apiStop, apiPipe and apiGate.
 * ApiPath confines every tool path argument to apiFolder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Printing;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LabelStudio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads fixtures from path/fixtures and writes outputs to path/files. The first failed check
    /// throws, so results.json exists only when every check, including those of the native window
    /// and MCP passes, succeeded.
    /// </summary>
    internal async Task VerifyScans(string path)
    {
        // Each passing check name is appended here, and the same list is handed to the native
        // window and MCP verifications.
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Verification failed: " + name);
            checks.Add(name);
        }
        // Passes when the action throws any exception at all. If the action returns normally,
        // Check(false) throws the verification failure.
        void ExpectFailure(Action action, string name)
        {
            try { action(); }
            catch (Exception) { Check(true, name); return; }
            Check(false, name);
        }
        var files = Path.Combine(path, "files"); Directory.CreateDirectory(files);
        var fixtures = Path.Combine(path, "fixtures");
        // Maps each fixture file name to a value that must appear among that image's decoded
        // results.
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(fixtures, "expected.json")))!;
        foreach (var pair in expected)
        {
            var bytes = ScanReviewCapture.ReadImage(Path.Combine(fixtures, pair.Key), CancellationToken.None);
            var decoded = ScanReviewCapture.Decode(bytes, "Image", pair.Key, CancellationToken.None);
            Check(decoded.Any(x => x.Value == pair.Value), "independent ReportLab fixture " + pair.Key);
            // Every decoded entry, not just one of them, must carry the uppercase hex SHA-256 of
            // the exact bytes that were read.
            Check(decoded.All(x=>x.SourceSha256==Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))), "exact image SHA " + pair.Key);
        }
        // The token is cancelled before Decode is called, so the decoder must observe cancellation
        // rather than finish.
        ExpectFailure(() => { using var c = new CancellationTokenSource(); c.Cancel(); ScanReviewCapture.Decode(File.ReadAllBytes(Path.Combine(fixtures, "qr0.png")), "cancel", "qr0.png", c.Token); }, "cancelled decoder");
        ExpectFailure(() => CodeScan.Bytes(new byte[] { 1, 2, 3 }, CancellationToken.None), "invalid image");
        // The buffer is all zeros and one byte larger than 8 * 1024 * 1024, which is 8,388,609
        // bytes.
        ExpectFailure(() => CodeScan.Bytes(new byte[(8 * 1024 * 1024) + 1], CancellationToken.None), "oversize image");
        { using var bmp = new System.Drawing.Bitmap(48, 48); using var g = System.Drawing.Graphics.FromImage(bmp); g.Clear(System.Drawing.Color.White);
            // A blank 48x48 white PNG is built in memory so the no-code case needs no fixture
            // file.
            using var ms = new MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ExpectFailure(() => ScanReviewCapture.Decode(ms.ToArray(), "Image", "blank.png", CancellationToken.None), "no supported code"); }
        // In this URL the text before @ is user info, so the real host is the part after it, and a
        // flag mentioning "before @" must be raised.
        var attack = ScanReviewData.Analyse("https://example.com@review.example.net/check");
        Check(attack.HostAscii == "review.example.net" && attack.Flags.Any(x => x.Contains("before @")), "actual host distinct from user info");
        // The punycode label xn--bcher-kva must come back in Unicode form as bücher.
        Check(ScanReviewData.Analyse("https://xn--bcher-kva.example/").HostUnicode == "bücher.example", "IDN Unicode and ASCII");
        // Each of these inputs must raise at least one flag. The check name is escaped so control
        // characters such as U+202E are not written raw into the evidence.
        foreach (var value in new[] { "http://example.com", "https://127.0.0.1", "https://localhost", "https://example.com:8443", "https://example.com/?next=x", "https://bit.ly/example", "javascript:alert(1)", "https://example.com/\u202Etxt", "www.example.com" })
            Check(ScanReviewData.Analyse(value).Flags.Length > 0, "bounded warning " + ScanReviewData.Escape(value));
        // A URL with no flags must still produce a summary containing "NOT", so the absence of
        // warnings is never reported as a clean result.
        Check(ScanReviewData.Analyse("https://example.com/docs").Summary.Contains("NOT"), "absence of flags never safe");
        // A newline and U+202E become backslash-u escapes with four uppercase hex digits.
        Check(ScanReviewData.Escape("a\n\u202Eb") == "a\\u000A\\u202Eb", "invisible controls exposed");
        // Each of the three example documents has 24 records and is round-tripped through the
        // native format, CSV and XLSX. VerifyScanMcp later copies example2.csv and example2.xlsx
        // from here.
        for (var example = 0; example < 3; example++)
        {
            var document = ScanReviewData.Example(example);
            Check(document.Records.Count == 24, "substantial example " + example);
            ScanReviewData.Write(Path.Combine(files, $"example{example}.scanreview"), document, CancellationToken.None);
            // The reopened document is compared by fingerprint, not by object identity.
            Check(ScanReviewData.Fingerprint(ScanReviewData.Read(Path.Combine(files, $"example{example}.scanreview"))) == ScanReviewData.Fingerprint(document), "complete editable reopen " + example);
            var table = ScanReviewData.Table(document);
            DesktopInterchange.Tabular.WriteCsv(Path.Combine(files, $"example{example}.csv"), table, false, CancellationToken.None);
            DesktopInterchange.Tabular.WriteXlsx(Path.Combine(files, $"example{example}.xlsx"), table, CancellationToken.None);
            // Single() also asserts that the written workbook has exactly one sheet.
            foreach (var imported in new[] { DesktopInterchange.Tabular.ReadCsv(Path.Combine(files, $"example{example}.csv"), null, ',', CancellationToken.None), DesktopInterchange.Tabular.ReadXlsx(Path.Combine(files, $"example{example}.xlsx"), DesktopInterchange.Tabular.ListSheets(Path.Combine(files, $"example{example}.xlsx")).Single().Name, CancellationToken.None) })
                Check(ScanReviewData.Import(imported).Records.SequenceEqual(document.Records), "literal table roundtrip " + example);
            // The report variant of the table is only written here and is never re-imported.
            DesktopInterchange.Tabular.WriteXlsx(Path.Combine(files, $"report{example}.xlsx"), ScanReviewData.Table(document, true), CancellationToken.None);
            File.WriteAllText(Path.Combine(files, $"report{example}.html"), ScanReviewData.Html(document));
            // The HTML report must contain no anchor or script tags for any example.
            Check(!ScanReviewData.Html(document).Contains("<a ") && !ScanReviewData.Html(document).Contains("<script"), "report contains no active payload links " + example);
        }
        // The six values start with characters that spreadsheets treat as formula or quote
        // prefixes, and one also holds a newline and non-ASCII text. The count of six is checked
        // again after the preference reset.
        var literal = ScanReviewData.Add(ScanReviewData.Empty(), new[] { "=literal café 雪\nsecond line", "+literal", "-literal", "@literal", "\tliteral", "'literal" }.Select(x => new ScanReviewDecoded(x, "Manual", "Manual", "synthetic", "")));
        // This uses the dedicated inputs CSV writer rather than Tabular.WriteCsv, and its output
        // is then read back through Tabular.ReadCsv.
        ScanReviewData.WriteInputsCsv(Path.Combine(files, "literal.csv"), literal, CancellationToken.None);
        {
            var literalTable = ScanReviewData.Table(literal);
            DesktopInterchange.Tabular.WriteXlsx(Path.Combine(files, "literal.xlsx"), literalTable, CancellationToken.None);
        }
        ScanReviewData.Write(Path.Combine(files, "literal.scanreview"), literal, CancellationToken.None);
        Check(ScanReviewData.Import(DesktopInterchange.Tabular.ReadCsv(Path.Combine(files, "literal.csv"), null, ',', CancellationToken.None)).Records.SequenceEqual(literal.Records), "actual input CSV writer preserves formula-looking exact text");
        Check(ScanReviewData.Import(DesktopInterchange.Tabular.ReadXlsx(Path.Combine(files, "literal.xlsx"), DesktopInterchange.Tabular.ListSheets(Path.Combine(files, "literal.xlsx")).Single().Name, CancellationToken.None)).Records.SequenceEqual(literal.Records), "Excel literal formula-looking payload roundtrip");
        var scannerWorkspace = CaptureWorkspace();
        // The non-default column widths and order make it detectable whether ApplyWorkspace
        // restored the layout from disk.
        scannerWorkspace.Scanner.Columns = [177, 233, 166, 111];
        scannerWorkspace.Scanner.Order = [1, 0, 3, 2];
        Persistence.Save(Path.Combine(files, "scanner.labelworkspace"), scannerWorkspace);
        ApplyWorkspace(Persistence.Read<DesktopWorkspace>(Path.Combine(files, "scanner.labelworkspace")));
        Check(scanLayout.Columns[0] == 177 && scanLayout.Order[0] == 1, "named workspace retains scanner layout");
        // This replaces the live store's document, using the current revision as the expected one,
        // and records the revision that results.
        Scans.Change(literal, Scans.Revision, true); var literalRevision = Scans.Revision;
        ResetPreferences();
        // Resetting preferences must leave both the live revision and the six-record recovery file
        // untouched.
        Check(Scans.Revision == literalRevision && ScanReviewData.Read(Scans.RecoveryPath).Records.Count == 6, "factory preference reset preserves scanner history");
        // The live store is emptied here because VerifyScanMcp expects zero records before its
        // decode check.
        Scans.Change(ScanReviewData.Empty(), Scans.Revision, true);
        var doc = ScanReviewData.Example(0);
        // Example 0 starts with two records that share a value but have distinct Ids.
        Check(doc.Records[0].Value == doc.Records[1].Value && doc.Records[0].Id != doc.Records[1].Id, "duplicate scan events preserved");
        // Replacing an element of Records directly must throw. Edits go through
        // ScanReviewData.Upsert and the store instead.
        ExpectFailure(() => doc.Records[0] = doc.Records[0] with { Value = "changed" }, "captured value immutable");
        ExpectFailure(() => doc.Records[0] = doc.Records[0] with { SourceReference = "changed" }, "source immutable");
        ExpectFailure(() => doc.Records[0] = doc.Records[0] with { CapturedUtc = DateTimeOffset.UnixEpoch.ToString("O") }, "capture time immutable");
        // A separate store with its own recovery file, so that the undo checks do not touch the
        // live Scans store.
        var store = new ScanReviewStore(Path.Combine(files, "recovery.scanreview")); store.Change(doc, store.Revision, true); var revision = store.Revision;
        store.Change(ScanReviewData.Upsert(doc, doc.Records[0] with { Title = "reviewed café", Reviewed = true }), revision, true);
        // Undo(false) must return to the saved revision exactly. Undo(true) redoes the reviewed
        // edit.
        store.Undo(false); Check(store.Revision == revision, "Undo exact history"); store.Undo(true); Check(store.Document.Records[0].Reviewed, "Redo notes");
        // A revision string that does not match the store's current revision must be rejected.
        ExpectFailure(() => store.Change(ScanReviewData.Empty(), "stale"), "stale history revision");
        // A new store opened on the same recovery file must report the same revision.
        Check(new ScanReviewStore(store.RecoveryPath).Revision == store.Revision, "recovery reopen");
        // Appending one space changes the recovery file behind the store's back, and the next
        // Change must refuse it.
        File.AppendAllText(store.RecoveryPath, " ");
        ExpectFailure(() => store.Change(ScanReviewData.Empty(), store.Revision, true), "external recovery change");
        // The token is created already cancelled. The write must throw and must leave no file at
        // the target path.
        var cancelled = Path.Combine(files, "cancelled.scanreview"); ExpectFailure(() => ScanReviewData.Write(cancelled, doc, new CancellationToken(true)), "cancelled write"); Check(!File.Exists(cancelled), "cancel produces no target");
        // A document may not be written over a file listed in its own ImportedSources.
        var protectedDoc = doc with { ImportedSources = [Path.Combine(files, "example0.scanreview")] }; ExpectFailure(() => ScanReviewData.Write(protectedDoc.ImportedSources[0], protectedDoc, CancellationToken.None), "original protection");
        var window = new ScanReviewWindow(this, new ScanReviewStore(Path.Combine(files, "ui.scanreview")), () => { }, Path.Combine(files, "ui"), true);
        window.Show();
        // The native window appends its own check names to the shared list.
        await window.VerifyNativeScans(path, checks);
        window.Close();
        await VerifyScanMcp(path, checks);
        // Written only after every check passed. It records the number of checks and their names.
        File.WriteAllText(Path.Combine(path, "results.json"), JsonSerializer.Serialize(new { ok = true, checks = checks.Count, evidence = checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Sets apiFolder to path/mcp-workspace and starts the pipe server. It then launches this
    /// executable with --mcp and exchanges one JSON line per request over stdin and stdout.
    /// File.Copy without overwrite below means the workspace must not already contain scan.png or
    /// the input files, and the CSV and XLSX examples must already exist from VerifyScans.
    /// </summary>
    internal async Task VerifyScanMcp(string path, List<string> checks)
    {
        apiFolder = Path.Combine(path, "mcp-workspace");
        Directory.CreateDirectory(apiFolder);
        StartApi();
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--mcp") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
        // Each request gets the next id, and exactly one response line is read back. A response
        // carrying "error" throws with its message, and a closed stdout throws.
        int id = 0; async Task<JsonElement> Rpc(string method, object p) { await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++id, method, @params = p })); var line = await process.StandardOutput.ReadLineAsync() ?? throw new InvalidOperationException("MCP closed."); var result = JsonDocument.Parse(line).RootElement; if (result.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetProperty("message").GetString()); return result.GetProperty("result"); }
        // Tool results carry their payload as JSON text in the first content item, and that text
        // is parsed here.
        JsonElement Structured(JsonElement result) => JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;
        // Checks that isError matches the expectation, using the tool name as the check name. It
        // returns the parsed payload even for expected errors.
        async Task<JsonElement> Tool(string name, object args, bool expectError = false) { var raw = await Rpc("tools/call", new { name, arguments = args }); Check(raw.GetProperty("isError").GetBoolean() == expectError, name); return Structured(raw); }
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Verification failed: " + name);
            checks.Add(name);
        }
        try
        {
        await Rpc("initialize", new { protocolVersion = "2024-11-05", capabilities = new { }, clientInfo = new { name = "scanner verification", version = "1" } });
        // A notification gets no reply, so it is written directly instead of through Rpc, which
        // would wait for a response line.
        await process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
        var tools = await Rpc("tools/list", new { });
        Check(tools.GetProperty("tools").GetArrayLength() == 38, "all38 label catalogue scanner tools");
        // The label job fingerprint is taken before any scan tool runs and is compared at the end.
        var legacyFingerprint = Persistence.Fingerprint(Job);
        var state = await Tool("studio_scans_state", new { });
        // Every mutating tool takes the latest revision and returns a new one, which must be
        // threaded into the next call.
        var rev = state.GetProperty("revision").GetString()!;
        var original = rev;
        File.Copy(Path.Combine(path, "fixtures", "qr0.png"), Path.Combine(apiFolder, "scan.png"));
        var decode = await Tool("studio_scans_decode", new { path = "scan.png" });
        var hash = decode.GetProperty("decoded")[0].GetProperty("SourceSha256").GetString()!;
        // Decoding alone must leave the live store at its starting revision with no records.
        Check(Scans.Revision == original && Scans.Document.Records.Count == 0, "decode does not save or act");
        // A hash that does not match the image must make add_decoded fail.
        await Tool("studio_scans_add_decoded", new { path = "scan.png", index = 0, sourceSha256 = "wrong", revision = rev }, true);
        state = await Tool("studio_scans_add_decoded", new { path = "scan.png", index = 0, sourceSha256 = hash, revision = rev });
        rev = state.GetProperty("revision").GetString()!;
        // scan.png is overwritten with a different image while the earlier hash is kept. Adding
        // must then fail, leaving one record.
        File.Copy(Path.Combine(path, "fixtures", "qr1.png"), Path.Combine(apiFolder, "scan.png"), true);
        await Tool("studio_scans_add_decoded", new { path = "scan.png", index = 0, sourceSha256 = hash, revision = rev }, true);
        Check(Scans.Document.Records.Count == 1, "changed approved image held");
        // A stale revision is rejected before any duplicate is added.
        await Tool("studio_scans_add_manual", new { value = "duplicate", revision = "stale" }, true);
        // Two identical manual values are both appended, as records 1 and 2, giving three records
        // in total.
        for (int i = 0; i < 2; i++) { state = await Tool("studio_scans_add_manual", new { value = "duplicate", revision = rev }); rev = state.GetProperty("revision").GetString()!; }
        Check(Scans.Document.Records.Count == 3 && Scans.Document.Records[1].Value == Scans.Document.Records[2].Value, "manual duplicate events preserved");
        var record = Scans.Document.Records[0];
        // Changing the captured Value through review must fail, while Title and Reviewed may
        // change.
        await Tool("studio_scans_review", new { record = record with { Value = "changed" }, revision = rev }, true);
        state = await Tool("studio_scans_review", new { record = record with { Title = "MCP café", Reviewed = true }, revision = rev });
        rev = state.GetProperty("revision").GetString()!;
        await Tool("studio_scans_save", new { path = "saved.scanreview", revision = rev });
        // The second save to the same path fails because ApiPath refuses existing files unless
        // overwrite is true.
        await Tool("studio_scans_save", new { path = "saved.scanreview", revision = rev }, true);
        // ".." resolves outside apiFolder and must be refused.
        await Tool("studio_scans_save", new { path = "../outside.scanreview", revision = rev }, true);
        await Tool("studio_scans_export", new { path = "blocked.xlsx", report = true, revision = rev }, true);
        // The export must fail without creating a file, and the offline licensing bypass must be
        // unavailable.
        Check(!File.Exists(Path.Combine(apiFolder, "blocked.xlsx")) && !LicensingClient.OfflineBypassAvailable, "real export entitlement gate");
        state = await Tool("studio_scans_delete", new { id = record.Id, revision = rev });
        rev = state.GetProperty("revision").GetString()!;
        state = await Tool("studio_scans_undo", new { redo = false, revision = rev });
        rev = state.GetProperty("revision").GetString()!;
        // Delete followed by undo must restore all three records.
        Check(Scans.Document.Records.Count == 3, "actual delete undo");
        // Each example replaces the document with its 24 records.
        for (int example = 0; example < 3; example++) { state = await Tool("studio_scans_example", new { example, revision = rev }); rev = state.GetProperty("revision").GetString()!; Check(Scans.Document.Records.Count == 24, "actual example " + example); }
        foreach (var ext in new[] { "csv", "xlsx" })
        {
            File.Copy(Path.Combine(path, "files", "example2." + ext), Path.Combine(apiFolder, "input." + ext));
            state = await Tool("studio_scans_import", new { path = "input." + ext, revision = rev }); rev = state.GetProperty("revision").GetString()!;
            Check(Scans.Document.Records.Count == 24, "actual literal import " + ext);
        }
        // Reopens the file saved earlier, which held three records with the first one reviewed.
        state = await Tool("studio_scans_open", new { path = "saved.scanreview", revision = rev });
        Check(Scans.Document.Records.Count == 3 && Scans.Document.Records[0].Reviewed, "actual editable reopen");
        var analysis = await Tool("studio_scans_analyse", new { value = "https://example.com@review.example.net" });
        Check(analysis.GetProperty("HostAscii").GetString() == "review.example.net", "actual MCP independent host analysis");
        // None of the scan tools may change the label job.
        Check(Persistence.Fingerprint(Job) == legacyFingerprint, "scanner does not mutate label job");
        }
        finally { StopApi(); process.StandardInput.Close(); if (!process.WaitForExit(1500)) process.Kill(); }
    }

    /// <summary>
    /// Does nothing if already running. Under apiGate it creates the folder, a new token source and
    /// the first pipe. A background loop then serves one request per connection: it reads one line,
    /// writes one line, disposes the pipe and creates the next one. It touches status and the menu,
    /// so it must run on the UI thread.
    /// </summary>
    private void StartApi()
    {
        NamedPipeServerStream initial;
        CancellationTokenSource owner;
        lock (apiGate)
        {
            if (apiStop != null) return;
            Directory.CreateDirectory(apiFolder);
            apiStop = new CancellationTokenSource();
            // The token source is captured so the loop can later tell whether it still belongs to
            // the current start.
            owner = apiStop;
            // If creating the pipe fails, the token source is cleared so a later StartApi can try
            // again.
            try { apiPipe = CreateApiPipe(); }
            catch { apiStop.Dispose(); apiStop = null; throw; }
            initial = apiPipe;
        }
        var cancellation = owner.Token;
        _ = Task.Run(async () =>
        {
            var pipe = initial;
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // Each pipe instance is disposed after a single connection, because the server
                    // allows only one instance at a time.
                    using (pipe)
                    {
                        try
                        {
                            await pipe.WaitForConnectionAsync(cancellation);
                            // Both the reader and writer leave the pipe open, because the
                            // enclosing using owns the pipe.
                            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                            // A closed stream yields null, which becomes an empty string and then
                            // fails JSON parsing, producing an error response.
                            var line = await reader.ReadLineAsync(cancellation) ?? "";
                            object response;
                            try
                            {
                                // The limit is 64,000,000 bytes of UTF-8, measured in decimal
                                // units.
                                if (Encoding.UTF8.GetByteCount(line) > 64000000) throw new ArgumentException("Request exceeds 64 MB.");
                                var request = JsonSerializer.Deserialize<JsonElement>(line);
                                // ApiCall runs on the UI dispatcher and returns a Task, so Unwrap
                                // awaits the inner call rather than just the dispatch.
                                response = await Dispatcher.InvokeAsync(() => ApiCall(request.GetProperty("name").GetString(), request.GetProperty("arguments"), cancellation)).Task.Unwrap();
                            }
                            catch (Exception error) { response = StudioApi.Error(error.Message); }
                            var responseText = StudioApi.Serialize(response);
                            // An oversized response is replaced by a small error, so the client
                            // still receives one line.
                            if (Encoding.UTF8.GetByteCount(responseText) > 64000000) responseText = StudioApi.Serialize(StudioApi.Error("Response exceeds 64 MB. Reduce embedded image sizes."));
                            await writer.WriteLineAsync(responseText);
                        }
                        catch (Exception) when (cancellation.IsCancellationRequested) { break; }
                        catch (Exception error) { await Dispatcher.InvokeAsync(() => status.Text = "MCP connection: " + error.Message); }
                    }
                    // Cancellation is checked under the lock before a new pipe is made. apiPipe is
                    // updated so StopApi disposes the pipe that is current at that moment, which
                    // ends a pending WaitForConnectionAsync.
                    lock (apiGate) { if (cancellation.IsCancellationRequested) break; pipe = CreateApiPipe(); apiPipe = pipe; }
                }
            }
            catch (Exception error)
            {
                // This is reached on failures outside a single connection, such as creating the
                // next pipe. It stops the API only if no newer start has replaced this owner.
                if (!cancellation.IsCancellationRequested)
                    await Dispatcher.InvokeAsync(() => { if (ReferenceEquals(apiStop, owner)) { status.Text = "MCP stopped: " + error.Message; StopApi(); } });
            }
            finally { pipe.Dispose(); }
        });
        if (automationMenu != null) automationMenu.Header = "Automation / MCP (enabled)";
        status.Text = "Automation / MCP enabled for this Windows user. Folder: " + apiFolder;
    }
    /// <summary>
    /// The pipe allows a single server instance, accepts only the current Windows user, and
    /// supports asynchronous I/O.
    /// </summary>
    private static NamedPipeServerStream CreateApiPipe()
        => new(StudioApi.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    /// <summary>
    /// Cancel first so the loop treats the exception from the disposed pipe as a stop. Both fields
    /// are nulled so StartApi can run again.
    /// </summary>
    private void StopApi()
    {
        lock (apiGate)
        {
            apiStop?.Cancel();
            apiPipe?.Dispose();
            apiStop?.Dispose(); apiStop = null; apiPipe = null;
            if (automationMenu != null) automationMenu.Header = "Automation / MCP";
        }
    }
    /// <summary>
    /// Enabling is refused while the API runs, so the folder can change only when access is
    /// disabled. The typed folder is made absolute before StartApi.
    /// </summary>
    private void AutomationDialog()
    {
        var dialog = new Window { Owner = this, Title = "Automation / MCP", Width = 680, Height = 500, Background = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = UI.Scroll(panel);
        panel.Children.Add(UI.Text("AI access to the open job", 24, true));
        panel.Children.Add(UI.Text("Enable a local connection for MCP clients running as your Windows user. They can read and edit this job and read/write label files and images in the folder below. No network listener is opened. Changes appear here and can be undone. Start a single app instance.", 14, false));
        var folder = UI.Field(panel, "Allowed automation folder", apiFolder, false);
        var state = UI.Text(apiStop == null ? "Disabled" : "Enabled", 14, true);
        panel.Children.Add(state);
        panel.Children.Add(UI.Button("Enable MCP access", () =>
        {
            if (apiStop != null) throw new ArgumentException("Disable access before changing the folder.");
            apiFolder = Path.GetFullPath(folder.Text); StartApi(); state.Text = "Enabled";
        }));
        panel.Children.Add(UI.Button("Disable MCP access", () => { StopApi(); state.Text = "Disabled"; status.Text = "Automation / MCP disabled."; }));
        // The copied JSON launches this same executable with --mcp under the server name
        // print-label-studio.
        panel.Children.Add(UI.Button("Copy MCP client configuration", () => Clipboard.SetText(StudioApi.Serialize(new { mcpServers = new Dictionary<string, object> { ["print-label-studio"] = new { command = Environment.ProcessPath, args = new[] { "--mcp" } } } }))));
        panel.Children.Add(UI.Button("API programmer's guide", () => { dialog.Close(); ApiGuide(); }));
        dialog.ShowDialog();
    }
    /// <summary>
    /// The path argument is resolved relative to apiFolder and must lie strictly inside it. The
    /// separator is appended before the prefix test so that a sibling such as C:\work2 does not
    /// pass for root C:\work. The root itself never passes.
    /// </summary>
    private string ApiPath(JsonElement args, string extension, bool write = false)
    {
        var root = Path.GetFullPath(apiFolder);
        var path = Path.GetFullPath(args.GetProperty("path").GetString()!, root);
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Path must be inside the enabled automation folder.");
        // Walks from the parent folder up to the root, rejecting any existing link or junction.
        // Folders above the root are not examined.
        for (var current = Path.GetDirectoryName(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Automation paths cannot traverse links or junctions.");
            if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
        }
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Linked files are not accepted.");
        if (extension.Length > 0 && !Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use a " + extension + " file.");
        // Existing files are kept unless overwrite is given as a JSON boolean true. A non-boolean
        // overwrite makes GetBoolean throw.
        if (write && File.Exists(path) && !(args.TryGetProperty("overwrite", out var token) && token.GetBoolean())) throw new ArgumentException("The file exists. Supply overwrite=true to replace it.");
        return path;
    }

    /// <summary>
    /// The revision reported here is the label job's fingerprint, taken from the same
    /// Persistence.Fingerprint that VerifyScanMcp uses to detect job changes.
    /// </summary>
    private object ApiState() => new { version = Brand.Version, revision = Persistence.Fingerprint(Job), job = Job, folder = apiFolder };
}
