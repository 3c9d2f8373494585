using System.Windows;

namespace LabelStudio;

public sealed class CodeCatalogueWindow : Window
{
    public CodeCatalogueWindow(MainWindow owner, CodeCatalogueSession session, Action<string[], bool> handoff, Action settings, string folder, bool testing) => throw new NotImplementedException();
    public bool HasUnappliedWork => throw new NotImplementedException();
    public event Action? LayoutChanged;
    public bool PrepareOwnerClose() => throw new NotImplementedException();
    public void ApplyLayout(ScanReviewLayout layout) => throw new NotImplementedException();
    public ScanReviewLayout CaptureLayout() => throw new NotImplementedException();
    internal Task VerifyNative(string path, List<string> checks) => throw new NotImplementedException();
}
