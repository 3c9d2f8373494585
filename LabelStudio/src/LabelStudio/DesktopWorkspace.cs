namespace LabelStudio;

/// <summary>
/// A named desktop layout (.labelworkspace). A new instance is the supplied default workspace.
/// </summary>
public sealed class DesktopWorkspace
{
    public double Width { get; set; } = 1460;
    public double Height { get; set; } = 940;
    public int Tab { get; set; }
    public double Zoom { get; set; } = 2;
    public bool Inches { get; set; }
    public bool Snap { get; set; } = true;
    public ScanReviewLayout Scanner { get; set; } = new();
    public ScanReviewLayout CodeCatalogue { get; set; } = new();

    /// <summary>Zoom follows the design view's slider range and Tab the five main tabs.</summary>
    public void Validate()
    {
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width < 200 || Height < 200 || Width > 20000 || Height > 20000)
            throw new ArgumentException("Workspace window size is out of range.");
        if (Tab is < 0 or > 4) throw new ArgumentException("Workspace tab is out of range.");
        if (!double.IsFinite(Zoom) || Zoom < MinimumZoom || Zoom > MaximumZoom) throw new ArgumentException("Workspace zoom is out of range.");
        (Scanner ?? throw new ArgumentException("Workspace scanner layout is missing.")).Validate();
        (CodeCatalogue ?? throw new ArgumentException("Workspace catalogue layout is missing.")).Validate();
    }

    public const double MinimumZoom = .25, MaximumZoom = 8;
}

/// <summary>
/// Preferences saved in desktop-settings.json and exported as .labelsettings. A new instance holds
/// the factory settings.
/// </summary>
public sealed class DesktopPreferences
{
    public string Language { get; set; } = "en";
    public bool Hover { get; set; } = true;
    public DesktopWorkspace Layout { get; set; } = new();
    public bool AutoSave { get; set; }
    public string StartupWorkspace { get; set; } = "";

    public void Validate()
    {
        if (!Localisation.Codes.Contains(Language)) throw new ArgumentException("Settings name an unknown language.");
        if (StartupWorkspace is null) throw new ArgumentException("Settings startup workspace is missing.");
        (Layout ?? throw new ArgumentException("Settings layout is missing.")).Validate();
    }
}

/// <summary>
/// A review window's size and its four list columns: widths, and display order as a permutation of
/// 0 to 3.
/// </summary>
public sealed class ScanReviewLayout
{
    public double Width { get; set; } = 1240;
    public double Height { get; set; } = 880;
    public double[] Columns { get; set; } = [150, 230, 150, 150];
    public int[] Order { get; set; } = [0, 1, 2, 3];

    public void Validate()
    {
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width < 200 || Height < 200 || Width > 20000 || Height > 20000)
            throw new ArgumentException("Window size is out of range.");
        if (Columns is not { Length: 4 } || Columns.Any(c => !double.IsFinite(c) || c < 20 || c > 4000))
            throw new ArgumentException("Column widths are out of range.");
        if (Order is not { Length: 4 } || Order.Order().SequenceEqual([0, 1, 2, 3]) == false)
            throw new ArgumentException("Column order is invalid.");
    }
}
