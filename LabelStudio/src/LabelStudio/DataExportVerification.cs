/*
 * Self-test of the data export. It builds two sample records, captures them, and for both CSV and
 * XLSX writes the table, reimports it through DataImport.Read and compares columns and values. It
 * then checks that a write over a listed original, or with a cancelled token, leaves the file's
 * bytes unchanged, and that formula-like text comes back literally. Each passing check yields a
 * PASS line; the first failure throws.
 */
using System.IO;
using System.Security.Cryptography;

namespace LabelStudio;

public static class DataExportVerification
{
    public static IEnumerable<string> Run(string folder)
    {
        var checks=new List<string>();
        // Unselected/zero print metadata must not affect the full original-data export.
        var records=new[]{new DataRecord{Selected=false,Quantity=7,Fields=new(StringComparer.OrdinalIgnoreCase){["Asset"]="00007",["Name"]="José 雪",["Notes"]="one, two\n\"three\""}},new DataRecord{Selected=true,Quantity=1,Fields=new(StringComparer.OrdinalIgnoreCase){["Asset"]="00008",["Name"]="Example",["Notes"]="Last row"}}};
        var table=DataExport.Capture(records);
        Ok(table.Rows.Count==2,"full data export includes unselected records without multiplying copy quantities",checks);
        foreach(var extension in new[]{"csv","xlsx"})
        {
            var output=Path.Combine(folder,"user-data."+extension);
            DataExport.Write(output,table,[]);
            var imported=DataImport.Read(output,"Data");
            Ok(imported.Records.Count==2&&imported.Columns.SequenceEqual(table.Headers),extension+" reimports every original data column",checks);
            Ok(imported.Records[0].Fields["Asset"]=="00007"&&imported.Records[0].Fields["Name"]=="José 雪"&&imported.Records[0].Fields["Notes"]=="one, two\n\"three\"",extension+" roundtrip preserves text identifiers, Unicode, commas, quotes and line breaks",checks);
            // A SHA-256 of the file taken before the refused and cancelled writes lets both checks
            // prove the bytes were left exactly as they were.
            var before=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output)));
            var overwrote=false;
            try{DataExport.Write(output,table,[output]);}catch(IOException){overwrote=true;}
            Ok(overwrote&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output)))==before,extension+" refuses to overwrite an imported original",checks);
            var cancelled=false;
            // new(true) builds an already-cancelled token; the check expects
            // OperationCanceledException and the earlier bytes.
            try{DataExport.Write(output,table,[],new(true));}catch(OperationCanceledException){cancelled=true;}
            Ok(cancelled&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output)))==before,extension+" cancelled save preserves previous output",checks);
        }
        records[0].Fields["Notes"]="=SUM(A1:A2)";
        table=DataExport.Capture(records);
        var formula=Path.Combine(folder,"literal-data.xlsx");
        DataExport.Write(formula,table,[]);
        Ok(DataImport.Read(formula,"Data").Records[0].Fields["Notes"]=="=SUM(A1:A2)","Excel formula-like data remains a literal string",checks);
        Ok(!table.Headers.Any(h=>h is "Print" or "Quantity"),"print metadata is not silently mixed into original user schema",checks);
        return checks;
    }
    /// <summary>
    /// Throws with the label on failure, so Run stops at the first failing check.
    /// </summary>
    static void Ok(bool ok,string label,List<string> checks){if(!ok)throw new Exception(label);checks.Add("PASS "+label);}
}
