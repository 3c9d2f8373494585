namespace LabelStudio;

public sealed class ScanReviewStore
{
    public ScanReviewStore(string recoveryPath) => throw new NotImplementedException();
    public ScanReviewDocument Document { get; private set; } = null!;
    public string Revision => throw new NotImplementedException();
    public string RecoveryPath { get; } = "";
    public event Action? Changed;
    public void Change(ScanReviewDocument value, string expectedRevision, bool record = true) => throw new NotImplementedException();
    public void Undo(bool redo) => throw new NotImplementedException();
    public void Export(string path, ScanReviewDocument document, string revision) => throw new NotImplementedException();
}
