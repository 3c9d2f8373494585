/*
 * Covers four jobs of the main window: self-checks for the example gallery, feedback capture and
 * language switching; removing outside white from an image layer; the bleed and text artbox
 * dialog; and wiring for licence renewal. The verification methods snapshot the job as JSON with
 * Persistence.Options, or as Persistence.Fingerprint, before acting. They compare it again
 * afterwards, so any unintended edit to label data shows up as a string mismatch.
 * VerifyLabelExamples passes its check list on to VerifyFeedback. The two editing actions run
 * their job edits through Change(...,true), the same path Undo reverses. InstallLicenceRenewal
 * creates the controller that the two small helpers at the end read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using Microsoft.Win32;
using SharedDesktop;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace LabelStudio;

public sealed partial class MainWindow:Window
{
    /// <summary>
    /// The setter is private, so only this class can swap in a new job; the verifiers treat its
    /// serialised form as the ground truth for what the user would lose.
    /// </summary>
    public LabelJob Job{get;private set;}=new();

/// <summary>
/// The run stops at the first failing check, because Check throws an Exception carrying that
/// check's label. Each passing check adds "PASS " plus its label to the list.
/// </summary>
internal void VerifyLabelExamples(string path, List<string> checks)
{
 void Check(bool ok, string label) {if(!ok) throw new Exception(label); checks.Add("PASS "+label);}
 // Autosave is stopped and the window shown before the job is replaced several times and its UI
 // captured.
 autosave.Stop(); Show();
 string unchanged=JsonSerializer.Serialize(Job,Persistence.Options);
 // ApplyLabelExample must return false and leave the serialised job identical when the save prompt
 // is cancelled.
 Check(!ApplyLabelExample(0,MessageBoxResult.Cancel)&&JsonSerializer.Serialize(Job,Persistence.Options)==unchanged,"Cancel example leaves current job unchanged");
 // The answer is Yes to saving first, but no save path is given; the check requires that the
 // example is then refused, just as with Cancel.
 Check(!ApplyLabelExample(0,MessageBoxResult.Yes)&&JsonSerializer.Serialize(Job,Persistence.Options)==unchanged,"Cancelled Save As leaves current job unchanged");
 string savedJob=System.IO.Path.Combine(path,"saved-before-example.labeljob");
 Check(ApplyLabelExample(0,MessageBoxResult.Yes,savedJob),"Save-first example workflow succeeds");
 // The saved file is read back and re-serialised, so the check covers every field Persistence
 // writes, not only the records.
 Check(JsonSerializer.Serialize(Persistence.Read<LabelJob>(savedJob),Persistence.Options)==unchanged,"Save-first preserves exact earlier job including calibration");
 // One Undo after a successful example load must return the exact earlier job.
 Undo(false);
 Check(JsonSerializer.Serialize(Job,Persistence.Options)==unchanged,"Example replacement Undo restores complete earlier job");
 // These are the expected record counts for examples 0, 1 and 2, in that order.
 int[] exampleRecords={42,30,63};
 for(int i=0;i<3;i++)
 {
  ApplyLabelExample(i,MessageBoxResult.No);
  // An empty jobPath means a later plain Save cannot overwrite the file the user had open before.
  Check(Job.Records.Count==exampleRecords[i]&&jobPath.Length==0,"Actual editor loads substantial example without reusing customer path "+i);
  tabs.SelectedIndex=1;RefreshAll();SaveUi(System.IO.Path.Combine(path,"example-ui-"+i+".png"));
 }
 Window gallery=ShowLabelExamples();
 // The gallery must be visible while the main window stays enabled, i.e. it is not modal.
 Check(IsEnabled&&gallery.IsVisible,"Gallery is a modeless companion");
 string beforeLanguage=JsonSerializer.Serialize(Job,Persistence.Options);
 string[] codes={"en","de","fr","es","it","pt"};
 for(int i=0;i<codes.Length;i++)
 {
  string code=codes[i];
  Localisation.Set(code);
  gallery.UpdateLayout();
  // English strings are their own translation keys, so "translated" means T returns something
  // different; English itself is exempt.
  Check(new[]{"Search help","Text size","Examples",
   "Load example into editor","Speak…"}.All(t=>code=="en"||Localisation.T(t)!=t),
    "Gallery primary labels translated "+code);
  Check(gallery.Title==Localisation.T("Examples and workflows"),"Gallery title follows language "+code);
  Check(LabelExampleGuide.Paragraphs.All(t=>code=="en"||Localisation.T(t)!=t)
   &&LabelExamples.Names.All(t=>code=="en"||Localisation.T(t)!=t),
    "Audience/scenarios/example names translated "+code);
  FrameworkElement exactGallery=(FrameworkElement)gallery.Content;
  // The content is measured and arranged at a fixed 780 by 700 size, so every language's PNG has
  // the same 96 DPI canvas, whatever the window size.
  exactGallery.Measure(new Size(780,700));
  exactGallery.Arrange(new Rect(0,0,780,700));exactGallery.UpdateLayout();
  RenderTargetBitmap image=new RenderTargetBitmap(780,700,96,96,
   System.Windows.Media.PixelFormats.Pbgra32);
  image.Render(exactGallery);PngBitmapEncoder encoder=new PngBitmapEncoder();
  encoder.Frames.Add(BitmapFrame.Create(image));
  using var stream=System.IO.File.Create(System.IO.Path.Combine(path,
   "gallery-"+code+".png"));encoder.Save(stream);
 }
 // English is restored before the data check, so the comparison also covers the final switch back.
 Localisation.Set("en");
 Check(JsonSerializer.Serialize(Job,Persistence.Options)==beforeLanguage,"Language switches preserve data and calibration");
 gallery.Close();
 // Feedback checks append to the same list; their labels end with a newline, unlike the labels
 // here.
 VerifyFeedback(path, checks);
 Check(!LicensingClient.OfflineBypassActive,"Examples do not enable production bypass");
}
 private string FeedbackFolder=>System.IO.Path.Combine(Persistence.Root,"Feedback");
internal void InitializeFeedback(Menu menu)
{
 // Each feedback entry from the menu is stored in FeedbackFolder, beneath Persistence.Root.
 menu.Items.Add(Item("If it only did…",()=>DesktopFeedback.Show(this,Brand.Name,Brand.Version,FeedbackFolder),true));
}
internal void VerifyFeedback(string path,List<string> checks)
{
 void Check(bool ok,string label){if(!ok)throw new Exception(label);checks.Add("PASS "+label+"\n");}
 DesktopFeedback.VerifyDelivery(System.IO.Path.Combine(path,"feedback-delivery"));
 // The fingerprint taken here is compared after a factory reset and again after the dialog runs.
 string job=Persistence.Fingerprint(Job);
 // The accented character and the embedded newline test that wording survives exactly, not just
 // ASCII on one line.
 string text="If it only did: preserve café and my exact wording.\nSecond line";
 string stored=DesktopFeedback.Save(FeedbackFolder,Brand.Name,Brand.Version,"Examples",text);
 FeedbackRecord record=JsonSerializer.Deserialize<FeedbackRecord>(System.IO.File.ReadAllText(stored));
 Check(record.Product=="PRINT LABEL STUDIO"&&record.Version=="0.5.1"&&record.Context=="Examples"&&record.Text==text&&record.Created<=DateTimeOffset.UtcNow,"Feedback durable record preserves product/version/context/exact Unicode wording");
 // A SHA-256 of the raw file bytes proves ResetPreferences left the record untouched byte for
 // byte.
 string hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(stored)));
 ResetPreferences();
 Check(System.IO.File.Exists(stored)&&Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(stored)))==hash&&Persistence.Fingerprint(Job)==job,"Factory settings preserve feedback and current job");
 int existing=System.IO.Directory.GetFiles(FeedbackFolder,"*.json").Length;
 bool blocked=false;
 // A 20,001-character text must be refused with InvalidDataException, and the file count must stay
 // the same.
 try{DesktopFeedback.Save(FeedbackFolder,Brand.Name,Brand.Version,"",new string('x',20001));}
 catch(InvalidDataException){blocked=true;}
 Check(blocked&&System.IO.Directory.GetFiles(FeedbackFolder,"*.json").Length==existing,"Feedback length hold adds no incomplete record");
 // A plain file is created where a folder is expected, so saving into it should raise an
 // IOException. Its contents must stay "preserve".
 string blockedFolder=System.IO.Path.Combine(path,"blocked-feedback");System.IO.File.WriteAllText(blockedFolder,"preserve");
 blocked=false;try{DesktopFeedback.Save(blockedFolder,Brand.Name,Brand.Version,"","draft retained");}
 catch(System.IO.IOException){blocked=true;}
 Check(blocked&&System.IO.File.ReadAllText(blockedFolder)=="preserve"&&System.IO.File.Exists(stored),"Feedback failure preserves existing records");
 // The dialog runs twice, first against the real folder, then against the blocked path.
 foreach(bool fail in new[]{false,true})
 {
  string target=fail?blockedFolder:FeedbackFolder;
  Exception failure=null;
  // The timer stops itself on its first tick, so it drives the open dialog exactly once. Any
  // exception is captured and rethrown after Show returns.
  DispatcherTimer automation=new() {Interval=TimeSpan.FromMilliseconds(180)};
  automation.Tick+=(_,_)=>
  {
   automation.Stop();try
   {
    // Single throws if there is no matching owned window, or more than one.
    var window=OwnedWindows.OfType<Window>().Single(w=>w.Title.StartsWith(Localisation.T("If it only did…")));
    var box=Descendants(window).OfType<TextBox>().First();box.Text="soft dialogue draft";
    var buttons=Descendants(window).OfType<Button>().Where(b=>b.Content as string==Localisation.T("Record for next build")).ToArray();
    // The index is clamped, so a dialog with a single "Record for next build" button is used for
    // both the normal and the failing run.
    var button=buttons[Math.Min(fail?1:0,buttons.Length-1)];
    RoutedEventArgs routed=new RoutedEventArgs(Button.ClickEvent);
    button.RaiseEvent(routed);
    // Saving may already have closed the dialog. Close it only if it is still open; a draft kept
    // after a failed save is cleared first, so closing asks nothing.
    if(OwnedWindows.OfType<Window>().Any(w=>w.Title.StartsWith(Localisation.T("If it only did…")))){box.Clear();window.Close();}
   }catch(Exception error){failure=error;}
  };
  automation.Start();
  DesktopFeedback.Show(this,Brand.Name,Brand.Version,target);
  if(failure!=null)throw failure;
 }
 Check(Persistence.Fingerprint(Job)==job,"Feedback capture never alters label job");
 string export=System.IO.Path.Combine(path,"feedback-export.json");
 // The export gathers every stored record into one array, written with AtomicSave.
 DesktopSettings.AtomicSave(export,Directory.GetFiles(FeedbackFolder,"*.json").Select(f=>JsonSerializer.Deserialize<FeedbackRecord>(System.IO.File.ReadAllText(f))).ToArray());
 Check(JsonSerializer.Deserialize<FeedbackRecord[]>(System.IO.File.ReadAllText(export)).Any(x=>x.Text==text),"Feedback export retains original wording without outgoing messages");
}
/// <summary>
/// Exactly one selected image layer is required. Processing starts from that layer's embedded
/// Base64 asset.
/// </summary>
private void ApplyWhiteBackgroundRemoval(int tolerance)
{
 var chosen=Selected.Where(a=>a.Kind==ObjectKind.Image).ToList();
 if(chosen.Count!=1)throw new ArgumentException("Select one image layer first.");
 var image=chosen[0];
 // && binds tighter than ||, so a locked image is always refused. A grouped image is also refused
 // when any Editing member in the same group is locked.
 if(image.Locked||image.Group.Length>0&&Editing.Any(member=>member.Group==image.Group&&member.Locked))throw new ArgumentException("Unlock the image and its group first.");
 // An AssetId containing '{' is treated as data-driven, so there is no single embedded image to
 // process.
 if(image.AssetId.Contains('{'))throw new ArgumentException("For a data-driven image, prepare a transparent PNG for each source image first.");
 if(!Job.Assets.TryGetValue(image.AssetId,out var encoded))throw new ArgumentException("The embedded image is missing.");
 // The output is stored under a fresh name in the form "transparent-" plus a 32-hex-digit GUID
 // plus ".png". The original asset stays in Job.Assets, so Undo only has to restore AssetId.
 var transparent=ImageTransparency.RemoveOutsideWhite(Convert.FromBase64String(encoded),tolerance);
 var name="transparent-"+Guid.NewGuid().ToString("N")+".png";
 Change(()=>{Job.Assets[name]=Convert.ToBase64String(transparent);image.AssetId=name;},true);
 SetPaintTool(PaintTool.Select);
 status.Text="Outside white removed from this image layer. Original asset retained; Undo restores it.";
}
private void RemoveWhiteBackground()
{
 var panel=new StackPanel{Margin=new Thickness(20)};
 var dialog=new Window{Title="Remove outside white background",Width=510,Height=310,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=panel,ResizeMode=ResizeMode.NoResize};
 var note=UI.Text("Select the image layer. This makes white connected to the image edges transparent, revealing layers underneath. Enclosed white details are retained. Undo restores the original.",14);note.TextWrapping=TextWrapping.Wrap;panel.Children.Add(note);
 var tolerance=UI.Field(panel,"Tolerance: 0 = pure white; 20 = near-white (maximum 80)","20");
 panel.Children.Add(UI.Button("Remove outside white",()=>
 {
  // Text that is not an integer throws here. If the removal throws, dialog.Close is skipped and
  // the dialog stays open.
  if(!int.TryParse(tolerance.Text,out var value))throw new ArgumentException("Enter a whole number from 0 to 80.");
  ApplyWhiteBackgroundRemoval(value);dialog.Close();
 }));panel.Children.Add(UI.Button("Cancel",dialog.Close));dialog.ShowDialog();
}
internal void VerifyLanguages(string path)
{
 // The previous language and a JSON snapshot are taken first; the finally block restores the
 // language even when a check throws.
 autosave.Stop();Show();tabs.SelectedIndex=1;RefreshAll();var previous=Localisation.Language;var json=JsonSerializer.Serialize(Job,Persistence.Options);
 try
 {
  foreach(var code in Localisation.Codes)
  {
   Localisation.Set(code);
   // A nested frame is pushed until ApplicationIdle so queued layout and binding updates run
   // before the header text is read.
   DispatcherFrame frame=new DispatcherFrame();Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>frame.Continue=false));Dispatcher.PushFrame(frame);
   UpdateLayout();if(((TextBlock)((TabItem)tabs.Items[0]).Header).Text!=Localisation.T("1  Stock"))throw new Exception("Navigation did not update");
   // The check looks for the caption of the job's current Ink colour among the combo items,
   // translated except in English.
   if(!outputColour.Items.OfType<string>().Any(t=>t==LayoutSettings.ColourNames[(int)Job.Ink]&&(code=="en"||Localisation.T(t)!=t)))throw new Exception("Selected colour caption did not translate: "+code);
   // The artwork canvas must stay left-to-right under every language, including right-to-left ones
   // such as ar.
   if(designView.FlowDirection!=FlowDirection.LeftToRight)throw new Exception("Language reversed artwork canvas");
   if(JsonSerializer.Serialize(Job,Persistence.Options)!=json)throw new Exception("Language modified label data");
   if(code=="de"||code=="ar"||code=="zh-Hans"||code=="ja")SaveUi(System.IO.Path.Combine(path,"ui-language-"+code+".png"));
  }
 }
 finally{Localisation.Set(previous);}
}
private void LayoutDialog()
{
 var d=new Window{Owner=this,Title="Bleed and text artbox",Width=540,Height=730,
  WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brushes.White,
  FontSize=14};
 var panel=new StackPanel{Margin=new Thickness(22)};d.Content=UI.Scroll(panel);
 panel.Children.Add(UI.Text("Label output settings",23,true));
 panel.Children.Add(UI.Text("Bleed extends backgrounds past the cut edge. Text limits stay inside the label. These settings belong to this job; the manufacturer's catalogue entry is retained.",14));
 // Values are shown in the invariant culture, so the decimal separator is always a point.
 var bleed=UI.Field(panel,"Bleed (mm, 0–5)",Job.Bleed.ToString(CultureInfo.InvariantCulture));
 panel.Children.Add(UI.Text("The magenta outer line shows bleed. Use Fill label on your background image after changing bleed. Neighbouring labels and sheet edges limit the permitted amount.",12));
 var enabled=UI.Check(panel,"Use a custom text artbox",Job.TextArea is not null);
 // Without a custom artbox, the fields start from the stock's print area.
 var r=Job.TextArea?.Rect()??EditorGeometry.PrintArea(Job.Stock);
 var x=UI.Field(panel,"Text artbox left (mm)",r.X.ToString(CultureInfo.InvariantCulture));
 var y=UI.Field(panel,"Text artbox top (mm)",r.Y.ToString(CultureInfo.InvariantCulture));
 var w=UI.Field(panel,"Text artbox width (mm)",r.Width.ToString(CultureInfo.InvariantCulture));
 var h=UI.Field(panel,"Text artbox height (mm)",r.Height.ToString(CultureInfo.InvariantCulture));
 panel.Children.Add(UI.Text("Orange is the text artbox. Text crossing it blocks output. QR/barcode quiet zones still use the stock's safe outline. Turn this off to restore the stock's normal text-safe area.",12));
 panel.Children.Add(UI.Text("Output colour is always available above the design. CMYK PDF converts vectors and images using a generic conversion, without an ICC press profile. Screen previews and Windows-driver printing use RGB; export the CMYK PDF for a CMYK workflow.",12));
 panel.Children.Add(UI.Button("Apply to this job",()=>{
 double nextBleed=UI.Number(bleed.Text,"Bleed");
 // An unchecked box passes null, which turns the custom text artbox off.
 var next=enabled.IsChecked==true?new TextArtBox(UI.Number(x.Text,"Left"),UI.Number(y.Text,"Top"),UI.Number(w.Text,"Width"),UI.Number(h.Text,"Height")):null;
 // Both values go through Change so one Undo reverts them together. FitView runs after the dialog
 // closes.
 Change(()=>LayoutSettings.Apply(Job,nextBleed,next),true);d.Close();FitView();}));
 d.ShowDialog();
}
private void InstallLicenceRenewal(Action paint)
{
 if(SuppressAutomaticLicenceChecks)return;
 // The controller gets four delegates: "has a stored refresh token" (its length must be above
 // zero), the current licence, the refresh call and the UTC clock.
 renewal=new LicenceRenewalController(()=>LicensingClient.ReadCache().RefreshToken.Length>0,LicensingClient.Current,LicensingClient.Refresh,()=>DateTimeOffset.UtcNow);
 var timer=new DispatcherTimer {Interval=TimeSpan.FromSeconds(30)};bool closed=false;
 // After the window closes, status changes no longer repaint it.
 renewal.Changed+=()=>{if(!closed)paint();};
 timer.Tick+=async(_,_)=>await renewal.Tick();
 // The 30-second timer starts only once the window has loaded, and an immediate check runs then.
 Loaded+=async(_,_)=>{timer.Start();await renewal.Tick();};
 Activated+=async(_,_)=>{if(!closed)await renewal.Tick();};
 Closed+=(_,_)=>{closed=true;timer.Stop();};
}
/// <summary>
/// The renewal controller's own timer does the checking; this lets other callers run the same
/// check. With automatic checks suppressed there is no controller, so nothing is called.
/// </summary>
private Task TickLicenceAsync()=>renewal?.Tick()??Task.CompletedTask;
/// <summary>
/// Shows the renewal state on the registration menu.
/// </summary>
private void RefreshRegistration(MenuItem account)=>account.ToolTip=renewal?.Status??"Automatic registration checks are off for this run.";
}
