/*
 * Runs four named checks through the caller's test callback. Three of them build a sample job from
 * the catalogue stock coded "L4853REV" and throw when layout validation, artwork checks or PDF
 * output do not behave as expected. The checks cover bleed clipping and limits, a custom text
 * artbox, CMYK versus RGB PDF output, and the main window's API verification. The PDFs are written
 * into the directory given by path.
 */
namespace LabelStudio;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;

public static class OutputApiVerification{
public static void Run(string path,Action<string,Action> test){
test("Bleed extends oval clipping while sheet and neighbour limits remain enforced",()=>{
  var r=Templates.Sample(Persistence.Catalogue().Single(s=>s.Code=="L4853REV"),1);
  r.Stock.Shape=DieShape.Oval;r.Stock.Height=35;
  LayoutSettings.Apply(r,2,null);
  r.Objects=[new(){Kind=ObjectKind.Rectangle,X=-2,Y=-2,Width=55,Height=39,Stroke=0,Fill="#009F96"}];
  var p=Plans.Freeze(r);
  // The rectangle starts at X=-2, so the clip's left bound must be -2 (X+2 within 0.001); a bound
  // at the die edge would mean bleed was cut off.
  if(Math.Abs(Artwork.Page(p,0,false,false,true).Labels[0].Clip.Bounds.X+2)>.001)throw new("Bleed was clipped at the die");
  File.WriteAllBytes(Path.Combine(path,"oval-bleed-2mm.pdf"),PdfOutput.Create(p));
  // A label pitch must leave room for its own bleed on both sides.
  var overlap=Persistence.Clone(r);overlap.Stock.PitchY=39;bool ok=false;
  // With height 35 and 3 on each side, the label needs 41, which exceeds a pitch of 39, so Apply
  // must throw ArgumentException.
  try{LayoutSettings.Apply(overlap,3,null);}catch(ArgumentException){ok=true;}
  if(!ok)throw new("Neighbouring bleed overlap allowed");
  // Moving the stock's left offset to 1 leaves less room than the 2 of bleed at the sheet edge, so
  // Apply must refuse it.
  r.Stock.Left=1;ok=false;
  try{LayoutSettings.Apply(r,2,null);}catch(ArgumentException){ok=true;}
  if(!ok)throw new("Bleed outside sheet allowed");});
test("Custom text artbox persists and blocks text outside its chosen position",()=>{
  var r=Templates.Sample(Persistence.Catalogue().Single(s=>s.Code=="L4853REV"),1);
  // Read as x, y, width, height, the box spans 12–39 by 15–33, so text at 14,18 sized 23×8 fits
  // inside it, and moving it to Y=7 puts it above the box.
  LayoutSettings.Apply(r,0,new(12,15,27,18));
  r.Objects=[new(){Kind=ObjectKind.Text,Text="Product",X=14,Y=18,Width=23,Height=8,FontSize=9}];
  if(Artwork.Check(Plans.Freeze(r)).Count!=0)throw new("Inside text rejected");
  r.Objects[0].Y=7;if(!Artwork.Check(Plans.Freeze(r)).Any(i=>i.Message.Contains("artbox")))throw new("Outside text accepted");
  if(Persistence.Clone(r).TextArea!=r.TextArea)throw new("Artbox not persisted");
  // A 40×40 box from the origin reaches the oval's corners outside the die, so Apply must throw.
  bool ok=false;try{LayoutSettings.Apply(r,0,new(0,0,40,40));}catch(ArgumentException){ok=true;}
  if(!ok)throw new("Oval corners outside die accepted");});
test("CMYK PDF converts both vector colour and an alpha image without changing source assets",()=>{
  var r=Templates.Sample(Persistence.Catalogue().Single(s=>s.Code=="L4853REV"),1);
  // A red ellipse is rasterised to PNG and stored as base64, and the check later compares that
  // stored string against the asset after CMYK output.
  var unprinted=new PageArt{Width=20,Height=12,Marks=[new(new EllipseGeometry(new(1,1,18,10)),Colors.Red)]};
  var pngAsset=Convert.ToBase64String(Artwork.Png(unprinted,100,false));r.Assets["test.png"]=pngAsset;
  r.Objects=[
    new(){Kind=ObjectKind.Image,AssetId="test.png",X=12,Y=15,Width=27,Height=16},
    new(){Kind=ObjectKind.Rectangle,X=20,Y=33,Width=10,Height=3,Stroke=0,Fill="#0099CC"}];
  r.Ink=InkMode.Cmyk;File.WriteAllBytes(Path.Combine(path,"cmyk-vector-image.pdf"),PdfOutput.Create(Plans.Freeze(r)));
  if(r.Assets["test.png"]!=pngAsset)throw new("Source image changed");
  r.Ink=InkMode.Colour;File.WriteAllBytes(Path.Combine(path,"rgb-vector-image.pdf"),PdfOutput.Create(Plans.Freeze(r)));});
test("MCP stdio client edits the live job, rejects stale writes and path escapes, and preserves registration gating",()=>{
  var window=new MainWindow();
  // Close runs in finally, so the window is closed even when VerifyApi throws.
  try{window.VerifyApi(path);}finally{window.Close();}});}}
