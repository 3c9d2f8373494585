/*
 * Runs a WPF window for reviewing decoded barcode and QR values before they join a local scan
 * history held by ScanReviewStore. Image files, clipboard screenshots, camera stills and typed
 * text all end in the ReviewDecoded preview dialog, and only its explicit Add button changes the
 * store. The list on the left and the review-note editor on the right share the selected id, plus
 * the dirty and loading flags. LeaveDraft must run before anything that reloads the editor,
 * because Refresh and Load overwrite the controls from the store. Long file, decode and camera
 * work runs through Work, which allows one operation at a time, while a timer and the close path
 * keep a recoverable draft file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
namespace LabelStudio;
/// <summary>
/// Builds its whole layout in code, with no XAML; the constructor must finish before any other
/// member is used.
/// </summary>
public sealed class ScanReviewWindow : Window {
    /// <summary>
    /// root is the folder that holds the draft file, and testing makes Confirm answer Yes and makes
    /// Export skip the licensing check.
    /// </summary>
    readonly ScanReviewStore store; readonly string root; readonly bool testing;
    /// <summary>
    /// One display row per record: Preview holds the escaped value, not the raw payload, and
    /// Reviewed is shown as "Yes" or "No".
    /// </summary>
    sealed record ListRow(string Id,string Title,string Preview,string CapturedUtc,string Reviewed);
    readonly DataGrid grid=new(){AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single,CanUserAddRows=false};
    /// <summary>
    /// The 8192-character limit on manual matches the length limit that ReviewDecoded enforces, so
    /// typed text within the box can always pass that check.
    /// </summary>
    readonly TextBox query=new(),manual=new(){MaxLength=8192,MinHeight=45,TextWrapping=TextWrapping.Wrap},title=new(){MaxLength=500},notes=new(){MaxLength=20000,AcceptsReturn=true,MinHeight=75,TextWrapping=TextWrapping.Wrap},details=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=260};
    readonly CheckBox reviewed=new(); readonly TextBlock status=UI.Text(""); readonly ProgressBar progress=new(){Height=12};
    readonly System.Windows.Controls.Image image=new(){Height=100,Stretch=System.Windows.Media.Stretch.Uniform,Visibility=System.Windows.Visibility.Collapsed};
    /// <summary>
    /// actions is disabled while Work runs, and the timer saves a draft every five seconds.
    /// </summary>
    readonly WrapPanel actions=new();readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(5)};
    /// <summary>
    /// busy marks a running Work call, dirty marks review-note edits not yet applied, loading mutes
    /// change handlers while code fills controls, and closed stops refreshes after Closed. selected
    /// is the loaded record id, with "" meaning none. projectPath and projectHash record the last
    /// named file saved or opened and its SHA-256, and they are cleared whenever the history is
    /// replaced.
    /// </summary>
    System.Threading.CancellationTokenSource? cancel;bool busy,dirty,loading,closed;string selected="",projectPath="",projectHash="";
    /// <summary>
    /// Self-test that drives the real controls. Each Check either appends a PASS line to checks or
    /// throws with its label, so the first failure ends the run. It also writes English and French
    /// screenshots into path.
    /// </summary>
    internal async System.Threading.Tasks.Task VerifyNativeScans(string path,List<string>checks){
        void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add("PASS native "+label);}
        // Awaiting an empty action at ApplicationIdle lets pending layout and rendering finish
        // before buttons are looked up in the visual tree.
        await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
        // Example 0 must hold 24 records. The title edit goes through the real Apply button, and
        // Undo must bring back a different title.
        LoadExample(0);Check(store.Document.Records.Count==24,"selectable substantial example");grid.SelectedIndex=0;title.Text="Native review café";ClickButton(this,"Apply review notes");Check(store.Document.Records[0].Title=="Native review café","actual Apply notes");ClickButton(this,"Undo");Check(store.Document.Records[0].Title!="Native review café","actual Undo");
        // The literal puts user-info before @, so its real host is the part after @. The preview
        // must show that host.
        var count=store.Document.Records.Count;const string adversarial="https://example.com@review.example.net";
        Exception? error=null;
        // The inspect callback runs inside the modal dialog, so a failure is stored in error and
        // the window is closed to end ShowDialog. The stored failure is then rethrown here. Cancel
        // must leave the record count unchanged.
        ReviewDecoded([new(adversarial,"QR","Example","synthetic","")],null,w=>{try{Check(store.Document.Records.Count==count,"preview before history commit");Check(Descendants(w).OfType<TextBox>().Any(x=>x.Text.Contains("review.example.net")&&x.Text.Contains("before @")),"native actual host visible");ClickButton(w,"Cancel");}catch(Exception ex){error=ex;w.Close();}});
        if(error!=null)throw error;
        Check(store.Document.Records.Count==count,"cancel review preserves history");
        ReviewDecoded([new(adversarial,"QR","Example","synthetic","")],null,w=>{try{ClickButton(w,"Add selected to local history");}catch(Exception ex){error=ex;w.Close();}});
        if(error!=null)throw error;
        // Adding must append exactly one record, and its Value must equal the literal unchanged,
        // with no escaping.
        Check(store.Document.Records.Count==count+1&&store.Document.Records[^1].Value==adversarial,"explicit native Add commits literal");
        Help();Check(help!.IsVisible&&helpBody!.Text.Contains("Scenario2"),"searchable nonmodal audience two scenarios");help.Close();
        // Reorders the columns, applies the layout, then checks that CaptureLayout reads back the
        // same DisplayIndex order.
        var v=CaptureLayout();v.Columns=[180,260,170,100];v.Order=[2,0,1,3];ApplyLayout(v);UpdateLayout();Check(CaptureLayout().Order.SequenceEqual(v.Order),"saved scanner column order");
        var revision=store.Revision;
        // For each language, the window title and primary labels must change, except in English,
        // while store.Revision stays the same, so switching language never touches data.
        foreach(var lang in new[]{"en","de","fr","es","it","pt"}){
            Localisation.Set(lang,false);await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);UpdateLayout();
            Check(Title==Localisation.T("Barcode / QR safety scanner"),"window language "+lang);
            foreach(var key in new[]{"New scan history","Save scan history…","Capture camera photo…","Paste screenshot image","Apply review notes","Scanner help / F1"})Check(lang=="en"||Localisation.T(key)!=key,"translated primary "+lang+" "+key);
            Check(store.Revision==revision,"language preserves exact data "+lang);
            // Renders the window at 96 DPI using its current actual size and saves it as a PNG.
            if(lang is "en"or"fr"){var bmp=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bmp.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bmp));using var png=File.Create(System.IO.Path.Combine(path,"scanner-"+lang+".png"));encoder.Save(png);}
        }
        // Draft round trip: the title edit sets dirty, so the saved draft has Dirty=true and the
        // current Revision. That lets RestoreDraft accept it and set dirty again, which the check
        // relies on.
        Localisation.Set("en",false);title.Text="Recovered unapplied note";SaveDraft();Check(File.ReadAllText(DraftPath).Contains("Recovered unapplied note"),"matching draft saved");dirty=false;RestoreDraft();Check(dirty&&title.Text=="Recovered unapplied note","matching unapplied draft recovery");dirty=false;
    }
    public event Action? LayoutChanged;
    /// <summary>
    /// HasUnappliedWork is true while edits are unapplied or an operation is running. DraftPath
    /// sits under root.
    /// </summary>
    public bool HasUnappliedWork=>dirty||busy;public ScanReviewStore Store=>store;string DraftPath=>Path.Combine(root,"scan-draft.json");
    /// <summary>
    /// Docks the head at the top and the foot at the bottom, and the body fills the rest as the
    /// last DockPanel child. Refresh runs before RestoreDraft so that a recovered draft overrides
    /// the values just loaded, and the draft timer starts last.
    /// </summary>
    public ScanReviewWindow(Window owner,ScanReviewStore store,Action settings,string root,bool testing=false){
        Owner=owner;this.store=store;this.root=root;this.testing=testing;Title=Localisation.T("Barcode / QR safety scanner");Width=1240;Height=880;MinWidth=940;MinHeight=680;Background=Brushes.White;FontSize=14;
        var panel=new DockPanel{Margin=new Thickness(14)};Content=panel;
        var head=new StackPanel();DockPanel.SetDock(head,Dock.Top);panel.Children.Add(head);
        head.Children.Add(UI.Text("Preview exact barcode or QR contents before deciding what to do. Local review flags are not a safety verdict; nothing opens automatically."));head.Children.Add(actions);
        // Toolbar buttons ignore clicks while busy, and their synchronous exceptions go to the
        // status line instead of escaping the click handler.
        void B(string text,Action action){var b=UI.Button(text,()=>{if(busy)return;try{action();}catch(Exception e){Error(e);}});b.Margin=new Thickness(3);actions.Children.Add(b);Menu(b,text);}
        // Every button gets a "How this works" context menu and hover help. Undo and Redo call
        // store.Undo with false or true only after LeaveDraft lets the selection change.
        void Menu(FrameworkElement element,string title){var menu=new ContextMenu();menu.Items.Add(UI.Button("How this works",()=>Help()));element.ContextMenu=menu;HoverHelp.Attach(element,title);} B("New scan history",()=>New());B("Open scan history…",()=>Open());B("Save scan history…",()=>Save());B("Import scan table…",()=>Import());B("Undo",()=>{if(LeaveDraft()){store.Undo(false);Refresh();}});B("Redo",()=>{if(LeaveDraft()){store.Undo(true);Refresh();}});B("Desktop preferences",settings);B("Scanner help / F1",Help);B("If it only did…",()=>SharedDesktop.DesktopFeedback.Show(this,Brand.Name,Brand.Version,System.IO.Path.Combine(Persistence.Root,"Feedback")));
        var intake=new WrapPanel();head.Children.Add(intake);
        // Intake buttons start their async handler without awaiting it, so this try only sees
        // exceptions thrown before the handler's first await. Later failures are handled inside
        // Work.
        void Btn(string label,Func<Task> action){var b=UI.Button(label,()=>{try{_=action();}catch(Exception e){Error(e);}});b.Margin=new Thickness(3);intake.Children.Add(b);Menu(b,label);}
        // Typed text becomes one "Manual" decoded entry with no original file, so no path is added
        // to ImportedSources.
        Btn("Decode image…",ImageFile);Btn("Paste screenshot image",ClipboardImage);Btn("Capture camera photo…",Camera);Btn("Review typed text",()=>{if(!busy&&LeaveDraft())ReviewDecoded(new[]{new ScanReviewDecoded(manual.Text,"Manual","Manual","Typed or pasted literal text","")},null);return Task.CompletedTask;});manual.ToolTip=Localisation.T("Type or paste literal text; review it before adding to history.");head.Children.Add(SpeechEntry.WithButton(manual,"Literal scan text"));
        // Index 0 is a placeholder, so example index = SelectedIndex − 1; picking the third item
        // loads example 1. Resetting to 0 in finally lets the same example be picked again, and
        // the resulting second SelectionChanged stops at the <=0 check.
        var examples=new ComboBox{ItemsSource=new[]{"Choose scanner example…"}.Concat(ScanReviewData.ExampleNames).ToArray(),SelectedIndex=0,Margin=new Thickness(4)};Localisation.Options(examples);HoverHelp.Attach(examples,"Examples");examples.SelectionChanged+=(_,_)=>{if(examples.SelectedIndex<=0)return;var index=examples.SelectedIndex-1;try{if(!busy&&LeaveDraft()&&Confirm("Replace this module's history with a synthetic example? Undo restores it; named files are unchanged."))LoadExample(index);}catch(Exception ex){Error(ex);}finally{examples.SelectedIndex=0;}};head.Children.Add(examples);
        // Each export button passes its label to Export, which derives the format from it. Cancel
        // operation signals the token of whatever Work call is running.
        var foot=new StackPanel();DockPanel.SetDock(foot,Dock.Bottom);panel.Children.Add(foot);var exports=new WrapPanel();foot.Children.Add(exports);foreach(var v in new[]{"Inputs CSV","Inputs Excel","Report Excel","Report HTML"})exports.Children.Add(UI.Button("Export "+v,()=>Export(v)));exports.Children.Add(UI.Button("Cancel operation",()=>cancel?.Cancel()));foot.Children.Add(progress);foot.Children.Add(status);
        // Two equal star-sized columns with a 6-pixel splitter column between them.
        var body=new Grid();panel.Children.Add(body);body.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});body.ColumnDefinitions.Add(new(){Width=new(6)});body.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        var left=new DockPanel();body.Children.Add(left);DockPanel.SetDock(query,Dock.Top);left.Children.Add(query);query.ToolTip=Localisation.T("Search scan values, notes or titles");query.TextChanged+=(_,_)=>RefreshList();left.Children.Add(grid);
        // Columns bind to ListRow property names. Their creation order (Title, Preview, Captured,
        // Reviewed) is the index order that OnLanguage and ApplyLayout assume.
        foreach(var item in new[]{("Title","Title"),("Preview","Escaped scan preview"),("CapturedUtc","Captured UTC"),("Reviewed","Reviewed")})grid.Columns.Add(new DataGridTextColumn{Header=Localisation.T(item.Item2),Binding=new System.Windows.Data.Binding(item.Item1),Width=new(item.Item1=="Preview"?230:150)});var split=new GridSplitter{Width=6,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};Grid.SetColumn(split,1);body.Children.Add(split);
        // Copy exact payload copies the raw Value, not the escaped preview. Remove asks to
        // confirm, deletes through ScanReviewData.Delete and clears selected, so Refresh empties
        // the editor.
        var right=new System.Windows.Controls.ScrollViewer{Margin=new Thickness(10,0,0,0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(right,2);body.Children.Add(right);var side=new StackPanel();right.Content=side;side.Children.Add(UI.Text("Review notes",16,true));side.Children.Add(UI.Text("Title",12));side.Children.Add(SpeechEntry.WithButton(title,"Title"));side.Children.Add(UI.Text("Notes",12));side.Children.Add(SpeechEntry.WithButton(notes,"Notes"));reviewed.Content=Localisation.Bind(new TextBlock(),"Reviewed by me — not a safety approval");side.Children.Add(reviewed);var sr=new WrapPanel();side.Children.Add(sr);sr.Children.Add(UI.Button("Apply review notes",ApplyNotes));sr.Children.Add(UI.Button("Copy exact payload",()=>{try{Clipboard.SetText(Current().Value);status.Text=Localisation.T("Copied only; nothing was opened.");}catch(Exception e){Error(e);}}));sr.Children.Add(UI.Button("Remove history entry",()=>{if(!LeaveDraft())return;try{var r=Current();if(Confirm("Remove this history entry? Source files are unchanged; Undo restores the entry.")){store.Change(ScanReviewData.Delete(store.Document,r.Id),store.Revision);selected="";Refresh();}}catch(Exception e){Error(e);}}));side.Children.Add(image);side.Children.Add(details);
        // If the user cancels leaving a draft, the previous row is selected again under loading,
        // so the handler does not fire a second time and ask again. Applying the draft rebuilds the
        // list around the previous row, so the clicked row is loaded and selected again after it.
        grid.SelectionChanged+=(_,_)=>{if(loading)return;var row=grid.SelectedItem as ListRow;if(!LeaveDraft()){loading=true;grid.SelectedItem=grid.Items.Cast<ListRow>().FirstOrDefault(x=>x.Id==selected);loading=false;return;}if(row!=null){Load(row.Id);if(!Equals(grid.SelectedItem,row))RefreshList();}};foreach(var box in new[]{title,notes})box.TextChanged+=(_,_)=>{if(!loading)dirty=true;};reviewed.Checked+=(_,_)=>{if(!loading)dirty=true;};reviewed.Unchecked+=(_,_)=>{if(!loading)dirty=true;};store.Changed+=OnChanged;SizeChanged+=(_,_)=>LayoutChanged?.Invoke();grid.ColumnReordered+=(_,_)=>LayoutChanged?.Invoke();Closing+=(_,e)=>{if(!PrepareOwnerClose())e.Cancel=true;};Closed+=(_,_)=>{closed=true;timer.Stop();store.Changed-=OnChanged;Localisation.LanguageChanged-=OnLanguage;help?.Close();};PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){Help();e.Handled=true;}};Menu(grid,"Escaped scan preview");Localisation.LanguageChanged+=OnLanguage;Refresh();RestoreDraft();timer.Tick+=(_,_)=>SaveDraft();timer.Start();
    }
    /// <summary>
    /// Headers are reset by column index, not by display position, so a reordered grid still gets
    /// the right labels. An open help window is retitled and its text is rebuilt.
    /// </summary>
    void OnLanguage(){string[] labels={"Title","Escaped scan preview","Captured UTC","Reviewed"};for(var i=0;i<4;i++)grid.Columns[i].Header=Localisation.T(labels[i]);Title=Localisation.T("Barcode / QR safety scanner");if(help!=null)help.Title=Localisation.T("Scanner help / F1");if(helpBody!=null)helpBody.Text=HelpText();}
    /// <summary>
    /// In testing mode the dialog is never shown and every confirmation counts as Yes.
    /// </summary>
    bool Confirm(string text)=>testing||SharedDesktop.ReviewInteraction.Show(this,Localisation.T(text),Localisation.T("Review scan"),MessageBoxButton.YesNo)==MessageBoxResult.Yes;
    /// <summary>
    /// Shows the failure only in the status line, with a translated prefix and the exception's own
    /// message.
    /// </summary>
    void Error(Exception e){status.Text=Localisation.T("Operation held; existing data is unchanged. ")+e.Message;}
    /// <summary>
    /// Throws ArgumentException when no record has the selected id, which includes the "" case. A
    /// duplicate id would make SingleOrDefault throw instead.
    /// </summary>
    ScanReviewRecord Current()=>store.Document.Records.SingleOrDefault(r=>r.Id==selected)??throw new ArgumentException("Select a saved scan entry.");
    void OnChanged(){if(!closed)Refresh();}
    /// <summary>
    /// Matches the query case-insensitively against value, title, notes and source reference; an
    /// empty query matches every record. The previous selection is set again under loading so the
    /// selection handler does not run. If the filter hides that row, nothing is selected but
    /// selected is kept.
    /// </summary>
    void RefreshList(){loading=true;var q=query.Text;grid.ItemsSource=store.Document.Records.Where(r=>new[]{r.Value,r.Title,r.Notes,r.SourceReference}.Any(x=>x.Contains(q,StringComparison.OrdinalIgnoreCase))).Select(r=>new ListRow(r.Id,r.Title,ScanReviewData.Escape(r.Value),r.CapturedUtc,r.Reviewed?"Yes":"No")).ToArray();grid.SelectedItem=grid.Items.Cast<ListRow>().FirstOrDefault(x=>x.Id==selected);loading=false;}
    /// <summary>
    /// Overwrites the editor from the store, so unapplied edits are lost; callers run LeaveDraft
    /// first. When the selected record no longer exists, the editor is cleared and dirty is reset.
    /// The status line ends with the record count.
    /// </summary>
    void Refresh(){RefreshList();if(store.Document.Records.Any(x=>x.Id==selected))Load(selected);else{loading=true;selected="";title.Text=notes.Text=details.Text="";reviewed.IsChecked=false;loading=false;dirty=false;}status.Text=Localisation.T("Applied history is saved locally; use Save scan history for a named file.")+" "+store.Document.Records.Count;}
    /// <summary>
    /// selected is set before Current, so the lookup uses the new id. Filling the controls under
    /// loading keeps dirty false.
    /// </summary>
    void Load(string id){selected=id;var r=Current();loading=true;title.Text=r.Title;notes.Text=r.Notes;reviewed.IsChecked=r.Reviewed;details.Text=ScanReviewData.Report(r);loading=false;dirty=false;}
    /// <summary>
    /// Saves the edits into a copy of the record made with a with-expression. dirty is cleared
    /// before SaveDraft, so the draft file records Dirty=false and will not be recovered later. On
    /// failure dirty stays true.
    /// </summary>
    void ApplyNotes(){if(busy)return;try{var r=Current();store.Change(ScanReviewData.Upsert(store.Document,r with{Title=title.Text,Notes=notes.Text,Reviewed=reviewed.IsChecked==true}),store.Revision);dirty=false;SaveDraft();Refresh();}catch(Exception e){Error(e);}}
    /// <summary>
    /// Returns whether the caller may continue. Yes applies the edits and returns true only if
    /// ApplyNotes cleared dirty, so a failed apply keeps the draft. No only clears dirty, and the
    /// controls keep their text until the next Load. Cancel returns false.
    /// </summary>
    bool LeaveDraft(){if(!dirty)return true;var r=SharedDesktop.ReviewInteraction.Show(this,Localisation.T("Apply review-note edits before changing selection? Yes applies; No discards; Cancel keeps the draft."),Localisation.T("Review notes"),MessageBoxButton.YesNoCancel);if(r==MessageBoxResult.Cancel)return false;if(r==MessageBoxResult.Yes){ApplyNotes();return!dirty;}dirty=false;return true;}
    /// <summary>
    /// Selects the example's first record. Clearing projectPath means a later Save does no
    /// external-change check against an older file.
    /// </summary>
    internal void LoadExample(int index){var doc=ScanReviewData.Example(index);store.Change(doc,store.Revision);selected=doc.Records[0].Id;projectPath=projectHash="";Refresh();}
    void New(){if(LeaveDraft()&&Confirm("Start an empty scan history? Undo restores the current entries; named files are unchanged.")){store.Change(ScanReviewData.Empty(),store.Revision);projectPath=projectHash="";Refresh();}}
    /// <summary>
    /// Runs one operation at a time: a second call while busy returns at once. Each run gets its
    /// own CancellationTokenSource, which is disposed and nulled in finally. Cancellation and
    /// errors end up in the status line, and the toolbar and grid are enabled again in every case.
    /// </summary>
    async Task Work(Func<System.Threading.CancellationToken,Task>action){if(busy)return;busy=true;cancel=new();actions.IsEnabled=grid.IsEnabled=false;progress.IsIndeterminate=true;try{await action(cancel.Token);}catch(OperationCanceledException){status.Text=Localisation.T("Cancelled; existing data is unchanged.");}catch(Exception e){Error(e);}finally{busy=false;actions.IsEnabled=grid.IsEnabled=true;progress.IsIndeterminate=false;cancel.Dispose();cancel=null;}}
    async Task ImageFile()
    {
        // The file is picked before Work starts, so closing the dialog never marks the window
        // busy.
        if(busy||!LeaveDraft())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="PNG/JPEG|*.png;*.jpg;*.jpeg"};if(dialog.ShowDialog(this)!=true)return;
        // Reading and decoding run on the thread pool. The await resumes on the UI thread, where
        // the preview image is set and the modal review opens while busy is still true. The file
        // path is passed so that adding records it as an imported source.
        await Work(async token=>{var bytes=await Task.Run(()=>ScanReviewCapture.ReadImage(dialog.FileName,token),token);var decoded=await Task.Run(()=>ScanReviewCapture.Decode(bytes,"Image",Path.GetFullPath(dialog.FileName),token),token);token.ThrowIfCancellationRequested();image.Source=ScanReviewCapture.Preview(bytes);image.Visibility=System.Windows.Visibility.Visible;ReviewDecoded(decoded,dialog.FileName);});
    }
    async Task ClipboardImage()
    {
        // The clipboard is read on the UI thread only when clicked, and an empty clipboard image
        // throws before Work starts. Decoding runs on the thread pool.
        if(busy||!LeaveDraft())return;try{var bitmap=Clipboard.GetImage()??throw new ArgumentException("Copy a screenshot image first (for example Windows+Shift+S), then choose Paste screenshot image.");var bytes=ScanReviewCapture.Screenshot(bitmap);await Work(async token=>{var decoded=await Task.Run(()=>ScanReviewCapture.Decode(bytes,"Screenshot","User-pasted screenshot",token),token);token.ThrowIfCancellationRequested();image.Source=ScanReviewCapture.Preview(bytes);image.Visibility=System.Windows.Visibility.Visible;ReviewDecoded(decoded,null);});}catch(Exception e){Error(e);}        
    }
    /// <summary>
    /// Lists cameras, then shows a chooser whose buttons set DialogResult. Closing without Capture
    /// once returns quietly inside Work. Here the preview is shown before decoding, while image
    /// files are decoded first.
    /// </summary>
    async Task Camera(){if(busy||!LeaveDraft())return;await Work(async token=>{var devices=await ScanReviewCapture.Cameras(token);token.ThrowIfCancellationRequested();if(devices.Length==0)throw new ArgumentException("No camera is available. Check Windows camera permissions or import an existing photo.");var w=SharedDesktop.ReviewInteraction.Window(this,Localisation.T("Choose camera"),600,310);var p=new StackPanel{Margin=new Thickness(20)};w.Content=p;p.Children.Add(UI.Text("Choose a camera and press Capture once. Only a still image is captured; microphone access is not requested."));var combo=new ComboBox{ItemsSource=devices,DisplayMemberPath="Name",SelectedIndex=0};p.Children.Add(combo);p.Children.Add(UI.Button("Capture once",()=>w.DialogResult=true));p.Children.Add(UI.Button("Cancel",()=>w.DialogResult=false));if(w.ShowDialog()!=true)return;var selectedDevice=(ScanCameraDevice)combo.SelectedItem;var bytes=await ScanReviewCapture.Capture(selectedDevice.Id,token);token.ThrowIfCancellationRequested();image.Source=ScanReviewCapture.Preview(bytes);image.Visibility=System.Windows.Visibility.Visible;var decoded=await Task.Run(()=>ScanReviewCapture.Decode(bytes,"Camera",selectedDevice.Name,token),token);token.ThrowIfCancellationRequested();ReviewDecoded(decoded,null);});}
    /// <summary>
    /// Shows the modal review dialog. Only its Add button changes the store, adding the one
    /// selected value. inspect lets tests act on the dialog once it is idle.
    /// </summary>
    internal void ReviewDecoded(ScanReviewDecoded[]decoded,string? original,Action<Window>? inspect=null){
        // The whole batch is rejected before any dialog if it is empty or any value is empty or
        // over 8192 characters. On Add, the original's full path joins ImportedSources once,
        // compared case-insensitively, and the new last record becomes selected.
        if(decoded.Length==0||decoded.Any(x=>string.IsNullOrEmpty(x.Value)||x.Value.Length>8192))throw new ArgumentException("Review nonempty supported values before adding.");var w=SharedDesktop.ReviewInteraction.Window(this,Localisation.T("Review decoded values"),900,650);var p=new DockPanel{Margin=new Thickness(16)};w.Content=p;var list=new ListBox{ItemsSource=decoded.Select(x=>ScanReviewData.Escape(x.Value)).ToArray(),MaxHeight=150,SelectedIndex=0};DockPanel.SetDock(list,Dock.Top);p.Children.Add(list);var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);p.Children.Add(buttons);var preview=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};p.Children.Add(preview);void refresh(){if(list.SelectedIndex>=0)preview.Text=ScanReviewData.Report(ScanReviewData.Record(decoded[list.SelectedIndex]));}list.SelectionChanged+=(_,_)=>refresh();refresh();buttons.Children.Add(UI.Button("Add selected to local history",()=>{if(list.SelectedIndex<0)return;var doc=ScanReviewData.Add(store.Document,[decoded[list.SelectedIndex]]);if(original!=null&&!doc.ImportedSources.Contains(System.IO.Path.GetFullPath(original),StringComparer.OrdinalIgnoreCase))doc=doc with{ImportedSources=[..doc.ImportedSources,System.IO.Path.GetFullPath(original)]};store.Change(doc,store.Revision);selected=doc.Records[^1].Id;Refresh();w.DialogResult=true;}));buttons.Children.Add(UI.Button("Cancel",()=>w.DialogResult=false));if(inspect!=null)w.Loaded+=(_,_)=>Dispatcher.BeginInvoke(()=>inspect(w),DispatcherPriority.ApplicationIdle);w.ShowDialog();
    }
    /// <summary>
    /// Parsing finishes before confirmation, so a bad file replaces nothing. CSV is read with a
    /// comma separator, and Single requires an XLSX with exactly one sheet. ImportedSources becomes
    /// just this file, which Export then refuses to overwrite.
    /// </summary>
    async Task Import(){if(busy||!LeaveDraft())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Input tables|*.csv;*.xlsx"};if(dialog.ShowDialog(this)!=true)return;await Work(async token=>{var doc=await Task.Run(()=>ScanReviewData.Import(Path.GetExtension(dialog.FileName).Equals(".csv",StringComparison.OrdinalIgnoreCase)?DesktopInterchange.Tabular.ReadCsv(dialog.FileName,null,',',token):DesktopInterchange.Tabular.ReadXlsx(dialog.FileName,DesktopInterchange.Tabular.ListSheets(dialog.FileName).Single().Name,token)),token);token.ThrowIfCancellationRequested();if(!Confirm("Replace this module's history with the imported rows? Source metadata is supplied data, not independently authenticated. Undo restores history."))return;store.Change(doc with{ImportedSources=[Path.GetFullPath(dialog.FileName)]},store.Revision);projectPath=projectHash="";Refresh();});}
    /// <summary>
    /// Overwriting the file last opened or saved is refused when its current SHA-256 differs from
    /// projectHash, meaning another program changed it. Other targets are written without this
    /// check. store.Document is captured before the background write.
    /// </summary>
    async Task Save(){if(busy||!LeaveDraft())return;var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Scan review project|*.scanreview",FileName="History.scanreview"};if(dialog.ShowDialog(this)!=true)return;await Work(async token=>{if(Path.GetFullPath(dialog.FileName).Equals(projectPath,StringComparison.OrdinalIgnoreCase)&&File.Exists(dialog.FileName)&&Hash(dialog.FileName)!=projectHash)throw new IOException("Named project changed externally; choose another filename.");var document=store.Document;await Task.Run(()=>ScanReviewData.Write(dialog.FileName,document,token),token);projectPath=Path.GetFullPath(dialog.FileName);projectHash=Hash(projectPath);status.Text=Localisation.T("Saved")+" 100%";});}
    /// <summary>
    /// The file is read on the thread pool. The document replaces the history, and its path and
    /// hash become the reference for the next Save's change check.
    /// </summary>
    async Task Open(){if(busy||!LeaveDraft())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Scan review project|*.scanreview"};if(dialog.ShowDialog(this)!=true)return;await Work(async token=>{var doc=await Task.Run(()=>ScanReviewData.Read(dialog.FileName),token);token.ThrowIfCancellationRequested();store.Change(doc,store.Revision);projectPath=Path.GetFullPath(dialog.FileName);projectHash=Hash(projectPath);Refresh();});}
    /// <summary>
    /// The label picks the extension: "…CSV" gives csv, "…HTML" gives html, and the rest give xlsx.
    /// Existing files or folders, the store's recovery path and imported sources are refused. HTML
    /// is written as UTF-8 without a byte-order mark, Report formats build the table with
    /// heuristics, and Inputs CSV uses WriteInputsCsv instead of the table.
    /// </summary>
    async Task Export(string format){if(busy||!LeaveDraft())return;var ext=format.EndsWith("CSV")?"csv":format.EndsWith("HTML")?"html":"xlsx";var dialog=new Microsoft.Win32.SaveFileDialog{Filter=format+"|*."+ext,FileName="Scan-review."+ext};if(dialog.ShowDialog(this)!=true)return;await Work(async token=>{if(!testing)await LicensingClient.RequireProduction();token.ThrowIfCancellationRequested();var target=Path.GetFullPath(dialog.FileName);if(File.Exists(target)||Directory.Exists(target)||target.Equals(store.RecoveryPath,StringComparison.OrdinalIgnoreCase)||store.Document.ImportedSources.Contains(target,StringComparer.OrdinalIgnoreCase))throw new IOException("Choose a new output filename; existing files are protected.");var doc=store.Document;await Task.Run(()=>{if(ext=="html")DesktopInterchange.Tabular.AtomicWrite(target,s=>{using var sw=new StreamWriter(s,new System.Text.UTF8Encoding(false),leaveOpen:true);sw.Write(ScanReviewData.Html(doc));},token);else{var table=ScanReviewData.Table(doc,format.StartsWith("Report"));if(ext=="xlsx")DesktopInterchange.Tabular.WriteXlsx(target,table,token);else ScanReviewData.WriteInputsCsv(target,doc,token);}},token);status.Text=Localisation.T("Saved")+" 100%";});}
    /// <summary>
    /// Hashes the whole file with SHA-256 and returns uppercase hex, the form projectHash is
    /// compared in.
    /// </summary>
    static string Hash(string path)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// Writes the editor state atomically along with store.Revision, so a draft only restores
    /// against the same history revision. Failures go to the status line and are not thrown.
    /// </summary>
    internal void SaveDraft(){try{Directory.CreateDirectory(root);DesktopInterchange.Tabular.AtomicWrite(DraftPath,s=>System.Text.Json.JsonSerializer.Serialize(s,new{Version=1,Revision=store.Revision,Selected=selected,Title=title.Text,Notes=notes.Text,Reviewed=reviewed.IsChecked==true,Dirty=dirty},Persistence.Options));}catch(Exception e){Error(e);}}
    /// <summary>
    /// Ignores drafts over 1,048,576 bytes, with another version or revision, marked not dirty, or
    /// pointing at a record that is gone. Otherwise it loads the record, overlays the saved fields
    /// under loading, and marks the editor dirty.
    /// </summary>
    void RestoreDraft(){try{if(!File.Exists(DraftPath)||new FileInfo(DraftPath).Length>1048576)return;using var d=System.Text.Json.JsonDocument.Parse(File.ReadAllText(DraftPath));var v=d.RootElement;if(v.GetProperty("Version").GetInt32()!=1||v.GetProperty("Revision").GetString()!=store.Revision||!v.GetProperty("Dirty").GetBoolean())return;var id=v.GetProperty("Selected").GetString()!;if(!store.Document.Records.Any(x=>x.Id==id))return;Load(id);loading=true;title.Text=v.GetProperty("Title").GetString();notes.Text=v.GetProperty("Notes").GetString();reviewed.IsChecked=v.GetProperty("Reviewed").GetBoolean();loading=false;dirty=true;status.Text=Localisation.T("Recovered matching review-note draft; inspect and Apply when ready.");}catch(Exception e){Error(e);}}
    /// <summary>
    /// While an operation runs it cancels it and refuses to close, so the user must close again.
    /// Otherwise it saves the draft and allows the close.
    /// </summary>
    public bool PrepareOwnerClose(){if(busy){cancel?.Cancel();status.Text=Localisation.T("Cancelling operation; close again when it finishes.");return false;}SaveDraft();return true;}
    /// <summary>
    /// When maximized or minimized, RestoreBounds gives the normal size. Widths are clamped to
    /// 20–4000, and Order lists each column's DisplayIndex in creation order.
    /// </summary>
    public ScanReviewLayout CaptureLayout()=>new(){Width=WindowState==WindowState.Normal?Width:RestoreBounds.Width,Height=WindowState==WindowState.Normal?Height:RestoreBounds.Height,Columns=grid.Columns.Select(x=>Math.Clamp(x.ActualWidth,20,4000)).ToArray(),Order=grid.Columns.Select(x=>x.DisplayIndex).ToArray()};
    /// <summary>
    /// Validates before changing anything. On a small work area the minimum sizes shrink to fit;
    /// with a 728-pixel-high area, MinHeight stays 680 and Height is clamped to at most 728.
    /// </summary>
    public void ApplyLayout(ScanReviewLayout v){v.Validate();var area=SystemParameters.WorkArea;MinWidth=Math.Min(940,area.Width);MinHeight=Math.Min(680,area.Height);Width=Math.Clamp(v.Width,MinWidth,area.Width);Height=Math.Clamp(v.Height,MinHeight,area.Height);for(var i=0;i<4;i++){grid.Columns[i].Width=v.Columns[i];grid.Columns[i].DisplayIndex=v.Order[i];}}
    /// <summary>
    /// Walks the visual tree depth-first, yielding the root first, then each child's subtree in
    /// order.
    /// </summary>
    internal static IEnumerable<DependencyObject>Descendants(DependencyObject d){yield return d;for(var i=0;i<VisualTreeHelper.GetChildrenCount(d);i++)foreach(var child in Descendants(VisualTreeHelper.GetChild(d,i)))yield return child;}
    /// <summary>
    /// Finds exactly one button whose TextBlock text equals the translated key; Single throws if
    /// there are none or several. Raising Click directly bypasses mouse input.
    /// </summary>
    internal static void ClickButton(Window w,string key)=>Descendants(w).OfType<Button>().Single(b=>b.Content is TextBlock t&&t.Text==Localisation.T(key)).RaiseEvent(new(Button.ClickEvent));
    /// <summary>
    /// Both are non-null only while the help window is open; its Closed handler clears them.
    /// </summary>
    Window? help;TextBox? helpBody;
    /// <summary>
    /// Keeps one non-modal help window and brings an existing one to the front. Searching selects
    /// the first case-insensitive match and scrolls to it; empty search text matches at index 0.
    /// The slider sets the body font size between 12 and 26.
    /// </summary>
    void Help(){if(help!=null){help.Activate();return;}help=SharedDesktop.ReviewInteraction.Window(this,Localisation.T("Scanner help / F1"),900,720);var panel=new DockPanel{Margin=new Thickness(18)};help.Content=panel;var find=new TextBox{ToolTip=Localisation.T("Search help")};DockPanel.SetDock(find,Dock.Top);panel.Children.Add(SpeechEntry.WithButton(find,"Search help"));var size=new Slider{Minimum=12,Maximum=26,Value=16};DockPanel.SetDock(size,Dock.Top);panel.Children.Add(size);helpBody=new TextBox{Text=HelpText(),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=16};panel.Children.Add(helpBody);find.TextChanged+=(_,_)=>{var i=helpBody.Text.IndexOf(find.Text,StringComparison.OrdinalIgnoreCase);if(i>=0){helpBody.Select(i,find.Text.Length);helpBody.ScrollToLine(helpBody.GetLineIndexFromCharacterIndex(i));}};size.ValueChanged+=(_,_)=>helpBody.FontSize=size.Value;help.Closed+=(_,_)=>{help=null;helpBody=null;};help.Show();}
    /// <summary>
    /// Only the first paragraph goes through Localisation; the technical detail that follows is
    /// always English.
    /// </summary>
    static string HelpText()=>Localisation.T("For people checking scanned content before acting. Scenario1: decode a product image or paste a screenshot, inspect the exact value and add a reviewed note. Scenario2: compare a suspicious-looking URL's actual host with its visible text, save local history and export an offline report.")+"\n\nTechnical detail (English fallback):\n\nPNG/JPEG image decoding reuses the existing ZXing scanner: QR,Code128,EAN13,EAN8,UPCA,UPCE,Code39 and DataMatrix. Sharp images within8MiB,4million pixels and4096pixels per side. No PDF/GIF/video scan. Windows+Shift+S may produce a screenshot; Paste screenshot image reads it only on your explicit click. Clipboard content is never monitored. Camera capture requires your Capture camera photo click, device choice and Capture once; microphone capture is not requested. A bounded still-mode helper is optional; denied/busy/missing devices retain all work. Live physical-camera coverage is unqualified.\n\nA decoded value is previewed before Add selected to local history. Multiple codes are shown for selection. Repeated payloads remain separate events with unique IDs and UTC times. Exact original payload/source/hash/time are preserved; Title,Notes and Reviewed are editable. Reviewed is a workflow state, not approval of a link. Hashes describe the exact scanned image bytes; source images are not embedded in saved history. A snapshot is not proof of authenticity.\n\nLocal heuristics flag HTTP, user-info before @, numeric/local hosts, IDN/punycode, nondefault ports, query/fragment content, configured shorteners, action schemes and invisible characters. Escaped previews expose controls. ASCII and Unicode hosts are shown, not visited. Absence of flags never means safe. No network request, reputation query, redirect resolution, malware scan or automatic browser/app/Wi-Fi action occurs. Copy exact payload is an explicit clipboard action only. Sources: FTC QR-code consumer alert dated2023-12-06 and Microsoft Uri.IdnHost documentation; see release research.\n\nApplied history saves locally only after explicit review/add/edit. It can contain sensitive exact text; delete entries deliberately if not wanted (Undo available in this session). Matching review-note drafts recover periodically/on close. Save.scanreview creates a complete editable history file. Imported sources stay protected. CSV/XLSX exact input headers preserve IDs and literal fields; input CSV retains exact text, including formula-like prefixes; external spreadsheet readers should import text columns. XLSX encodes literal string cells. Reports add heuristic output and are not input tables. Export requires the shared registration entitlement; local editing/save does not. No real email/trial activation is part of verification.\n\nThree24-event selectable synthetic examples cover workshop duplicates, web URL review and mixed QR payloads. Named/default desktop workspaces include scanner window/column layout; factory preference reset preserves history, projects, entitlements and feedback. Existing label/catalogue projects are separate. Common and primary labels support six languages; technical output/errors use English fallback.\n";
}
