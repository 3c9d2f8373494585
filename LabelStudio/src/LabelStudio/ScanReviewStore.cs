using System.Security.Cryptography;

namespace LabelStudio;

/// <summary>
/// The working scan history with bounded undo and redo, kept in a recovery file after every
/// change. Each change names the revision it was made from, so a stale edit is refused, and a
/// recovery file edited outside the program stops the next change. CodeCatalogueSession follows
/// the same pattern for the code catalogue.
/// </summary>
public sealed class ScanReviewStore
{
    readonly List<ScanReviewDocument> undo = [], redo = [];
    string? recoveryHash;

    public ScanReviewDocument Document { get; private set; }
    public string RecoveryPath { get; }
    public string Revision => ScanReviewData.Fingerprint(Document);
    public event Action? Changed;

    public ScanReviewStore(string recoveryPath)
    {
        RecoveryPath = Path.GetFullPath(recoveryPath);
        Document = File.Exists(RecoveryPath) ? ScanReviewData.Read(RecoveryPath) : ScanReviewData.Empty();
        recoveryHash = Hash();
    }

    /// <summary>With record false the change replaces the document without an undo step.</summary>
    public void Change(ScanReviewDocument value, string expectedRevision, bool record = true)
    {
        if (expectedRevision != Revision) throw new ArgumentException("The scan history changed. Review the current history before retrying.");
        CheckRecovery();
        var next = ScanReviewData.Checked(value);
        if (record) { undo.Add(Document); while (undo.Count > 20) undo.RemoveAt(0); redo.Clear(); }
        Persist(next);
    }

    /// <summary>With redo true this steps forward again; the current document moves to the opposite stack.</summary>
    public void Undo(bool redo)
    {
        var from = redo ? this.redo : undo; var to = redo ? undo : this.redo;
        if (from.Count == 0) return;
        CheckRecovery();
        var next = from[^1];
        Persist(next, () => { from.RemoveAt(from.Count - 1); to.Add(Document); });
    }

    /// <summary>Writes the document to a named file, provided the history is still at revision.</summary>
    public void Export(string path, ScanReviewDocument document, string revision)
    {
        if (revision != Revision) throw new ArgumentException("The scan history changed while saving. Review it and save again.");
        ScanReviewData.Write(path, document, CancellationToken.None);
    }

    /// <summary>The recovery file is written first, so a failed write leaves the store as it was.</summary>
    void Persist(ScanReviewDocument next, Action? moved = null)
    {
        ScanReviewData.Write(RecoveryPath, next, CancellationToken.None);
        moved?.Invoke();
        Document = next;
        recoveryHash = Hash();
        Changed?.Invoke();
    }

    void CheckRecovery()
    {
        if (Hash() != recoveryHash) throw new IOException("The recovery file was changed outside the program. Save your history to a new file and restart the scanner.");
    }

    string? Hash() => File.Exists(RecoveryPath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(RecoveryPath))) : null;
}
