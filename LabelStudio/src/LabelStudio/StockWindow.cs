/*
 * Dialog for creating or editing a personal label layout. Lengths are shown in millimetres or
 * inches and converted back to millimetres when the stock is built. Local functions share the
 * form's boxes: Build turns the fields into a validated copy of the initial stock, Preview draws
 * that copy, and Save stores it in Result and closes the dialog once the confirmation box is
 * ticked. Parse or validation errors are caught by the buttons and shown to the user instead of
 * closing the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LabelStudio;
public sealed class StockWindow:Window{
 public Stock? Result{get;private set;}
 public StockWindow(Stock? initial,bool inches,bool blank){
  // unit is millimetres per displayed unit, 25.4 for inches.
  initial??=Persistence.Catalogue()[0];double unit=inches?25.4:1;string unitName=inches?"in":"mm";
  // Disabled, so it only shows which unit the numbers are in.
  var units=new ComboBox{ItemsSource=new[]{"Millimetres","Inches"},SelectedIndex=inches?1:0,IsEnabled=false,Width=140};
  var sheet=new ComboBox{Width=150};foreach(string s in new[]{"A4","A5","A3","SRA3","US Letter","Custom"})sheet.Items.Add(s);sheet.Text=initial.SheetName;
  var sw=UI.Box(initial.SheetWidth/unit);var sh=UI.Box(initial.SheetHeight/unit);
  var reference=UI.Box(blank?"":initial.PersonalReference);var brand=UI.Box(initial.Brand);var code=UI.Box(initial.Code);
  var width=UI.Box(initial.Width/unit);var height=UI.Box(initial.Height/unit);
  var shape=new ComboBox{ItemsSource=Enum.GetValues<DieShape>(),SelectedItem=initial.Shape,Width=150};
  var corner=UI.Box(initial.CornerRadius is{} c?c/unit:"");
  // In individual-position mode the grid boxes hold placeholders, because they are disabled and
  // recomputed from the positions.
  var rows=UI.Box(initial.ExplicitPositions.Count>0?"1":initial.Rows.ToString());var cols=UI.Box(initial.ExplicitPositions.Count>0?"1":initial.Columns.ToString());
  var left=UI.Box(initial.ExplicitPositions.Count>0?"0":initial.Left/unit);var top=UI.Box(initial.ExplicitPositions.Count>0?"0":initial.Top/unit);
  var px=UI.Box(initial.ExplicitPositions.Count>0?"1":initial.PitchX/unit);var py=UI.Box(initial.ExplicitPositions.Count>0?"1":initial.PitchY/unit);
  // Formats a millimetre value in the display unit with up to ten decimals, so 63.5 mm shows as
  // "2.5" in inches.
  string label(double n)=>(n/unit).ToString("0.##########",System.Globalization.CultureInfo.InvariantCulture);
  // Rows and columns are shown one-based here and parsed back minus one in Build.
  string line(LabelPosition p)=>string.Join(",",label(p.X),label(p.Y),label(p.Width),label(p.Height),p.Row+1,p.Column+1);
  var positions=UI.Box(string.Join("\n",initial.ExplicitPositions.Select(line)),420,110);positions.AcceptsReturn=true;positions.IsEnabled=false;
  var individual=new CheckBox{Content="Use individual positions (one per line: X,Y,width,height,row,column)",IsChecked=initial.ExplicitPositions.Count>0,Margin=new Thickness(0,8,0,0)};
  // Grid fields and the positions box are mutually exclusive: enabling one disables the other.
  void ApplyMode(){positions.IsEnabled=individual.IsChecked==true;foreach(TextBox t in new[]{left,top,px,py,rows,cols,width,height})t.IsEnabled=!positions.IsEnabled;}
  individual.Checked+=(_,_)=>ApplyMode();
  individual.Unchecked+=(_,_)=>ApplyMode();
  ApplyMode();
  var material=UI.Box(initial.Material);var compatibility=UI.Box(initial.PrinterCompatibility);
  var safe=UI.Box(initial.SafeInset/unit);var bleed=UI.Box(initial.MaxBleed/unit);
  var notes=UI.Box(initial.Notes,420);
  var confirmed=new CheckBox{Content=Localisation.Bind(new TextBlock{Text="I have checked these dimensions and the label shape against my sheet",TextWrapping=TextWrapping.Wrap},"I have checked these dimensions and the label shape against my sheet"),IsChecked=false,Margin=new Thickness(0,8,0,0)};
  var diagram=new ArtworkView{Zoom=.48,Art=Artwork.Page(Plans.Freeze(Templates.Sample(initial,1)),0,true,false,true),Width=470,Height=360,Paper=System.Windows.Media.Colors.White};
  var summary=new TextBlock{TextWrapping=TextWrapping.Wrap};

  // Presets are in millimetres. For Custom, the current boxes are read back into millimetres, so
  // their values are kept. A4 in inches shows 8.2677165354 wide.
  sheet.SelectionChanged+=(_,_)=>{var(width0,height0)=sheet.SelectedItem?.ToString()switch{"A4"=>(210,297),"A5"=>(148,210),"A3"=>(297,420),"SRA3"=>(320,450),"US Letter"=>(215.9,279.4),_=>(UI.Number(sw.Text,"Width") * unit,UI.Number(sh.Text,"Height")*unit)};sw.Text=label(width0);sh.Text=label(height0);};
  Stock Build(bool update=false){
   if(string.IsNullOrWhiteSpace(reference.Text))throw new ArgumentException("Enter your own reference.");
   // Update keeps the existing id only when the initial stock is already personal; otherwise a new
   // "custom-" id is used.
   var s=StockDatabase.PersonalCopy(initial,reference.Text.Trim());if(update&&initial.IsPersonal)s.Id=initial.Id;
   if(!initial.IsPersonal&&!blank){s.BasedOnId=initial.Id;s.BasedOnVersion=initial.Version;}if(blank){s.BasedOnId="";s.BasedOnVersion="";s.Sources=["User measurements"];}
   s.Brand=brand.Text.Trim();s.Code=code.Text.Trim();if(s.Code.Length==0)throw new ArgumentException("Enter a packet code or your own code.");
   s.ExactAliases=[];s.NearMatches=[];s.SheetName=sheet.Text;s.SheetWidth=UI.Number(sw.Text,"Sheet width")*unit;s.SheetHeight=UI.Number(sh.Text,"Sheet height")*unit;
   s.Orientation=s.SheetWidth>s.SheetHeight?"Landscape":"Portrait";s.Shape=Enum.Parse<DieShape>(shape.Text);s.Width=UI.Number(width.Text,"Width")*unit;s.Height=UI.Number(height.Text,"Height")*unit;
   // int.Parse throws on non-integer row or column text; the button handlers report that message.
   s.Columns=int.Parse(cols.Text);s.Rows=int.Parse(rows.Text);s.Left=UI.Number(left.Text,"Left")*unit;s.Top=UI.Number(top.Text,"Top")*unit;s.PitchX=UI.Number(px.Text,"Pitch X")*unit;s.PitchY=UI.Number(py.Text,"Pitch Y")*unit;
   s.CornerRadius=string.IsNullOrWhiteSpace(corner.Text)?null:UI.Number(corner.Text,"Radius")*unit;s.SafeInset=UI.Number(safe.Text,"Safe inset")*unit;s.MaxBleed=UI.Number(bleed.Text,"Bleed")*unit;
   s.Material=material.Text;s.PrinterCompatibility=compatibility.Text;s.Notes=notes.Text;s.ShapeConfirmed=confirmed.IsChecked==true;s.Verification="User measured";s.SafeAreaBasis="User-specified";
   s.ExplicitPositions=new();
   // From individual positions, the label size comes from the first entry, the margins from the
   // smallest X and Y, and the rows and columns from the largest indices plus one. Two rows
   // indexed 0 and 1 give Rows = 2.
   if(individual.IsChecked==true){foreach(string line in positions.Text.Split('\n',StringSplitOptions.RemoveEmptyEntries)){var values=line.Trim().Split(',');if(values.Length!=6)throw new ArgumentException("Each position needs six comma-separated values: X,Y,width,height,row,column.");s.ExplicitPositions.Add(new LabelPosition(UI.Number(values[0],"X")*unit,UI.Number(values[1],"Y")*unit,UI.Number(values[2],"Width")*unit,UI.Number(values[3],"Height")*unit,int.Parse(values[4])-1,int.Parse(values[5])-1));}if(s.ExplicitPositions.Count==0)throw new ArgumentException("Enter individual positions, or switch to a regular grid.");s.Width=s.ExplicitPositions[0].Width;s.Height=s.ExplicitPositions[0].Height;s.Left=s.ExplicitPositions.Min(p=>p.X);s.Top=s.ExplicitPositions.Min(p=>p.Y);s.Rows=s.ExplicitPositions.Max(p=>p.Row)+1;s.Columns=s.ExplicitPositions.Max(p=>p.Column)+1;}
   s.Validate();return s;
  }
  // Objects are cleared so only the die layout is drawn. 3.7795… is pixels per millimetre at 96
  // DPI, and the zoom fits the sheet into 440 px but never exceeds .48. A4 gives 0.554, so .48 is
  // used; SRA3 gives about 0.364.
  void UpdatePreview(){var s=Build();var job=Templates.Sample(s,1);job.Objects=new();diagram.Art=Artwork.Page(Plans.Freeze(job),0,true,false,true);diagram.Zoom=Math.Min(.48,440/(s.SheetWidth*3.7795275590551185));diagram.Refresh();var p=s.Positions();summary.Text=$"{p.Count} labels · {s.Shape}\nFirst top-left: {label(p[0].X)}, {label(p[0].Y)} {unitName}\nLast top-left: {label(p[^1].X)}, {label(p[^1].Y)} {unitName}\nRight / bottom margins: {label(s.Right)} / {label(s.Bottom)} {unitName}\n{(s.ExplicitPositions.Count>0?"Individual positions retained; gaps may vary.":$"Gaps: {label(s.GapX)} × {label(s.GapY)} {unitName}")}";}
  // Setting DialogResult closes the window when it is shown as a dialog.
  void Save(bool update){var s=Build(update);if(!s.ShapeConfirmed)throw new ArgumentException("Check the shape and measurements, then tick the confirmation before saving your layout.");Result=s;DialogResult=true;}
  // Preview errors appear in the summary text, while save errors appear in a message box.
  Result=null;Content=UI.Grid(new object[]{new UI.Header("New or copied label layout"),"Your reference (required)",reference,"Manufacturer",brand,"Manufacturer / packet code",code,new WrapPanel{Children={UI.L("Units",units),UI.L("Printer sheet",sheet),UI.L("Sheet width",sw),UI.L("Sheet height",sh),UI.L("Shape",shape),UI.L("Width / diameter",width),UI.L("Height",height),UI.L("Corner radius",corner),UI.L("Columns",cols),UI.L("Rows",rows),UI.L("Left",left),UI.L("Top",top),UI.L("Horizontal pitch",px),UI.L("Vertical pitch",py)}},individual,UI.L("Positions",positions),UI.L("Material",material),UI.L("Printer compatibility",compatibility),UI.L("Safe inset",safe),UI.L("Maximum bleed",bleed),new UI.Header("Notes",notes),confirmed},new object[]{UI.Button("Preview",(_,_)=>{try{UpdatePreview();}catch(Exception ex){summary.Text=ex.Message;}}),new StackPanel{Margin=new Thickness(0,8,0,0),Children={UI.L("Preview top-left",diagram),summary}},UI.Button("Update this personal layout",(_,_)=>{try{Save(true);}catch(Exception ex){UI.Info(ex.Message);}}),UI.Button("Save as a new personal layout",(_,_)=>{try{Save(false);}catch(Exception ex){UI.Info(ex.Message);}}),UI.Button("Cancel",(_,_)=>DialogResult=false)});
 }
}
