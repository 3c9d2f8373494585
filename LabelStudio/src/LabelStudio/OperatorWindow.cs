/*
 * A staff-facing window lets staff edit only the print flags, quantities and approved field values
 * of a fixed operator template, then check and output the run. Rows live in a DataTable that backs
 * the DataGrid, and any row change or deletion calls Invalidate, which drops the reviewed plan and
 * clears the preview. Review builds a frozen plan from the captured rows, checks every sheet, and
 * keeps the plan with a fingerprint of the prepared job. RequireReviewed recomputes that
 * fingerprint from the current rows and refuses to print or export if it differs. While changes
 * are unsaved, a timer writes a recovery file, and closing the window offers to save.
 */
using LabelStudio;
using Microsoft.Win32;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LabelStudio;

public sealed class OperatorWindow:Window
{
 readonly MainWindow host;readonly OperatorTemplate template;readonly DataTable table=new();readonly DataGrid grid=new()
 {
  AutoGenerateColumns=false,
  CanUserAddRows=true,
  CanUserDeleteRows=true,
  MinHeight=220
 };
 readonly ArtworkView preview=new()
 {
  Zoom=.7
 };
 readonly TextBlock feedback=UI.Text("Change approved fields and quantities, then check the complete run.",14,true);
 /// <summary>
 /// A new GUID gives each window instance its own recovery file, so two open desks never overwrite
 /// each other's recovery data.
 /// </summary>
 readonly string recoveryPath=Path.Combine(Persistence.Root,"OperatorRecovery",Guid.NewGuid().ToString("N")+".labelrun");
 readonly DispatcherTimer recoveryTimer=new()
 {
  Interval=TimeSpan.FromSeconds(8)
 };
 /// <summary>
 /// Set only by a Review that found no issues, and always paired with the fingerprint of the job it
 /// was frozen from.
 /// </summary>
 JobPlan? reviewed;
 /// <summary>
 /// page is the zero-based sheet shown in the preview, and dirty means rows changed since the last
 /// successful save.
 /// </summary>
 string reviewedFingerprint="";int page;bool dirty;string runPath="";
 public OperatorWindow(MainWindow owner,OperatorTemplate source,List<DataRecord>? rows=null,string path="")
 {
  host=owner;Owner=owner;
  template=Persistence.Clone(source);template.Validate();
  runPath=path;Title=Localisation.T("Staff print desk")+" · "+template.Design.Title;Width=1120;Height=840;MinWidth=800;
  MinHeight=600;Background=Brushes.White;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  DockPanel root=new()
  {
   Margin=new(18)
  };
  Content=root;StackPanel heading=new();DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
  heading.Children.Add(UI.Text("Staff print desk",24,true));
  heading.Children.Add(UI.Text("The layout, stock, fonts and printer profile are fixed in this template. Only approved fields and quantities are editable here. This prevents accidental changes; it is not password-based security.",13,false));
  heading.Children.Add(feedback);
  WrapPanel actions=new();heading.Children.Add(actions);
  actions.Children.Add(UI.Button("Check and preview run",Review));
  // The TableNewRow handler has already given the row a Key by the time it is added, and the row's
  // view is then found so it can be selected and scrolled into sight.
  actions.Children.Add(UI.Button("Add row",()=>{DataRow row=table.NewRow();table.Rows.Add(row);grid.SelectedItem=table.DefaultView.Cast<DataRowView>().First(v=>v.Row==row);grid.ScrollIntoView(grid.SelectedItem);}));
  // The selection is copied into an array first, because deleting rows changes SelectedItems
  // during the loop.
  actions.Children.Add(UI.Button("Remove selected rows",()=>{foreach(DataRowView row in grid.SelectedItems.OfType<DataRowView>().ToArray())row.Delete();}));
  actions.Children.Add(UI.Button("Save run…",()=>SaveRun()));
  actions.Children.Add(UI.Button("Import matching CSV / XLSX…",Import));
  Button export=UI.Button("Export reviewed PDF…",()=>{});
  // The reviewed run is checked before and again after the licensing await, because rows can be
  // edited while it is pending and the window may close. Only the plan from the second check is
  // exported, and the button stays disabled until the handler finishes.
  export.Click+=async(_,_)=>
  {
   export.IsEnabled=false;
   try
   {
    JobPlan reviewedPlan=RequireReviewed();
    await LicensingClient.RequireProduction();
    if(!IsVisible)return;
    reviewedPlan=RequireReviewed();
    SaveFileDialog dialog=new()
    {
     Filter="PDF document|*.pdf",
     FileName="operator-"+reviewedPlan.PlanId+".pdf"
    };
    if(dialog.ShowDialog(this)==true)
    {
     OperationProgress.Run(this,"Export operator PDF",(report,cancel)=>
     {
      byte[] data=PdfOutput.Create(reviewedPlan,false,false,report);
      // If cancellation is noticed after the PDF bytes are built, the file is never written.
      cancel.ThrowIfCancellationRequested();
      BusinessFiles.WriteBytes(dialog.FileName,data);
      return true;
     });
     Persistence.Event(reviewedPlan,"Operator PDF exported",Path.GetFileName(dialog.FileName));
     feedback.Text=Localisation.T("PDF exported. The frozen run is in production history.");
    }
   }catch(Exception ex){feedback.Text=ex.Message;}
   finally{export.IsEnabled=true;}};
  actions.Children.Add(export);
  Button print=UI.Button("Print reviewed run…",()=>{});
  // The same double check applies to printing, and the host receives the plan from the check made
  // after the await.
  print.Click+=async(_,_)=>
  {
   print.IsEnabled=false;
   try
   {
    RequireReviewed();
    await LicensingClient.RequireProduction();
    if(!IsVisible)return;
    host.PrintPrepared(RequireReviewed());
   }catch(Exception ex){feedback.Text=ex.Message;}
   finally{print.IsEnabled=true;}
  };
  actions.Children.Add(print);
  actions.Children.Add(UI.Button("Previous sheet",()=>ShowPage(-1)));
  actions.Children.Add(UI.Button("Next sheet",()=>ShowPage(1)));
  actions.Children.Add(UI.Button("Help",()=>new OperatorManualWindow("SMALL-BUSINESS-GUIDE.md","Small-business guide"){Owner=this}.Show()));
  Grid layout=new();layout.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});layout.RowDefinitions.Add(new(){Height=new GridLength(5)});layout.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});root.Children.Add(layout);
  layout.Children.Add(grid);
  GridSplitter splitter=new()
  {
   Height=5,
   HorizontalAlignment=HorizontalAlignment.Stretch,
   Background=Brushes.LightGray
  };
  Grid.SetRow(splitter,1);layout.Children.Add(splitter);ScrollViewer viewer=new()
  {
   Content=preview,
   HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,
   VerticalScrollBarVisibility=ScrollBarVisibility.Auto
  };
  Grid.SetRow(viewer,2);layout.Children.Add(viewer);
  // Key has no grid column. Selected defaults to true and Quantity to 1, so rows added in the grid
  // print once.
  table.Columns.Add("Key",typeof(string));table.Columns.Add("Selected",typeof(bool)).DefaultValue=true;table.Columns.Add("Quantity",typeof(int)).DefaultValue=1;
  grid.Columns.Add(new DataGridCheckBoxColumn
  {
   Header=Localisation.T("Print"),
   Binding=new Binding("[Selected]")
   {
    UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged
   }
  });
  grid.Columns.Add(new DataGridTextColumn
  {
   Header=Localisation.T("Quantity"),
   Binding=new Binding("[Quantity]")
  });
  for(int index=0;index<template.Fields.Count;index++)
  {
   // Field columns are named by position (f0, f1, …), and LoadRows and Capture map them back
   // through template.Fields order. A required field gets " *" in its header.
   string name="f"+index;table.Columns.Add(name,typeof(string)).DefaultValue="";grid.Columns.Add(new DataGridTextColumn
   {
    Header=template.Fields[index].Name+(template.Fields[index].Required?" *":""),
    Binding=new Binding("["+name+"]"),
    MinWidth=100,
    Width=new DataGridLength(1,DataGridLengthUnitType.Star)
   });
  }
  // The initial LoadRows runs before the RowChanged and RowDeleted handlers are attached, so
  // opening the window leaves it clean and unreviewed.
  table.TableNewRow+=(_,e)=>e.Row["Key"]=Guid.NewGuid().ToString("N");LoadRows(rows ?? template.EditableRows());
  grid.ItemsSource=table.DefaultView;table.RowChanged+=(_,_)=>Invalidate();table.RowDeleted+=(_,_)=>Invalidate();
  recoveryTimer.Tick+=(_,_)=>
  {
   // The tick runs every 8 seconds but writes only when dirty. Capture(false) avoids forcing a
   // commit on a cell the user is still typing in.
   if(!dirty)return;
   try{Persistence.Save(recoveryPath,new OperatorRun
   {
    Template=template,
    Rows=Capture(false)
   });}catch(Exception ex){feedback.Text="Recovery could not be saved: "+ex.Message;}
  };
  recoveryTimer.Start();
  Closed+=(_,_)=>
  {
   recoveryTimer.Stop();
   // Errors while deleting the recovery file are ignored so closing can never fail.
   try{if(File.Exists(recoveryPath))File.Delete(recoveryPath);}catch{}
  };
  PreviewKeyDown+=(_,e)=>
  {
   if(e.Key==Key.F1)
   {
    new OperatorManualWindow("SMALL-BUSINESS-GUIDE.md","Small-business guide"){Owner=this}.Show();
    e.Handled=true;
   }
  };
  Closing+=(_,e)=>
  {
   // Cancel keeps the window open. Yes closes only if the save completes, so a cancelled save
   // dialog or a save error keeps it open. No closes without saving.
   if(!dirty)return;
   MessageBoxResult result=MessageBox.Show(this,Localisation.T("Save the operator run before closing?"),Localisation.T("Staff print desk"),MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
   if(result==MessageBoxResult.Cancel){e.Cancel=true;return;}
   if(result==MessageBoxResult.Yes)try{if(!SaveRun())e.Cancel=true;}catch(Exception ex){feedback.Text=ex.Message;e.Cancel=true;}
  };
 }
 /// <summary>
 /// Fields missing from a record become "". AcceptChanges marks every loaded row Unchanged, so only
 /// later deletions show up as Deleted in Capture.
 /// </summary>
 void LoadRows(IEnumerable<DataRecord> rows)
 {
  table.Clear();
  foreach(DataRecord record in rows)
  {
   DataRow row=table.NewRow();row["Key"]=record.Key;row["Selected"]=record.Selected;row["Quantity"]=record.Quantity;
   for(int index=0;index<template.Fields.Count;index++)row["f"+index]=record.Fields.GetValueOrDefault(template.Fields[index].Name,"");table.Rows.Add(row);
  }
  table.AcceptChanges();
 }
 void Invalidate()
 {
  dirty=true;
  reviewed=null;
  reviewedFingerprint="";
  preview.Art=null;
  preview.Refresh();
  feedback.Text=Localisation.T("Data changed. Check and preview the run again before output.");
 }
 internal List<DataRecord> Capture(bool commit=true)
 {
  // Committing the cell and then the row pushes a pending grid edit into the table. If the value
  // is rejected, an ArgumentException is thrown instead of using stale data.
  if(commit&&(!grid.CommitEdit(DataGridEditingUnit.Cell,true)||!grid.CommitEdit(DataGridEditingUnit.Row,true)))throw new ArgumentException("Finish the current cell with a valid value before continuing.");
  // Deleted rows are skipped and SourceRow is numbered from 1 over the rows that remain. For
  // example, with three rows and the second deleted, the others get 1 and 2. Field lookups ignore
  // case.
  return table.Rows.Cast<DataRow>().Where(r=>r.RowState!=DataRowState.Deleted).Select((r,i)=>new DataRecord{Key=(string)r["Key"],SourceRow=i+1,Selected=(bool)r["Selected"],Quantity=(int)r["Quantity"],Fields=template.Fields.Select((f,n)=>(f.Name,(string)r["f"+n])).ToDictionary(x=>x.Name,x=>x.Item2,StringComparer.OrdinalIgnoreCase)}).ToList();
 }
 internal void Review()
 {
  LabelJob job=template.Prepare(Capture(commit:true));JobPlan candidate=Plans.Freeze(job);
  List<Issue> issues=OperationProgress.Run(this,"Check operator run",(report,cancel)=>
  {
   List<Issue> found=new();
   // Every sheet is checked, not only the one in view, and cancellation is honoured between
   // sheets. An unconfirmed stock shape adds one more issue.
   for(int page=0;page<candidate.PageCount;page++)
   {
    cancel.ThrowIfCancellationRequested();
    report("Checking pages",page,candidate.PageCount);
    found.AddRange(Artwork.Page(candidate,page,false,false,true).Issues);
   }
   if(!job.Stock.ShapeConfirmed)found.Add(new("Confirm the stock shape before production.",true));
   return found.Distinct().ToList();
  });
  // When there are issues, the run stays unreviewed. Feedback shows the first five messages, and a
  // separate window lists them all.
  if(issues.Count>0)
  {
   reviewed=null;feedback.Text=string.Join("\n",issues.Take(5).Select(i=>i.Message));
   Window window=new()
   {
    Owner=this,
    Title=Localisation.T("Records needing attention"),
    Width=750,
    Height=500,
    Background=Brushes.White
   };
   window.Content=new TextBox
   {
    Text=string.Join("\n",issues.Select(i=>i.Message)),
    IsReadOnly=true,
    TextWrapping=TextWrapping.Wrap,
    VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
    Margin=new(16)
   };
   window.Show();return;
  }
  // Only here do reviewed and its fingerprint become set, and the preview restarts at the first
  // sheet.
  reviewed=candidate;reviewedFingerprint=Persistence.Fingerprint(job);page=0;ShowPage(0);
 }
 internal JobPlan RequireReviewed()
 {
  // Pending edits are committed and the job is prepared again, so any change since Review makes
  // the fingerprint differ and output is refused.
  LabelJob current=template.Prepare(Capture(commit:true));
  if(reviewed==null||reviewedFingerprint!=Persistence.Fingerprint(current))throw new ArgumentException("Check and preview the current run before printing or exporting.");
  return Persistence.Clone(reviewed);
 }
 void ShowPage(int step)
 {
  // Clamping keeps the index in range. With 3 sheets, Next on sheet index 2 stays at 2, and
  // Previous on 0 stays at 0.
  if(reviewed==null)return;page=Math.Clamp(page+step,0,reviewed.PageCount-1);preview.Art=Artwork.Page(reviewed,page,true,false,true);preview.Refresh();
  feedback.Text=$"{reviewed.Labels.Count} labels · {reviewed.PageCount} sheets · {reviewed.Unused} unused positions · sheet {page+1} · all records checked";
 }
 bool SaveRun()
 {
  // Rows are captured before the dialog opens, so an invalid cell stops the save before a file is
  // chosen.
  List<DataRecord> rows=Capture(commit:true);
  SaveFileDialog dialog=new()
  {
   Filter="Operator run|*.labelrun",
   FileName=runPath.Length==0?template.Design.Title+".labelrun":runPath
  };
  // dirty is cleared only after Persistence.Save returns. A cancelled dialog returns false, which
  // the Closing handler treats as staying open.
  if(dialog.ShowDialog(this)!=true)return false;
  Persistence.Save(dialog.FileName,new OperatorRun
  {
   Template=template,
   Rows=rows
  });
  runPath=dialog.FileName;
  dirty=false;
  feedback.Text=Localisation.T("Operator run saved with its fixed template and editable data.");
  return true;
 }
 void Import()
 {
  OpenFileDialog dialog=new()
  {
   Filter="Data files|*.csv;*.xlsx"
  };
  if(dialog.ShowDialog(this)!=true)return;
  // 64 MiB is 67,108,864 bytes, and larger files are refused before they are read.
  if(new FileInfo(dialog.FileName).Length>64L*1024*1024)throw new ArgumentException("Import files are limited to 64 MiB.");
  string sheet="Data";
  if(Path.GetExtension(dialog.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))
  {
   List<DesktopInterchange.Sheet> sheets=DesktopInterchange.Tabular.ListSheets(dialog.FileName);
   // CSV imports use the sheet name "Data". An XLSX file must contain exactly one sheet.
   if(sheets.Count!=1)throw new ArgumentException("Use an XLSX file with one data sheet for the staff print desk.");
   sheet=sheets.Single().Name;
  }
  ImportedTable imported=DataImport.Read(dialog.FileName,sheet);
  IEnumerable<string> required=template.Fields.Where(f=>f.Required).Select(f=>f.Name);
  // Required columns are checked against the first record's keys. An empty import yields no keys,
  // so it passes only when no field is required.
  IEnumerable<string> present=imported.Records.FirstOrDefault()?.Fields.Keys??Enumerable.Empty<string>();
  if(required.Except(present,StringComparer.OrdinalIgnoreCase).Any())throw new ArgumentException("The import must include every required approved column using the exact template field names.");
  // Imported rows get new keys and a quantity of 1. Columns that are not template fields are
  // dropped, and missing approved fields become "". If Prepare throws, no prompt appears and the
  // current rows stay.
  List<DataRecord> rows=imported.Records.Select(r=>new DataRecord
  {
   Key=Guid.NewGuid().ToString("N"),
   SourceRow=r.SourceRow,
   Quantity=1,
   Fields=template.Fields.ToDictionary(f=>f.Name,f=>r.Fields.GetValueOrDefault(f.Name,""),StringComparer.OrdinalIgnoreCase)
  }).ToList();template.Prepare(rows);
  if(MessageBox.Show(this,"Replace the current operator rows with "+rows.Count+" imported rows? Only approved fields are used; quantities start at one. Save your run first if you need these rows again.",Localisation.T("Staff print desk"),MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
  // Invalidate is called directly, so the run counts as changed and unreviewed even when no row
  // event fires, such as with zero imported rows.
  LoadRows(rows);Invalidate();
 }
 internal void SetTestValue(int row,int column,string value)
 {
  // The value is written straight to a positional field column, which raises RowChanged and
  // invalidates the review like a grid edit.
  table.Rows[row]["f"+column]=value;
 }
 internal void FinishVerification()
 {
  // Clearing dirty first lets Close skip the save prompt.
  dirty=false;
  Close();
 }
}
