/*
 * Holds an imported table's column names, data records and notes.
 */
namespace LabelStudio;

public sealed record ImportedTable(List<string> Columns,List<DataRecord> Records,List<string> Notes);
