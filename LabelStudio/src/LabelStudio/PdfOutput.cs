/*
 * Renders a frozen JobPlan to PDF bytes with PdfSharp. Blocking layout issues stop the export
 * before any page is drawn. Each page from Artwork.Page becomes a PDF page sized in millimetres:
 * every label is drawn under its own transform and clip, and page marks are drawn afterwards. Path
 * translates WPF geometry into PdfSharp paths for clips, vector ink and marks. For CMYK jobs the
 * document colour mode is set to CMYK, and the saved bytes are reopened so that RGB image streams
 * are rewritten as DeviceCMYK.
 */
namespace LabelStudio;

using System.IO;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

public static class PdfOutput{
/// <summary>
/// Converts any geometry to figures, applies its transform to every point, and maps EvenOdd to
/// Alternate fill; segment types not listed below, such as ArcSegment, throw.
/// </summary>
static XGraphicsPath Path(Geometry geometry){
  var path=PathGeometry.CreateFromGeometry(geometry);
  var output=new XGraphicsPath{FillMode=path.FillRule==FillRule.EvenOdd?XFillMode.Alternate:XFillMode.Winding};
  var m=path.Transform?.Value??Matrix.Identity;
  XPoint P(Point r){r=m.Transform(r);return new XPoint(r.X,r.Y);}
  // Raises a quadratic curve to a cubic with control points two thirds of the way toward the
  // quadratic control; a=(0,0), s=(3,3), t=(6,0) gives (2,2) and (4,2).
  void Quad(Point a,Point s,Point t){output.AddBezier(P(a),P(new Point(a.X+2*(s.X-a.X)/3,a.Y+2*(s.Y-a.Y)/3)),P(new Point(t.X+2*(s.X-t.X)/3,t.Y+2*(s.Y-t.Y)/3)),P(t));}
  foreach(var figure in path.Figures){output.StartFigure();var at=figure.StartPoint;
    foreach(var segment in figure.Segments){
      switch(segment){
        case LineSegment l:output.AddLine(P(at),P(l.Point));at=l.Point;break;
        case PolyLineSegment l:foreach(var r in l.Points){output.AddLine(P(at),P(r));at=r;}break;
        case BezierSegment b:output.AddBezier(P(at),P(b.Point1),P(b.Point2),P(b.Point3));at=b.Point3;break;
        // Poly segments consume points in groups of three, or two for quadratics, and at moves to
        // each group's last point so the next curve starts where the previous one ended.
        case PolyBezierSegment b:for(int i=0;i<b.Points.Count;i+=3){output.AddBezier(P(at),P(b.Points[i]),P(b.Points[i+1]),P(b.Points[i+2]));at=b.Points[i+2];}break;
        case QuadraticBezierSegment q:Quad(at,q.Point1,q.Point2);at=q.Point2;break;
        case PolyQuadraticBezierSegment q:for(int i=0;i<q.Points.Count;i+=2){Quad(at,q.Points[i],q.Points[i+1]);at=q.Points[i+1];}break;
        default:throw new InvalidOperationException("Unsupported vector outline. Choose another font.");}}
    if(figure.IsClosed)output.CloseFigure();}
  return output;}
static XSolidBrush Brush(Color c)=>new(XColor.FromArgb(c.A,c.R,c.G,c.B));
static XMatrix M(Matrix m)=>new(m.M11,m.M12,m.M21,m.M22,m.OffsetX,m.OffsetY);
public static byte[] Create(JobPlan p,bool proof=false,bool calibration=false,Action<string,int,int>? progress=null)
  {progress?.Invoke("Checking layout",0,0);
    // Rendering never emits a document while blocking issues remain.
    if(!calibration){var blockers=Artwork.Check(p).Where(i=>i.Blocking).ToList();
      if(blockers.Count>0)throw new ArgumentException(string.Join("\n",blockers.Take(15).Select(i=>i.Message)));}
    using PdfDocument document=new();
if(p.Job.Ink==InkMode.Cmyk)
      document.Options.ColorMode=PdfColorMode.Cmyk;
    document.Info.Title=p.Job.Title+(calibration?" - CALIBRATION":proof?" - OUTLINE PROOF":"")+" - "+p.PlanId;
    document.Info.Creator="PRINT LABEL STUDIO 0.5.1";
        document.Info.Subject=$"Frozen {p.FrozenAt:O}; {p.Job.Stock.Id} v{p.Job.Stock.Version}; {p.Job.Ink}; {(p.Job.Calibration.Applied?"CALIBRATED FOR "+p.Job.Calibration.Name:"uncalibrated")}; actual size; single-sided; text outlined.";
// A calibration export renders only the first page, whatever PageCount is.
for(int pageIndex=0;pageIndex<(calibration?1:p.PageCount);pageIndex++){progress?.Invoke("Rendering PDF pages",pageIndex,calibration?1:p.PageCount);
      PageArt page=Artwork.Page(p,pageIndex,proof,calibration,true);
      PdfPage target=document.AddPage();
      target.Width=XUnit.FromMillimeter(page.Width);
      target.Height=XUnit.FromMillimeter(page.Height);
      // Custom page keys record the plan id, the calibration profile and the number of labels on
      // the page.
      target.Elements.SetString("/LabelPlan",p.PlanId);
      target.Elements.SetString("/CalibrationProfile",p.Job.Calibration.Name);
      target.Elements.SetInteger("/RequestedLabels",page.Labels.Count);
      using var graphics=XGraphics.FromPdfPage(target);
      // Artwork coordinates use the unit page.Width is in, treated as millimetres above, and
      // Artwork.Pt scales them onto PDF points.
      graphics.ScaleTransform(Artwork.Pt);
      foreach(var label in page.Labels){
        // Saving and restoring around each label stops its transform and clip from leaking into
        // the next label or into the page marks.
        var state=graphics.Save();
        graphics.MultiplyTransform(M(label.Transform));
        graphics.IntersectClip(Path(label.Clip));
        foreach(var ink in label.Ink)
          switch(ink){
            case VectorInk ink2:graphics.DrawPath(Brush(ink2.Colour),Path(ink2.Shape));break;
            case ImageInk ink2:
              var imageState=graphics.Save();
              graphics.MultiplyTransform(M(ink2.Transform));
              using(var source=new MemoryStream(ink2.Png,0,ink2.Png.Length,false,true))using(var image=XImage.FromStream(source))
                graphics.DrawImage(image,ink2.Box.X,ink2.Box.Y,ink2.Box.Width,ink2.Box.Height);
              graphics.Restore(imageState);break;}
        graphics.Restore(state);}
      // Marks are drawn after every label has been restored, so no label clip or transform applies
      // to them.
      foreach(var mark in page.Marks)
        graphics.DrawPath(Brush(mark.Colour),Path(mark.Shape));}
    progress?.Invoke("Finalising PDF and colour conversion",0,0);
    using MemoryStream destination=new();document.Save(destination,false);
    return p.Job.Ink==InkMode.Cmyk?ConvertImagesToCmyk(destination.ToArray()):destination.ToArray();}
/// <summary>
/// Reopens the saved bytes in Modify mode and visits every dictionary whose Subtype is /Image,
/// rewriting it in place.
/// </summary>
static byte[] ConvertImagesToCmyk(byte[] source){
  // Convert only fully decoded 8-bit RGB streams and store them as DeviceCMYK;
  // any other RGB image is refused.
  using var input=new MemoryStream(source);
  using var document=PdfReader.Open(input,PdfDocumentOpenMode.Modify);
  foreach(var image in document.Internals.GetAllObjects().OfType<PdfDictionary>()
    .Where(d=>d.Elements.GetName("/Subtype")=="/Image")){
    var colourSpace=image.Elements.GetName("/ColorSpace");
    // Grayscale images, such as a soft mask holding alpha, pass through unchanged.
    if(colourSpace is "/DeviceGray" or "/DeviceCMYK") continue;
    if(colourSpace!="/DeviceRGB"||image.Elements.GetInteger("/BitsPerComponent")!=8
      ||image.Elements.ContainsKey("/DecodeParms"))
      throw new ArgumentException("This image cannot be converted to CMYK safely. Re-import it as a PNG or use RGB output.");
    var rgb=image.Stream.UnfilteredValue;
    // Checked arithmetic turns oversized dimensions into an OverflowException instead of a wrapped
    // count.
    int pixels=checked(image.Elements.GetInteger("/Width")*image.Elements.GetInteger("/Height"));
    if(rgb.Length!=pixels*3)throw new ArgumentException("Unexpected RGB image data during CMYK conversion.");
    var cmyk=new byte[checked(pixels*4)];
    for(int i=0;i<pixels;i++){
      double r=rgb[i*3]/255d,g=rgb[i*3+1]/255d,b=rgb[i*3+2]/255d;
      // Pure red (255,0,0) gives k=0 and s=1, so C=0, M=255, Y=255, K=0; black gives s=0, so CMY
      // are 0 and K=255.
      double k=1-Math.Max(r,Math.Max(g,b)),s=1-k;
      cmyk[i*4]=(byte)Math.Round(s==0?0:(1-r-k)/s*255);
      cmyk[i*4+1]=(byte)Math.Round(s==0?0:(1-g-k)/s*255);
      cmyk[i*4+2]=(byte)Math.Round(s==0?0:(1-b-k)/s*255);
      cmyk[i*4+3]=(byte)Math.Round(k*255);}
    // The new samples are stored uncompressed, and an RGB Decode array would not fit four
    // components, so both entries are removed.
    image.Elements.Remove("/Filter");image.Elements.Remove("/Decode");
    image.Elements.SetName("/ColorSpace","/DeviceCMYK");image.Stream.Value=cmyk;}
  using MemoryStream output=new();
  document.Save(output,false);
  return output.ToArray();}}
