/*
 * Checks a job's bleed and text artbox against its label stock. Apply validates the changes on a
 * clone and copies them to the real job only if they pass.
 */
using System.Windows;using System.Windows.Media;
namespace LabelStudio;
public static class LayoutSettings {
 /// <summary>
 /// Bleed must be 0–5 mm and stay on the sheet around every label, with 0.001 mm slack for
 /// rounding. The text artbox must be finite, positive in size, and contained in the zero-bleed
 /// outline of every label position.
 /// </summary>
 public static void Validate(LabelJob job) { if (!double.IsFinite(job.Bleed) || job.Bleed<0 || job.Bleed>5) throw new ArgumentException("Bleed must be between 0 and 5 mm."); foreach (var p in job.Stock.Positions()) if (p.X-job.Bleed<-.001 || p.Y-job.Bleed<-.001 || p.X+p.Width+job.Bleed>job.Stock.SheetWidth+.001 || p.Y+p.Height+job.Bleed>job.Stock.SheetHeight+.001) throw new ArgumentException("Bleed would extend past a sheet edge. Reduce it."); var t=job.TextArea; if(t!=null){ if(!new[]{t.X,t.Y,t.Width,t.Height}.All(double.IsFinite)||t.Width<=0||t.Height<=0||t.X<0||t.Y<0) throw new ArgumentException("Check the text artbox position and positive width/height."); foreach(var p in job.Stock.Positions()) if(!Artwork.Contains(Artwork.Outline(job.Stock,p.Width,p.Height,0),new RectangleGeometry(t.Rect()))) throw new ArgumentException("The complete text artbox must fit inside every label outline. On an oval, reduce its corners inward.");} }
 /// <summary>
 /// Working on a clone means a validation exception leaves the job untouched. The stock's MaxBleed
 /// is kept equal to the chosen bleed.
 /// </summary>
 public static void Apply(LabelJob job,double bleed,TextArtBox textArea) { var proposed=Persistence.Clone(job); proposed.Bleed=bleed; proposed.TextArea=textArea; proposed.Stock.MaxBleed=bleed; proposed.Stock.Validate(); Validate(proposed); job.Bleed=bleed; job.TextArea=textArea; job.Stock.MaxBleed=bleed; }
 public static readonly string[] ColourNames={"Colour RGB","Greyscale","B/W","CMYK PDF"};
}
