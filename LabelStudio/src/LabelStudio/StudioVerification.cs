/*
 * Registers a suite of self-checks for the label editor with a caller-supplied test callback. Each
 * check is a description plus an action that throws on failure. Window checks create a window,
 * hand the output folder to that window's own Verify method and close it in a finally block. The
 * other checks drive geometry, PDF output, licence verification and templates directly, and fail
 * through Check and Near. Templates builds the object lists for the named starter layouts, and its
 * Sample method builds the jobs that several checks use.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text.Json;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Threading;

namespace LabelStudio;
public static class StudioVerification{
 /// <summary>
 /// Run only registers the checks with test. Whether and when each action runs, and how its
 /// exception is reported, is up to the caller. The path folder receives window verification output
 /// and the generated PDFs.
 /// </summary>
 public static void Run(string path,Action<string,Action> test){
  test("Named workspace, validation, optional settings saving, failed writes and factory-reset backup preserve work",()=>{var w=new MainWindow();try{w.VerifyWorkspace(path);}finally{w.Close();}});
  // A page step reports total greater than zero, and total must equal PageCount. Collected done
  // values must be exactly 0..PageCount-1 in order. A report with total of zero and a Finalising
  // phase marks the indeterminate stage. Length>100 rejects near-empty output.
  test("PDF page progress is measured, finalisation remains indeterminate and cancellation stops generation",()=>{var job=Templates.Sample(Persistence.Catalogue()[0],30);var plan=Plans.Freeze(job);var counts=new List<int>();var final=false;
   Check(PdfOutput.Create(plan,false,false,(phase,done,total)=>{if(total>0){Check(total==plan.PageCount,"Incorrect page total");counts.Add(done);}else if(phase.Contains("Finalising"))final=true;}).Length>100&&counts.SequenceEqual(Enumerable.Range(0,plan.PageCount))&&final,"Missing progress phases");
   // The flag is set only if the exception thrown from the first page callback propagates out of
   // Create instead of being swallowed.
   var cancelled=false;try{PdfOutput.Create(plan,false,false,(phase,done,total)=>{if(total>0)throw new OperationCanceledException();});}catch(OperationCanceledException){cancelled=true;}Check(cancelled,"Cancellation ignored");});
  // None of these labels may get speech entry. WithButton must hand back the same TextBox instance
  // with its text untouched.
  test("Speak is removed and ordinary editable fields are preserved",()=>{foreach(var label in new[]{"Layer name","Text / field pattern","Job title","Exact encoded value / field pattern","Activation key","Password","Email","Width (mm)"}){Check(!SpeechEntry.Suitable(label),"Speech still enabled: "+label);var box=new TextBox{Text="Existing text"};Check(SpeechEntry.WithButton(box,label)==box&&box.Text=="Existing text","Plain text field changed");}});
  // RunUi awaits Dispatcher.Yield inside its delegate, so getting 17 back shows the dispatcher
  // kept pumping while RunUi waited. Run must return the worker's 42 unchanged.
  test("Progress windows return worker and UI results without blocking the dispatcher",()=>{var owner=new Window{Width=320,Height=200,ShowInTaskbar=false};try{owner.Show();Check(OperationProgress.Run(owner,"Progress verification",(p,c)=>{p("Test pages",1,2);c.ThrowIfCancellationRequested();return 42;})==42,"Worker result lost");Check(OperationProgress.RunUi(owner,"UI progress verification",async(p,c)=>{p("Preparing",1,2);await Dispatcher.Yield();c.ThrowIfCancellationRequested();return 17;})==17,"UI result lost");}finally{owner.Close();}});
  test("Registration opens and reopens with software presentation and complete form layout",()=>WindowPresentation.Verify(path));
  test("Build-specific production gate and bypass preserve registration",()=>{
   // The bypass must start inactive, so no earlier step may have turned it on.
   if(LicensingClient.OfflineBypassActive)throw new Exception("Bypass enabled without action");
   // The registration cache is snapshotted so it can be compared later through its JSON
   // serialisation.
   var before=LicensingClient.ReadCache();
   // In a build without the bypass, enabling it and passing the production gate must both throw
   // the expected exception types. The check then returns early.
   if(!LicensingClient.OfflineBypassAvailable){
    var rejected=false;try{LicensingClient.EnableOfflineBypass();}catch(InvalidOperationException){rejected=true;}
    if(!rejected)throw new Exception("Public build allowed bypass");
    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
    // AggregateException, so the ArgumentException catch can see it.
    rejected=false;try{LicensingClient.RequireProduction().GetAwaiter().GetResult();}catch(ArgumentException){rejected=true;}
    if(!rejected)throw new Exception("Public production gate open without licence");
    return;
   }
   try{
    LicensingClient.EnableOfflineBypass();
    LicensingClient.RequireProduction().GetAwaiter().GetResult();
    // With the bypass enabled, the gate must pass and the cached registration must serialise
    // identically to the snapshot.
    if(!LicensingClient.OfflineBypassActive||JsonSerializer.Serialize(before)!=JsonSerializer.Serialize(LicensingClient.ReadCache()))throw new Exception("Bypass altered registration");
   }finally{LicensingClient.ClearOfflineBypass();}
  });
  test("Language packs, live captions, English fallback, Arabic direction and saved preference",()=>{
   Localisation.Verify();
   var w=new MainWindow();try{w.VerifyLanguages(path);}finally{w.Close();}
  });
  test("Ten operator manuals, live-language help and saved hover toggle",()=>{HoverHelp.Verify();
   // The manual window is opened on the guide file and checked for localisation before it is
   // closed.
   var window=new OperatorManualWindow("OPERATING-GUIDE.md","Operator manual");
   try{window.VerifyLocalised(path);}finally{window.Close();}});
  test("Operator manual remains modeless, reuses its window, searches body text and closes with editor",()=>{var w=new MainWindow();try{w.VerifyOperatorManual(path);}finally{w.Close();}});
  test("Eyedropper, shape fill, layer ordering and undo preserve image assets and locks",()=>{var w=new MainWindow();try{w.VerifyColourTools(path);}finally{w.Close();}});
  test("Pick exits paint tools; outside-white removal preserves enclosed whites, originals, locks and undo",()=>{var w=new MainWindow();try{w.VerifyTransparency(path);}finally{w.Close();}});
  test("Oval product image centres without the old inscribed-rectangle rejection",()=>{
   var oval=new Stock{Width=58.42,Height=42.33,Shape=DieShape.Oval,SafeInset=3};
   var image=new DesignObject{Kind=ObjectKind.Image,X=6.134,Y=5.073,Width=47.745,Height=32.953};
   // Anchor 1,1 is the centre (see the anchor formula below). The expected centre is 29.21,
   // 21.165, and the width must stay 47.745.
   EditorGeometry.AlignToArea(new[]{image},oval,1,1);
   Near(image.X+image.Width/2,oval.Width/2,"Image centre X");Near(image.Y+image.Height/2,oval.Height/2,"Image centre Y");Near(image.Width,47.745,"Alignment resized image");
   EditorGeometry.Fit(new[]{image},oval,false,false);
   // Fit without fill must keep the image bounds inside the oval outline shrunk by SafeInset.
   Check(Artwork.Contains(Artwork.Outline(oval,oval.Width,oval.Height,oval.SafeInset),new RectangleGeometry(EditorGeometry.Bounds(image))),"Auto fit outside oval safe area");
   EditorGeometry.Fit(new[]{image},oval,true,true);
   // Fit with both flags set must cover the whole stock, within a tolerance of .001.
   Check(image.Width>=oval.Width-.001&&image.Height>=oval.Height-.001,"Background fill leaves an uncovered edge");
  });
  test("Size steps preserve group centres, spacing, rotation, type size, stroke and undoable dimensions",()=>{
   var a1=new DesignObject{X=2,Y=5,Width=20,Height=10,FontSize=12,Stroke=.4,Rotation=30,Group="g"};var b1=new DesignObject{X=28,Y=11,Width=8,Height=8,Kind=ObjectKind.QR,Group="g"};var all=new[]{a1,b1};
   // The group is scaled about the centre of its combined bounds by 1.05.
   var old=EditorGeometry.Bounds(all);EditorGeometry.ScaleSelection(all,1.05);var now=EditorGeometry.Bounds(all);
   // Scaling by 1.05 turns type size 12 into 12.6 and stroke .4 into .42. Rotation stays 30 and
   // the QR stays square.
   Near(old.X+old.Width/2,now.X+now.Width/2,"Scale centre X");Near(old.Y+old.Height/2,now.Y+now.Height/2,"Scale centre Y");Near(a1.FontSize,12.6,"Type size unchanged");Near(a1.Stroke,.42,"Stroke unchanged");Near(b1.Width,b1.Height,"QR proportions");Near(a1.Rotation,30,"Rotation changed");
   // The inverse step must restore X=2 and height 10 within tolerance.
   EditorGeometry.ScaleSelection(all,1/1.05);Near(a1.X,2,"Reverse step X");Near(a1.Height,10,"Reverse step height");
   // Fitting a selection that contains a locked member must throw ArgumentException before
   // anything moves.
   a1.Locked=true;var rejected=false;try{EditorGeometry.Fit(all,new Stock{Width=60,Height=40});}catch(ArgumentException){rejected=true;}Check(rejected,"Locked group fitted");Near(a1.X,2,"Locked object changed");
  });
  test("Mouse-sizing geometry preserves eight opposite anchors, rotations and QR proportions",()=>{
   foreach(var rotation in new[]{0.0,30,90})for(int handle=0;handle<8;handle++){
    // Handle (handle+4)%8 is treated as the opposite handle. The dragged handle is pushed to 1.4
    // times its distance from that handle along the same line, in rotated space.
    var o=new DesignObject{X=10,Y=12,Width=20,Height=10,Rotation=rotation};var start=Persistence.Clone(o);var handles=EditorGeometry.Handles(new Rect(o.X,o.Y,o.Width,o.Height));var m=EditorGeometry.Rotation(o);var opposite=m.Transform(handles[(handle+4)%8]);var moved=m.Transform(handles[handle]);moved=opposite+(moved-opposite)*1.4;
    // Resize writes into the second array (start). The opposite handle of the result is then
    // recomputed in its own rotation and must not have moved.
    EditorGeometry.Resize([o],[start],handle,moved,false);var after=EditorGeometry.Rotation(start).Transform(EditorGeometry.Handles(new Rect(start.X,start.Y,start.Width,start.Height))[(handle+4)%8]);
    Near(opposite.X,after.X,"Opposite X moved");Near(opposite.Y,after.Y,"Opposite Y moved");Near(start.Rotation,rotation,"Rotation changed");Check(start.Width>0&&start.Height>0,"Invalid size");
   }
   // Dragging handle 3 of a QR to an off-diagonal point must still leave it square.
   var qr=new DesignObject{Kind=ObjectKind.QR,Width=20,Height=20};var q=Persistence.Clone(qr);EditorGeometry.Resize([qr],[q],3,new Point(40,13),false);Near(q.Width,q.Height,"QR became rectangular");
  });
  test("Groups resize and align as units; locked groups cannot be partly moved",()=>{
   var a1=new DesignObject{X=5,Y=5,Width=10,Height=10,Group="g"};var b1=new DesignObject{X=20,Y=5,Width=10,Height=10,Group="g"};var c=new DesignObject{X=50,Y=30,Width=8,Height=8};
   // Members of group g move together, so their 15 gap holds. The ungrouped c moves to the top
   // edge 5.
   EditorGeometry.Align(new[]{a1,b1,c},"Top");Near(b1.X-a1.X,15,"Group spacing changed during alignment");Near(c.Y,5,"Object top alignment failed");
   var originals=new[]{Persistence.Clone(a1),Persistence.Clone(b1)};var originalsBefore=originals.Select(Persistence.Clone).ToList();var b=EditorGeometry.Bounds(originals);
   // The bounds run from 5 to 30 wide and 5 to 15 tall. Dragging handle 4 to twice that extent
   // from the top-left doubles everything, so the gap becomes 30 and the width becomes 20.
   EditorGeometry.Resize(originals,originalsBefore,4,new Point(b.Left+b.Width*2,b.Top+b.Height*2),false);Near(originalsBefore[1].X-originalsBefore[0].X,30,"Group resize lost spacing");Near(originalsBefore[0].Width,20,"Group width not resized");
   // A single locked member makes Movable return nothing for the whole group.
   a1.Locked=true;Check(EditorGeometry.Movable([a1,b1]).Count==0,"Locked group partly movable");
  });
  test("Nine printable-area anchors stay inside rectangle, circle and oval safe regions",()=>{
   foreach(var shape in new[]{DieShape.Rectangle,DieShape.RoundedRectangle,DieShape.Circle,DieShape.Oval})for(int vertical=0;vertical<3;vertical++)for(int horizontal=0;horizontal<3;horizontal++){
    // Circle stock is 60 by 60 so the die is round. The other shapes use 60 by 40.
    var stock=new Stock{Shape=shape,Width=60,Height=shape==DieShape.Circle?60:40,CornerRadius=4};var o=new DesignObject{X=3,Y=3,Width=8,Height=6};EditorGeometry.AlignToArea([o],stock,vertical,horizontal);var area=EditorGeometry.PrintArea(stock);
    // Anchor 0, 1 or 2 places the object at the area's start, centre or end. With horizontal 2,
    // for example, X equals area.X+area.Width-o.Width.
    Near(o.X,area.X+(area.Width-o.Width)*horizontal/2,"Horizontal anchor");Near(o.Y,area.Y+(area.Height-o.Height)*vertical/2,"Vertical anchor");
    // The aligned rectangle must also lie inside the die outline shrunk by SafeInset.
    Check(Artwork.Contains(Artwork.Outline(stock,stock.Width,stock.Height,stock.SafeInset),new RectangleGeometry(new Rect(o.X,o.Y,o.Width,o.Height))),"Aligned object outside die safe area");
   }
  });
  // Single throws unless the search returns exactly one stock. The stored code is checked
  // alongside 15 positions, the margins and the pitches.
  test("Avery L4853REV-25 has 15 verified circles; circular and oval jobs export multiple PDF pages",()=>{using var db=new StockDatabase();var circle=db.Search("L4853REV-25").Single();Check(circle.Code=="L4853REV"&&circle.Shape==DieShape.Circle&&circle.Positions().Count==15,"Circle packet mapping");Near(circle.Left,15.5,"Source left margin");Near(circle.Top,10.035,"Absolute VML top margin");Near(circle.PitchX,64,"Pitch X");Near(circle.PitchY,56.5,"Pitch Y");
   // Each shape gets 31 records with a single full-bleed rectangle. The oval version is shortened
   // to a height of 35.
   foreach(var shape in new[]{DieShape.Circle,DieShape.Oval}){var stock=Persistence.Clone(circle);stock.Shape=shape;if(shape==DieShape.Oval)stock.Height=35;var job=Templates.Sample(stock,31);job.Objects=[new DesignObject{Kind=ObjectKind.Rectangle,X=0,Y=0,Width=stock.Width,Height=stock.Height,Fill="#21A8A3",Stroke=0}];var plan=Plans.Freeze(job);
   // 31 records over 15 positions fill pages 0 and 1 and leave one label on page 2, so PageCount
   // is 3.
   Check(plan.PageCount==3&&plan.Labels.Count(l=>l.Page==2)==1,"Multi-page allocation");File.WriteAllBytes(Path.Combine(path,"three-page-"+shape+".pdf"),PdfOutput.Create(plan));}
  });
  test("Registration signature rejects altered, expired, wrong-product and wrong-computer claims",()=>{
   using(var stream=typeof(StudioVerification).Assembly.GetManifestResourceStream("PrintLabelStudio.PhpLeaseFixture")!){
    // The embedded fixture holds a signed lease and the PEM public key that signed it.
    var fixture=JsonSerializer.Deserialize<JsonElement>(stream,LicensingClient.Json);
    var fixtureSigned=JsonSerializer.Deserialize<SignedMessage>(fixture.GetProperty("lease"),LicensingClient.Json)!;
    var fixtureLease=JsonSerializer.Deserialize<LicenceLease>(Convert.FromBase64String(fixtureSigned.Payload),LicensingClient.Json)!;
    // The fixture is verified with its own device and issue time, and must come back as kind
    // trial30.
    Check(LicensingClient.VerifyLease(fixtureSigned,fixture.GetProperty("publicKeyPem").GetString()!,fixtureLease.Device,fixtureLease.IssuedAt).Kind=="trial30","PHP lease rejected by desktop verifier");
   }
   // A fresh 2048-bit RSA key signs the test leases. The device string is 64 repeated characters.
   using var rsa=System.Security.Cryptography.RSA.Create(2048);var key=rsa.ExportSubjectPublicKeyInfoPem();var now=1_800_000_000L;var device=new string('A',64);var lease=new LicenceLease(1,"print-label-studio","test-licence","test-activation",device,"trial30",now,now+259200,now+2592000,"test@example.invalid");
   // Sign serialises with the same JSON options the verifier uses and signs with SHA-256 and
   // PKCS#1 v1.5 padding. Both payload and signature are Base64.
   SignedMessage Sign(LicenceLease value){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,LicensingClient.Json);return new SignedMessage(Convert.ToBase64String(bytes),Convert.ToBase64String(rsa.SignData(bytes,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1)));}
   var signed=Sign(lease);Check(LicensingClient.VerifyLease(signed,key,device,now).Kind=="trial30","Valid registration rejected");
   // Any exception type counts as a rejection.
   void Rejected(Action action){var rejected=false;try{action();}catch(Exception){rejected=true;}Check(rejected,"Invalid registration accepted");}
   // The altered product is re-signed, so only the product check can reject it.
   Rejected(()=>LicensingClient.VerifyLease(Sign(lease with{Product="another-product"}),key,device,now));
   Rejected(()=>LicensingClient.VerifyLease(signed,key,new string('B',64),now));
   // Verifying at now+259200 must be refused.
   Rejected(()=>LicensingClient.VerifyLease(signed,key,device,now+259200));
   // The payload is replaced without re-signing, so the signature no longer matches.
   Rejected(()=>LicensingClient.VerifyLease(signed with{Payload=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{}"))},key,device,now));
   // A lease with no licence expiry is refused even though its signature is valid.
   Rejected(()=>LicensingClient.VerifyLease(Sign(lease with{LicenceExpiresAt=null}),key,device,now));});
  test("Branded editor has context menus, group commands, numbered rulers and screen-only outlines",()=>{var w=new MainWindow();try{w.VerifyStudioRoutes(path);}finally{w.Close();}});
 }
 /// <summary>
 /// Near uses an absolute tolerance of .001 and puts both values in the message. Check throws a
 /// plain Exception.
 /// </summary>
 internal static void Near(double a,double b,string message)=>Check(Math.Abs(a-b)<.001,$"{message} ({a} / {b})");internal static void Check(bool value,string message){if(!value)throw new Exception(message);}
}

public static class Templates{
 /// <summary>
 /// A null colour falls back to the default dark text colour.
 /// </summary>
 static void add(List<DesignObject>l,string title,string c,double x,double y,double width,double height,double size,bool bold,string?colour)=>l.Add(new DesignObject{Name=title,Text=c,X=x,Y=y,Width=width,Height=height,FontSize=size,Bold=bold,Colour=colour??"#142E35"});
 public static readonly string[]Names=["Blank","Address","Return address","Inventory · QR","Tools · Code 128","Shelf location","Storage box","Price","Packaging","Promotion","Event","Campaign"];
 /// <summary>
 /// The inset is at least 3 even when SafeInset is smaller, and usable is the width between both
 /// insets. Monochrome swaps the accent for near-black.
 /// </summary>
 public static List<DesignObject>Build(string name,Stock s,bool monochrome=false){var l=new List<DesignObject>();double width=s.Width,height=s.Height,i=Math.Max(s.SafeInset,3),usable=width-2*i;string accent=monochrome?"#111111":"#167A78";
  // Blank returns an empty list before any sizes are computed.
  if(name=="Blank")return l;
  // For a height of 40, small = 12 and large = 18. A height of 20 gives small 9 (clamped) and
  // large 11 (clamped).
  double small=Math.Clamp(height*.30,9,18),large=Math.Clamp(height*.45,11,24);
  void Rule(double y){l.Add(new DesignObject{Kind=ObjectKind.Rectangle,Name="Accent rule",X=i,Y=y,Width=usable,Height=.65,Fill=accent,Stroke=0});}
  // This layout applies only to stock at least 55 by 30; smaller stock falls through to the
  // generic branch. For 60 by 40 with inset 3, q = min(34,24) = 24, the text columns are 27 wide
  // and the QR sits at X=33.
  if(name=="Inventory · QR"&&width>=55&&height>=30){double q=Math.Min(height-2*i,24);add(l,"Category","INVENTORY",i,i,usable-q-3,5,8,true,accent);add(l,"Identifier","{id}",i,i+6,usable-q-3,7,11,true,null);add(l,"Description","{Name}",i,i+14,usable-q-3,height-2*i-14,9,false,null);l.Add(new DesignObject{Kind=ObjectKind.QR,Name="Identifier QR",Text="{id}",X=width-i-q,Y=i,Width=q,Height=q});}
  else if(name=="Tools · Code 128"&&width>=55&&height>=30){add(l,"Tool","{Name}",i,i,usable,8,12,true,null);l.Add(new DesignObject{Kind=ObjectKind.Code128,Name="Identifier barcode",Text="{id}",X=i,Y=i+10,Width=usable,Height=Math.Min(17,height-2*i-10),HumanReadable=true});}
  else if(name is"Address"or"Return address"){add(l,"Recipient","{Name}",i,i,usable,7,name=="Address"?11:9,true,null);add(l,"Postal address","{Address}\n{Postcode}",i,i+8,usable,height-2*i-8,name=="Address"?10:8,false,null);}
  else{string heading=name=="Shelf location"?"LOCATION":name=="Storage box"?"CONTENTS":name=="Price"?"{Price}":name=="Packaging"?"MADE WITH CARE":name=="Promotion"?"TAKE A CLOSER LOOK":name=="Event"?"WELCOME":name=="Campaign"?"{Heading}":"{Name}";
   // The heading is min(12, 27% of height) tall. The accent rule sits 1 below it.
   add(l,"Heading",heading,i,i,usable,Math.Min(12,height*.27),name=="Price"?large:small,true,accent);double y=i+Math.Min(12,height*.27)+1;Rule(y);
   // Details fill the remaining height, at least 4. Shelf location alone uses the large bold size.
   add(l,"Details",name=="Price"?"{Name}":name=="Shelf location"?"{id}":name=="Storage box"?"{Name}":name=="Event"?"{Name}\n{Details}":name=="Campaign"?"{Details}":"{Name}\n{Details}",i,y+3,usable,Math.Max(4,height-i-y-3),name=="Shelf location"?large:10,name=="Shelf location",null);}
  return l;}
 /// <summary>
 /// The stock is cloned, so the job does not share it with the caller. Records are numbered from
 /// SourceRow 2 and their field keys match case-insensitively.
 /// </summary>
 public static LabelJob Sample(Stock stock,int count=21) => new(){Stock=Persistence.Clone(stock),Objects=Build("Inventory · QR",stock),Records=Enumerable.Range(1,count).Select(n=>new DataRecord{SourceRow=n+1,Fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["Name"]=$"Workshop item {n}",["Address"]="Example address",["Postcode"]="AB1 2CD",["Details"]="Keep this label for reference",["Price"]="£4.50",["Heading"]="Your campaign"}}).ToList()};
}
