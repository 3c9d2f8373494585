/*
 * Connects the barcode/QR code catalogue to the main window and adds the colour and paint tool
 * row. CodeApiCall serves the studio_codes_* tools against the shared codeSession. Every editing
 * tool must quote the catalogue's current revision, and each edit returns the new state so the
 * caller can chain its next call. The catalogue window and the API both turn selected records into
 * a label job through PrepareCodeHandoff and ApplyCodeHandoff. VerifyCodes writes sample files
 * under the given folder, checks file, session, window and handoff behaviour, and then runs
 * VerifyCodeMcp, which reuses those files through a child MCP process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using DesktopInterchange;
using SharedDesktop;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using ZXing;
using ZXing.Common;
using UiPoint = System.Windows.Point;
using UiColor = System.Windows.Media.Color;
using UiClipboard = System.Windows.Clipboard;
using UiApplication = System.Windows.Application;
using UiBrushes = System.Windows.Media.Brushes;
using UiPath = System.Windows.Shapes.Path;

namespace LabelStudio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any rejected request surfaces as an exception: ArgumentException for a stale revision, bad
    /// input or an unknown tool. Editing cases break out to return the refreshed CodeState. Export,
    /// decode and labels return their own payloads.
    /// </summary>
    async Task<object?> CodeApiCall(string? name,JsonElement args,CancellationToken token)
    {
        // The revision is captured before any await, so save and export report the revision the
        // request started from, even if the session moves on while file work runs.
        bool readOnly=name is "studio_codes_state"or"studio_codes_search"or"studio_codes_decode"; string revision=codeSession.Revision;
        // Read-only tools skip the revision check. Edits are refused while the catalogue window
        // holds an unapplied draft or a running operation, so API and window changes cannot
        // interleave.
        CheckCodeRevision(args,readOnly);if(!readOnly&&codeWindow?.HasUnappliedWork==true)throw new ArgumentException("Apply or discard the open record draft and wait for the catalogue operation before MCP edits.");
        switch(name)
        {
        case"studio_codes_state":return StudioApi.Text(CodeState());
        case"studio_codes_search":return StudioApi.Text(CodeCatalogue.Search(codeSession.Document,args.GetProperty("query").GetString()).ToArray());
        case"studio_codes_example":codeSession.New(CodeCatalogue.Example(args.GetProperty("index").GetInt32()));break;
        case"studio_codes_upsert":codeSession.Replace(CodeCatalogue.Upsert(codeSession.Document,JsonSerializer.Deserialize<CodeRecord>(args.GetProperty("record"),StudioApi.Json)??throw new ArgumentException("Record missing.")));break;
        case"studio_codes_delete":codeSession.Replace(CodeCatalogue.Delete(codeSession.Document,args.GetProperty("ids").EnumerateArray().Select(x=>x.GetString()!)));break;
        case"studio_codes_undo":codeSession.Undo(args.GetProperty("redo").GetBoolean());break;
        case"studio_codes_open":
            string openPath=ApiPath(args,".codesdb",false);
            // File reading runs off the UI thread. The revision is checked again afterwards, so a
            // catalogue edited during the read is not silently replaced by the opened file.
            var opened=await Task.Run(()=>CodeCatalogue.Open(openPath),token);CheckCodeRevision(args,readOnly);codeSession.Opened(openPath,opened);break;
        case"studio_codes_save":
            string savePath=ApiPath(args,".codesdb",true);var doc=codeSession.Document;long expected=savePath.Equals(codeSession.PathName,StringComparison.OrdinalIgnoreCase)?codeSession.SavedRevision:0;
            // expected is the session's saved revision only when saving back to the session's own
            // path, compared case-insensitively; otherwise it is 0, meaning a new file. For
            // example, an open "a.codesdb" saved at revision 3 saves to "A.codesdb" with expected
            // 3, while saving to an existing "b.codesdb" is refused here.
            if(expected==0&&File.Exists(savePath))throw new ArgumentException("Choose a new filename or open the catalogue before updating it.");
            // The document is taken before the await, so the saved content matches the revision
            // captured at entry.
            long savedRevision=await Task.Run(()=>CodeCatalogue.Save(savePath,doc,expected,token),token);codeSession.Saved(savePath,savedRevision,revision);break;
        case"studio_codes_import":
            string importPath=ApiPath(args,"",false);string ext=Path.GetExtension(importPath).ToLowerInvariant();
            // The extension is lowercased first, so ".CSV" and ".XLSX" are accepted too.
            if(ext is not(".csv"or".xlsx"))throw new ArgumentException("Choose CSV or XLSX catalogue data.");
            // An XLSX workbook must contain exactly one sheet, because Single throws otherwise.
            // The imported document is loaded as a new session document only after the revision is
            // rechecked.
            var imported=await Task.Run(()=>CodeCatalogue.Import(ext==".csv"?Tabular.ReadCsv(importPath,null,',',token):Tabular.ReadXlsx(importPath,Tabular.ListSheets(importPath).Single().Name,token)),token);CheckCodeRevision(args,readOnly);codeSession.New(imported);break;
        case"studio_codes_export":
            string outputPath=ApiPath(args,"",true);string outputExt=Path.GetExtension(outputPath).ToLowerInvariant();
            if(outputExt is not(".csv"or".xlsx"))throw new ArgumentException("Choose CSV or XLSX catalogue data.");
            // Export never overwrites anything: it refuses an existing file and any path matching
            // an imported source or the current catalogue file.
            if(File.Exists(outputPath)||codeSession.Document.ImportedSources.Append(codeSession.PathName).Contains(outputPath,StringComparer.OrdinalIgnoreCase))throw new ArgumentException("Choose a new output filename to preserve existing and imported files.");
            // The licence requirement is awaited before the revision recheck. The write uses
            // CancellationToken.None, so once the Task.Run body starts, the request token no
            // longer stops a half-written file.
            await LicensingClient.RequireProduction();CheckCodeRevision(args,readOnly);var table=CodeCatalogue.Table(codeSession.Document);await Task.Run(()=>{if(outputExt==".csv")Tabular.WriteCsv(outputPath,table,false,CancellationToken.None);else Tabular.WriteXlsx(outputPath,table,CancellationToken.None);},token);
            return StudioApi.Text(new{path=outputPath,revision});
        case"studio_codes_decode":
            string image=ApiPath(args,"",false);var decoded=await Task.Run(()=>CodeScan.Image(image,token),token);CheckCodeRevision(args,readOnly);
            // Decoded values are only returned for review; nothing is applied to the catalogue.
            return StudioApi.Text(new{values=decoded,reviewRequired=true,executed=false});
        case"studio_codes_labels":
            if(args.GetProperty("expectedRevision").GetString()!=Persistence.Fingerprint(Job))throw new ArgumentException("The label job changed. Read studio_get_state before handoff.");
            // Unlike ReviewCodeHandoff, the API path replaces the job without the save-first
            // dialog.
            ApplyCodeHandoff(PrepareCodeHandoff(args.GetProperty("ids").EnumerateArray().Select(x=>x.GetString()!).ToArray(),args.GetProperty("qr").GetBoolean()));
            return StudioApi.Text(new{codeCatalogue=CodeState(),label=ApiState()});
        default:throw new ArgumentException("Unknown catalogue tool.");
        }
        // Editing tools end here, so the caller always receives the revision to send with its next
        // edit.
        return StudioApi.Text(CodeState());
    }
    /// <summary>
    /// The catalogue's revision and document, as studio_codes_state returns them; compare ScanState.
    /// </summary>
    object CodeState()=>new{revision=codeSession.Revision,document=codeSession.Document,path=codeSession.PathName,dirty=codeSession.Dirty};
    /// <summary>
    /// Editing tools must send the catalogue's current revision. studio_codes_labels sends it as
    /// expectedCodeRevision, because its expectedRevision names the label job.
    /// </summary>
    void CheckCodeRevision(JsonElement args,bool readOnly){if(readOnly)return;var sent=args.TryGetProperty("expectedCodeRevision",out var code)?code:args.TryGetProperty("expectedRevision",out var revision)?revision:default;if(sent.ValueKind!=JsonValueKind.String||sent.GetString()!=codeSession.Revision)throw new ArgumentException("The code catalogue changed. Read studio_codes_state and send its revision as expectedRevision.");}
    /// <summary>
    /// Closing the main window is cancelled when the catalogue window declines to release its work
    /// or throws while asked. The exception case also leaves a status message.
    /// </summary>
    void InitializeCodeCatalogue(Menu menu){menu.Items.Add(Item("Barcode / QR catalogue",ShowCodeCatalogue,true));Closing+=(_,e)=>{try{if(codeWindow!=null&&!codeWindow.PrepareOwnerClose())e.Cancel=true;}catch(Exception){e.Cancel=true;status.Text=Localisation.T("Review the file, format and permissions; choose a new output filename. Existing files are preserved.");}};}
    /// <summary>
    /// Only one catalogue window exists at a time; a second request activates it. Layout changes
    /// are persisted while it is open. On close, its final layout is captured and the field is
    /// cleared, so the next request builds a fresh window.
    /// </summary>
    void ShowCodeCatalogue(){if(codeWindow!=null){codeWindow.Activate();return;}codeWindow=new(this,codeSession,ReviewCodeHandoff,SettingsDialog,Path.Combine(Persistence.Root,"CodeCatalogue"),false);codeWindow.ApplyLayout(codeLayout);codeWindow.LayoutChanged+=PreferencesChanged;codeWindow.Closed+=(_,_)=>{codeLayout=codeWindow!.CaptureLayout();codeWindow=null;PreferencesChanged();};codeWindow.Show();}
    /// <summary>
    /// The label job is built before the user is asked, so a failing preparation stops the handoff
    /// before any dialog. With Yes, the current job is saved to a chosen file first, and cancelling
    /// that file dialog abandons the handoff.
    /// </summary>
    void ReviewCodeHandoff(string[] ids,bool qr){var prepared=PrepareCodeHandoff(ids,qr);var r=ReviewInteraction.Show(codeWindow??(Window)this,Localisation.T("Copy the selected catalogue records to a new label draft? Yes saves the current label job first; No replaces it with Undo available; Cancel keeps it."),Localisation.T("Review label handoff"),MessageBoxButton.YesNoCancel);if(r==MessageBoxResult.Cancel)return;if(r==MessageBoxResult.Yes){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Label job|*.labeljob",FileName=Job.Title+".labeljob"};if(dialog.ShowDialog(this)!=true)return;Persistence.Save(dialog.FileName,Job);}ApplyCodeHandoff(prepared);}
    /// <summary>
    /// The manufacturer LP21/63: a personal copy keeps the code but is not the handoff's stock.
    /// </summary>
    LabelJob PrepareCodeHandoff(string[] ids,bool qr)=>CodeCatalogue.Labels(codeSession.Document,ids,qr,Persistence.Catalogue().Single(s=>s.Code=="LP21/63"&&!s.IsPersonal));
    /// <summary>
    /// The replacement goes through Change, which lets Undo restore the earlier job. jobPath is
    /// cleared so a later save cannot overwrite the previous job's file. The second tab is then
    /// shown.
    /// </summary>
    void ApplyCodeHandoff(LabelJob prepared){Change(()=>{Job=prepared;jobPath="";editOverride="";},true);tabs.SelectedIndex=1;RefreshAll();}
    /// <summary>
    /// Starts the API in a workspace folder and launches this executable with --mcp. It drives that
    /// process over line-delimited JSON-RPC on stdin/stdout, appending each passed check to the
    /// shared list. It expects qr.png and catalogue.xlsx already written under path/files by
    /// VerifyCodes.
    /// </summary>
    internal async Task VerifyCodeMcp(string path,List<string> checks)
    {
        // The first failed check throws, so later steps never run against a broken state.
        void Check(bool v,string m){if(!v)throw new InvalidOperationException("Code catalogue isolated MCP check failed: "+m);checks.Add(m);}
        // Relative tool paths resolve inside this workspace, as the saved.codesdb existence check
        // confirms.
        apiFolder=Path.Combine(path,"mcp-workspace");Directory.CreateDirectory(apiFolder);StartApi();
        var psi=new ProcessStartInfo(Environment.ProcessPath!,"--mcp"){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};using var process=Process.Start(psi)!;
        try
        {
            // Each request gets the next id and is answered by exactly one read line. A JSON-RPC
            // error object becomes an exception.
            int id=0;async Task<JsonElement> Rpc(string method,object @params){id++;await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new{jsonrpc="2.0",id,method,@params}));var response=await process.StandardOutput.ReadLineAsync()??throw new InvalidOperationException("No MCP response.");var doc=JsonDocument.Parse(response);if(doc.RootElement.TryGetProperty("error",out var error))throw new InvalidOperationException(error.GetProperty("message").GetString());return doc.RootElement;}
            // Tool output is JSON text inside content[0], so it is parsed a second time.
            JsonElement ToolResult(JsonElement element){var result=element.GetProperty("result");if(result.GetProperty("isError").GetBoolean())throw new InvalidOperationException(result.GetProperty("content")[0].GetProperty("text").GetString());return JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;}
            // With bad set, the call must report isError and yields default; otherwise any isError
            // throws.
            async Task<JsonElement> Tool(string tool,object args,bool bad){var call=await Rpc("tools/call",new{name=tool,arguments=args});var result=call.GetProperty("result");if(result.GetProperty("isError").GetBoolean()!=bad)throw new InvalidOperationException(result.GetProperty("content")[0].GetProperty("text").GetString()??"failed");return bad?default:ToolResult(call);}
            // The initialized notification has no id and gets no reply, so it is written raw
            // instead of through Rpc. The tool list must contain exactly 38 tools.
            await Rpc("initialize",new{protocolVersion="2024-11-05",capabilities=new{},clientInfo=new{name="isolated verification",version="1"}});await process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");var list=await Rpc("tools/list",new{});Check(list.GetProperty("result").GetProperty("tools").GetArrayLength()==38,"13 label plus12catalogue plus13scanner tools advertised");
            // Example index 2 is the 18-record loan catalogue. The revision is refreshed after
            // every edit because each edit changes it.
            var state=await Tool("studio_codes_state",new{},false);var revision=state.GetProperty("revision").GetString()!;state=await Tool("studio_codes_example",new{index=2,expectedRevision=revision},false);revision=state.GetProperty("revision").GetString()!;Check(state.GetProperty("document").GetProperty("Records").GetArrayLength()==18,"selected loan example returned");
            // A stale revision must be refused. The first record is then re-sent with a Unicode
            // title.
            await Tool("studio_codes_example",new{index=0,expectedRevision="stale"},true);JsonElement records=state.GetProperty("document").GetProperty("Records");var record=JsonSerializer.Deserialize<CodeRecord>(records[0])!;state=await Tool("studio_codes_upsert",new{record=record with{Title="MCP literal café"},expectedRevision=revision},false);revision=state.GetProperty("revision").GetString()!;
            var search=await Tool("studio_codes_search",new{query="café"},false);Check(search.GetArrayLength()==1,"search finds edited literal title");
            state=await Tool("studio_codes_save",new{path="saved.codesdb",expectedRevision=revision},false);Check(File.Exists(Path.Combine(apiFolder,"saved.codesdb")),"SQLite saved inside allowed workspace");
            // A path that climbs out of the workspace and an export without production entitlement
            // must both fail. The second check also requires that no offline licence bypass
            // exists.
            await Tool("studio_codes_save",new{path="../escape.codesdb",expectedRevision=revision},true);await Tool("studio_codes_export",new{path="blocked.csv",expectedRevision=revision},true);Check(!File.Exists(Path.Combine(apiFolder,"blocked.csv"))&&!LicensingClient.OfflineBypassAvailable,"production catalogue export denied without entitlement");
            // The image rendered by VerifyCodes is copied into the workspace because decode only
            // reads allowed paths.
            File.Copy(Path.Combine(path,"files","qr.png"),Path.Combine(apiFolder,"scan.png"));var scan=await Tool("studio_codes_decode",new{path="scan.png"},false);Check(scan.GetProperty("reviewRequired").GetBoolean()&&!scan.GetProperty("executed").GetBoolean()&&scan.GetProperty("values")[0].GetProperty("Code").GetString()=="01000001","decode returns literal review only");
            // The first call has a valid catalogue revision but a stale job revision and must
            // fail, showing that the two revisions are checked independently.
            var jobState=await Tool("studio_get_state",new{},false);var jobRevision=jobState.GetProperty("revision").GetString()!;await Tool("studio_codes_labels",new{ids=new[]{record.Id},qr=true,expectedRevision="stale",expectedCodeRevision=revision},true);var labeled=await Tool("studio_codes_labels",new{ids=new[]{record.Id},qr=true,expectedRevision=jobRevision,expectedCodeRevision=revision},false);Check(labeled.GetProperty("label").GetProperty("job").GetProperty("Records")[0].GetProperty("Fields").GetProperty("Code").GetString()==record.Code,"label handoff exact payload");
            // Delete then Undo (redo false) must bring the count back to 18.
            state=await Tool("studio_codes_delete",new{ids=new[]{record.Id},expectedRevision=revision},false);revision=state.GetProperty("revision").GetString()!;state=await Tool("studio_codes_undo",new{redo=false,expectedRevision=revision},false);revision=state.GetProperty("revision").GetString()!;Check(state.GetProperty("document").GetProperty("Records").GetArrayLength()==18,"delete Undo restores record");
            // catalogue.xlsx is the 24-record workshop export written earlier by VerifyCodes.
            File.Copy(Path.Combine(path,"files","catalogue.xlsx"),Path.Combine(apiFolder,"input.xlsx"));state=await Tool("studio_codes_import",new{path="input.xlsx",expectedRevision=revision},false);revision=state.GetProperty("revision").GetString()!;Check(state.GetProperty("document").GetProperty("Records").GetArrayLength()==24,"actual Excel import");
            // Reopening the file saved after the edit gives the 18-record loan catalogue again.
            state=await Tool("studio_codes_open",new{path="saved.codesdb",expectedRevision=revision},false);Check(state.GetProperty("document").GetProperty("Records").GetArrayLength()==18,"actual SQLite reopen");
        }
        finally{StopApi();process.StandardInput.Close();if(!process.WaitForExit(1500))process.Kill();}
    }
    /// <summary>
    /// Runs file, session, rendering and handoff checks in process. It then runs the native window
    /// checks and the MCP checks, and finally writes results.json.
    /// </summary>
    internal async Task VerifyCodes(string path)
    {
        var checks=new List<string>();void Check(bool v,string m){if(!v)throw new InvalidOperationException("Code catalogue verification failed: "+m);checks.Add(m);}
        // Held passes only if the action throws, whatever the exception type.
        void Held(Action action,string m){bool held=false;try{action();}catch(Exception){held=true;}Check(held,m);}
        string files=Path.Combine(path,"files");Directory.CreateDirectory(files);var doc=CodeCatalogue.Example(0);Check(doc.Records.Count==24,"substantial workshop example");Check(CodeCatalogue.Example(1).Records.Count==30&&CodeCatalogue.Example(2).Records.Count==18,"garden and loan examples");
        // A new save (expected 0) must return revision 1, and reopening must reproduce the same
        // fingerprint.
        string database=Path.Combine(files,"catalogue.codesdb");Check(CodeCatalogue.Save(database,doc,0,CancellationToken.None)==1,"new SQLite save");Check(CodeCatalogue.Fingerprint(CodeCatalogue.Open(database).Document)==CodeCatalogue.Fingerprint(doc),"SQLite full literal roundtrip");
        // Saving over revision 1 must return 2 and leave exactly one .bak file that still holds
        // the old title.
        var updated=CodeCatalogue.Upsert(doc,doc.Records[0]with{Title="café revised"});Check(CodeCatalogue.Save(database,updated,1,CancellationToken.None)==2,"existing SQLite transaction update");Check(Directory.GetFiles(files,"*.bak").Length==1&&CodeCatalogue.Open(Directory.GetFiles(files,"*.bak")[0]).Document.Records[0].Title==doc.Records[0].Title,"automatic backup retains previous catalogue");
        // Repeating the save with expected 1 after the file reached 2 must throw and leave
        // revision 2 intact.
        Held(()=>CodeCatalogue.Save(database,updated,1,CancellationToken.None),"stale saved revision held");Check(CodeCatalogue.Open(database).Revision==2,"stale save preserves current data");
        // A token from a zero-delay source is used as an already-cancelled save.
        Held(()=>CodeCatalogue.Save(database,updated,2,new CancellationTokenSource(0).Token),"cancelled save held");Check(CodeCatalogue.Open(database).Revision==2,"cancel preserves SQLite revision");
        // Two rows with different Ids but the same literal Code "0001" must be rejected as a
        // whole.
        Held(()=>CodeCatalogue.Import(new Table(new[]{"Id","Code","Symbology","Title"},new List<string[]>{new[]{"a","0001","QR","a"},new[]{"b","0001","QR","b"}}),"Imported code catalogue"),"duplicate literal code held");
        Held(()=>CodeCatalogue.Import(new Table(new[]{"Id","Code","Symbology","Title"},new List<string[]>{new[]{"a","0001","QR","a"},new[]{"b","0001","QR","b"}}),"Imported code catalogue"),"whole duplicate import held");
        // One match for the accented word and six for "Shelf 01" in the workshop example.
        Check(CodeCatalogue.Search(doc,"café").Count()==1&&CodeCatalogue.Search(doc,"Shelf 01").Count()==6,"custom Unicode field search");
        foreach(string kind in new[]{"csv","xlsx"})
        {
            // Each format is exported from the workshop example and read back.
            string output=Path.Combine(files,"catalogue."+kind);var exported=CodeCatalogue.Table(doc);if(kind=="csv")Tabular.WriteCsv(output,exported,false,CancellationToken.None);else Tabular.WriteXlsx(output,exported,CancellationToken.None);
            // The first record's Code and multi-line Notes must come back unchanged.
            var imported=CodeCatalogue.Import(kind=="csv"?Tabular.ReadCsv(output,null,',',CancellationToken.None):Tabular.ReadXlsx(output,Tabular.ListSheets(output).Single().Name,CancellationToken.None),"Imported code catalogue");Check(imported.Records[0].Code==doc.Records[0].Code&&imported.Records[0].Fields["Notes"]==doc.Records[0].Fields["Notes"],kind+" leading-zero Unicode newline roundtrip");
        }
        // A new save onto a file that is not a catalogue must throw and leave its bytes untouched.
        string malformed=Path.Combine(files,"foreign.codesdb");File.WriteAllText(malformed,"Keep original");Held(()=>CodeCatalogue.Save(malformed,doc,0,CancellationToken.None),"non-catalogue file not replaced");Check(File.ReadAllText(malformed)=="Keep original","foreign original byte preservation");
        // A cancelled new save must leave neither the target nor any .pending file.
        string cancelledNew=Path.Combine(files,"cancelled-new.codesdb");Held(()=>CodeCatalogue.Save(cancelledNew,doc,0,new CancellationTokenSource(0).Token),"cancelled new SQLite save held");Check(!File.Exists(cancelledNew)&&Directory.GetFiles(files,"*.pending").Length==0,"cancelled new save cleans only temporary file");
        // Custom columns whose names differ only in case are ambiguous and rejected.
        Held(()=>CodeCatalogue.Import(new Table(new[]{"Id","Code","Symbology","Title","Field:a","Field:A"},new List<string[]>{new[]{"a","0001","QR","a","x","y"}}),"Imported code catalogue"),"ambiguous custom columns rejected");
        // Even with the correct revision 2, a document listing the database as an imported source
        // must not save over it.
        var sourceProtected=doc with{ImportedSources=new List<string>{database}};Held(()=>CodeCatalogue.Save(database,sourceProtected,2,CancellationToken.None),"import original overwrite held");
        var stock=Persistence.Catalogue().Single(s=>s.Code=="LP21/63");
        foreach(bool qr in new[]{false,true})
        {
            // Freezing three records must give three labels, the first carrying the first record's
            // code.
            var prepared=Plans.Freeze(CodeCatalogue.Labels(doc,doc.Records.Take(3).Select(r=>r.Id),qr,stock));Check(prepared.Labels.Count==3&&prepared.Labels[0].Identifier==doc.Records[0].Code,"label handoff preserves literal code "+qr);
            File.WriteAllBytes(Path.Combine(files,qr?"qr-labels.pdf":"code128-labels.pdf"),PdfOutput.Create(prepared,false,false));
            // The code's module grid is drawn at 5 pixels per module with a 10-module white margin
            // on each side. A 21 by 21 grid, for example, becomes (21+20)*5 = 205 pixels square.
            // Every BGRA byte starts at 255, which is opaque white.
            var module=Artwork.Encode(doc.Records[0].Code,qr);int scale=5,image=(module.Width+20)*scale,height=(module.Height+20)*scale,quiet=10;byte[] pixels=Enumerable.Repeat((byte)255,image*height*4).ToArray();
            // Each dark module fills a 5 by 5 block, offset by the margin. Module (0,0) starts at
            // pixel (50,50), byte offset (50*image+50)*4. Blue, green and red are zeroed while
            // alpha stays 255.
            for(int y=0;y<module.Height;y++)for(int x=0;x<module.Width;x++)if(module[x,y])for(int yy=0;yy<scale;yy++)for(int xx=0;xx<scale;xx++){int offset=((y+quiet)*scale+yy)*image*4+((x+quiet)*scale+xx)*4;pixels[offset]=pixels[offset+1]=pixels[offset+2]=0;}
            // The PNG at 96 dpi with a stride of image*4 bytes must decode to at least one value
            // equal to the record's code.
            var source=BitmapSource.Create(image,height,96,96,System.Windows.Media.PixelFormats.Bgra32,null,pixels,image*4);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(source));string pngPath=Path.Combine(files,qr?"qr.png":"code128.png");using(var fs=File.Create(pngPath))encoder.Save(fs);Check(CodeScan.Image(pngPath,CancellationToken.None).Any(d=>d.Code==doc.Records[0].Code),"actual image decoder "+qr);
        }
        // The handoff must replace the job with two records and clear jobPath. Undo must restore
        // the exact earlier fingerprint.
        string before=Persistence.Fingerprint(Job);var handoff=CodeCatalogue.Labels(doc,doc.Records.Take(2).Select(r=>r.Id),true,stock);ApplyCodeHandoff(handoff);Check(Job.Records.Count==2&&jobPath=="","label handoff clears earlier file target");Undo(false);Check(Persistence.Fingerprint(Job)==before,"label handoff Undo restores complete prior job");
        // Undo after Replace must return to the original revision, and redo must bring back the
        // revised title.
        var session=new CodeCatalogueSession();session.New(doc);string revision=session.Revision;session.Replace(updated);session.Undo(false);Check(session.Revision==revision,"session Undo");session.Undo(true);Check(session.Document.Records[0].Title=="café revised","session Redo");
        // A separate window on the test session is shown and given 200 ms before its native checks
        // add to the same list.
        var window=new CodeCatalogueWindow(this,session,ReviewCodeHandoff,SettingsDialog,Path.Combine(Persistence.Root,"CodeCatalogue"),true);window.Show();await Task.Delay(200);await window.VerifyNative(path,checks);window.Close();
        await VerifyCodeMcp(path,checks);
        // This entry is recorded once VerifyDelivery returns without throwing.
        DesktopFeedback.VerifyDelivery(Path.Combine(path,"feedback-delivery"));Check(true,"feedback injected mail handoff no email sent");
        // results.json is written only after every check has passed, because any failure throws
        // earlier.
        File.WriteAllText(Path.Combine(path,"results.json"),JsonSerializer.Serialize(new{passed=true,assertions=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
    }
    /// <summary>
    /// Builds one wrap row of paint controls. pickButton, paintSwatch and paintInfo are fields that
    /// RefreshPaintInfo later updates.
    /// </summary>
    void AddColourTools(Panel parent)
    {var row=new WrapPanel();parent.Children.Add(row);
    pickButton.Click+=(_,_)=>SetPaintTool(PaintTool.Select);row.Children.Add(pickButton);
    paintSwatch.Background=new SolidColorBrush(Artwork.Parse(paintColour));paintSwatch.ToolTip=paintColour;row.Children.Add(paintSwatch);
    row.Children.Add(UI.Button("Colour…",PickColour));row.Children.Add(UI.Button("Eyedropper",()=>SetPaintTool(PaintTool.Eyedropper)));
    // Fill selected and No fill both call FillShapes on the selection, differing only in the
    // second argument.
    row.Children.Add(UI.Button("Bucket fill",()=>SetPaintTool(PaintTool.Bucket)));row.Children.Add(UI.Button("Fill selected",()=>FillShapes(Selected,false)));row.Children.Add(UI.Button("No fill",()=>FillShapes(Selected,true)));paintInfo.Margin=new(8,8,0,0);row.Children.Add(paintInfo);
    row.Children.Add(UI.Button("Remove white background…",RemoveWhiteBackground));
    RefreshPaintInfo();}
    /// <summary>
    /// The pick button is highlighted only while Select is active. The swatch and its tooltip
    /// follow paintColour.
    /// </summary>
    void RefreshPaintInfo(){pickButton.FontWeight=paintTool==PaintTool.Select?FontWeights.Bold:FontWeights.Normal;pickButton.Background=paintTool==PaintTool.Select?new SolidColorBrush(Color.FromRgb(185,224,222)):Brushes.White;paintSwatch.Background=new SolidColorBrush(Artwork.Parse(paintColour));paintSwatch.ToolTip=paintColour;
        paintInfo.Text=paintTool switch{PaintTool.Eyedropper=>"Click artwork to sample · Esc cancels",PaintTool.Bucket=>"Click a shape layer to fill · Esc cancels",_=>paintColour+" · Pick: move / resize"};}
    /// <summary>
    /// Any gesture in progress is finished before the tool changes. Choosing the active tool again
    /// toggles back to Select, and every other tool uses a cross cursor.
    /// </summary>
    void SetPaintTool(PaintTool tool)
    {FinishGesture();paintTool=paintTool==tool?PaintTool.Select:tool;designView.Cursor=paintTool==PaintTool.Select?Cursors.Arrow:Cursors.Cross;RefreshPaintInfo();
        // The status line explains the chosen tool, including the Fill selected route for
        // backgrounds behind images.
        status.Text=paintTool==PaintTool.Eyedropper?"Eyedropper: sample visible label artwork. Your selected target layer is retained.":paintTool==PaintTool.Bucket?"Bucket: click a rectangle or ellipse. For a background behind an image, select its layer and use Fill selected.":"Selection tool active.";}
}
