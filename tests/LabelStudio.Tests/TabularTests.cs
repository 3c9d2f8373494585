/*
 * Tests the Tabular helpers for CSV and XLSX. CSV parsing takes a chosen separator and checks
 * headers, row width and quotes strictly, reading accepts only valid UTF-8, and writing has an
 * optional formula guard. XLSX round-trips through a single Data sheet and refuses formula cells.
 * AtomicWrite replaces a file only after a complete write and keeps the previous copy as .bak.
 */
using System.Text;
using DesktopInterchange;
using Xunit;

namespace LabelStudio.Tests;

public class TabularTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("tabular-").FullName;
    public void Dispose() => Directory.Delete(folder, true);
    string File(string name) => Path.Combine(folder, name);

    [Fact]
    public void ParseCsvHandlesQuotingSeparatorAndRefusesMistakes()
    {
        // Quoted fields keep the separator, a doubled quote becomes one, and a line break and
        // trailing space inside quotes stay.
        var t = Tabular.ParseCsv(new StringReader("Id;Note\n\"007\";\"a;b \"\"c\"\"\nline\"\n"), ';');
        Assert.Equal(new[] { "Id", "Note" }, t.Headers);
        Assert.Equal(new[] { "007", "a;b \"c\"\nline" }, Assert.Single(t.Rows));
        // Headers must be unique without regard to case and non-blank, and every row needs as many
        // fields as there are headers.
        Assert.Throws<InvalidDataException>(() => Tabular.ParseCsv(new StringReader("Id,id\n1,2\n")));
        Assert.Throws<InvalidDataException>(() => Tabular.ParseCsv(new StringReader("Id, \n1,2\n")));
        Assert.Throws<InvalidDataException>(() => Tabular.ParseCsv(new StringReader("Id,Name\n1\n")));
        // An opening quote with no close is refused, and the quote character cannot serve as the
        // separator.
        Assert.Throws<InvalidDataException>(() => Tabular.ParseCsv(new StringReader("Id\n\"open\n")));
        Assert.Throws<ArgumentException>(() => Tabular.ParseCsv(new StringReader("Id\n"), '"'));
    }

    [Fact]
    public void ReadCsvIsStrictUtf8()
    {
        System.IO.File.WriteAllBytes(File("ok.csv"), Encoding.UTF8.GetBytes("Name\nZoë\n"));
        Assert.Equal("Zoë", Tabular.ReadCsv(File("ok.csv")).Rows[0][0]);
        // These bytes are not valid UTF-8, so reading must throw instead of substituting
        // replacement characters.
        System.IO.File.WriteAllBytes(File("bad.csv"), new byte[] { (byte)'N', (byte)'\n', 0xFF, 0xFE, (byte)'x', (byte)'\n' });
        Assert.ThrowsAny<Exception>(() => Tabular.ReadCsv(File("bad.csv")));
    }

    [Fact]
    public void WriteCsvGuardsFormulasOnlyWhenSpreadsheetSafe()
    {
        var t = new Table(new[] { "A", "B" }, new() { new[] { "=SUM(A1)", "-12.5" } });
        Tabular.WriteCsv(File("safe.csv"), t);
        // By default a cell starting with = gets a leading apostrophe, while a negative number is
        // left as written.
        Assert.Equal(new[] { "'=SUM(A1)", "-12.5" }, Tabular.ReadCsv(File("safe.csv")).Rows[0]);
        Tabular.WriteCsv(File("raw.csv"), t, spreadsheetSafe: false);
        Assert.Equal(new[] { "=SUM(A1)", "-12.5" }, Tabular.ReadCsv(File("raw.csv")).Rows[0]);
        // A row shorter than the headers is refused on write, as it is on read.
        Assert.Throws<InvalidDataException>(() => Tabular.WriteCsv(File("ragged.csv"), new Table(new[] { "A", "B" }, new() { new[] { "1" } })));
    }

    [Fact]
    public void XlsxRoundTripKeepsTextAndListsSheet()
    {
        // Leading zeros, surrounding spaces and an embedded line break must all survive the round
        // trip.
        var t = new Table(new[] { "Id", "Note" }, new() { new[] { "00042", " two\nlines " } });
        Tabular.WriteXlsx(File("t.xlsx"), t);
        var sheet = Assert.Single(Tabular.ListSheets(File("t.xlsx")));
        Assert.Equal("Data", sheet.Name);
        var back = Tabular.ReadXlsx(File("t.xlsx"), sheet.Name);
        Assert.Equal(t.Headers, back.Headers);
        Assert.Equal(t.Rows[0], back.Rows[0]);
        // Asking for a sheet the workbook lacks is refused.
        Assert.Throws<InvalidDataException>(() => Tabular.ReadXlsx(File("t.xlsx"), "Other"));
    }

    [Fact]
    public void ReadXlsxRefusesFormulaCells()
    {
        Tabular.WriteXlsx(File("f.xlsx"), new Table(new[] { "A" }, new() { new[] { "1" } }));
        using (var zip = System.IO.Compression.ZipFile.Open(File("f.xlsx"), System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("xl/worksheets/sheet1.xml")!;
            string xml; using (var r = new StreamReader(entry.Open())) xml = r.ReadToEnd();
            entry.Delete();
            // The replacement puts a formula cell at A2 and moves the original inline string to
            // B2, so only the formula can make the read fail.
            xml = xml.Replace("<c r=\"A2\" t=\"inlineStr\">", "<c r=\"A2\"><f>1+1</f><v>2</v></c><c r=\"B2\" t=\"inlineStr\">");
            using var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            w.Write(xml);
        }
        Assert.Contains("formulas", Assert.Throws<InvalidDataException>(() => Tabular.ReadXlsx(File("f.xlsx"), "Data")).Message);
    }

    [Fact]
    public void AtomicWriteKeepsOldFileWhenWriteFails()
    {
        System.IO.File.WriteAllText(File("keep.txt"), "old");
        // The callback writes one byte and then fails, as a full disk would.
        Assert.Throws<IOException>(() => Tabular.AtomicWrite(File("keep.txt"), s => { s.WriteByte(1); throw new IOException("disk"); }));
        Assert.Equal("old", System.IO.File.ReadAllText(File("keep.txt")));
        // The old file is kept and no temporary file is left in the folder.
        Assert.Single(Directory.GetFiles(folder));
        Tabular.AtomicWrite(File("keep.txt"), s => s.Write("new"u8));
        Assert.Equal("new", System.IO.File.ReadAllText(File("keep.txt")));
        // A successful write keeps the previous content beside it as keep.txt.bak.
        Assert.Equal("old", System.IO.File.ReadAllText(File("keep.txt.bak")));
    }
}
