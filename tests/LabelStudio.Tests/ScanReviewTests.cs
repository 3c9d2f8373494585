/*
 * Covers the scan review data. Analyse flags risky traits of a scanned value, and even a value
 * with no flags gets a summary containing NOT. The store keeps an exact undo history guarded by
 * revisions and by a recovery file that each Change persists, which a second store reads back and
 * which is checked for outside edits. The file, CSV, XLSX and HTML paths keep text exactly without
 * letting markup through.
 */
using DesktopInterchange;
using Xunit;

namespace LabelStudio.Tests;

public class ScanReviewTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("scans-").FullName;
    public void Dispose() => Directory.Delete(folder, true);
    string File(string name) => Path.Combine(folder, name);

    [Fact]
    public void AnalyseFlagsUnsafeValuesAndNeverCallsAValueSafe()
    {
        var attack = ScanReviewData.Analyse("https://example.com@review.example.net/check");
        // Everything before @ is user information, so the host is the part after it, and a flag
        // notes the text before @.
        Assert.Equal("review.example.net", attack.HostAscii);
        Assert.Contains(attack.Flags, f => f.Contains("before @"));
        // A Punycode host is also given in its Unicode form.
        Assert.Equal("bücher.example", ScanReviewData.Analyse("https://xn--bcher-kva.example/").HostUnicode);
        // Every value in this list must raise at least one flag.
        foreach (var value in new[] { "http://example.com", "https://127.0.0.1", "https://localhost", "https://example.com:8443", "https://example.com/?next=x", "https://bit.ly/example", "javascript:alert(1)", "https://example.com/\u202Etxt", "www.example.com" })
            Assert.NotEmpty(ScanReviewData.Analyse(value).Flags);
        var plain = ScanReviewData.Analyse("https://example.com/docs");
        Assert.Empty(plain.Flags);
        // A value with no flags still gets a summary containing NOT.
        Assert.Contains("NOT", plain.Summary);
        Assert.Equal("a\\u000A\\u202Eb", ScanReviewData.Escape("a\n\u202Eb"));
    }

    [Fact]
    public void StoreUndoesExactlyAndRefusesStaleOrOutsideChanges()
    {
        var store = new ScanReviewStore(File("recovery.scanreview"));
        var doc = ScanReviewData.Example(0);
        store.Change(doc, store.Revision, true);
        var revision = store.Revision;
        store.Change(ScanReviewData.Upsert(store.Document, store.Document.Records[0] with { Title = "reviewed", Reviewed = true }), revision);
        // Upsert may change the review fields but refuses a new Value for an existing record.
        Assert.Throws<ArgumentException>(() => ScanReviewData.Upsert(store.Document, store.Document.Records[0] with { Value = "changed" }));
        // Records are exposed read-only, so editing in place throws.
        Assert.ThrowsAny<NotSupportedException>(() => store.Document.Records[0] = store.Document.Records[1]);
        // Undo(false) steps back to the earlier revision, and Undo(true) then redoes the review.
        store.Undo(false);
        Assert.Equal(revision, store.Revision);
        store.Undo(true);
        Assert.True(store.Document.Records[0].Reviewed);
        // A change must name the current revision, so a stale one is refused.
        Assert.Throws<ArgumentException>(() => store.Change(ScanReviewData.Empty(), "stale"));
        store.Change(ScanReviewData.Delete(store.Document, store.Document.Records[0].Id), store.Revision);
        Assert.Equal(23, store.Document.Records.Count);
        // A new store on the same recovery path reads back the latest revision, so each Change is
        // persisted.
        Assert.Equal(store.Revision, new ScanReviewStore(store.RecoveryPath).Revision);
        System.IO.File.AppendAllText(store.RecoveryPath, " ");
        // After the file is altered outside the store, the next Change is refused with IOException
        // instead of writing over it.
        Assert.Throws<IOException>(() => store.Change(ScanReviewData.Empty(), store.Revision));
    }

    [Fact]
    public void FilesAndTablesRoundTripExactText()
    {
        // The added values start with =, +, a tab and an apostrophe and hold non-ASCII text and a
        // newline, so any formula guard or trimming would show up in the comparisons below.
        var literal = ScanReviewData.Add(ScanReviewData.Example(2), new[] { "=literal café 雪\nsecond line", "+x", "\tliteral", "'quoted" }.Select(v => new ScanReviewDecoded(v, "Manual", "Manual", "test", "")));
        ScanReviewData.Write(File("h.scanreview"), literal, CancellationToken.None);
        Assert.Equal(ScanReviewData.Fingerprint(literal), ScanReviewData.Fingerprint(ScanReviewData.Read(File("h.scanreview"))));
        // A cancelled token must throw and leave no partial file behind.
        Assert.ThrowsAny<OperationCanceledException>(() => ScanReviewData.Write(File("cancelled.scanreview"), literal, new CancellationToken(true)));
        Assert.False(System.IO.File.Exists(File("cancelled.scanreview")));
        // A document that lists its own target as an imported source may not be written there.
        Assert.Throws<IOException>(() => ScanReviewData.Write(File("h.scanreview"), literal with { ImportedSources = [File("h.scanreview")] }, CancellationToken.None));
        ScanReviewData.WriteInputsCsv(File("in.csv"), literal, CancellationToken.None);
        Assert.Equal(literal.Records, ScanReviewData.Import(Tabular.ReadCsv(File("in.csv"))).Records);
        ScanReviewData.Export(File("in.xlsx"), literal, false);
        var imported = ScanReviewData.ImportInput(File("in.xlsx"));
        Assert.Equal(literal.Records, imported.Records);
        Assert.Equal([File("in.xlsx")], imported.ImportedSources);
        Assert.Throws<ArgumentException>(() => ScanReviewData.Import(ScanReviewData.Table(literal, true)));
        // A record whose title holds tags must come out escaped in the HTML.
        var html = ScanReviewData.Html(literal with { Records = [.. literal.Records, literal.Records[0] with { Id = "x", Title = "<a href='x'><script>" }] });
        Assert.DoesNotContain("<a ", html);
        Assert.DoesNotContain("<script", html);
    }
}
