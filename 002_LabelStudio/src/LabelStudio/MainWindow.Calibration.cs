using System.Windows;

namespace LabelStudio;

public sealed partial class MainWindow
{
    UIElement CalibrationTab() => throw new NotImplementedException();
    void RefreshCalibration() => throw new NotImplementedException();
    void SelectCalibration() => throw new NotImplementedException();
    void ShowCalibrationWizard(Calibration identity) => throw new NotImplementedException();
    internal void VerifyMeasuredWizard(string path, List<string> checks) => throw new NotImplementedException();
    void ImprintDialog() => throw new NotImplementedException();
}
