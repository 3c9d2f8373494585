/*
 * Flattens data records into one table for export and writes it as CSV or XLSX, refusing to write
 * over any of the given source files.
 */
using System.IO;

namespace LabelStudio;

public static class DataExport
{
    public static DesktopInterchange.Table Capture(IEnumerable<DataRecord> records)
    {
        var rows=records.ToArray();
        // Columns are the union of every record's field names in first-seen order, merged
        // case-insensitively; a record lacking a column gets an empty string in that cell.
        var columns=rows.SelectMany(static r=>r.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(rows.Length is 0||columns.Length is 0)throw new InvalidDataException("There are no user data columns to export. Import data or add a column first.");
        // This is a complete original-data snapshot; print selection/quantity remain job metadata.
        var table=new DesktopInterchange.Table(columns,rows.Select(r=>columns.Select(c=>r.Fields.GetValueOrDefault(c,"")).ToArray()).ToList());
        DesktopInterchange.Tabular.Validate(table);
        return table;
    }
    public static void Write(string path,DesktopInterchange.Table table,IEnumerable<string> originals,CancellationToken token=default,IProgress<int>?progress=null)
    {
        var target=Path.GetFullPath(path);
        // Blank entries in originals are skipped; the rest are resolved to full paths before the
        // case-insensitive comparison with the target.
        if(originals.Any(p=>!string.IsNullOrWhiteSpace(p)&&Path.GetFullPath(p).Equals(target,StringComparison.OrdinalIgnoreCase)))throw new IOException("Choose a new output file to preserve the imported source and saved job.");
        switch(Path.GetExtension(target).ToLowerInvariant())
        {
            case ".csv":DesktopInterchange.Tabular.WriteCsv(target,table,true,token,progress);break;
            case ".xlsx":DesktopInterchange.Tabular.WriteXlsx(target,table,token,progress);break;
            default:throw new InvalidDataException("Choose a .csv or .xlsx output filename.");
        }
    }
}
