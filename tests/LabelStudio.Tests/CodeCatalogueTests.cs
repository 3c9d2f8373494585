/*
 * Exercises the code catalogue session. Saving and reopening share a revision, and writes are
 * refused when the session did not open the file or the file has moved on since. A restored
 * session given a relative path still writes to its file. Undo and redo, search, and CSV and XLSX
 * exports that import back to the same records are covered too, along with the refusal of
 * duplicate codes.
 */
using DesktopInterchange;
using Xunit;

namespace LabelStudio.Tests;

public class CodeCatalogueTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, removed recursively in Dispose.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("codes-").FullName;
    public void Dispose() => Directory.Delete(folder, true);
    string File(string name) => Path.Combine(folder, name);

    [Fact]
    public void SessionSavesReopensAndRefusesStaleOrBlindWrites()
    {
        var session = new CodeCatalogueSession();
        session.New(CodeCatalogue.Example(0));
        session.Save(File("a.codesdb"));
        // The first save of a new document sets the saved revision to 1.
        Assert.Equal(1, session.SavedRevision);
        var reopened = new CodeCatalogueSession();
        reopened.Open(File("a.codesdb"));
        Assert.Equal(session.Revision, reopened.Revision);
        var fresh = new CodeCatalogueSession();
        fresh.New(CodeCatalogue.Example(1));
        // A session that never opened this file may not write over it.
        Assert.Throws<ArgumentException>(() => fresh.Save(File("a.codesdb")));
        reopened.Replace(CodeCatalogue.Upsert(reopened.Document, reopened.Document.Records[0] with { Title = "café" }));
        reopened.Save();
        // The static save claims the file is at revision 1, but the reopened session has saved
        // over it since, so the write is refused.
        Assert.Throws<ArgumentException>(() => CodeCatalogue.Save(File("a.codesdb"), session.Document, 1));
        Assert.Equal("café", CodeCatalogue.Open(File("a.codesdb")).Document.Records[0].Title);
        // Marking the session saved with a revision and tag the file does not hold is refused.
        Assert.Throws<ArgumentException>(() => session.Saved(File("a.codesdb"), 3, "stale"));
    }

    [Fact]
    public void RestoredSessionWithARelativePathSavesOverItsFile()
    {
        var session = new CodeCatalogueSession();
        session.New(CodeCatalogue.Example(2));
        session.Save(File("r.codesdb"));
        // The path is made relative to the working directory, so Restore has to resolve it to the
        // same file the earlier save wrote.
        var relative = Path.GetRelativePath(Environment.CurrentDirectory, File("r.codesdb"));
        var restored = new CodeCatalogueSession();
        restored.Restore(CodeCatalogue.Upsert(session.Document, session.Document.Records[0] with { Title = "restored" }), relative, session.SavedRevision);
        restored.Save();
        Assert.Equal("restored", CodeCatalogue.Open(File("r.codesdb")).Document.Records[0].Title);
    }

    /// <summary>
    /// Fields are sorted by key before joining, so two documents compare equal whatever their
    /// dictionary order.
    /// </summary>
    static string[] Flat(CodeCatalogueDocument d) => d.Records.Select(r => string.Join("|", new[] { r.Id, r.Code, r.Symbology, r.Title }.Concat(r.Fields.OrderBy(f => f.Key).Select(f => f.Key + "=" + f.Value)))).ToArray();

    [Fact]
    public void UndoRedoImportExportAndSearch()
    {
        var session = new CodeCatalogueSession();
        var doc = CodeCatalogue.Example(0);
        session.New(doc);
        var revision = session.Revision;
        session.Replace(CodeCatalogue.Upsert(doc, doc.Records[0] with { Title = "changed" }));
        // Undo() steps back to the revision before Replace, and Undo(true) then redoes the change.
        session.Undo();
        Assert.Equal(revision, session.Revision);
        session.Undo(true);
        Assert.Equal("changed", session.Document.Records[0].Title);
        Assert.Equal(6, CodeCatalogue.Search(doc, "Shelf 01").Count());
        // The formula guard is off, so the CSV holds the exact text and the import can match the
        // original.
        Tabular.WriteCsv(File("c.csv"), CodeCatalogue.Table(doc), false);
        Tabular.WriteXlsx(File("c.xlsx"), CodeCatalogue.Table(doc));
        foreach (var table in new[] { Tabular.ReadCsv(File("c.csv")), Tabular.ReadXlsx(File("c.xlsx"), "Data") })
            Assert.Equal(Flat(doc), Flat(CodeCatalogue.Import(table)));
        // Two rows share the code 0001 under different ids, which Import refuses.
        Assert.Throws<ArgumentException>(() => CodeCatalogue.Import(new Table(["Id", "Code", "Symbology", "Title"], [["a", "0001", "QR", "a"], ["b", "0001", "QR", "b"]])));
    }
}
