/*
 * Builds the WPF dialogs and controls used by the desktop app: software-rendered windows, buttons
 * that report their own exceptions, a modal replacement for MessageBox, a close guard, a draft
 * DataTable editor and pastel row brushes. Show is built from Window and Button, and a failing
 * Button action is reported back through Show. EditGrid also uses Button, but its Commit step
 * catches failures itself and writes them to a status line. Verify runs Show with a one-shot
 * DispatcherTimer that inspects the open prompt, saves a screenshot and clicks Cancel. It then
 * round-trips a feedback record through DesktopFeedback and returns one PASS line per check,
 * throwing on the first check that fails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Linq;

namespace SharedDesktop;

public static class ReviewInteraction
{
    /// <summary>
    /// A null owner centres the window on screen and shows it in the taskbar. Owner is only
    /// assigned when the owner is already visible, because WPF refuses an owner that has not been
    /// shown.
    /// </summary>
    public static Window Window(Window owner, string title, double width = 600, double height = 400)
    {
        // Software rendering keeps the surface usable under remote/software-rendered modes.
        var item = new Window { Title = title, Width = width, Height = height, MinWidth = 360, MinHeight = 220, Background = Brushes.White, Foreground = Brushes.Black, FontFamily = new FontFamily("Segoe UI"), FontSize = 14, WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, ShowInTaskbar = owner == null };
        if (owner?.IsVisible == true) item.Owner = owner;
        // SourceInitialized is the first point where the window's HwndSource exists, so the render
        // mode can only be forced here and not in the initializer.
        item.SourceInitialized += (_, _) => { if (PresentationSource.FromVisual(item) is System.Windows.Interop.HwndSource source) source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly; };
        return item;
    }

    public static Button Button(string label, Action action)
    {
        var result = new Button { Content = DesktopLanguage.Translate(label), Margin = new Thickness(4), Padding = new Thickness(12, 7, 12, 7), MinHeight = 34 };
        // Any exception from the action is caught and shown in a "Needs attention" dialog owned by
        // the button's window, so it never escapes into the WPF event loop.
        result.Click += (_, _) => { try { action(); } catch (Exception exception) { Show(System.Windows.Window.GetWindow(result), exception.Message, "Needs attention", MessageBoxButton.OK); } };
        return result;
    }

    /// <summary>
    /// Returns the clicked choice, or the fallback below if the window is closed by other means
    /// such as the title-bar close button.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        var window = Window(owner, title, 620, 330);
        var panel = new DockPanel { Margin = new Thickness(20) };
        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        // Fallback examples: YesNo closed without a click gives No, YesNoCancel or OKCancel gives
        // Cancel, and OK gives OK.
        var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        var choices = buttons switch { MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No }, MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel }, MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel }, _ => new[] { MessageBoxResult.OK } };
        foreach (var choice in choices)
        {
            // The foreach variable is fresh on each iteration, so each lambda records its own
            // choice before closing the window.
            var button = Button(DesktopLanguage.Translate(choice.ToString()), () => { result = choice; window.Close(); });
            // Escape and Enter both resolve to Cancel when it exists, or to the only button for
            // OK. With YesNo neither flag is set, because there is no Cancel and there are two
            // choices.
            button.IsCancel = choice == MessageBoxResult.Cancel || choices.Length == 1;
            button.IsDefault = choice == MessageBoxResult.Cancel || choices.Length == 1;
            actions.Children.Add(button);
        }
        panel.Children.Add(new ScrollViewer { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = panel;
        // ShowDialog blocks in a nested message loop until a button or the title bar closes the
        // window. Only after that is result read.
        window.ShowDialog();
        // A modal restored under remote/software rendering can occasionally keep a stale offscreen
        // backing surface after its owner itself was redrawn. Force one post-close invalidation so
        // both controls and owner return to a complete, interactive frame before asynchronous work resumes.
        if (owner?.IsVisible == true) owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () => { if (owner.IsVisible) { owner.InvalidateVisual(); owner.UpdateLayout(); } });
        return result;
    }

    /// <summary>
    /// The accepted flag lets the follow-up programmatic Close pass through. The pending flag stops
    /// further close attempts from queuing a second canLeave check while one is waiting.
    /// </summary>
    public static void InstallClose(Window owner, Func<bool> canLeave, Func<bool> busy, Action cancelBusy)
    {
        var accepted = false;
        var pending = false;
        owner.Closing += (_, eventArgs) =>
        {
            if (accepted) return;
            // Every close that has not yet been accepted is cancelled first. The window closes
            // again only from the deferred callback.
            eventArgs.Cancel = true;
            if (pending) return;
            if (busy())
            {
                // Cancel the running work first; the close request stays cancelled while it is busy.
                cancelBusy();
                return;
            }
            pending = true;
            // canLeave runs later on the dispatcher, outside the Closing handler. If it throws,
            // the message is shown and the window stays open.
            owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
            {
                try { if (canLeave()) { accepted = true; owner.Close(); } }
                catch (Exception exception) { Show(owner, exception.Message, "Cannot close yet", MessageBoxButton.OK); }
                finally { pending = false; }
            });
        };
    }

    /// <summary>
    /// The grid binds directly to draft, so cell edits land in that table even when Cancel is
    /// pressed. Only apply, called with the same table, passes them further.
    /// </summary>
    public static void EditGrid(Window owner, string title, System.Data.DataTable draft, Action<System.Data.DataTable> apply, Action? save = null, Action<DataGrid>? configure = null)
    {
        var window = Window(owner, title, 1100, 700);
        var panel = new DockPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Edit this draft table, then Apply all. Every row is validated together. Cancel keeps the original records.", TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(panel.Children[^1], Dock.Top);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed, Margin = new Thickness(4) };
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);
        var view = draft.DefaultView;
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, ItemsSource = view, EnableRowVirtualization = true };
        // The _id column gets no grid column. Other columns bind through the DataRowView indexer
        // path "[name]" and keep their ReadOnly setting.
        foreach (System.Data.DataColumn column in draft.Columns)
            if (column.ColumnName != "_id") grid.Columns.Add(new DataGridTextColumn { Header = DesktopLanguage.Translate(column.Caption), SortMemberPath = column.ColumnName, Binding = new System.Windows.Data.Binding($"[{column.ColumnName}]"), IsReadOnly = column.ReadOnly, MinWidth = 140 });
        // configure runs after the default columns are added, so it can adjust or extend them.
        configure?.Invoke(grid);
        WrapPanel buttons = new();
        buttons.Children.Add(Button("Apply all", () => Commit(false)));
        if (save != null) buttons.Children.Add(Button("Apply all & save…", () => Commit(true)));
        buttons.Children.Add(Button("Cancel", window.Close));
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(grid);
        window.Content = panel;
        void Commit(bool write)
        {
            try
            {
                // The cell is committed before the row. Either call returns false when validation
                // rejects the pending edit, and the dialog then stays open.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                    throw new InvalidDataException("Correct the active cell first.");
                // Apply and save run before Close, so if either throws the dialog stays open and
                // shows the message in status.
                apply(draft); if (write) save?.Invoke(); window.Close();
            }
            catch (Exception exception) { status.Text = exception.Message; }
        }
        window.ShowDialog();
    }

    /// <summary>
    /// A negative index is clamped to 0. For example, index 12 gives 12 % 10 = 2, which selects
    /// "#FFF0DC".
    /// </summary>
    public static Brush ResourceColour(int index)
    {
        string[] palette = { "#E8F2FD", "#EAF4E6", "#FFF0DC", "#F5E8F7", "#E0F4F2", "#FFE8EC", "#EEEAFB", "#F4F1DB", "#E4EFF2", "#F0E9E1" };
        return (Brush)new BrushConverter().ConvertFromString(palette[Math.Max(0, index) % palette.Length])!;
    }

    /// <summary>Returns one stable accessible pastel surface for a resource row. Deliberately no selector is exposed.</summary>
    public static Brush Colour(string key)
    {
        string[] palette = { "#E8F2FD", "#EAF4E6", "#FFF0DC", "#F5E8F7", "#E0F4F2", "#FFE8EC", "#EEEAFB", "#F4F1DB", "#E4EFF2", "#F0E9E1" };
        // FNV-1a over UTF-16 chars: XOR each char, then multiply by the prime. The uint product
        // wraps in the default unchecked context, and hash % 10 picks the entry, so equal keys
        // always get the same brush.
        uint hash = 2166136261;
        foreach (var c in key) hash = (hash ^ c) * 16777619;
        return (Brush)new BrushConverter().ConvertFromString(palette[hash % (uint)palette.Length])!;
    }

    /// <summary>Checks the owned, opaque, modal exit prompt under resize and cover, and the feedback store.</summary>
    public static IEnumerable<string> Verify(Window owner, string folder)
    {
        var checks = new List<string>();
        Directory.CreateDirectory(folder);
        // The timer probes the exit prompt while the modal prompt below is waiting.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        Exception? failure = null;
        timer.Tick += (_, _) =>
        {
            // Stopping the timer first makes the probe run exactly once.
            timer.Stop();
            var prompt = System.Windows.Application.Current.Windows.OfType<Window>().First(w => w.Title == "Exit redraw verification");
            try
            {
                // ReferenceEquals works here because Window assigns the shared Brushes.White
                // instance.
                Check(ReferenceEquals(prompt.Owner, owner) && ReferenceEquals(prompt.Background, Brushes.White), "exit prompt has explicit owner and opaque background");
                prompt.Width = 680; prompt.Height = 380; prompt.UpdateLayout();
                // A second window owned by the prompt is shown and closed to cover and uncover the
                // prompt before it is re-rendered.
                var cover = Window(prompt, "Temporary cover", 420, 240);
                cover.Show();
                cover.Close();
                prompt.Activate(); prompt.UpdateLayout();
                // The prompt is rendered at 96 DPI and saved as exit-prompt.png in the folder.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)prompt.ActualWidth, (int)prompt.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(prompt);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var stream = File.Create(Path.Combine(folder, "exit-prompt.png"))) encoder.Save(stream);
                // YesNoCancel should produce three buttons with nonzero width. After this check, a
                // raised Click on the translated Cancel button ends the modal loop.
                Check(Find<TextBlock>(prompt).Any(t => t.Text.Contains("Unsaved demonstration")) && Find<Button>(prompt).Count(h => h.ActualWidth > 0) >= 3, "resized covered/uncovered exit prompt retains text and all choices");
                (Find<Button>(prompt).First(i => (i.Content?.ToString() == DesktopLanguage.Translate("Cancel")))).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            catch (Exception exception) { failure = exception; prompt.Close(); }
        };
        timer.Start();
        // Show blocks until the probe clicks Cancel, or closes the prompt after a failure. A
        // failure captured by the probe is rethrown just after.
        var answer = Show(owner, "Unsaved demonstration. Save before exiting?", "Exit redraw verification", MessageBoxButton.YesNoCancel);
        if (failure != null) throw failure;
        // The local function throws with the label as its message on the first failed check, so
        // checks only ever holds PASS lines.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add("PASS " + label); }
        Check(answer == MessageBoxResult.Cancel && owner.IsVisible && owner.IsEnabled, "cancel returns a visible enabled owner");

        // Save's return value is read back as a file path. The "café" text checks that non-ASCII
        // wording survives the JSON round trip.
        var saved = DesktopFeedback.Save(Path.Combine(folder, "feedback"), "Verification product", "0.1.3", "Exit", "If it only did: retain my exact wording — café");
        var reread = JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(saved))!;
        Check(reread.Text.Contains("café") && reread.Product == "Verification product" && reread.Version == "0.1.3", "feedback durable roundtrip preserves wording product and version");
        // A plain file at the feedback path is meant to make Save fail with IOException. The
        // earlier record is then checked to be intact.
        var occupied = Path.Combine(folder, "feedback-blocked");
        File.WriteAllText(occupied, "occupied");
        bool failed = false;
        try { DesktopFeedback.Save(occupied, "P", "V", "", "Retain this draft"); }
        catch (IOException) { failed = true; }
        Check(failed && File.ReadAllText(saved).Contains("Verification product"), "feedback save failure preserves earlier records");
        // VerifyDelivery adds nothing to checks, so any failure there shows up only as an
        // exception.
        DesktopFeedback.VerifyDelivery(Path.Combine(folder, "feedback-delivery"));
        return checks;
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding each match before its descendants.
    /// Elements only appear here once the window has been laid out.
    /// </summary>
    private static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        for (var child = 0; child < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); child++)
        {
            var item = System.Windows.Media.VisualTreeHelper.GetChild(root, child);
            if (item is T match) yield return match;
            foreach (var nested in Find<T>(item)) yield return nested;
        }
    }
}
