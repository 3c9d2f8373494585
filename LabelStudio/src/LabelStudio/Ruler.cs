using System.Windows;
using System.Windows.Media;

namespace LabelStudio;
/// <summary>
/// A ruler in millimetres or inches with one tick per 1 mm / 0.1 inch step
/// (coarsened fivefold when ticks get too dense) and a number on every fifth tick.
/// </summary>
public sealed class Ruler:FrameworkElement
{ const double MmPx=96/25.4;
 public bool Vertical{get;set;} public bool Inches{get;set;} public double Length{get;set;} public double Origin{get;set;} public double Zoom{get;set;}=1;
 protected override void OnRender(DrawingContext dc)
 { dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(236,242,244)),null,new(RenderSize));
   var unit=Inches?25.4:1.0;      // gauge unit size in mm
   var major=Inches?0.1:1.0;      // 1mm or 0.1in per tick
   // At Zoom 1, a 1 mm step is about 3.78 px, so ticks become 5 mm apart and numbers 25 mm apart.
   // A 0.1 in step is 9.6 px and coarsens only below Zoom of about 0.42.
   if(major*unit*MmPx*Zoom<4)major*=5;             // coarsen ticks closer than 4 px
   var end=(int)Math.Ceiling((Origin+Length)/unit/major);var pen=new Pen(Brushes.SlateGray,1);
   // Origin and Length are in millimetres. Indices cover the visible span in tick steps, and every
   // fifth index gets a long tick and a number.
   for(int i=(int)Math.Ceiling(Origin/unit/major);i<=end;i++)
   { var v=i*major;double p=(v*unit-Origin)*MmPx*Zoom;bool full=i%5==0;
     if(Vertical)dc.DrawLine(pen,new(full?18:24,p),new(30,p));else dc.DrawLine(pen,new(p,full?18:24),new(p,30));
     if(full){var t=new FormattedText(v.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new("Segoe UI"),10,Brushes.DarkSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip);
      if(Vertical){dc.PushTransform(new RotateTransform(-90,10,p+2));dc.DrawText(t,new(10,p+2));dc.Pop();}else dc.DrawText(t,new(p+2,2));}}
 }
}
