/*
 * Keeps a scan review history as a ScanReviewDocument that is never changed in place: Add, Upsert,
 * Delete, Import and Read each build a new document with `with` and pass it through Checked.
 * Checked enforces the version, size, unique ids and field limits, and seals the record list as
 * read-only. Analyse classifies a value from its text alone. Escape, Report, Table and Html all
 * present that analysis without resolving or opening anything. Every write goes through Protect
 * first, so an output path can never match a source listed in ImportedSources.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using DesktopInterchange;

namespace LabelStudio;

/// <summary>
/// The scan review history: records, examples, local heuristics, the .scanreview file, tables
/// through DesktopInterchange.Tabular and the offline HTML report. Nothing here opens a value.
/// </summary>
public static class ScanReviewData
{
    /// <summary>
    /// 8 * 1024 * 1024 is 8,388,608 bytes; MaximumHistoryBytes, 67,108,864 bytes, is the limit Read
    /// applies before opening a file.
    /// </summary>
    public const long MaximumImportBytes = 8 * 1024 * 1024, MaximumHistoryBytes = 64 * 1024 * 1024;
    public static readonly string[] ExampleNames = ["Workshop duplicates", "Web URL review", "Mixed QR payloads"];
    /// <summary>
    /// Table writes the cells in this order and Import requires exactly this set of headers, so a
    /// change here must be matched in both.
    /// </summary>
    static readonly string[] InputColumns = ["Id", "Value", "Symbology", "SourceKind", "SourceReference", "SourceSha256", "CapturedUtc", "Title", "Notes", "Reviewed"];
    /// <summary>
    /// In a report table these follow the input columns, in the same order Table appends the
    /// analysis fields.
    /// </summary>
    static readonly string[] ReportColumns = ["ContentType", "Scheme", "HostAscii", "HostUnicode", "EscapedPreview", "Flags", "Summary"];
    /// <summary>
    /// Hosts are compared whole and case-insensitively against the ASCII host, so a subdomain of a
    /// listed name does not match.
    /// </summary>
    static readonly string[] Shorteners = ["bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "is.gd", "buff.ly", "rebrand.ly", "cutt.ly", "shorturl.at", "tiny.cc"];
    /// <summary>
    /// Matched against the lowercased scheme; the first four get the script or file message in
    /// Analyse.
    /// </summary>
    static readonly string[] ActionSchemes = ["javascript", "data", "vbscript", "file", "intent", "sms", "smsto", "tel", "mailto", "wifi", "geo", "market"];

    /// <summary>
    /// Version 1 is the only version Checked accepts; the new document has no records and no
    /// imported sources.
    /// </summary>
    public static ScanReviewDocument Empty() => new(1, Brand.Product, "scan-review", "Scan review history", new List<ScanReviewRecord>().AsReadOnly(), []);

    /// <summary>Each example holds 24 synthetic events with fixed ids and times.</summary>
    public static ScanReviewDocument Example(int index)
    {
        // An index outside 0–2 throws before any record is built.
        string[] values = index switch
        {
            0 => ["TOOL-0001", "TOOL-0001", "TOOL-0002", "TOOL-0003", "TOOL-0003", "TOOL-0004"],
            1 => ["https://example.com/docs", "http://example.com/login", "https://example.com@review.example.net/check", "https://xn--bcher-kva.example/", "https://bit.ly/example", "www.example.com"],
            2 => ["WIFI:T:WPA;S:Workshop;P:example;;", "mailto:desk@example.com", "tel:+441234567890", "https://example.com:8443/?next=x", "javascript:alert(1)", "Plain text note"],
            _ => throw new ArgumentException("Choose example 0, 1 or 2."),
        };
        var start = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
        // Record n takes values[n % 6], so each of the six values appears four times; even n are
        // QR and odd n Code128. Ids run example0-01 to example0-24 for index 0, and times step 7
        // minutes, so the last event is 161 minutes after the first.
        var records = Enumerable.Range(0, 24).Select(n => new ScanReviewRecord($"example{index}-{n + 1:00}", values[n % values.Length], n % 2 == 0 ? "QR" : "Code128", "Example", ExampleNames[index], "",
            start.AddMinutes(7 * n).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), "", "", false)).ToList();
        return Empty() with { Title = ExampleNames[index], Records = records.AsReadOnly() };
    }

    /// <summary>Each decoded value becomes a new event with its own id and capture time.</summary>
    public static ScanReviewDocument Add(ScanReviewDocument document, IEnumerable<ScanReviewDecoded> decoded) => Checked(document with { Records = document.Records.Concat(decoded.Select(Record)).ToList() });

    /// <summary>
    /// The id is a GUID in "N" form, 32 hex digits without hyphens. The time is UTC with
    /// milliseconds, unlike the whole-second example times. Title and Notes start empty and
    /// Reviewed false.
    /// </summary>
    public static ScanReviewRecord Record(ScanReviewDecoded decoded) => new(Guid.NewGuid().ToString("N"), decoded.Value, decoded.Symbology, decoded.SourceKind, decoded.SourceReference, decoded.SourceSha256,
        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), "", "", false);

    /// <summary>
    /// Replaces the record with the same id, or adds a new one. Only Title, Notes and Reviewed of a
    /// saved event may change; what was captured stays exactly as it was.
    /// </summary>
    public static ScanReviewDocument Upsert(ScanReviewDocument document, ScanReviewRecord record)
    {
        // A copy is needed because Checked leaves Records read-only.
        var records = document.Records.ToList();
        // Checked keeps ids unique, so at most one record can match.
        int i = records.FindIndex(r => r.Id == record.Id);
        // For an existing id, the old record with the three editable fields copied in must equal
        // the incoming record by record value equality; a different Value, source or time makes
        // them unequal and throws.
        if (i < 0) records.Add(record);
        else if (records[i] with { Title = record.Title, Notes = record.Notes, Reviewed = record.Reviewed } != record) throw new ArgumentException("The captured value, source and time of a scan event cannot be changed.");
        else records[i] = record;
        // Re-checking applies the length and null limits to a newly added record.
        return Checked(document with { Records = records });
    }

    public static ScanReviewDocument Delete(ScanReviewDocument document, string id)
    {
        var records = document.Records.ToList();
        // An id that matches nothing throws instead of returning the document unchanged.
        if (records.RemoveAll(r => r.Id == id) == 0) throw new ArgumentException("Choose an existing review event.");
        return Checked(document with { Records = records });
    }

    /// <summary>
    /// Local heuristics only. The summary always says that no flags does NOT mean safe.
    /// </summary>
    public static ScanReviewAnalysis Analyse(string value)
    {
        var flags = new List<string>();
        string scheme = "", ascii = "", unicode = "", type = "Text";
        if (value.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t') || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format))
            flags.Add("Invisible or direction-changing characters are present; read the escaped preview.");
        int colon = value.IndexOf(':');
        if (colon > 0 && value[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.')) scheme = value[..colon].ToLowerInvariant();
        // An http or https value that fails to parse as an absolute URI skips this branch; since
        // neither scheme is in ActionSchemes, it ends up typed as Text.
        if (scheme is "http" or "https" && Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            type = "Web address";
            // IdnHost is the ASCII (punycode) form of the host.
            ascii = uri.IdnHost;
            // GetUnicode throws ArgumentException on a label it cannot map; the host as Uri
            // reports it is then used.
            try { unicode = new IdnMapping().GetUnicode(ascii); } catch (ArgumentException) { unicode = uri.Host; }
            if (scheme == "http") flags.Add("Plain HTTP: the connection would not be encrypted.");
            if (uri.UserInfo.Length > 0) flags.Add("Text before @ is user information; the real host is the part after it.");
            if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) flags.Add("Numeric host address instead of a name.");
            if (ascii.Equals("localhost", StringComparison.OrdinalIgnoreCase) || ascii.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || uri.IsLoopback) flags.Add("Local host: points at this computer or network.");
            // Flagged when any dot-separated label starts with xn-- or when the Unicode form
            // differs from the ASCII form.
            if (ascii.Split('.').Any(label => label.StartsWith("xn--", StringComparison.OrdinalIgnoreCase)) || unicode != ascii) flags.Add("Internationalised (IDN/punycode) host; compare the ASCII and Unicode forms.");
            // An https address with :8443 is not on its default port and gives "Non-default port
            // 8443."
            if (!uri.IsDefaultPort) flags.Add("Non-default port " + uri.Port + ".");
            if (uri.Query.Length > 0 || uri.Fragment.Length > 0) flags.Add("Query or fragment content is carried along.");
            if (Shorteners.Any(s => ascii.Equals(s, StringComparison.OrdinalIgnoreCase))) flags.Add("Link shortener: the destination is hidden.");
        }
        else if (scheme.Length > 0 && ActionSchemes.Contains(scheme))
        {
            // Reached only by values not handled as a parsed web address; "WIFI:T:…" is lowercased
            // to "wifi" and becomes "Action (wifi)".
            type = "Action (" + scheme + ")";
            // tel, mailto, wifi, geo and the other non-script schemes get the app-action message.
            flags.Add(scheme is "javascript" or "data" or "vbscript" or "file" ? "Script or file scheme: could run code or open local content." : "Action scheme: a phone or app could act on it.");
        }
        else if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            type = "Web address without scheme";
            flags.Add("www. without a scheme: an app may guess http or https.");
        }
        string summary = (flags.Count == 0 ? "No local flags." : flags.Count + " local flag(s).") + " Absence of flags does NOT mean safe; nothing was opened or checked online.";
        return new ScanReviewAnalysis(type, scheme, ascii, unicode, Escape(value), flags.ToArray(), summary);
    }

    /// <summary>Controls, format characters (bidi, zero-width) and line separators become \uXXXX.</summary>
    public static string Escape(string value)
    {
        // The starting capacity is the input length; every escaped character grows the output by
        // five characters.
        var b = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (char.IsControl(c) || category is UnicodeCategory.Format or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator) b.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else b.Append(c);
        }
        return b.ToString();
    }

    public static string Report(ScanReviewRecord record)
    {
        // Analyse is run again for each report; no result is cached on the record.
        var a = Analyse(record.Value);
        return string.Join("\n",
            "Exact value (escaped): " + a.EscapedPreview,
            "Content type: " + a.ContentType + (a.Scheme.Length > 0 ? " · scheme " + a.Scheme : ""),
            "Host (ASCII): " + a.HostAscii, "Host (Unicode): " + a.HostUnicode,
            "Flags:" + (a.Flags.Length == 0 ? " none" : "\n- " + string.Join("\n- ", a.Flags)),
            a.Summary,
            "Symbology: " + record.Symbology, "Source: " + record.SourceKind + " · " + record.SourceReference,
            "Image SHA-256: " + (record.SourceSha256.Length > 0 ? record.SourceSha256 : "none"), "Captured UTC: " + record.CapturedUtc,
            "Reviewed: " + (record.Reviewed ? "yes (a workflow state, not a safety approval)" : "no"));
    }

    /// <summary>
    /// SHA-256 of the JSON serialisation as 64 uppercase hex characters; any field change,
    /// including record order, gives a different fingerprint.
    /// </summary>
    public static string Fingerprint(ScanReviewDocument document) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, Persistence.Options)));

    public static ScanReviewDocument Read(string path)
    {
        // The size is checked before the file is opened, so an oversized history is never read.
        if (new FileInfo(path).Length > MaximumHistoryBytes) throw new ArgumentException("The scan history file is too large.");
        using var stream = File.OpenRead(path);
        // A file holding the JSON literal null deserialises to null and is reported as empty;
        // anything else still has to pass Checked.
        return Checked(JsonSerializer.Deserialize<ScanReviewDocument>(stream, Persistence.Options) ?? throw new ArgumentException("The scan history file is empty."));
    }

    /// <summary>Refuses to write over an imported source; a cancelled write leaves no file.</summary>
    public static void Write(string path, ScanReviewDocument document, CancellationToken cancellation)
    {
        // Protect and Checked both run before AtomicWrite, so a protected path or an invalid
        // document throws without touching any file.
        Protect(path, document);
        Checked(document);
        Tabular.AtomicWrite(path, s => JsonSerializer.Serialize(s, document, Persistence.Options), cancellation);
    }

    /// <summary>The input columns, and with report the local analysis of each value after them.</summary>
    public static Table Table(ScanReviewDocument document, bool report = false) => new(report ? [.. InputColumns, .. ReportColumns] : InputColumns,
        document.Records.Select(r =>
        {
            // Reviewed is written as "True" or "False", which bool.TryParse in Import reads back.
            string[] input = [r.Id, r.Value, r.Symbology, r.SourceKind, r.SourceReference, r.SourceSha256, r.CapturedUtc, r.Title, r.Notes, r.Reviewed ? "True" : "False"];
            if (!report) return input;
            var a = Analyse(r.Value);
            // Flags are joined with " | " into a single cell.
            return [.. input, a.ContentType, a.Scheme, a.HostAscii, a.HostUnicode, a.EscapedPreview, string.Join(" | ", a.Flags), a.Summary];
        }).ToList());

    /// <summary>Only an inputs table is accepted: reports are output, not input.</summary>
    public static ScanReviewDocument Import(Table table)
    {
        Tabular.Validate(table);
        // The headers must be exactly these ten names, in any order; the count check also rejects
        // report columns, and a repeated name leaves one missing.
        if (table.Headers.Length != InputColumns.Length || InputColumns.Any(c => !table.Headers.Contains(c, StringComparer.Ordinal))) throw new ArgumentException("Use an inputs table with the columns " + string.Join(", ", InputColumns) + ".");
        // Cells are found by header name, so the column order in the file does not matter.
        int Col(string name) => Array.IndexOf(table.Headers, name);
        // Row numbers in errors count the header as row 1, so the first data row is row 2.
        // bool.TryParse ignores case, so "true" is also accepted.
        var records = table.Rows.Select((row, i) => new ScanReviewRecord(row[Col("Id")], row[Col("Value")], row[Col("Symbology")], row[Col("SourceKind")], row[Col("SourceReference")], row[Col("SourceSha256")], row[Col("CapturedUtc")], row[Col("Title")], row[Col("Notes")],
            bool.TryParse(row[Col("Reviewed")], out bool reviewed) ? reviewed : throw new ArgumentException($"Row {i + 2}: Reviewed must be True or False."))).ToList();
        // Ids keep whatever the table holds, and Checked rejects duplicates or empty ones;
        // ImportedSources stays empty here.
        return Checked(Empty() with { Records = records });
    }

    public static ScanReviewDocument ImportInput(string path)
    {
        // Only a .csv extension, in any case, is read as CSV; anything else is read as XLSX and
        // must contain exactly one sheet, or Single throws.
        var table = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? Tabular.ReadCsv(path) : Tabular.ReadXlsx(path, Tabular.ListSheets(path).Single().Name);
        // The full path is recorded so Protect can compare resolved paths later.
        return Import(table) with { ImportedSources = [Path.GetFullPath(path)] };
    }

    /// <summary>An offline report: every value is encoded text, with no links and no scripts.</summary>
    public static string Html(ScanReviewDocument document)
    {
        // Every text from the document, the title included, goes through HTML encoding; only the
        // Yes/No literals are written raw.
        static string E(string s) => WebUtility.HtmlEncode(s);
        var b = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + E(document.Title) + "</title></head><body><h1>" + E(document.Title) + "</h1><p>Local heuristics only. Absence of flags does NOT mean safe. Nothing was opened.</p><table border=\"1\"><tr><th>Captured UTC</th><th>Escaped value</th><th>Host (ASCII)</th><th>Host (Unicode)</th><th>Flags</th><th>Title</th><th>Notes</th><th>Reviewed</th></tr>");
        foreach (var r in document.Records)
        {
            var a = Analyse(r.Value);
            // The table shows the escaped preview rather than the raw value, so hidden characters
            // are visible.
            b.Append("<tr><td>").Append(E(r.CapturedUtc)).Append("</td><td>").Append(E(a.EscapedPreview)).Append("</td><td>").Append(E(a.HostAscii)).Append("</td><td>").Append(E(a.HostUnicode))
             .Append("</td><td>").Append(E(string.Join("; ", a.Flags))).Append("</td><td>").Append(E(r.Title)).Append("</td><td>").Append(E(r.Notes)).Append("</td><td>").Append(r.Reviewed ? "Yes" : "No").Append("</td></tr>");
        }
        return b.Append("</table></body></html>").ToString();
    }

    /// <summary>Exact input text: no spreadsheet formula guard, so values read back unchanged.</summary>
    public static void WriteInputsCsv(string path, ScanReviewDocument document, CancellationToken cancellation)
    {
        Protect(path, document);
        Tabular.WriteCsv(path, Table(document), false, cancellation);
    }

    /// <summary>.csv writes the inputs, .xlsx the inputs or the report, .html the report.</summary>
    public static void Export(string path, ScanReviewDocument document, bool report, CancellationToken ct = default)
    {
        // The CSV case ignores report and always writes the inputs.
        Protect(path, document);
        // The extension is lowercased, so ".HTML" also selects the HTML case.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".csv": WriteInputsCsv(path, document, ct); break;
            case ".xlsx": Tabular.WriteXlsx(path, Table(document, report), ct); break;
            // UTF-8 is written without a byte-order mark; leaveOpen keeps the stream open for
            // AtomicWrite after the writer is disposed.
            case ".html": Tabular.AtomicWrite(path, s => { using var w = new StreamWriter(s, new UTF8Encoding(false), leaveOpen: true); w.Write(Html(document)); }, ct); break;
            default: throw new ArgumentException("Choose CSV, XLSX or HTML.");
        }
    }

    static void Protect(string path, ScanReviewDocument document)
    {
        // Both paths are resolved to full paths (relative ones against the current directory) and
        // compared case-insensitively.
        if (document.ImportedSources.Contains(Path.GetFullPath(path), StringComparer.OrdinalIgnoreCase)) throw new IOException("Choose a new output filename; imported originals are protected.");
    }

    /// <summary>Checks every record and returns the document with a read-only record list.</summary>
    internal static ScanReviewDocument Checked(ScanReviewDocument document)
    {
        if (document.Version != 1) throw new ArgumentException("This scan history format is not supported.");
        // Null lists, such as arrays missing from the JSON, are rejected here, and the record
        // count is capped at Tabular.MaxRows.
        if (document.Records is null || document.ImportedSources is null || document.Records.Count > Tabular.MaxRows) throw new ArgumentException("The scan history is incomplete or too large.");
        // Distinct compares ids by ordinal equality, so "A" and "a" count as different ids.
        if (document.Records.Select(r => r.Id).Distinct().Count() != document.Records.Count) throw new ArgumentException("Scan event ids must be unique.");
        // Id and Value must be non-empty, Value at most 8192 characters, Title at most 500 and
        // Notes at most 20000; the other strings may be empty but not null.
        foreach (var r in document.Records)
            if (string.IsNullOrEmpty(r.Id) || string.IsNullOrEmpty(r.Value) || r.Value.Length > 8192 || (r.Title?.Length ?? 0) > 500 || (r.Notes?.Length ?? 0) > 20000 || r.Symbology is null || r.SourceKind is null || r.SourceReference is null || r.SourceSha256 is null || r.CapturedUtc is null || r.Title is null || r.Notes is null)
                throw new ArgumentException("A scan event is empty, incomplete or too long.");
        // ToList copies the records, so later changes to the caller's list cannot reach the
        // returned document.
        return document with { Records = document.Records.ToList().AsReadOnly() };
    }
}
