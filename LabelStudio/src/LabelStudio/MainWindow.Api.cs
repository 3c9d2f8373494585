/*
 * Handles tool calls from a local agent and runs scripted editor self-checks. ApiCall routes scan
 * and code tools to their own handlers. It answers read-only tools directly and requires every
 * other tool to carry the current job fingerprint as revision. Accepted edits are applied through
 * Change and answered with fresh state. The Verify methods stop autosave, drive the editor through
 * fixed scenarios, and throw a plain Exception at the first unmet expectation. They write
 * screenshots, PDFs and job files into the given folder, with SaveUi capturing the whole window at
 * a fixed size.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LabelStudio;

/// <summary>
/// Native MCP/local-agent operations and editor self-checks.
/// </summary>
public sealed partial class MainWindow
{
  /// <summary>
  /// Rejected input is reported as ArgumentException. Read-only tools and tools that report their
  /// own result leave the switch with return. Editing tools leave it with break, update the status
  /// line and return ApiState, so the agent always receives the new state and fingerprint after an
  /// edit.
  /// </summary>
  async Task<object?> ApiCall(string name, JsonElement args, CancellationToken cancellation)
  {
    // A call cancelled before it starts changes nothing.
    cancellation.ThrowIfCancellationRequested();
    // While apiStop is null, every tool is refused, including the routed scan and code tools.
    if (apiStop is null) throw new ArgumentException("MCP access is disabled.");
    // Prefix routing comes before the revision check, so scan and code tools are not checked
    // against the job fingerprint here.
    if (name.StartsWith("studio_scans_", StringComparison.Ordinal))
      return await ScanApiCall(name, args, cancellation);
    if (name.StartsWith("studio_codes_", StringComparison.Ordinal))
      return await CodeApiCall(name, args, cancellation);
    // Every tool outside this read-only list must send revision equal to the current job
    // fingerprint. A missing, null or stale value rejects the call before anything changes.
    if (name is not "studio_get_state" and not "studio_job_schema" and not "studio_search_stock" and not "studio_check" and not "studio_preview"
        && (!args.TryGetProperty("revision", out var rev) || rev.GetString() != Persistence.Fingerprint(Job)))
      throw new ArgumentException("The job changed. Read studio_get_state and review it before retrying.");
    // Cases ending in return skip the status message at the bottom; only cases ending in break
    // reach it.
    switch (name)
    {
      case "studio_get_state":
        return StudioApi.Text(ApiState());
      case "studio_job_schema":
        return StudioApi.Text(StudioApi.Schema(typeof(LabelJob)));
      case "studio_search_stock":
        // The result list is capped at 50 entries.
        return StudioApi.Text(stockDb.Search(args.GetProperty("query").GetString(), 0).Take(50).ToList());
      case "studio_new_job":
        {
          // An unknown stock ID is refused before the job is touched.
          var stock = stockDb.Get(args.GetProperty("stockId").GetString()) ?? throw new ArgumentException("Unknown stock ID.");
          var next = Templates.Sample(stock);
          // The sample template supplies the job for the chosen stock, but its design objects are
          // cleared, so the new job starts with an empty canvas.
          next.Objects = [];
          Change(() => Job = next);
          break;
        }
      case "studio_replace_job":
        {
          var next = JsonSerializer.Deserialize<LabelJob>(args.GetProperty("job"), StudioApi.Json) ?? throw new ArgumentException("Job missing.");
          // Freeze runs on the incoming job before it replaces Job, so if Freeze throws, the
          // current job is left as it was.
          Plans.Freeze(next); Change(() => Job = next);
          break;
        }
      case "studio_set_output":
        {
          var textArea = args.GetProperty("textArea");
          // textArea is required but may be JSON null, which passes a null area to
          // LayoutSettings.Apply.
          var area = textArea.ValueKind == JsonValueKind.Null ? null : JsonSerializer.Deserialize<TextArtBox>(textArea, StudioApi.Json);
          // Enum.TryParse also accepts numeric strings, so "99" would parse to an undefined
          // InkMode; IsDefined rejects that case. A missing or null ink string makes TryParse
          // return false.
          if (!Enum.TryParse<InkMode>(args.GetProperty("ink").GetString(), out var mode) || !Enum.IsDefined(mode)) throw new ArgumentException("Invalid colour mode.");
          // bleed is optional; when it is absent, the job's current bleed is passed back
          // unchanged.
          double bleed = args.TryGetProperty("bleed", out var b) ? b.GetDouble() : Job.Bleed;
          Change(() => { LayoutSettings.Apply(Job, bleed, area); Job.Ink = mode; });
          break;
        }
      case "studio_fit":
        {
          // The IDs go into a set, so repeated IDs count once, and a null ID becomes an empty
          // string that matches no object.
          var ids = args.GetProperty("objectIds").EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet();
          var objects = Job.Objects.Where(o => ids.Contains(o.Id)).ToList();
          // Every requested ID must exist. With ids {a, b} and only a present, 1 != 2 and the call
          // is refused; an empty array is refused as well.
          if (objects.Count != ids.Count || objects.Count == 0) throw new ArgumentException("Select existing master object IDs.");
          var groups = objects.Where(o => o.Group.Length > 0).Select(o => o.Group).ToHashSet();
          // The selection grows to whole groups. If object a is in group g1, every object in g1 is
          // selected too; objects with an empty group pull in nothing.
          objects = Job.Objects.Where(o => ids.Contains(o.Id) || groups.Contains(o.Group)).ToList();
          editOverride = "";
          RefreshDesign();
          SelectObjects(objects);
          // The two size steps are inverses: 1.05 followed by 1/1.05 (about 0.952) returns an
          // object to its original size.
          switch (args.GetProperty("mode").GetString())
          {
            case "safe": FitSelection(false, false); break;
            case "image": FitSelection(true, false); break;
            case "fill": FitSelection(true, true); break;
            case "centre": AlignArea(1, 1); break;
            case "larger": SizeSelection(1.05); break;
            case "smaller": SizeSelection(1 / 1.05); break;
            default: throw new ArgumentException("Unknown fit mode.");
          }
          break;
        }
      case "studio_import_image":
        {
          var source = ApiPath(args, "");
          var key = args.GetProperty("assetName").GetString() ?? "";
          // An existing asset name is never overwritten, and a blank name is refused.
          if (string.IsNullOrWhiteSpace(key) || Job.Assets.ContainsKey(key)) throw new ArgumentException("Choose a new nonempty embedded image name.");
          var bytes = Artwork.ImportImage(source);
          // The image bytes are kept in the job as a base64 string under the chosen name.
          Change(() => Job.Assets[key] = Convert.ToBase64String(bytes));
          break;
        }
      case "studio_open_job":
        {
          var path = ApiPath(args, ".labeljob");
          // The size check runs before the file is read, so an oversized job is never loaded.
          if (new FileInfo(path).Length > 64_000_000) throw new ArgumentException("Job exceeds 64 MB.");
          var next = Persistence.Read<LabelJob>(path);
          Plans.Freeze(next); Change(() => Job = next);
          break;
        }
      case "studio_save_job":
        {
          var path = ApiPath(args, ".labeljob", true);
          Persistence.Save(path, Job);
          // The new fingerprint is returned so the agent can send it as revision on its
          // next edit.
          return StudioApi.Text(new { path, revision = Persistence.Fingerprint(Job) });
        }
      case "studio_check":
        {
          // The check needs no revision and only reports the page count, label count and issues.
          var plan = Plans.Freeze(Job);
          return StudioApi.Text(new { plan.PageCount, plan.Labels.Count, issues = Artwork.Check(plan) });
        }
      case "studio_preview":
        {
          var plan = Plans.Freeze(Job);
          // page defaults to 0 and dpi to 90; both are checked against the plan's page range and
          // the 72–150 limit.
          int page = args.TryGetProperty("page", out var p) ? p.GetInt32() : 0;
          int dpi = args.TryGetProperty("dpi", out var d) ? d.GetInt32() : 90;
          if (page < 0 || page >= plan.PageCount || dpi < 72 || dpi > 150) throw new ArgumentException("Check the page index and 72–150 dpi range.");
          var art = Artwork.Page(plan, page, true);
          // As a worked check, art of 100 by 50 at 150 dpi gives 100*50*22500/645.16, about
          // 174,400, well under the 20,000,000 cap.
          if (art.Width * art.Height * dpi * dpi / 645.16 > 20_000_000) throw new ArgumentException("Preview is too large. Reduce dpi.");
          // The preview is returned as an image content block rather than through StudioApi.Text.
          return new { content = new[] { new { type = "image", mimeType = "image/png", data = Convert.ToBase64String(Artwork.Png(art, dpi)) } }, isError = false };
        }
      case "studio_export_pdf":
        {
          var path = ApiPath(args, ".pdf", true);
          var plan = Plans.Freeze(Job);
          // proof is optional and defaults to false.
          bool proof = args.TryGetProperty("proof", out var p) && p.GetBoolean();
          // Cancellation and apiStop are checked again after the licensing await, because either
          // can change while it is pending; the PDF is written only if both still allow it.
          await LicensingClient.RequireProduction(); cancellation.ThrowIfCancellationRequested();
          if (apiStop is null) throw new ArgumentException("MCP access was disabled.");
          File.WriteAllBytes(path, PdfOutput.Create(plan, proof, false));
          // The export is logged against the plan, and the history view is refreshed to show it.
          Persistence.Event(plan, "MCP PDF exported", Path.GetFileName(path));
          RefreshHistory();
          return StudioApi.Text(new { path, pages = plan.PageCount, jobPlanId = plan.PlanId });
        }
      default:
        throw new ArgumentException("Unknown tool.");
    }
    // Only editing tools that ended with break reach this line.
    status.Text = "MCP: " + name + " completed. Undo is available.";
    return StudioApi.Text(ApiState());
  }
  internal void VerifyOperatorManual(string path)
  {
    // Autosave is stopped so this check leaves the working file untouched.
    autosave.Stop(); Show();
    // Guide is called twice. The second call must reuse the same window rather than open a
    // duplicate.
    Guide(); var manual = operatorManual ?? throw new Exception("Manual window missing");
    if (!manual.IsVisible || !IsEnabled) throw new Exception("Manual blocked editor");
    Guide(); if (!ReferenceEquals(manual, operatorManual)) throw new Exception("Duplicate manual window");
    manual.VerifySearch();
    // The editor must stay usable while the manual remains open.
    string beforeTitle = Job.Title;
    Change(() => Job.Title = "Manual open edit check");
    if (Job.Title != "Manual open edit check" || !manual.IsVisible) throw new Exception("Editing while manual open failed");
    // UpdateLayout runs before the capture, so ActualWidth and ActualHeight reflect the current
    // layout; Ceiling rounds the size up to whole pixels.
    Change(() => Job.Title = beforeTitle); manual.UpdateLayout();
    // Renders the open manual to a screenshot.
    var b = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(manual.ActualWidth), (int)Math.Ceiling(manual.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);
    b.Render(manual);
    var e = new System.Windows.Media.Imaging.PngBitmapEncoder(); e.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
    using (var f = File.Create(Path.Combine(path,"ui-operator-manual.png"))) e.Save(f);
    manual.Close();
    // Closing the manual must clear the editor's reference to it.
    if(operatorManual!=null) throw new Exception("Manual reference not cleared");
    // Closing the editor must also close the manual.
    Guide(); manual=operatorManual!;
    Close(); if(manual.IsVisible) throw new Exception("Manual remained after editor closed");
  }
  internal void VerifyStudioRoutes(string path)
  {
    autosave.Stop();
    NewJob(); tabs.SelectedIndex=1;
    // Single throws if the catalogue holds no L4853REV stock, or more than one.
    var selected=Persistence.Catalogue().Single(s=>s.Code=="L4853REV");
    Job.Stock=selected;
    Job.Objects=
    [
      new DesignObject{Kind=ObjectKind.Text,Text="ROUND LABEL",X=14,Y=18,Width=23,Height=8,FontSize=8},
      new DesignObject{Kind=ObjectKind.Ellipse,X=20,Y=30,Width=8,Height=8,Fill="#21A8A3"}
    ];
    RefreshAll();
    SelectObjects(Job.Objects);
    GroupSelected();
    // After grouping, both objects must share one non-empty group name.
    if(Job.Objects.Select(o=>o.Group).Distinct().Count()!=1 || Job.Objects[0].Group.Length==0)
      throw new Exception("Group command failed");
    AlignArea(1,1);
    Duplicate();
    // Duplicating a two-object group must give four objects with the two copies selected; undo
    // must bring the count back to two.
    if(Job.Objects.Count!=4 || Selected.Count!=2) throw new Exception("Duplicate group failed");
    Undo(false);
    if(Job.Objects.Count!=2) throw new Exception("Undo duplicate failed");
    RefreshAll();
    SelectObjects(Job.Objects);UngroupSelected();
    if(Title!=Brand.WindowTitle || Icon==null || designView.ContextMenu==null ||
       layers.ContextMenu==null || dataGrid.ContextMenu==null || rulerX.Width!=designView.Width)
      throw new Exception("Editor UI controls missing");
    var designTab=(FrameworkElement)((TabItem)tabs.Items[1]).Content;
    foreach(var menu in new[]{designTab.ContextMenu,designView.ContextMenu,layers.ContextMenu})
    {
      if(menu==null)throw new Exception("Design context menu missing");
      // The selection is captured before the menu opens, so any change caused by opening it can be
      // detected.
      var ids=Selected.Select(o=>o.Id).ToArray();
      // Raising Opened lets any handler that fills the menu on opening run before the items are
      // inspected.
      menu.RaiseEvent(new System.Windows.RoutedEventArgs(ContextMenu.OpenedEvent));
      // Root items and their direct submenu items are checked; deeper levels are not.
      foreach(var menuItem in menu.Items.OfType<MenuItem>().SelectMany(i=>new[]{i}.Concat(i.Items.OfType<MenuItem>())))
      {
        if(menuItem.Header is TextBlock h && (h.Text.Contains("â€")||h.Text.Contains("â†")))
          throw new Exception("Garbled menu text");
      }
      // Submenus count as rows: a root may not merely scroll hundreds
      // of hidden commands, and each branch must also stay bounded.
      if(menu.Items.Count>11 || menu.Items.OfType<MenuItem>().Count(i=>i.HasItems)!=9)
        throw new Exception("Design context menu is not compact and grouped");
      if(menu.Items.OfType<MenuItem>().Any(i=>i.Items.Count>9))
        throw new Exception("Design submenu is too long");
      if(!ids.SequenceEqual(Selected.Select(o=>o.Id))) throw new Exception("Opening context menu changed selection");
    }
    var registration=new RegistrationWindow();
    try
    {
      // Measure the full scrollable surface, not just the initial
      // visible window. Important inputs must not escape the sheet.
      var scroller=(FrameworkElement)registration.Content;
      // The registration content is laid out at a fixed 720 by 810 before capture. The window is
      // closed in finally even if rendering throws.
      scroller.Measure(new System.Windows.Size(720,810));
      scroller.Arrange(new System.Windows.Rect(0,0,720,810));scroller.UpdateLayout();
      var registrationBitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(720,810,96,96,
        System.Windows.Media.PixelFormats.Pbgra32);
      registrationBitmap.Render(scroller);
      var registrationEncoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
      registrationEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(registrationBitmap));
      using var registrationStream=File.Create(Path.Combine(path,"ui-registration-v030.png"));
      registrationEncoder.Save(registrationStream);
    }
    finally{registration.Close();}
    // A fixed coordinate readout keeps the screenshot the same from run to run.
    mouseCoordinates.Text="X: 25.5 mm    Y: 25.5 mm";
    SaveUi(Path.Combine(path,"ui-design-v031.png"));
    // Product shapes are fixed catalogue boundaries. The same object
    // must fit once in an oval, which is otherwise non-rectangular.
    var ovalMark=new PageArt{Width=60,Height=40,Marks=[new VectorInk(new System.Windows.Media.EllipseGeometry(new System.Windows.Rect(1,1,58,38)),
      System.Windows.Media.Color.FromRgb(22,110,100))]};
    // A 60 by 40 oval drawing is rendered to PNG and embedded as the test image.
    Job.Assets["fit-test.png"]=Convert.ToBase64String(Artwork.Png(ovalMark,254,false));
    Job.Stock.Shape=DieShape.Oval; Job.Stock.Width=58.42;Job.Stock.Height=42.33;
    Job.Objects=[new DesignObject{Kind=ObjectKind.Image,Name="Product artwork",AssetId="fit-test.png",Width=40,Height=40,X=4,Y=4}];
    RefreshAll();SelectObjects(Job.Objects);RestoreImageProportions();
    // The image's proportions are 40/60, about 0.6667. After the restore command, the 40 by 40
    // object's height-to-width ratio must fall within 0.002 of that.
    if(Math.Abs(Job.Objects[0].Height/Job.Objects[0].Width-666.666/1000)>0.002)
      throw new Exception("Restore image proportions failed");
    FitSelection(true,false); double oldWidth=Job.Objects[0].Width; SizeSelection(1.05);
    // Undoing the 1.05 scale must bring the width back to within 0.001 of its value after fitting.
    Undo(false); if(Math.Abs(Job.Objects[0].Width-oldWidth)>0.001) throw new Exception("Undo artwork scale failed");
    SelectObjects(Job.Objects);AlignArea(1,1);FitView();
    SaveUi(Path.Combine(path,"ui-product-fit-v031.png"));
    File.WriteAllBytes(Path.Combine(path,"oval-product-fit.pdf"),PdfOutput.Create(Plans.Freeze(Job),false,false));
    // The output page must carry no marks from this job, so screen-only rulers cannot leak into
    // print.
    if(Artwork.Page(Plans.Freeze(Job),0,true).Marks.Count!=0) throw new Exception("Screen rulers entered output marks");
  }
  internal void VerifyTransparency(string path)
  {
    // A 7 by 7 BGRA image starts all white and opaque. A dark ring is drawn where x or y is 1 or 5
    // within 1..5, enclosing white pixels at 2..4, and pixel (0,0) is set to light grey 240.
    byte[] initialPixels = Enumerable.Repeat((byte)255, 7 * 7 * 4).ToArray();
    for (int cy = 1; cy < 6; cy++)
      for (int cx = 1; cx < 6; cx++)
        if (cx is 1 or 5 || cy is 1 or 5)
        {
          int index = (cy * 7 + cx) * 4;
          initialPixels[index] = 30; initialPixels[index + 1] = 90; initialPixels[index + 2] = 20;
        }
    initialPixels[0]=initialPixels[1]=initialPixels[2]=240;
    var sourceEncoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
    sourceEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(System.Windows.Media.Imaging.BitmapSource.Create(
      7,7,96,96,System.Windows.Media.PixelFormats.Bgra32,null,initialPixels,7*4)));
    using var sourceStream=new MemoryStream(); sourceEncoder.Save(sourceStream);
    byte[] sourcePng=sourceStream.ToArray();
    // Alpha of pixel (x,y) is at (y*7+x)*4+3. At threshold 0, byte 3 (the grey corner) must stay
    // opaque and byte 7 (pure white at (1,0)) must become transparent.
    byte[] pure=ConvertToStraightBgra(ImageTransparency.RemoveOutsideWhite(sourcePng,0));
    if(pure[3]!=255 || pure[7]!=0) throw new Exception("Pure-white threshold failed");
    // At threshold 20, byte 3 (the grey corner) must go, byte 99 (enclosed white at (3,3)) must
    // stay, and byte 35 (ring pixel (1,1)) must stay.
    byte[] outsideOnly=ConvertToStraightBgra(ImageTransparency.RemoveOutsideWhite(sourcePng,20));
    if(outsideOnly[3]!=0 || outsideOnly[99]!=255 || outsideOnly[35]!=255)
      throw new Exception("Outside removal damaged enclosed whites or artwork");
    autosave.Stop();Job=Templates.Sample(Persistence.Catalogue().Single(s=>s.Code=="L4853REV"));
    string original=Convert.ToBase64String(sourcePng);
    Job.Assets["source.png"]=original;
    var first=new DesignObject{Kind=ObjectKind.Image,AssetId="source.png",X=5,Y=5,Width=35,Height=35};
    // The clone gets a new ID but shares the same asset, so the check can confirm that edits to
    // one image leave the other alone.
    var independent=Persistence.Clone(first);independent.Id=Guid.NewGuid().ToString();
    Job.Objects=[first,independent];tabs.SelectedIndex=1;
    RefreshAll();SelectObjects(new[]{first});
    first.Locked=true;
    bool blocked=false;
    // Background removal on a locked image must throw ArgumentException.
    try{ApplyWhiteBackgroundRemoval(20);}catch(ArgumentException){blocked=true;}
    if(!blocked)throw new Exception("Locked image changed");
    first.Locked=false;
    SetPaintTool(PaintTool.Bucket);SetPaintTool(PaintTool.Select);
    // After switching back to Select, a PaintAt call must do nothing and return false.
    if(paintTool!=PaintTool.Select || PaintAt(new System.Windows.Point(1,1)))
      throw new Exception("Pick failed to exit bucket mode");
    // The other exits must be equally immediate, not a UI set/reset.
    SetPaintTool(PaintTool.Eyedropper);SetPaintTool(PaintTool.Select);
    if(paintTool!=PaintTool.Select)throw new Exception("Pick failed to exit eyedropper");
    ApplyWhiteBackgroundRemoval(20);
    // Removal must give the first object a new asset and leave both the shared asset and the other
    // object untouched.
    if(first.AssetId=="source.png" || independent.AssetId!="source.png" || Job.Assets["source.png"]!=original)
      throw new Exception("Original or shared image changed");
    Persistence.Save(Path.Combine(path,"transparency.labeljob"),Job);
    var restored=Persistence.Read<LabelJob>(Path.Combine(path,"transparency.labeljob"));
    var restoredPixels=ConvertToStraightBgra(Convert.FromBase64String(restored.Assets[restored.Objects[0].AssetId]));
    // Alpha of the first pixel must still be 0 after saving and reading back, showing the
    // transparency is stored in the file.
    if(restoredPixels[3]!=0) throw new Exception("Transparency did not persist");
    Undo(false);if(Job.Objects[0].AssetId!="source.png")throw new Exception("Transparency undo failed");
  }
  internal void VerifyRoutes(string path)
  {
    autosave.Stop();NewJob();
    stockSearch.Text="LP21/63";
    // Typing into the search box filters the list straight away; LP21/63 must match exactly one
    // stock and Avery L7173 exactly three.
    if(stockList.Items.Count!=1)throw new Exception("Packet search failed.");
    UseStock((Stock)stockList.Items[0]);
    Job.Objects=Templates.Build("Address",Job.Stock);
    Job.Records=Templates.Sample(Job.Stock).Records;RefreshAll();
    tabs.SelectedIndex=1;
    RefreshDesign();
    var plan=Plans.Freeze(Job);
    // A fresh address job on this stock must pass preflight with no issues before the proof PDF is
    // written.
    if(Artwork.Check(plan).Count>0)
      throw new Exception("Novice address proof preflight failed.");
    File.WriteAllBytes(Path.Combine(path,"novice-address-proof.pdf"),
      PdfOutput.Create(plan,true,false));
    SaveUi(Path.Combine(path,"ui-design.png"));
    tabs.SelectedIndex=0;RefreshStocks();
    SaveUi(Path.Combine(path,"ui-stock.png"));
    stockSearch.Text="Avery L7173";
    if(stockList.Items.Count!=3)throw new Exception("Regional packet-code UI search failed.");
    SaveUi(Path.Combine(path,"ui-catalogue-l7173.png"));
    stockSearch.Text="LP21/63";
    // The ID values have leading zeros, and the restored plan must still identify its first label
    // as 00007.
    var table=DataImport.Csv("Asset,Name\n00007,Tool A\n00008,Tool B\n");
    Job.Records=table.Records;Job.IdField="Asset";
    Job.Objects=Templates.Build("Inventory · QR",Job.Stock,false);
    RefreshData();
    Plans.Freeze(Job);
    Persistence.Save(Path.Combine(path,"advanced-import.labeljob"),Job);
    var restored=Plans.Freeze(Persistence.Read<LabelJob>(Path.Combine(path,"advanced-import.labeljob")));
    if(restored.Labels[0].Identifier!="00007")throw new Exception("Advanced import identity changed.");
    tabs.SelectedIndex=2;SaveUi(Path.Combine(path,"ui-data.png"));
    tabs.SelectedIndex=3;RefreshCalibration();SaveUi(Path.Combine(path,"ui-align.png"));
    tabs.SelectedIndex=4;RefreshPrint();SaveUi(Path.Combine(path,"ui-print.png"));
    // The recovery file is damaged on purpose. A new window's SaveRecovery must leave it byte for
    // byte as it was, after which a valid job is saved over it.
    File.WriteAllText(recovery,"{broken recovery");
    var emergency=new MainWindow();emergency.autosave.Stop();emergency.SaveRecovery();emergency.Close();
    if(File.ReadAllText(recovery)!="{broken recovery")throw new Exception("A damaged recovery was overwritten.");
    Persistence.Save(recovery,Job);
  }
  /// <summary>
  /// The window content is laid out at a fixed 1460 by 880 and captured at 96 dpi, so every
  /// screenshot has the same size; any existing file at the path is replaced.
  /// </summary>
  void SaveUi(string path){
    var root=(FrameworkElement)Content; root.Measure(new System.Windows.Size(1460,880)); root.Arrange(new System.Windows.Rect(0,0,1460,880)); root.UpdateLayout();
    var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(1460,880,96,96,System.Windows.Media.PixelFormats.Pbgra32);
    bitmap.Render(root);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using var stream=File.Create(path);encoder.Save(stream);
  }
}
