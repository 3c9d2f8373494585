namespace LabelStudio;

public static class DataImport
{
    public static ImportedTable Read(string path, string? sheet) => throw new NotImplementedException();
    public static List<string> SheetNames(string path) => throw new NotImplementedException();
    public static ImportedTable Csv(string text) => throw new NotImplementedException();
    public static ImportedTable Xlsx(string path) => throw new NotImplementedException();
}
