/*
 * Drives the print screen and an end-to-end check of the automation API. The print tab lays out
 * three columns: print controls, a zoomable sheet preview, and production history. RefreshPrint
 * rebuilds the controls from the current Job on each call, so edited fields show saved values
 * again after every change. Preview, manifest, PDF export and printing all work from the plan that
 * Plan() caches against the job's fingerprint. ExportPdf and Print await the licensing gate before
 * doing any work. ValidateTicket checks a driver's print ticket against a plan. VerifyApi runs a
 * second copy of this program over stdio JSON-RPC and asserts how this window's live job reacts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Printing;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Microsoft.Win32;
namespace LabelStudio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each failed check throws, so the summary file at the end is written only when every step
    /// passed. The catch-free try ends in a finally that stops the API, closes the child's input
    /// and kills it if it has not exited within four seconds.
    /// </summary>
    internal void VerifyApi(string path)
    {
        autosave.Stop();
        // Single throws unless exactly one catalogue entry has this code, so a missing or
        // duplicated sample stock stops the check here.
        Job=Templates.Sample(Persistence.Catalogue().Single(s=>s.Code=="L4853REV"), 1);
        // Unwraps a tool result. It throws with the whole result when isError is true; otherwise
        // it parses the first content item's text as JSON. For example, a text of {"revision":"a"}
        // yields that object.
        static JsonElement Data(JsonElement result) { if(result.GetProperty("isError").GetBoolean())throw new Exception(result.ToString()); var text=result.GetProperty("content")[0].GetProperty("text").GetString()!; return JsonSerializer.Deserialize<JsonElement>(text)!; }
        // The inverse of Data: it passes only when the tool reported an error, so an accepted
        // request fails the check.
        static void Reject(JsonElement result) { if(!result.GetProperty("isError").GetBoolean())throw new Exception("Unsafe API operation accepted"); }
        Job.Objects=new List<DesignObject>();
        // Tool paths resolve against apiFolder, as the existence check for "automation.labeljob"
        // shows. Deleting any earlier copy means the save check and the overwrite refusal below
        // test this run, not a file left over from before.
        apiFolder=Path.Combine(path,"mcp-files"); Directory.CreateDirectory(apiFolder); string file=Path.Combine(apiFolder,"automation.labeljob"); if(File.Exists(file))File.Delete(file);
        StartApi();
        // Starts this same executable with --mcp. Shell execution is off because redirecting the
        // standard streams requires it.
        var info=new ProcessStartInfo(Environment.ProcessPath!,"--mcp"){RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true};
        // sequence supplies the JSON-RPC ids, so the first request has id 1.
        using var process=Process.Start(info)!; int sequence=0;
        // Sends one request as a single line and flushes so the child sees it at once. It then
        // reads exactly one line as the reply. A null line means the child closed its output,
        // which is reported as an exception.
        JsonElement Request(string method,object p) { process.StandardInput.WriteLine(StudioApi.Serialize(new{jsonrpc="2.0",id=++sequence,method,@params=p})); process.StandardInput.Flush(); return JsonSerializer.Deserialize<JsonElement>(Pump(process.StandardOutput.ReadLineAsync())??throw new Exception("MCP process ended"))!; }
        // Returns only the result member of a tools/call reply; Data or Reject then decide whether
        // it counts as success.
        JsonElement Call(string name,object arguments)=>Request("tools/call",new{name,arguments}).GetProperty("result");
        try {
            // The server must echo this exact protocol version; any other value fails the
            // negotiation.
            var init=Request("initialize",new{protocolVersion="2025-11-25",capabilities=new{},clientInfo=new{name="acceptance",version="1"}}); if(init.GetProperty("result").GetProperty("protocolVersion").GetString()!="2025-11-25")throw new Exception("MCP negotiation failed");
            // A notification carries no id and gets no reply, so it is written directly rather
            // than through Request, which would block waiting for a line.
            process.StandardInput.WriteLine(StudioApi.Serialize(new{jsonrpc="2.0",method="notifications/initialized"})); process.StandardInput.Flush();
            // The exact tool count is asserted, so adding or removing a tool requires changing 38
            // here.
            var tools=Request("tools/list",new{}); if(tools.GetProperty("result").GetProperty("tools").GetArrayLength()!=38)throw new Exception("MCP tools missing");
            Data(Call("studio_job_schema",new{}));
            // The revision token goes with each mutating call; a call that carries an outdated
            // token must be refused.
            var state=Data(Call("studio_get_state",new{})); string revision=state.GetProperty("revision").GetString()!;
            var changed=new{bleed=1,ink="Cmyk",textArea=new TextArtBox(13,16,24,16),revision};
            // Checks this window's own Job rather than the reply, which proves the child process
            // changed the running instance.
            state=Data(Call("studio_set_output",changed)); if(Job.Bleed!=1||Job.Ink!=InkMode.Cmyk||Job.TextArea==null)throw new Exception("Live UI job not updated");
            // changed still holds the revision from before the update, so the identical call must
            // now be rejected.
            Reject(Call("studio_set_output",changed)); // a second request from the old revision is stale
            // Sends back the complete job just returned, under the fresh revision, as a round trip
            // of the whole job.
            revision=state.GetProperty("revision").GetString()!; state=Data(Call("studio_replace_job",new{job=state.GetProperty("job"),revision}));
            revision=state.GetProperty("revision").GetString()!; Data(Call("studio_save_job",new{path="automation.labeljob",revision}));
            if(!File.Exists(file))throw new Exception("MCP did not save job");
            // A path climbing out of apiFolder must be refused. The next call must also fail,
            // because the target file now exists.
            Reject(Call("studio_save_job",new{path="../escape.labeljob",revision}));
            Reject(Call("studio_save_job",new{path="automation.labeljob",revision}));
            Data(Call("studio_check",new{}));
            // A preview returns image content, not JSON text, so only the type of its first
            // content item is checked.
            var image=Call("studio_preview",new{page=0,dpi=72}); if(image.GetProperty("content")[0].GetProperty("type").GetString()!="image")throw new Exception("MCP image preview missing");
            // An unlicensed PDF export must be refused, and the file check below confirms nothing
            // was written anyway.
            Reject(Call("studio_export_pdf",new{path="unlicensed.pdf",revision}));
            if(File.Exists(Path.Combine(apiFolder,"unlicensed.pdf")))throw new Exception("API bypassed registration");
            // Selects the second tab, refreshes it, saves a screenshot into path, and shows the
            // window.
            tabs.SelectedIndex=1; RefreshAll(); SaveUi(Path.Combine(path,"ui-bleed-artbox-colour.png")); Show();
            ApiGuide();
            if(apiManual==null||!apiManual.IsVisible)throw new Exception("API guide inaccessible");
            apiManual.Close();
            // Stopping the API must make its operations unavailable again, then restart for stdio shutdown.
            StopApi(); Reject(Call("studio_get_state",new{})); StartApi(); Data(Call("studio_get_state",new{}));
            // Lists every check above; it is written only after all of them passed.
            File.WriteAllText(Path.Combine(path,"mcp-checks.txt"),"PASS stdio initialize/tools/list/call, live mutation, complete job round trip, stale revision rejection, folder confinement, overwrite guard, image preview, unlicensed PDF denial, guide window, disable access\n");
        } finally { StopApi(); process.StandardInput.Close(); if(!process.WaitForExit(4000))process.Kill(); }
    }
    /// <summary>
    /// Returns the cached plan while the job's fingerprint matches and freezes a new one otherwise.
    /// Setting frozen and frozenFingerprint directly, as Inspect does, makes Plan return that
    /// stored plan until the job is edited.
    /// </summary>
    private JobPlan Plan() { string current=Persistence.Fingerprint(Job); if(frozen==null||frozenFingerprint!=current){frozen=Plans.Freeze(Job);frozenFingerprint=current; } return frozen; }
    /// <summary>
    /// Columns are a fixed 365 for controls, the remaining width for the preview, and a fixed 290
    /// for history.
    /// </summary>
    private UIElement PrintTab() {
        var root=new Grid(); root.ColumnDefinitions.Add(new(){Width=new(365)}); root.ColumnDefinitions.Add(new()); root.ColumnDefinitions.Add(new(){Width=new(290)});
        root.Children.Add(UI.Card(UI.Scroll(printControls)));
        var preview=new DockPanel(); var bar=new WrapPanel(); DockPanel.SetDock(bar,Dock.Top); preview.Children.Add(bar);
        // Previous stops at sheet 0. Next increments without a limit, and RefreshPrint then clamps
        // it to the last sheet.
        bar.Children.Add(UI.Button("← Previous sheet",()=>{printPage=Math.Max(0,printPage-1);RefreshPrint();}));
        bar.Children.Add(UI.Button("Next sheet →",()=>{printPage++;RefreshPrint();}));
        // Zoom ranges from 0.2 to 2 and starts at 0.55; each change redraws the sheet view.
        var zoom=new Slider{Minimum=.2,Maximum=2,Value=.55,Width=140}; zoom.ValueChanged+=(_,_)=>{sheetView.Zoom=zoom.Value;sheetView.Refresh();}; bar.Children.Add(zoom);
        var scroll=new ScrollViewer{Content=new Border{Child=sheetView,Margin=new(15),HorizontalAlignment=HorizontalAlignment.Center},HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; preview.Children.Add(scroll);
        var card=UI.Card(preview); Grid.SetColumn(card,1); root.Children.Add(card);
        var history=new StackPanel(); history.Children.Add(UI.Text("Production history",22,true)); history.Children.Add(UI.Text("Frozen records distinguish an export, a submitted print request and your confirmation that labels physically printed.",12)); history.Children.Add(historyList);
        // Replaces the job with a clone of the stored plan's job. It then pins that plan as frozen
        // so the preview shows its PlanId, not a re-frozen one.
        history.Children.Add(UI.Button("Inspect selected plan",()=>{if(historyList.SelectedItem is HistoryItem h){var p=Persistence.Read<JobPlan>(h.Path);Change(()=>Job=Persistence.Clone(p.Job),true);frozen=p;frozenFingerprint=Persistence.Fingerprint(Job);RefreshPrint();status.Text="Inspecting frozen plan "+p.PlanId+". Editing creates a new plan.";}}));
        history.Children.Add(UI.Button("Reprint selected records…",Reprint));
        // Cancelling the prompt returns null and records nothing. Otherwise the typed text is
        // added as an event on the stored plan.
        history.Children.Add(UI.Button("Confirm physically produced",()=>{if(historyList.SelectedItem is HistoryItem h){var p=Persistence.Read<JobPlan>(h.Path);var text=UI.Ask(this,"Physical production","Record what you checked (for example all five sheets, alignment and barcode scans). This records your confirmation.","");if(text==null)return;Persistence.Event(p,"User-confirmed physical production",text);RefreshHistory();}}));
        // Deletes the whole folder holding the selected record, but only if it lies under
        // Root/History. The trailing separator stops a sibling folder such as HistoryOld from
        // passing the prefix test.
        history.Children.Add(UI.Button("Delete selected private history",()=>{if(historyList.SelectedItem is not HistoryItem h)return; string folder=Path.GetDirectoryName(Path.GetFullPath(h.Path))!; string root=Path.GetFullPath(Path.Combine(Persistence.Root,"History"))+Path.DirectorySeparatorChar; if(!folder.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Unexpected history location."); Directory.Delete(folder,true);RefreshHistory();status.Text="Deleted the selected local history. Files exported elsewhere remain in their chosen locations.";}));
        // Clearing recoveryEnabled along with stopping the timer keeps the recovery copy from
        // being written again this session.
        history.Children.Add(UI.Button("Delete local recovery copy",()=>{recoveryEnabled=false;autosave.Stop();if(File.Exists(recovery))File.Delete(recovery);status.Text="Recovery deleted; autosave paused until the app restarts. Save your job if needed.";}));
        history.Children.Add(UI.Text("Printer testing",17,true)); history.Children.Add(UI.Text("Actual Brother model and stock: pending. No sheet format is physically qualified yet. PDF measurements and software decoding do not replace a fresh-sheet print and scan test.",12));
        var side=UI.Card(UI.Scroll(history)); Grid.SetColumn(side,2); root.Children.Add(side);
        // Divides the click position by the view's scale, then applies the inverse of the feed
        // transform to get stock coordinates. The first slot containing the point toggles: Remove
        // returns false when the slot is not excluded, and then it is added.
        sheetView.MouseLeftButtonDown += (_,e)=>{ if(sheetView.Art==null)return; var p=e.GetPosition(sheetView); p=new Point(p.X/(Artwork.Dip*sheetView.Zoom),p.Y/(Artwork.Dip*sheetView.Zoom)); var transform=Plans.Feed(Job);transform.Invert();p=transform.Transform(p); var slots=Job.Stock.Positions();int index=slots.FindIndex(s=>new Rect(s.X,s.Y,s.Width,s.Height).Contains(p)); if(index>=0)Change(()=>{if(!Job.ExcludedPositions.Remove(index))Job.ExcludedPositions.Add(index);},true); };
        return root;
    }
    private void RefreshPrint() {
        printControls.Children.Clear(); printControls.Children.Add(UI.Text("Preview every sheet",24,true)); printControls.Children.Add(planInfo); printControls.Children.Add(preflight);
        // If the plan has zero pages, Math.Clamp(printPage,0,-1) throws because min exceeds max.
        // The catch then shows "The plan needs attention" and clears the preview. Only the first
        // five issues of this page are listed.
        try { var plan=Plan(); printPage=Math.Clamp(printPage,0,plan.PageCount-1);sheetView.Art=Artwork.Page(plan,printPage,true,false,true);sheetView.Paper=Artwork.Parse(Job.SubstrateColour);sheetView.Refresh();planInfo.Text=$"{plan.Labels.Count} labels requested\n{plan.PageCount} sheets required\n{plan.Unused} unused positions\nSheet {printPage+1} of {plan.PageCount} · {plan.Job.Stock.SheetName}\n{LayoutSettings.ColourNames[(int)plan.Job.Ink]} · bleed {plan.Job.Bleed:0.##} mm\n{plan.PlanId} · {(plan.Job.Calibration.Applied?"calibrated for "+plan.Job.Calibration.Name:"uncalibrated")}";var issues=sheetView.Art.Issues;preflight.Text=issues.Count==0?"This page has no layout errors. Export and print check every page.":string.Join("\n",issues.Take(5).Select(i=>i.Message));preflight.Foreground=issues.Count>0?Brushes.Firebrick:Brushes.DarkGreen; } catch(Exception ex){planInfo.Text="The plan needs attention";preflight.Text=ex.Message;preflight.Foreground=Brushes.Firebrick;sheetView.Art=null;sheetView.Refresh();}
        // Offline bypass toggle
        if (LicensingClient.OfflineBypassAvailable)
        {
            // The label reflects whether the bypass is active. Clicking enables it, then rebuilds
            // the controls so the label updates.
            printControls.Children.Add(UI.Button(LicensingClient.OfflineBypassActive ? "Offline printing bypass active" : "Enable offline printing bypass", () => {
                LicensingClient.EnableOfflineBypass();
                RefreshPrint();
                status.Text = "Offline bypass enabled for this session. You can now print or export PDF.";
            }));
        }
        // Preflight check button
        printControls.Children.Add(UI.Button("Check all records and pages",()=>{ var all=Artwork.Check(Plan());preflight.Text=all.Count==0?"All selected records and pages passed software layout checks.":string.Join("\n",all.Take(15).Select(i=>i.Message));preflight.Foreground=all.Count==0?Brushes.DarkGreen:Brushes.Firebrick;}));
        // Export & print
        printControls.Children.Add(UI.Button("Export print PDF…",()=>ExportPdf(false,false)));
        printControls.Children.Add(UI.Button("Export outline proof PDF…",()=>ExportPdf(true,false)));
        printControls.Children.Add(UI.Button("Print single-sided…",Print));
        // Does nothing when no print submission is in progress.
        printControls.Children.Add(UI.Button("Cancel active print submission",() => { activeWriter?.CancelAsync(); }));
        // Writes the manifest as UTF-8 with a byte order mark and logs a "Manifest exported" event
        // on the plan.
        printControls.Children.Add(UI.Button("Export identifier manifest CSV…",()=>{var plan=Plan();var dialog=new SaveFileDialog{Filter="CSV manifest|*.csv",FileName=plan.PlanId+"-manifest.csv"}; if(dialog.ShowDialog(this)==true){File.WriteAllText(dialog.FileName,Plans.Manifest(plan),new System.Text.UTF8Encoding(true));Persistence.Event(plan,"Manifest exported",Path.GetFileName(dialog.FileName));RefreshHistory();}}));
        // Position selection
        printControls.Children.Add(UI.Text("Positions on a fresh sheet",17,true)); printControls.Children.Add(UI.Text("Click a label to include/exclude that position on every sheet. Outlines show only in this preview and proof PDFs. Selected positions do not make re-feeding partly peeled sheets safe; some Brother models prohibit it.",12));
        printControls.Children.Add(UI.Button("Use all positions",()=>Change(()=>Job.ExcludedPositions.Clear(),true)));
        // Shows stored zero-based indexes as one-based numbers; stored {0,2} displays as "1,3".
        var excluded=UI.Field(printControls,"Excluded positions (1-based, comma separated)",string.Join(",", Job.ExcludedPositions.OrderBy(i=>i).Select(i=>i+1)));
        // Each entry minus one gives the stored index, with duplicates dropped; "3, 3,1" becomes
        // [2,0]. int.Parse throws on non-numeric text.
        printControls.Children.Add(UI.Button("Apply position selection",()=>Change(()=>Job.ExcludedPositions=excluded.Text.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(v=>int.Parse(v)-1).Distinct().ToList(),true)));
        // Estimate
        printControls.Children.Add(UI.Text("Cost estimate",17,true)); var sheetCost=UI.Field(printControls,"Your cost per blank sheet",Job.SheetCost.ToString());var printCost=UI.Field(printControls,"Your printing cost per sheet",Job.PrintingCost.ToString());var currency=UI.Field(printControls,"Currency",Job.Currency);
        // The negative-cost check runs inside the change, after both costs are parsed. The
        // estimate shown afterwards comes from a fresh Plan() call.
        printControls.Children.Add(UI.Button("Calculate estimate",()=>{Change(()=>{Job.SheetCost=decimal.Parse(sheetCost.Text);Job.PrintingCost=decimal.Parse(printCost.Text);Job.Currency=currency.Text;if(Job.SheetCost<0||Job.PrintingCost<0)throw new ArgumentException("Costs cannot be negative.");},true);status.Text=$"Estimate: {Plan().Estimate:0.00} {Job.Currency} using your per-sheet costs. No toner usage is inferred.";}));
        RefreshHistory();
    }
    /// <summary>
    /// The licence check must complete before the export starts. Any failure, including a refused
    /// licence, appears in a message box instead of escaping the async void method.
    /// </summary>
    private async void ExportPdf(bool proof,bool calibration) {
        try{
            await LicensingClient.RequireProduction();
            ExportPdfCore(proof,calibration);
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"PRINT LABEL STUDIO");}
    }
    private void ExportPdfCore(bool proof,bool calibration) {
        // For example, a proof of a calibrated job suggests
        // "<PlanId>-outline-proof-CALIBRATED.pdf"; calibration takes precedence over proof in the
        // suffix.
        var plan=Plan(); var suffix=calibration?"-calibration":proof?"-outline-proof":"-labels"; if(plan.Job.Calibration.Applied)suffix+="-CALIBRATED";
        var dialog=new SaveFileDialog{Filter="PDF document|*.pdf",FileName=plan.PlanId+suffix+".pdf"}; if(dialog.ShowDialog(this)!=true)return;
        // Writes to a uniquely named temporary file beside the target and then moves it over the
        // target, so the target is only ever replaced by a complete file. Cancellation is checked
        // between the two steps, and the finally removes the temporary file whenever the move did
        // not happen.
        OperationProgress.Run(this,"Export PDF",(report,cancel)=>{var bytes=PdfOutput.Create(plan,proof,calibration,report);report("Saving PDF",0,0);var temporary=dialog.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temporary,bytes);cancel.ThrowIfCancellationRequested();File.Move(temporary,dialog.FileName,overwrite:true);}finally{if(File.Exists(temporary))File.Delete(temporary);}return true;});
        // Calibration exports are not recorded in the plan history.
        if(!calibration)Persistence.Event(plan,proof?"Outline proof exported":"PDF exported",Path.GetFileName(dialog.FileName));
        status.Text="Exported "+Path.GetFileName(dialog.FileName)+" · print at actual size, single-sided"; RefreshHistory();
    }
    /// <summary>
    /// Ticket and capability sizes are in 1/96 inch and are converted with /96*25.4. For example,
    /// 793.7 units gives 210.0 mm. Landscape orientations swap width and height before the
    /// comparison, which allows 0.3 mm of tolerance.
    /// </summary>
    public static void ValidateTicket(JobPlan plan,PrintTicket ticket,PrintCapabilities caps) {
        var expected=Plans.PageSize(plan.Job); double width=ticket.PageMediaSize?.Width??0,height=ticket.PageMediaSize?.Height??0; if(ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)(width,height)=(height,width);
        if(Math.Abs(width/96*25.4-expected.Width)>.3||Math.Abs(height/96*25.4-expected.Height)>.3)throw new ArgumentException($"Driver page is {width/96*25.4:0.##} × {height/96*25.4:0.##} mm; this job needs {expected.Width:0.##} × {expected.Height:0.##} mm. Choose the correct size. No fit-to-page scaling was performed.");
        if(ticket.Duplexing!=Duplexing.OneSided)throw new ArgumentException("The driver has not confirmed single-sided output. Select single-sided / simplex.");
        // A ticket without a scaling factor passes this check.
        if(ticket.PageScalingFactor is int scale&&scale!=100)throw new ArgumentException("Choose 100% / actual size in the driver.");
        if(ticket.CopyCount!=1)throw new ArgumentException("Use one print copy. Set record quantities in the Data screen to keep the production manifest accurate.");
        // The printable area reported by the driver, converted to millimetres like the page size.
        var imageable=caps.PageImageableArea ?? throw new ArgumentException("The driver did not report its printable area. Export PDF and verify printer settings manually."); var imageableArea=new RectangleGeometry(new Rect(imageable.OriginWidth/96*25.4,imageable.OriginHeight/96*25.4,imageable.ExtentWidth/96*25.4,imageable.ExtentHeight/96*25.4));
        // Every ink element on every sheet is tested. A vector uses its shape; an image uses its
        // box moved by its own transform. The shape is cut to the label's clip, moved to its sheet
        // position, and must lie inside the printable area. The first element that fails throws,
        // naming the sheet and position one-based.
        for(int page=0;page<plan.PageCount;page++) foreach(var art in Artwork.Page(plan,page,false,false,true).Labels) foreach(var element in art.Ink) { var shape=element is VectorInk v?v.Shape:Artwork.Move(new RectangleGeometry(((ImageInk)element).Box),((ImageInk)element).Transform); var clipped=Geometry.Combine(shape,art.Clip,GeometryCombineMode.Intersect,null); if(!Artwork.Contains(imageableArea,Artwork.Move(clipped,art.Transform)))throw new ArgumentException($"Sheet {page+1}, position {art.Position+1}: artwork reaches outside this printer's imageable area after calibration. Move the artwork inward or use a suitable printer.");} 
    }
    /// <summary>
    /// Follows the same pattern as ExportPdf: the licence gate runs first, and any failure goes to
    /// a message box.
    /// </summary>
    private async void Print() {
        try{
            await LicensingClient.RequireProduction();
            PrintCore();
        }catch(Exception ex){MessageBox.Show(this,ex.Message,"PRINT LABEL STUDIO");}
    }
    /// <summary>
    /// Prints from the cached plan, so the output matches the plan shown in the preview and
    /// history.
    /// </summary>
    private void PrintCore() {
        PrintPrepared(Plan());
    }
}
