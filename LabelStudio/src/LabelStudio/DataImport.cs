using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using DesktopInterchange;

namespace LabelStudio;

/// <summary>
/// Reads CSV and XLSX data into records through DesktopInterchange.Tabular. Every value stays text,
/// so identifiers keep their leading zeros, and errors name the source row (the header is row 1).
/// </summary>
public static class DataImport
{
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>A .xlsx file reads the named sheet, or its first sheet when none is named; anything else is CSV.</summary>
    public static ImportedTable Read(string path, string? sheet)
    {
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            if (new FileInfo(path).Length > 128L * 1024 * 1024) throw new InvalidDataException("CSV exceeds the 128 MiB interchange limit. Split the source before importing.");
            return Csv(File.ReadAllText(path, new UTF8Encoding(false, true)));
        }
        return sheet is null ? Xlsx(path) : Xlsx(path, sheet);
    }

    public static List<string> SheetNames(string path) => Tabular.ListSheets(path).Select(s => s.Name).ToList();

    public static ImportedTable Csv(string text)
    {
        Table table;
        try { table = Tabular.ParseCsv(new StringReader(text)); }
        catch (InvalidDataException e) when (e.Message.StartsWith("Rows have inconsistent"))
        { throw new InvalidDataException($"Row {RaggedRow(text)}: the row has a different number of columns from the header. " + e.Message, e); }
        catch (InvalidDataException e) when (e.Message.StartsWith("Unfinished quoted"))
        { throw new InvalidDataException("A quoted CSV cell is unclosed. Close the quote and import again.", e); }
        return Records(table);
    }

    /// <summary>Reads the workbook's first sheet.</summary>
    public static ImportedTable Xlsx(string path) => Xlsx(path, SheetNames(path).FirstOrDefault() ?? throw new InvalidDataException("The workbook has no worksheet."));

    /// <summary>
    /// Formulas are refused with their row before Tabular reads the sheet. A number whose cell
    /// format is a zero-padding code such as "00000" is shown as formatted, so 42 reads "00042".
    /// </summary>
    static ImportedTable Xlsx(string path, string sheetName)
    {
        var sheet = Tabular.ListSheets(path).SingleOrDefault(s => s.Name == sheetName) ?? throw new InvalidDataException("Choose an existing worksheet.");
        var padded = new Dictionary<(int Row, int Column), string>();
        using (var zip = ZipFile.OpenRead(path))
        {
            var formats = new List<string?>();
            if (zip.GetEntry("xl/styles.xml") is { } styles)
            {
                var doc = Load(styles);
                var codes = doc.Descendants(S + "numFmt").ToDictionary(f => (string?)f.Attribute("numFmtId") ?? "", f => (string?)f.Attribute("formatCode") ?? "");
                var xfs = doc.Descendants(S + "cellXfs").Elements(S + "xf");
                formats = xfs.Select(x => codes.GetValueOrDefault((string?)x.Attribute("numFmtId") ?? "")).ToList();
            }
            var sheetXml = Load(zip.GetEntry(sheet.Part) ?? throw new InvalidDataException("Missing worksheet part."));
            int index = 0;
            foreach (var row in sheetXml.Descendants(S + "sheetData").Elements(S + "row"))
            {
                var cells = row.Elements(S + "c").ToList();
                if (cells.Count == 0) continue;
                string number = (string?)row.Attribute("r") ?? "?";
                if (cells.Any(c => c.Element(S + "f") != null)) throw new InvalidDataException($"Row {number}: worksheet contains a formula. In Excel, copy and Paste Values into a separate worksheet before importing.");
                foreach (var c in cells)
                {
                    string type = (string?)c.Attribute("t") ?? "n", value = c.Element(S + "v")?.Value ?? "";
                    if (type != "n" || !int.TryParse((string?)c.Attribute("s"), out int style) || style >= formats.Count) continue;
                    if (formats[style] is { Length: > 0 } code && code.All(ch => ch == '0') && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n))
                        padded[(index, Column((string?)c.Attribute("r") ?? ""))] = n.ToString(code, CultureInfo.InvariantCulture);
                }
                index++;
            }
        }
        var table = Tabular.ReadXlsx(path, sheetName);
        foreach (var ((row, column), text) in padded)
        {
            if (column >= table.Headers.Length) continue;
            if (row == 0) table.Headers[column] = text; else table.Rows[row - 1][column] = text;
        }
        return Records(table);
    }

    static XDocument Load(ZipArchiveEntry entry) { using var s = entry.Open(); using var xml = System.Xml.XmlReader.Create(s, new() { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }); return XDocument.Load(xml); }

    static int Column(string address) { int col = 0; foreach (char ch in address.TakeWhile(char.IsAsciiLetterUpper)) col = col * 26 + ch - 'A' + 1; return col - 1; }

    /// <summary>Source rows count the header as row 1, so the first record is row 2.</summary>
    static ImportedTable Records(Table table)
    {
        var records = table.Rows.Select((row, i) =>
        {
            var record = new DataRecord { SourceRow = i + 2 };
            for (int c = 0; c < table.Headers.Length; c++) record.Fields[table.Headers[c]] = row[c];
            return record;
        }).ToList();
        return new ImportedTable(table.Headers.ToList(), records, []);
    }

    /// <summary>
    /// The first non-blank record whose comma count differs from the header's, counting commas
    /// outside quotes; records are numbered as Tabular keeps them, blank lines left out.
    /// </summary>
    static int RaggedRow(string text)
    {
        var counts = new List<int>(); int fields = 1; bool quoted = false, content = false;
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : '\n';
            if (quoted) { if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') i++; else quoted = false; } continue; }
            if (c == '"') { quoted = content = true; }
            else if (c == ',') { fields++; content = true; }
            else if (c is '\n' or '\r') { if (content) counts.Add(fields); fields = 1; content = false; }
            else if (!char.IsWhiteSpace(c)) content = true;
        }
        int bad = counts.FindIndex(n => n != counts[0]);
        return bad < 0 ? 2 : bad + 1;
    }
}
