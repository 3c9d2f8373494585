/*
 * Attaches hover help to controls, picks the help text for a caption, and lets the user switch all
 * hover help on or off, saving that choice to a JSON file. Attach keeps a weak reference to each
 * control, so Set can change the tooltip state of every live control without keeping closed
 * controls alive. The tooltip text is built each time a tooltip opens, through Explanation.
 * Explanation takes a section from a per-language guide file or from the numbered help sections
 * that Topic chooses. Initialize should run before controls are attached so they start in the
 * saved state.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
namespace LabelStudio;
public static class HoverHelp {
 private static string SettingsPath => Path.Combine(Persistence.Root,"hover-help.json");
 /// <summary>
 /// Controls that received hover help, held weakly; entries whose control has been collected are
 /// pruned on each Set.
 /// </summary>
 private static readonly List<WeakReference<FrameworkElement>> attached = new();
 public static bool Enabled { get; private set; } = true;
 /// <summary>
 /// A missing file keeps the current value, while an unreadable or malformed file resets it to
 /// enabled.
 /// </summary>
 public static void Initialize() { try { if (File.Exists(SettingsPath)) Enabled = JsonSerializer.Deserialize<bool>(File.ReadAllText(SettingsPath)); } catch { Enabled = true; } }
 /// <summary>
 /// Persists first when save is true, then pushes the new state to every control that is still
 /// alive.
 /// </summary>
 public static void Set(bool value, bool save = true) { if (save) Persistence.Save(SettingsPath,value); Enabled = value; foreach (WeakReference<FrameworkElement> r in attached) if (r.TryGetTarget(out FrameworkElement e)) ToolTipService.SetIsEnabled(e,value); attached.RemoveAll(x=>!x.TryGetTarget(out _)); }
 /// <summary>
 /// Returns a 1-based help section number from keyword tests on the lower-cased caption, and the
 /// first match wins, so the order of the tests matters. For example, "Export print PDF…" fails
 /// every earlier test and matches "pdf" for 15, "Auto fit" reaches "fit" for 8, and "Eyedropper"
 /// matches at 9. Anything unmatched gets 6.
 /// </summary>
 public static int Topic(string caption) {
  string q=caption.ToLowerInvariant();
  if (q.Contains("stock")) return 4;
  if (q.Contains("manual")||q.Contains("search")||q.Contains("language")||q.StartsWith("text +")||q.StartsWith("text −")) return 2;
  if (q.Contains("mcp")||q.Contains("api")||q.Contains("imprint")||q.Contains("ai access")) return 20;
  if (q.Contains("trial")||q.Contains("register")||q.Contains("registration")||q.Contains("email")||q.Contains("verification")||q.Contains("activation")||q.Contains("offline")||q.Contains("updates")) return 18;
  if (q.Contains("history")||q.Contains("reprint")||q.Contains("produced")||q.Contains("plan")) return 16;
  if (q.Contains("calibrat")||q.Contains("profile")||q.Contains("printer")||q.Contains("correction")||q.Contains("skew")||q.Contains("pitch")||q.Contains("feed")||q.Contains("tray")||q.Contains("media")) return 14;
  if (q.Contains("pdf")||q.Contains("print")||q.Contains("page")||(q.Contains("record")&&q.Contains("check"))) return 15;
  if (q.Contains("save")||q=="open"||q=="new"||q.Contains("recover")) return 17;
  if (q.Contains("bleed")||q.Contains("artbox")) return 10;
  if (q=="output"||q.Contains("output colour")||q.Contains("substrate")) return 11;
  if (q.Contains("colour")||q.Contains("white")||q.Contains("bucket")||q.Contains("eyedropper")||(q.Contains("fill")&&!q.Contains("label"))) return 9;
  if (q.Contains("fit")||q.Contains("proportion")||q.Contains("size +")||q.Contains("size -")||q.Contains("centre on")||q.Contains("fill label")) return 8;
  if (q.Contains("layer")||q.Contains("group")||q.Contains("front")||q.Contains("back")||q.Contains("lock")||q.Contains("hide")||q.Contains("align")||q.Contains("arrange")) return 7;
  if (q.Contains("identifier")||q.Contains("qr")||q.Contains("code128")||q.Contains("code 128")||q.Contains("prefix")||q.Contains("suffix")||q.Contains("starting")||q.Contains("padding")||q.Contains("increment")) return 13;
  if (q.Contains("record")||q.Contains("csv")||q.Contains("xlsx")||q.Contains("column")||q.Contains("image")||q.Contains("crop")||q.Contains("field")) return 12;
  if (q.Contains("stock")||q.Contains("favourite")||q.Contains("catalogue")||q.Contains("manufacturer")||q.Contains("supplier")) return 4;
  if (q.Contains("sheet")||q.Contains("margin")||q.Contains("shape")||q.Contains("inset")||q.Contains("radius")||q.Contains("measurement")) return 5;
  return 6;
 }
 public static string Explanation(string caption) {
  // Captions with these phrases are answered from the small-business guide instead of the operator
  // manual, provided the guide file exists.
  if (caption.Contains("staff",StringComparison.OrdinalIgnoreCase)||caption.Contains("run",StringComparison.OrdinalIgnoreCase)||caption.Contains("reviewed",StringComparison.OrdinalIgnoreCase)||caption.Contains("Fit each record")||caption.Contains("Minimum readable")||caption.Contains("correction")||caption.Contains("error (mm)")||caption.Contains("100 mm")) {
   // Only these six languages have a guide, so any other language reads the English one.
   string language=new[]{"en","es","fr","de","pt","it"}.Contains(Localisation.Language)?Localisation.Language:"en";
   string guide=Path.Combine(AppContext.BaseDirectory,"Guide","SMALL-BUSINESS-GUIDE-"+language+".md");
   if (File.Exists(guide)) {
    // Splits the guide at lines starting with "## " and drops blank pieces. For English, a caption
    // with "100 mm" takes piece 5, and "Minimum readable" takes piece 4; other languages always
    // take piece 0. The index is capped at the last piece.
    string[] parts=Regex.Split(File.ReadAllText(guide),"(?m)^## ").Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray();
    int index=language=="en"?(caption.Contains("correction")||caption.Contains("error (mm)")||caption.Contains("100 mm")?5:caption.Contains("Fit each")||caption.Contains("Minimum")?4:0):0;
    return Localisation.T(caption)+"\n\n"+parts[Math.Min(index,parts.Length-1)];
   }
  }
  // Topic numbers start at 1, so one is subtracted to index the help sections.
  var sections=HelpDocuments.Sections(Localisation.Language); return Localisation.T(caption)+"\n\n"+sections.ElementAtOrDefault(Topic(caption)-1).Body;
 }
 /// <summary>
 /// Empty captions get no help. Tooltips show even on disabled controls, after 650 ms, for up to 60
 /// s. The text and its direction are set on each opening, so a language change shows up on the
 /// next hover, with Arabic laid out right to left.
 /// </summary>
 public static void Attach(FrameworkElement control,string caption) { if (caption.Length==0) return; attached.Add(new WeakReference<FrameworkElement>(control)); ToolTipService.SetIsEnabled(control,Enabled); ToolTipService.SetShowOnDisabled(control,true); ToolTipService.SetInitialShowDelay(control,650); ToolTipService.SetShowDuration(control,60000); var text=new TextBlock { MaxWidth=460,TextWrapping=TextWrapping.Wrap }; control.ToolTip=text; control.ToolTipOpening+= (_,_)=> {text.Text=Explanation(caption);text.FlowDirection=Localisation.Language=="ar"?FlowDirection.RightToLeft:FlowDirection.LeftToRight;}; }
 /// <summary>
 /// Requires every language to have exactly 21 manual sections titled "01" to "21", each body at
 /// least 120 characters long (60 for zh-Hans). It then checks that a UI.Button carries a TextBlock
 /// tooltip, that switching off reaches it, and three sample topics. The finally block restores the
 /// earlier setting.
 /// </summary>
 internal static void Verify() {
  foreach (string code in Localisation.Codes) {
   var sections = HelpDocuments.Sections(code);
   if (sections.Count == 21 && !sections.Any(section => section.Body.Length < (code == "zh-Hans" ? 60 : 120)) &&
    sections.Select(section => section.Title[..2]).SequenceEqual(Enumerable.Range(1, 21).Select(number => number.ToString("00")))) continue;
   throw new Exception("Incomplete operator manual: " + code);
  }
  bool before=Enabled; try { var b=UI.Button("Auto fit",()=>{}); if (b.ToolTip is not TextBlock) throw new Exception("Hover help not attached"); Set(false); if (ToolTipService.GetIsEnabled(b)) throw new Exception("Hover toggle ignored"); Set(true); if (Topic("Auto fit")!=8 || Topic("Export print PDF…")!=15 || Topic("Eyedropper")!=9) throw new Exception("Incorrect help topic"); } finally { Set(before); }
 }
}
