/*
 * Connects the calibration panel's controls to the main window's job and print target, and derives
 * alignment corrections from a printed test sheet. CalibrationControls reads its boxes into a
 * Calibration that Apply and SaveProfile validate before storing it on the job through
 * owner.Change. MeasuredCalibration turns hand measurements from a test print into offsets and
 * pitch corrections. TestPlan builds the uncompensated 0° plan that such a test sheet comes from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace LabelStudio;

public sealed partial class MainWindow:Window
{
  /// <summary>
  /// Every field is set by the owning window before any handler here runs; all of them are read
  /// without null checks.
  /// </summary>
  private sealed class CalibrationControls
  {
    public MainWindow owner;
    public List<PrintQueue> queues;
    public ComboBox printers;
    public TextBox name;
    public TextBox tray;
    public TextBox media;
    public ComboBox feed;
    public TextBox x;
    public TextBox y;
    public TextBox px;
    public TextBox py;
    public TextBox rotation;
    public TextBox ax;
    public TextBox ay;
    public Action update;

    internal void PrinterChanged(object sender, SelectionChangedEventArgs e)
    {
      // The printer is matched by comparing each queue's FullName with the combo box text, and no
      // match leaves targetPrinter null.
      owner.targetPrinter=queues.FirstOrDefault(q=>q.FullName==printers.Text);
      if(owner.targetPrinter!=null){
        var capabilities=owner.targetPrinter.GetPrintCapabilities();
        owner.calibrationInfo.Text="Driver trays: "+string.Join(", ",capabilities.InputBinCapability)+"\nMedia: "+string.Join(", ",capabilities.PageMediaTypeCapability);
      }
    }

    internal Calibration ReadCalibration()
    {
      int angle;
      // A feed of 90 or 270 swaps the sheet: one wider than tall is recorded as Portrait,
      // otherwise Landscape; 0 and 180 keep the stock orientation, and non-numeric feed text makes
      // int.Parse throw.
      var value=new Calibration{Name=name.Text,Printer=printers.Text,
        Driver=queues.FirstOrDefault(q=>q.FullName==printers.Text)?.QueueDriver.Name??"",
        Tray=tray.Text,Media=media.Text,
        StockId=owner.Job.Stock.Id,StockVersion=owner.Job.Stock.Version,
        SheetWidth=owner.Job.Stock.SheetWidth,SheetHeight=owner.Job.Stock.SheetHeight,
        Orientation=(angle=int.Parse(feed.Text))==90||angle==270?owner.Job.Stock.SheetWidth>owner.Job.Stock.SheetHeight?"Portrait":"Landscape":owner.Job.Stock.Orientation,
        OffsetX=owner.FromUnits(x.Text,"Move X"),OffsetY=owner.FromUnits(y.Text,"Move Y"),PitchX=owner.FromUnits(px.Text,"Pitch X"),PitchY=owner.FromUnits(py.Text,"Pitch Y"),
        Rotation=UI.Number(rotation.Text,"Rotation"),AnchorX=owner.FromUnits(ax.Text,"Anchor X"),AnchorY=owner.FromUnits(ay.Text,"Anchor Y")};
      return value;
    }

    internal void OpenWizard()
    {
      owner.ShowCalibrationWizard(ReadCalibration());
    }

    internal void Apply()
    {
      Calibration value=ReadCalibration();
      // Validation runs before Change, so an invalid calibration never reaches the job or the
      // print target.
      value.Validate();
      owner.Change(()=>{
        owner.Job.Calibration=value;
        owner.Job.FeedRotation=int.Parse(feed.Text);
        owner.targetPrinter=queues.FirstOrDefault(q=>q.FullName==value.Printer);
        owner.targetTray=value.Tray;
        owner.targetMedia=value.Media;
      },true);
    }

    internal void SaveProfile()
    {
      Calibration value=ReadCalibration();value.Validate();
      if(string.IsNullOrWhiteSpace(value.Printer)||string.IsNullOrWhiteSpace(value.Name))throw new ArgumentException("Choose a printer and name this profile.");
      owner.Change(()=>{owner.Job.Calibration=value;owner.Job.FeedRotation=int.Parse(feed.Text);},true);
      // Each profile gets its own GUID file name, so saving never overwrites an earlier profile.
      Persistence.Save(Path.Combine(Persistence.Root,"Calibration",Guid.NewGuid().ToString("N")+".json"),value);
      owner.status.Text="Calibration profile saved for this printer/driver, tray, media, stock and orientation.";
    }

    internal void ChooseProfile()
    {
      // The target printer, tray and media are set first because SelectCalibration picks a profile
      // to match them.
      owner.targetPrinter=queues.FirstOrDefault(q=>q.FullName==printers.Text);
      owner.targetTray=tray.Text;owner.targetMedia=media.Text;
      owner.SelectCalibration();
    }

    internal void Reset()
    {
      owner.Change(()=>owner.Job.Calibration=new Calibration(),true);
    }

    internal void ExportTestPdf()
    {
      owner.ExportPdf(false,true);
    }
  }

  private enum PaintTool
  {
    Select,
    Eyedropper,
    Bucket
  }
}

/// <summary>
/// A measured ruler, first edge and last edge are sufficient to separate static offset,
/// per-column pitch and per-row pitch. No hidden rotation or arbitrary anchor is guessed.
/// </summary>
public static class MeasuredCalibration
{
  public static Calibration Solve(LabelJob job,Calibration identity,double ruler,double firstX,double firstY,double lastColumnX,double lastRowY)
  {
    if(job.FeedRotation!=0||job.Stock.ExplicitPositions.Count>0)throw new ArgumentException("The guided measurement uses a regular grid at 0° feed. Use the detailed Align controls for rotated or explicit-position stock.");
    if(!new[]{ruler,firstX,firstY,lastColumnX,lastRowY}.All(double.IsFinite))throw new ArgumentException("Enter finite measurements in millimetres.");
    // The printed ruler must measure within 0.5 mm of 100 mm; otherwise scaling is wrong and any
    // offsets would be meaningless.
    if(Math.Abs(ruler-100)>.5)throw new ArgumentException("The 100 mm line is not actual size. Correct PDF/driver scaling and print a new test before adjusting alignment.");
    // With one column or row there is no pitch to solve, so differing first and last errors cannot
    // both be right.
    if(job.Stock.Columns == 1 && Math.Abs(firstX-lastColumnX)>.001 || job.Stock.Rows == 1 && Math.Abs(firstY-lastRowY)>.001)
      throw new ArgumentException("For a single column or row, enter the same first and last error.");
    var value = Persistence.Clone(identity);
    value.StockId=job.Stock.Id;value.StockVersion=job.Stock.Version;value.SheetWidth=job.Stock.SheetWidth;value.SheetHeight=job.Stock.SheetHeight;
    value.Orientation=Plans.FeedOrientation(job);value.OffsetX=-firstX;value.OffsetY=-firstY;
    // Errors are negated and spread evenly between first and last: 4 columns with firstX 0.3 and
    // lastColumnX 0.9 give OffsetX -0.3 and PitchX -(0.9-0.3)/3 = -0.2.
    value.PitchX=job.Stock.Columns>1?-(lastColumnX-firstX)/(job.Stock.Columns-1):0;
    value.PitchY=job.Stock.Rows>1?-(lastRowY-firstY)/(job.Stock.Rows-1):0;
    value.Rotation=0;value.AnchorX=value.AnchorY=0;value.Validate();
    return value;
  }

  /// <summary>Equivalent 0° job with no compensation, no objects and a single empty record.</summary>
  public static JobPlan TestPlan(LabelJob source)
  {
    // Calibration, rotation, exclusions, overrides and objects are all cleared, so the printed
    // test shows raw printer error.
    var job = Persistence.Clone(source);
    job.Calibration = new();job.FeedRotation=0;job.ExcludedPositions=new();job.Overrides=new();
    job.Objects=new();job.IdField = "";job.Records = new() { new() };
    return Plans.Freeze(job);
  }
}
