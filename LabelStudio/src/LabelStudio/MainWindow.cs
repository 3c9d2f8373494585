/*
 * Builds the main window of a label-design application in code: a header with job actions, a menu,
 * five tabs and a status footer, all working on one mutable Job. Edits go through Change, which
 * pushes a serialized copy of the job onto the undo stack, applies the edit, writes the recovery
 * file and refreshes the tabs. Undo moves serialized copies between the undo and redo stacks. At
 * startup a valid recovery file replaces the sample job; a bad one switches recovery saving off so
 * the file is kept. Closing stops autosave, makes a last recovery write, then stops the API and
 * disposes the stock database.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LabelStudio;
public sealed partial class MainWindow : Window {
  public MainWindow() {
    // The sample job built on the first catalogue stock is the fallback, so the catalogue must
    // hold at least one stock. This job stays in place when the recovery file is missing or
    // rejected.
    catalogue=stockDb.All(); Job=Templates.Sample(catalogue[0],21);
    // Any failure in reading, validating or checking the recovery file lands in the catch. That
    // sets recoveryEnabled to false, so SaveRecovery will not overwrite the kept file for the rest
    // of the session.
    if(File.Exists(recovery)) try {
      var restored=Persistence.Read<LabelJob>(recovery); restored.Stock.Validate();
      // A file with a schema other than 1, or with any of the four collections null, is treated as
      // unreadable rather than partly restored.
      if(restored.Schema!=1||restored.Records is null||restored.Objects is null||restored.Assets is null||restored.Overrides is null) throw new ArgumentException("Unsupported or incomplete recovery format.");
      // Job is assigned only after every check passes, so a failed restore leaves the sample job
      // untouched.
      Job=restored; startupMessage="Restored your local workspace · saved identifiers have not advanced.";
    } catch { recoveryEnabled=false; startupMessage="The recovery file could not be opened and has been kept. Recovery saving is paused for this session; open a saved job or save a new job to another file."; }
    Title=Brand.WindowTitle; Icon=Brand.Logo; Width=1460; Height=940; MinWidth=1150; MinHeight=720;
    FontFamily=new FontFamily("Segoe UI"); FontSize=14; Background=new SolidColorBrush(Color.FromRgb(238,243,244));
    Foreground=new SolidColorBrush(Color.FromRgb(26,47,56));
    var root=new DockPanel{Background=Background}; Content=root;
    var bar=new Grid{Background=new SolidColorBrush(Color.FromRgb(20,51,58)),Margin=new Thickness(0),Height=80};
    DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
    bar.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});bar.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
    var brand=new StackPanel{Margin=new Thickness(25,10,20,8),Orientation=Orientation.Horizontal};
    brand.Children.Add(new Image{Source=Brand.Logo,Width=48,Height=48,Margin=new Thickness(0,0,12,0)});
    var brandText=new StackPanel();brand.Children.Add(brandText);
    brandText.Children.Add(new TextBlock{Text="PRINT LABEL STUDIO",FontSize=23,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White});
    brandText.Children.Add(new TextBlock{Text="A product of KESTREL WORKS",Foreground=new SolidColorBrush(Color.FromRgb(173,207,210)),FontSize=12,Margin=new Thickness(0,4,0,0)});
    bar.Children.Add(brand);
    var actions=new WrapPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8)};Grid.SetColumn(actions,1);bar.Children.Add(actions);
    title.Text=Job.Title;
    // The title is committed on focus loss, and only when the text differs. Simply moving through
    // the box adds no undo entry.
    title.LostFocus+=(_,_)=>{if(title.Text!=Job.Title)Change(()=>Job.Title=title.Text);};
    actions.Children.Add(SpeechEntry.WithButton(title,"Job title"));actions.Children.Add(UI.Button("New",NewJob));actions.Children.Add(UI.Button("Open",Open));
    actions.Children.Add(UI.Button("Save",()=>Save(false)));actions.Children.Add(UI.Button("Save as",()=>Save(true)));
    actions.Children.Add(UI.Button("Operator manual",Guide));
    var menu=new Menu();DockPanel.SetDock(menu,Dock.Top);root.Children.Add(menu);
    menu.Items.Add(Item("Language",()=>Localisation.Show(this),true));
    var account=new MenuItem{Header=Localisation.Caption("Registration & trials")};
    menu.Items.Add(account);
    // Registration status is refreshed on load. The licence tick then runs every 30 seconds and on
    // each activation. The ticks are started without being awaited, and the timer is stopped when
    // the window closes.
    InstallLicenceRenewal(() => RefreshRegistration(account));
    var registrationTimer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(30)};
    registrationTimer.Tick += (_, _) => { _ = TickLicenceAsync(); };
    Loaded += (_, _) => { RefreshRegistration(account); _ = TickLicenceAsync(); registrationTimer.Start(); };
    Activated += (_, _) => _ = TickLicenceAsync();
    Closed += (_, _) => registrationTimer.Stop();
    account.Items.Add(Item("Start trial / register…",()=>new RegistrationWindow(){Owner=this}.ShowDialog(),true));
    // Failures of the manual check are shown in a message box instead of being raised from the
    // menu handler.
    account.Items.Add(Item("Check registration now (optional)",async()=>{try{var lease=await LicensingClient.Refresh();MessageBox.Show(this,LicensingClient.Describe(lease),"PRINT LABEL STUDIO");}catch(Exception ex){MessageBox.Show(this,ex.Message,"PRINT LABEL STUDIO");}},true));
    var automation=new MenuItem{Header=Localisation.Caption("Automation / MCP")};
    automationMenu=automation;
    automation.Items.Add(Item("Enable / disable AI access…",AutomationDialog,true));
    automation.Items.Add(Item("API programmer's guide",ApiGuide,true));
    menu.Items.Add(automation);
    var help=new MenuItem{Header=Localisation.Caption("Help")};
    menu.Items.Add(help);
    var hover=new MenuItem{Header=Localisation.Caption("Hover help"),IsCheckable=true,IsChecked=HoverHelp.Enabled};
    // The tick mark is re-read from HoverHelp.Enabled each time the Help submenu opens, so it
    // shows the current setting even if that setting changed elsewhere.
    hover.Click+=(_,_)=>{HoverHelp.Set(hover.IsChecked);PreferencesChanged();};help.SubmenuOpened+=(_,_)=>hover.IsChecked=HoverHelp.Enabled;
    help.Items.Add(hover);help.Items.Add(Item("Operator manual (F1)",Guide,true));
    help.Items.Add(Item("Detailed English reference",()=>new OperatorManualWindow("OPERATING-GUIDE.md","Detailed English reference"){Owner=this}.Show(),true));
    help.Items.Add(Item("Test for updates",async()=>{try{var result=await LicensingClient.CheckUpdates();MessageBox.Show(this,result,"PRINT LABEL STUDIO");}catch(Exception ex){MessageBox.Show(this,"Update check failed: "+ex.Message,"PRINT LABEL STUDIO");}},true));
    // The shell opens the address, so the default browser handles it.
    help.Items.Add(Item("KESTREL WORKS website",()=>Process.Start(new ProcessStartInfo("https://kestrelworks.example/"){UseShellExecute=true}),true));
    help.Items.Add(Item("About PRINT LABEL STUDIO",()=>MessageBox.Show(this,"PRINT LABEL STUDIO 0.5.1\nA product of KESTREL WORKS\nhttps://kestrelworks.example/\nLocal label design, multi-page PDFs and Windows printing.","PRINT LABEL STUDIO"),true));
    var footer=new Border{Background=Brushes.White,Padding=new Thickness(20,9,15,2)};
    footer.Child=new StackPanel{Children={submissionProgress,status}};
    DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
    var content=new DockPanel{Margin=new Thickness(12,10,12,6)};root.Children.Add(content);
    tabs.BorderThickness=new Thickness(0);tabs.Background=Background;content.Children.Add(tabs);
    // The tab order fixes the indexes that the SelectionChanged handler below relies on: 1 Design,
    // 2 Data, 3 Align, 4 Print.
    AddTab("1  Stock",StockTab());AddTab("2  Design",DesignTab());AddTab("3  Data & numbers",DataTab());AddTab("4  Align",CalibrationTab());AddTab("5  Print & history",PrintTab());
    InstallContextActions();
    // Selection events that bubble up from nested selectors, and those raised while RefreshAll
    // runs, are ignored. The Stock tab at index 0 is not refreshed here.
    tabs.SelectionChanged+=(_,e)=>{if(!ReferenceEquals(e.Source,tabs)||refreshing)return;if(tabs.SelectedIndex==1)RefreshDesign();if(tabs.SelectedIndex==2)RefreshData();if(tabs.SelectedIndex==3)RefreshCalibration();if(tabs.SelectedIndex==4)RefreshPrint();};
    // The modifiers must be exactly Control. Ctrl+Z and Ctrl+Y are left alone inside a TextBox so
    // the box keeps its own text undo.
    PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){Guide();e.Handled=true;} else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.S){Save(false);e.Handled=true;} else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Z&&Keyboard.FocusedElement is not TextBox){Undo(false);e.Handled=true;} else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Y&&Keyboard.FocusedElement is not TextBox){Undo(true);e.Handled=true;}};
    // A failed autosave is only reported in the status bar; the timer keeps running and tries
    // again on the next tick.
    autosave.Tick+=(_,_)=>{try{SaveRecovery();}catch(Exception ex){status.Text="Autosave could not be written: "+ex.Message;}};autosave.Start();
    // A failed final recovery write is ignored so the window can still close. The API and the
    // stock database are shut down after it, once the close is final: a later Closing handler
    // (code catalogue, scanner) may still cancel it.
    Closed+=(_,_)=>{autosave.Stop();try{SaveRecovery();}catch{}StopApi();stockDb.Dispose();};
    InitializeBusiness(menu);
    InitializeWorkspace(menu);
    InitializeLabelExamples(menu);
    InitializeFeedback(menu);
    InitializeCodeCatalogue(menu);
    InitializeScanReview(menu);
    // This Loaded handler is added after the registration one, so it runs second. A migration
    // warning replaces the startup message because it is written last.
    Loaded+=(_,_)=>{RefreshAll();if(startupMessage.Length>0)status.Text=startupMessage;if(stockDb.MigrationIssues().Count>0)status.Text="Some older stock files could not be imported; originals are unchanged. See Catalogue import report.";};
  }
  /// <summary>
  /// The header shows the localised caption, while hover help is keyed by the untranslated name.
  /// </summary>
  void AddTab(string name,UIElement view) {var tab=new TabItem{Header=Localisation.Caption(name),Content=view};HoverHelp.Attach(tab,name);tabs.Items.Add(tab);}
  /// <summary>
  /// The whole job is stored as JSON, so later changes to Job cannot alter a saved state. Any new
  /// edit clears the redo history.
  /// </summary>
  void Snapshot() {
    undo.Push(JsonSerializer.Serialize(Job,Persistence.Options));
    redo.Clear();
  }
  void SaveRecovery() {if(recoveryEnabled)Persistence.Save(recovery,Job);}
  /// <summary>
  /// jobPath is captured before the edit so that a failed action can restore it together with the
  /// job.
  /// </summary>
  void Change(Action action,bool refresh=true) {
    var oldPath=jobPath;
    Snapshot();
    // On success the frozen plan and its fingerprint are cleared, so a plan frozen before the edit
    // no longer applies. On failure the snapshot just pushed is popped back into Job, a
    // best-effort recovery write follows, and the exception is rethrown.
    try {action();frozen=null;frozenFingerprint="";status.Text=recoveryEnabled?"Changed · saved locally every 10 seconds":"Changed · recovery disabled for this session";SaveRecovery();if(refresh)RefreshAll();}
    catch {Job=JsonSerializer.Deserialize<LabelJob>(undo.Pop(),Persistence.Options)!;jobPath=oldPath;try{SaveRecovery();}catch{}throw;}
  }
  /// <summary>
  /// When forward is true this is redo. The current state is pushed onto the opposite stack before
  /// the stored state is loaded, so each step can be reversed. Nothing happens when the source
  /// stack is empty.
  /// </summary>
  void Undo(bool forward) {
    var from=forward?redo:undo;var to=forward?undo:redo;if(from.Count==0)return;
    to.Push(JsonSerializer.Serialize(Job,Persistence.Options));
    Job=JsonSerializer.Deserialize<LabelJob>(from.Pop(),Persistence.Options)!;
    frozen=null;RefreshAll();
  }
  /// <summary>
  /// The refreshing flag stops tab selection handling during the refresh. The Print tab is rebuilt
  /// only when it is the visible tab, after the flag is cleared.
  /// </summary>
  void RefreshAll() {
    refreshing=true;title.Text=Job.Title;
    RefreshStocks();RefreshData();RefreshDesign();RefreshCalibration();
    refreshing=false;
    if(tabs.SelectedIndex==4)RefreshPrint();
  }
  /// <summary>
  /// Lengths are kept in millimetres. In inch mode an entry of 1 becomes 25.4. Number turns 25.4
  /// back into "1" and rounds to three decimals in invariant culture, so 12.34567 mm shows as
  /// "12.346" in millimetre mode.
  /// </summary>
  double FromUnits(string text,string label)=>UI.Number(text,label)*(inches?25.4:1);
  string Units=>inches?"in":"mm";
  string Number(double n)=>(n/(inches?25.4:1)).ToString("0.###",CultureInfo.InvariantCulture);
  void NewJob() {
    // Running through Change makes a new job undoable. Clearing jobPath makes the next Save ask
    // for a file name.
    Change(()=>{Job=Templates.Sample(catalogue[0],1);Job.Title="New label job";Job.Objects=[];jobPath="";});
    tabs.SelectedIndex=0;
  }
  void Open() {
    var dialog=new OpenFileDialog{Filter="Label jobs (*.labeljob)|*.labeljob|Frozen job plans (*.labelplan)|*.labelplan"};
    if(dialog.ShowDialog(this)==true)OpenJob(dialog.FileName);
  }
  /// <summary>
  /// For a .labelplan file, the job stored in the plan is opened. Validation and the schema check
  /// run before Change, so a bad file throws without touching Job or the undo history. Only a
  /// .labeljob path becomes jobPath, so saving a job opened from a plan asks for a new file.
  /// </summary>
  public void OpenJob(string path) {
    var opened=Path.GetExtension(path).Equals(".labelplan",StringComparison.OrdinalIgnoreCase)
      ? Persistence.Read<JobPlan>(path).Job
      : Persistence.Read<LabelJob>(path);
    opened.Stock.Validate();opened.Calibration.Validate();
    if(opened.Schema!=1) throw new ArgumentException("This job format is newer than this version.");
    Change(()=>{Job=opened;jobPath=Path.GetExtension(path).Equals(".labeljob",StringComparison.OrdinalIgnoreCase)?path:"";});
    status.Text="Opened "+Path.GetFileName(path)+" · identifiers have not advanced";
  }
  /// <summary>
  /// A file dialog appears when choose is set or no path is known; cancelling it returns without
  /// saving. The job is cloned before the save, so the file holds the job as it was at the click.
  /// Saving adds no undo entry. The status text is set after OperationProgress.Run returns.
  /// </summary>
  void Save(bool choose) {
    if(choose||jobPath.Length==0) {
      var dialog=new SaveFileDialog{Filter="Portable label job (*.labeljob)|*.labeljob",FileName=Job.Title+".labeljob"};
      if(dialog.ShowDialog(this)!=true)return;jobPath=dialog.FileName;
    }
    var savedJob=Persistence.Clone(Job);
    OperationProgress.Run(this,"Save label job",(report,cancel) => {
      report("Saving job and embedded images",0,0);cancel.ThrowIfCancellationRequested();
      Persistence.Save(jobPath,savedJob);return true;
    });
    status.Text="Saved "+jobPath+" · images are embedded";
  }

  /// <summary>
  /// Only one guide window is kept: a second request restores and activates the open one. Its
  /// Closed handler clears the field, so the next request creates a new window.
  /// </summary>
  void ApiGuide() {
    if(apiManual is null){apiManual=new OperatorManualWindow("API-GUIDE.md","API programmer's guide"){Owner=this};apiManual.Closed+=(_,_)=>apiManual=null;apiManual.Show();}
    else{if(apiManual.WindowState==WindowState.Minimized)apiManual.WindowState=WindowState.Normal;apiManual.Activate();}
  }
  /// <summary>
  /// This works like ApiGuide but for the operator manual, which F1 and the header button also
  /// open.
  /// </summary>
  void Guide() {
    if(operatorManual is null){operatorManual=new OperatorManualWindow("OPERATING-GUIDE.md","Operator manual"){Owner=this};operatorManual.Closed+=(_,_)=>operatorManual=null;operatorManual.Show();}
    else{if(operatorManual.WindowState==WindowState.Minimized)operatorManual.WindowState=WindowState.Normal;operatorManual.Activate();}
  }
}
