using DesktopInterchange;

namespace LabelStudio;

public static class ScanReviewData
{
    public const long MaximumImportBytes = 8 * 1024 * 1024, MaximumHistoryBytes = 64 * 1024 * 1024;
    public static readonly string[] ExampleNames = [];
    public static ScanReviewDocument Empty() => throw new NotImplementedException();
    public static ScanReviewDocument Example(int index) => throw new NotImplementedException();
    public static ScanReviewDocument Add(ScanReviewDocument document, IEnumerable<ScanReviewDecoded> decoded) => throw new NotImplementedException();
    public static ScanReviewDocument Upsert(ScanReviewDocument document, ScanReviewRecord record) => throw new NotImplementedException();
    public static ScanReviewDocument Delete(ScanReviewDocument document, string id) => throw new NotImplementedException();
    public static ScanReviewAnalysis Analyse(string value) => throw new NotImplementedException();
    public static string Escape(string value) => throw new NotImplementedException();
    public static string Report(ScanReviewRecord record) => throw new NotImplementedException();
    public static ScanReviewRecord Record(ScanReviewDecoded decoded) => throw new NotImplementedException();
    public static string Fingerprint(ScanReviewDocument document) => throw new NotImplementedException();
    public static ScanReviewDocument Read(string path) => throw new NotImplementedException();
    public static void Write(string path, ScanReviewDocument document, CancellationToken cancellation) => throw new NotImplementedException();
    public static Table Table(ScanReviewDocument document, bool report = false) => throw new NotImplementedException();
    public static ScanReviewDocument Import(Table table) => throw new NotImplementedException();
    public static ScanReviewDocument ImportInput(string path) => throw new NotImplementedException();
    public static string Html(ScanReviewDocument document) => throw new NotImplementedException();
    public static void WriteInputsCsv(string path, ScanReviewDocument document, CancellationToken cancellation) => throw new NotImplementedException();
    public static void Export(string path, ScanReviewDocument document, bool report, CancellationToken ct = default) => throw new NotImplementedException();
}
