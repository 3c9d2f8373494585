/*
 * Holds the main window's controls and working state as fields, so every part of the partial class
 * works on the same instances. Each control is created with its fixed size, range or starting
 * choice when the window is constructed. Nullable fields stay null until something assigns them.
 * Read-only fields always keep the same object and are changed only in place, while the plain
 * fields (job text, flags, drag and marquee state, catalogue, preferences) can be reassigned as
 * the window works.
 */
using System.Data;
using System.IO.Pipes;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Threading;
using System.Windows.Xps;

namespace LabelStudio;

/// <summary>
/// The main window's controls and state, in one place. The tabs, menus and handlers that use them
/// are built in the other MainWindow files.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Set before any MainWindow exists; verification runs make no automatic licence call.</summary>
    public static bool SuppressAutomaticLicenceChecks { get; set; }

    // Header, footer and tabs.
    readonly TabControl tabs = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts collapsed with a 0–100 range, so the values it shows are percentages.
    /// </summary>
    readonly ProgressBar submissionProgress = new() { Height = 8, Maximum = 100, Visibility = Visibility.Collapsed };
    readonly TextBox title = new() { MinWidth = 260, VerticalContentAlignment = VerticalAlignment.Center };
    MenuItem? automationMenu;

    // Views.
    readonly ArtworkView designView = new(), sheetView = new() { Zoom = .55 }, stockView = new() { Zoom = .55 };
    /// <summary>
    /// Both rulers share one type; only Vertical = true on rulerY sets them apart.
    /// </summary>
    readonly Ruler rulerX = new(), rulerY = new() { Vertical = true };
    /// <summary>
    /// The zoom limits come from DesktopWorkspace; the starting value 2 is coerced by the slider if
    /// it ever falls outside them.
    /// </summary>
    readonly Slider designZoom = new() { Minimum = DesktopWorkspace.MinimumZoom, Maximum = DesktopWorkspace.MaximumZoom, Value = 2, Width = 160 };
    ScrollViewer? designCanvas;

    // Lists, choices and entry boxes.
    readonly ListBox layers = new() { SelectionMode = SelectionMode.Extended, Height = 220 }, historyList = new() { Height = 260 }, stockList = new() { Height = 360 };
    /// <summary>
    /// Every list with items starts on its first entry: the first template name, "All layouts" and
    /// "Millimetres".
    /// </summary>
    readonly ComboBox outputColour = new() { MinWidth = 140 }, scope = new(), sortColumn = new(),
        template = new() { ItemsSource = Templates.Names, SelectedIndex = 0 },
        stockFilter = new() { ItemsSource = new[] { "All layouts", "Favourites", "Recently used" }, SelectedIndex = 0 },
        unitChoice = new() { ItemsSource = new[] { "Millimetres", "Inches" }, SelectedIndex = 0 };
    readonly DataGrid dataGrid = new() { CanUserAddRows = false, MinHeight = 300 };
    readonly TextBox dataFilter = new(), stockSearch = new();
    /// <summary>
    /// The grid snap starts switched on.
    /// </summary>
    readonly CheckBox snap = new() { Content = Localisation.Bind(new TextBlock { Text = "Snap to 0.5 mm grid" }, "Snap to 0.5 mm grid"), IsChecked = true };
    readonly Button pickButton = new() { Content = "↖", MinWidth = 32 };
    readonly Border paintSwatch = new() { Width = 28, Height = 28, BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Gray };

    // Information lines and panels rebuilt by the refresh methods.
    readonly TextBlock paintInfo = new() { TextWrapping = TextWrapping.Wrap }, dataInfo = new() { TextWrapping = TextWrapping.Wrap },
        designInfo = new() { TextWrapping = TextWrapping.Wrap }, designIssues = new() { TextWrapping = TextWrapping.Wrap },
        mouseCoordinates = new(), planInfo = new() { TextWrapping = TextWrapping.Wrap }, preflight = new() { TextWrapping = TextWrapping.Wrap },
        calibrationInfo = new() { TextWrapping = TextWrapping.Wrap };
    readonly StackPanel inspector = new(), numberPanel = new(), printControls = new(), stockDetails = new();

    // Job state.
    string jobPath = "", editOverride = "", frozenFingerprint = "", startupMessage = "", workspacePath = "", paintColour = "#1F7A8C";
    /// <summary>
    /// The recovery path is fixed under Persistence.Root and worked out once for each window.
    /// </summary>
    readonly string recovery = Path.Combine(Persistence.Root, "recovery.labeljob");
    /// <summary>
    /// fitViewPending and recoveryEnabled start true; every other flag starts false.
    /// </summary>
    bool inches, refreshing, selecting, moved, marqueeAdd, fitViewPending = true, applyingWorkspace, recoveryEnabled = true;
    int previewRecord, printPage, resizeHandle = -1;
    Point dragStart, marqueeEnd;
    Point? marqueeStart;
    Dictionary<string, Point>? dragOrigins;
    List<DesignObject>? resizeOriginal;
    /// <summary>
    /// Each undo or redo step is held as one whole string.
    /// </summary>
    readonly Stack<string> undo = new(), redo = new();
    JobPlan? frozen;
    List<Stock> catalogue = [];
    PaintTool paintTool = PaintTool.Select;
    DataTable? table;
    /// <summary>
    /// Neither timer runs until it is started. DispatcherTimer raises Tick on the window's
    /// dispatcher thread, autosave every 10 seconds and preferenceTimer every 2 seconds.
    /// </summary>
    readonly DispatcherTimer autosave = new() { Interval = TimeSpan.FromSeconds(10) }, preferenceTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly StockDatabase stockDb = new();
    DesktopPreferences preferences = new();
    LicenceRenewalController? renewal;
    OperatorManualWindow? operatorManual, apiManual;
    Window? exampleGallery;

    // Code catalogue and scanner windows.
    readonly CodeCatalogueSession codeSession = new();
    CodeCatalogueWindow? codeWindow;
    ScanReviewLayout codeLayout = new(), scanLayout = new();
    ScanReviewWindow? scanWindow;
    ScanReviewStore? scanStore;

    // Automation (MCP) and printing.
    readonly object apiGate = new();
    CancellationTokenSource? apiStop;
    NamedPipeServerStream? apiPipe;
    /// <summary>
    /// Unlike recovery, this path is not read-only and can be reassigned.
    /// </summary>
    string apiFolder = Path.Combine(Persistence.Root, "Automation");
    XpsDocumentWriter? activeWriter;
    PrintQueue? targetPrinter;
    string targetTray = "", targetMedia = "";
    CalibrationControls? calibrationControls;
}
