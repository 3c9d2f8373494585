/*
 * Tests the data import path. CSV parsing keeps text exactly and reports the row at fault. XLSX
 * reading applies a cell's zero-padding number format and refuses formulas, and record fields stay
 * case-insensitive after cloning. The Workbook helper builds its file by writing a normal workbook
 * through Tabular and then replacing the sheet and styles inside the zip.
 */
using System.IO.Compression;
using DesktopInterchange;
using Xunit;

namespace LabelStudio.Tests;

public class DataImportTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("import-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void CsvKeepsTextAndNamesTheFaultyRow()
    {
        var t = DataImport.Csv("Asset,Name\r\n0007,\"A, B\"\r\n0008,\"Line 1\nLine 2\"\r\n0009,=1+1\r\n");
        Assert.Equal(new[] { "Asset", "Name" }, t.Columns);
        // Field lookup ignores case, so the header Asset is found as asset.
        Assert.Equal(new[] { "0007", "0008", "0009" }, t.Records.Select(r => r.Fields["asset"]));
        Assert.Equal("A, B", t.Records[0].Fields["Name"]);
        Assert.Equal("Line 1\nLine 2", t.Records[1].Fields["Name"]);
        Assert.Equal("=1+1", t.Records[2].Fields["Name"]);
        // Source rows count the header as row 1, so the three data rows are 2, 3 and 4.
        Assert.Equal(new[] { 2, 3, 4 }, t.Records.Select(r => r.SourceRow));
        // Row 3 holds one quoted field against two headers, and the message names that row.
        Assert.Contains("Row 3", Assert.Throws<InvalidDataException>(() => DataImport.Csv("A,B\n1,2\n\"x,y\"\n")).Message);
        Assert.Contains("unique", Assert.Throws<InvalidDataException>(() => DataImport.Csv("A,A\n1,2")).Message);
        Assert.Contains("unclosed", Assert.Throws<InvalidDataException>(() => DataImport.Csv("A\n\"bad")).Message);
    }

    [Fact]
    public void ReadAppliesZeroPaddingFormatAndRefusesFormulasByRow()
    {
        var path = Path.Combine(folder, "data.xlsx");
        Workbook(path, "<v>42</v>");
        // The cell stores 42 with style index 1, which points at the 00000 format, so reading
        // yields 00042.
        var t = DataImport.Read(path, null);
        Assert.Equal("00042", t.Records[0].Fields["Asset"]);
        Assert.Equal("Literal", t.Records[0].Fields["Name"]);
        Workbook(path, "<f>40+2</f><v>42</v>");
        // Adding a formula to the same cell makes the whole read fail, and the message names
        // spreadsheet row 2.
        Assert.Contains("Row 2", Assert.Throws<InvalidDataException>(() => DataImport.Xlsx(path)).Message);
        File.WriteAllText(Path.Combine(folder, "data.csv"), "Id\n000001\n");
        // The CSV value is kept as text, so the six-digit id keeps its leading zeros.
        Assert.Equal("000001", DataImport.Read(Path.Combine(folder, "data.csv"), null).Records[0].Fields["Id"]);
    }

    [Fact]
    public void FieldsIgnoreCaseAfterCloneAndCaptureKeepsBothSpellings()
    {
        var job = new LabelJob { Records = [new DataRecord { Fields = { ["Name"] = "A" } }, new DataRecord { Fields = { ["name"] = "b" } }] };
        var copy = Persistence.Clone(job);
        // The clone still looks fields up without regard to case.
        Assert.Equal("A", copy.Records[0].Fields["NAME"]);
        var table = DataExport.Capture(copy.Records);
        // Name and name land in the same first column, one row each, so neither value is lost.
        Assert.Equal(new[] { "A", "b" }, table.Rows.Select(r => r[0]));
    }

    /// <summary>A one-sheet workbook whose cell A2 uses the custom number format "00000".</summary>
    static void Workbook(string path, string a2)
    {
        // Writing through Tabular first supplies the other workbook parts, so only the sheet and
        // styles need replacing.
        Tabular.WriteXlsx(path, new Table(["Asset", "Name"], [["0", "Literal"]]));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        // CreateEntry does not replace an existing entry, so the old sheet is deleted first to
        // avoid two entries with one name.
        zip.GetEntry("xl/worksheets/sheet1.xml")!.Delete();
        using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
            w.Write("<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData><row r='1'><c r='A1' t='inlineStr'><is><t>Asset</t></is></c><c r='B1' t='inlineStr'><is><t>Name</t></is></c></row><row r='2'><c r='A2' s='1'>" + a2 + "</c><c r='B2' t='inlineStr'><is><t>Literal</t></is></c></row></sheetData></worksheet>");
        // The second cellXfs entry, index 1, refers to numFmtId 164 defined as 00000, and cell A2
        // selects it through s='1'.
        using (var w = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open()))
            w.Write("<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><numFmts count='1'><numFmt numFmtId='164' formatCode='00000'/></numFmts><cellXfs count='2'><xf numFmtId='0'/><xf numFmtId='164'/></cellXfs></styleSheet>");
    }
}
