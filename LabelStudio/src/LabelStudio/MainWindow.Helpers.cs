/*
 * Helper members for the main window: recursive visual-tree walks, menu handlers that open dialogs
 * or show message boxes, and routing of tab changes and shortcut keys into the window's refresh,
 * save and undo methods. A periodic autosave and the close handler both write a recovery file, and
 * closing also stops the API and disposes the stock database. On load, everything is refreshed and
 * status messages are set. A converter decodes image bytes into a flat BGRA32 pixel array with
 * four bytes per pixel, row after row. Small private types carry clipboard contents, history
 * entries and export progress.
 */
using MessageBox=System.Windows.MessageBox; using System.IO; using System.Windows.Threading; using System.Printing; using System.Windows.Controls; using System.Windows; using System.Windows.Input;
using System.Windows.Media;using System.Windows.Media.Imaging;using System.Text.Json;using System.Linq;using System.Windows.Data;using System.Net.Mail;using Microsoft.Win32;using Application=System.Windows.Application;using ModifierKeys=System.Windows.Input.ModifierKeys;using Brushes=System.Windows.Media.Brushes;using Clipboard=System.Windows.Clipboard;using Button=System.Windows.Controls.Button;using ComboBox=System.Windows.Controls.ComboBox;using ComboBoxItem=System.Windows.Controls.ComboBoxItem;using DataGrid=System.Windows.Controls.DataGrid;using DataGridColumn=System.Windows.Controls.DataGridColumn;using DataGridTemplateColumn=System.Windows.Controls.DataGridTemplateColumn;using FontFamily=System.Windows.Media.FontFamily;using ListBox=System.Windows.Controls.ListBox;using TextBox=System.Windows.Controls.TextBox;using CheckBox=System.Windows.Controls.CheckBox;using MenuItem=System.Windows.Controls.MenuItem;using Key=System.Windows.Input.Key;using KeyEventArgs=System.Windows.Input.KeyEventArgs;using MouseEventArgs=System.Windows.Input.MouseEventArgs;using Point=System.Windows.Point;using Stock=LabelStudio.Stock;using System.ComponentModel;using System.Collections.ObjectModel;using System.Data;using System.Xml;using System.Xml.Linq;using System.Text;using System.Text.RegularExpressions;using System.Net;using System.Net.Http;using System.Collections;namespace LabelStudio;
public sealed partial class MainWindow {
 /// <summary>
 /// Depth-first pre-order walk that yields the root first, then each child's whole subtree in index
 /// order. It is lazy, so changes to the tree during enumeration affect what is yielded.
 /// </summary>
 internal static IEnumerable<DependencyObject> Visuals(DependencyObject obj){yield return obj;for(int i=0;i<VisualTreeHelper.GetChildrenCount(obj);i++)foreach(var child in Visuals(VisualTreeHelper.GetChild(obj,i)))yield return child;}
 /// <summary>
 /// Clicks the one button whose content is a TextBlock showing the localised caption. Single throws
 /// if no button or several buttons match, and buttons whose content is not a TextBlock never
 /// match.
 /// </summary>
 private static void TestScanArtworkControl(string caption,IEnumerable controls){Enumerable.Single(Enumerable.OfType<Button>(controls),b=>(b.Content as TextBlock)?.Text==Localisation.T(caption)).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}
 void LanguageChanged(){PreferencesChanged();}
 /// <summary>
 /// Same pre-order walk as Visuals and Descendants.
 /// </summary>
 internal static IEnumerable<DependencyObject> Controls(DependencyObject d){yield return d;for(int i=0;i<VisualTreeHelper.GetChildrenCount(d);i++)foreach(var child in Controls(VisualTreeHelper.GetChild(d,i)))yield return child;}
 internal static IEnumerable<DependencyObject> Descendants(DependencyObject root){yield return root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var child in Descendants(VisualTreeHelper.GetChild(root,i)))yield return child;}
 /// <summary>
 /// The job title is only written when the text differs from it, so a Change is not made when
 /// nothing changed.
 /// </summary>
 void TitleChanged(object sender,RoutedEventArgs e){if(title.Text!=Job.Title)Change(()=>Job.Title=title.Text,true);}void SaveButton(){Save(false);}void SaveAs(){Save(true);}void Pref(){Localisation.Show(this);}
 void Registration(){new RegistrationWindow{Owner=this}.ShowDialog();}
 /// <summary>
 /// Any failure from the refresh or its description is shown as a message instead of escaping the
 /// async void method.
 /// </summary>
 async void LicenseCheck(){try{MessageBox.Show(this,LicensingClient.Describe(await LicensingClient.Refresh()),"PRINT LABEL STUDIO");}catch(Exception error){MessageBox.Show(this,error.Message,"PRINT LABEL STUDIO");}}
 void ManualButton(){new OperatorManualWindow("OPERATING-GUIDE.md","Detailed English reference"){Owner=this}.Show();}
 async void Updates(){try{MessageBox.Show(this,await LicensingClient.CheckUpdates(),"PRINT LABEL STUDIO");}catch(Exception error){MessageBox.Show(this,"Update check failed: "+error.Message,"PRINT LABEL STUDIO");}}
 void AboutButton(){MessageBox.Show(this,"PRINT LABEL STUDIO 0.5.1\nA product of CONTOSO DESIGN GROUP\nhttps://contoso.example/\nLocal label design, multi-page PDFs and Windows printing.","PRINT LABEL STUDIO");}
 /// <summary>
 /// SelectionChanged bubbles up from nested selectors such as combo boxes, so only events whose
 /// source is the tab control count. Nothing happens during a refresh or on the first tab. For
 /// example, index 2 refreshes the data tab.
 /// </summary>
 void Tabs(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(e.Source!=tabs||refreshing)return;if(tabs.SelectedIndex==1)RefreshDesign();if(tabs.SelectedIndex==2)RefreshData();if(tabs.SelectedIndex==3)RefreshCalibration();if(tabs.SelectedIndex==4)RefreshPrint();}
 /// <summary>
 /// Modifiers must be exactly Control, so Ctrl+Shift+S is ignored. Ctrl+Z and Ctrl+Y are left to a
 /// focused TextBox so its own text undo keeps working.
 /// </summary>
 void Keys(object sender,KeyEventArgs e){if(e.Key==Key.F1){Guide();e.Handled=true;}else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.S){Save(false);e.Handled=true;}else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Z&&!(Keyboard.FocusedElement is TextBox)){Undo(false);e.Handled=true;}else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Y&&!(Keyboard.FocusedElement is TextBox)){Undo(true);e.Handled=true;}}
 /// <summary>
 /// A failed autosave only updates the status text, so the timer handler never throws.
 /// </summary>
 void Auto(object sender,EventArgs e){try{SaveRecovery();}catch(Exception x){status.Text="Autosave could not be written: "+x.Message;}}
 /// <summary>
 /// The timer is stopped first so it cannot autosave during shutdown. Recovery write errors are
 /// swallowed so the API and the stock database are still released.
 /// </summary>
 void OnClosing(object sender,System.ComponentModel.CancelEventArgs e){autosave.Stop();try{SaveRecovery();}catch{}StopApi();stockDb.Dispose();}
 /// <summary>
 /// When both apply, the migration notice overwrites the startup message.
 /// </summary>
 void OnLoaded(object sender,RoutedEventArgs e){RefreshAll();if(startupMessage.Length>0)status.Text=startupMessage;if(stockDb.MigrationIssues().Count>0)status.Text="Some older stock files could not be imported; originals are unchanged. See Catalogue import report.";
 }internal static byte[] ConvertToStraightBgra(byte[] bytes){using var stream=new MemoryStream(bytes);var bitmap=new FormatConvertedBitmap(BitmapFrame.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad),PixelFormats.Bgra32,null,0);var pixels=new byte[bitmap.PixelWidth*bitmap.PixelHeight*4];bitmap.CopyPixels(pixels,bitmap.PixelWidth*4,0);return pixels;}
 /// <summary>
 /// HistoryItem overrides ToString so list controls show only the caption. InlineExportProgress
 /// calls the delegate directly on the reporting thread.
 /// </summary>
 private sealed record ObjectClipboard(List<DesignObject> Objects,Dictionary<string,string> Assets);private sealed record HistoryItem(string Path,string Caption){public override string ToString()=>Caption;}private sealed class InlineExportProgress(Action<int> update):IProgress<int>{private Action<int> report=update;public void Report(int value)=>report(value);}
}
