/*
 * Builds the WPF controls used across the studio's forms and dialogs, and draws page artwork at a
 * chosen zoom. Captions and labels are passed through Localisation.Bind with their English text as
 * the key, and most inputs also get HoverHelp keyed by the same label. Form helpers add a bold
 * caption and then the control to the given panel, and return the control so callers can read its
 * value later. ArtworkView sizes itself from the artwork's dimensions and scales drawing so the
 * artwork and any overlay are drawn in the artwork's own units.
 */
namespace LabelStudio;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Documents; using System.Windows.Input; using System.Globalization; using System.Runtime.InteropServices; using System.IO.Compression;

public static class UI
{
 public static TextBlock Text(string text,double size=14,bool bold=false)=>Localisation.Bind(new TextBlock{Text=text,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)},text);
 /// <summary>
 /// Exceptions from this handler are not caught by the message-box wrapper, because it is attached
 /// directly rather than passed through the Action overload.
 /// </summary>
 public static Button Button(string text,RoutedEventHandler click){var b=Button(text,()=>{});b.Click+=click;return b;}
 /// <summary>
 /// Any exception from the action is shown as its message in a box, so a failed command leaves the
 /// window open instead of ending the program.
 /// </summary>
 public static Button Button(string text,Action action){var b=new Button{Content=Localisation.Bind(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center},text)};HoverHelp.Attach(b,text);b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"PRINT LABEL STUDIO");}};return b;}
 /// <summary>
 /// The returned box stays the same when SpeechEntry wraps it with a button, so callers always read
 /// the TextBox itself.
 /// </summary>
 public static TextBox Field(Panel p,string label,string value,bool multiline=false){p.Children.Add(Text(label,12,true));var box=new TextBox{Text=value,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,MinHeight=multiline?70:0};HoverHelp.Attach(box,label);p.Children.Add(SpeechEntry.Suitable(label)?SpeechEntry.WithButton(box,label):box);return box;}
 public static ComboBox Choice(Panel p,string label,IEnumerable<string> values,string selected){p.Children.Add(Text(label,12,true));var b=new ComboBox{ItemsSource=values,SelectedItem=selected};Localisation.Options(b);HoverHelp.Attach(b,label);p.Children.Add(b);return b;}
 public static CheckBox Check(Panel p,string label,bool value){var c=new CheckBox{Content=Localisation.Bind(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap},label),IsChecked=value};HoverHelp.Attach(c,label);p.Children.Add(c);return c;}
 public static Border Card(UIElement content)=>new(){Child=content,Background=Brushes.White,Padding=new Thickness(18),CornerRadius=new CornerRadius(8),Margin=new Thickness(8),BorderBrush=new SolidColorBrush(Color.FromRgb(217,228,231)),BorderThickness=new Thickness(1)};
 /// <summary>
 /// Disabling horizontal scrolling limits content to the viewer's width, so wrapping text wraps
 /// instead of widening the panel.
 /// </summary>
 public static ScrollViewer Scroll(UIElement content)=>new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
 /// <summary>
 /// Uses the invariant culture with NumberStyles.Float: "1.5" and "1e3" parse, but "1,5" fails and
 /// throws. A result of NaN or infinity also throws.
 /// </summary>
 public static double Number(string value,string label){if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out double result)||!double.IsFinite(result))throw new ArgumentException($"{label}: enter a number using a decimal point.");return result;}
 /// <summary>
 /// A numeric value is shown with the invariant culture, to at most ten decimals.
 /// </summary>
 public static TextBox Box(object value,double width=150,double height=double.NaN)=>new(){Text=value is double d?d.ToString("0.##########",CultureInfo.InvariantCulture):value.ToString(),Width=width,Height=height,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,8,6)};
 public static StackPanel L(string label,FrameworkElement control){HoverHelp.Attach(control,label);return new(){Margin=new Thickness(0,0,8,4),Children={Text(label,12,true),control}};}
 public static void Info(string message)=>MessageBox.Show(message,"PRINT LABEL STUDIO");
 /// <summary>
 /// Each array is one column, scrolled on its own. A string becomes a caption directly above the
 /// item after it, so a form's captions and boxes stay siblings.
 /// </summary>
 public static Grid Grid(params object[][] columns){var g=new Grid{Margin=new Thickness(16)};for(int i=0;i<columns.Length;i++){g.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});var p=new StackPanel{Margin=new Thickness(0,0,12,0)};foreach(var item in columns[i])p.Children.Add(item is string s?Text(s,12,true):(UIElement)item);var scroll=Scroll(p);System.Windows.Controls.Grid.SetColumn(scroll,i);g.Children.Add(scroll);}return g;}
 /// <summary>
 /// A titled group: the title in bold above its items.
 /// </summary>
 public sealed class Header:StackPanel{public Header(string title,params FrameworkElement[] items){Margin=new Thickness(0,4,0,8);Children.Add(Text(title,16,true));foreach(var item in items)Children.Add(item);}}
 /// <summary>
 /// Returns the text on Apply. It returns null on Cancel or if the window is closed, because
 /// ShowDialog then does not return true. Setting DialogResult closes the window.
 /// </summary>
 public static string? Ask(Window owner,string title,string prompt,string initial="", bool multiline=false)
 {var w=new Window{Owner=owner,Title=title,Width=510,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brushes.White,FontSize=14}; var sp=new StackPanel{Margin=new Thickness(24)}; w.Content=sp; sp.Children.Add(Text(prompt)); var t=new TextBox{Text=initial,AcceptsReturn=multiline,MinHeight=multiline?130:0,TextWrapping=TextWrapping.Wrap}; sp.Children.Add(t); var bp=new WrapPanel();sp.Children.Add(bp); bp.Children.Add(Button("Apply",()=>{w.DialogResult=true;})); bp.Children.Add(Button("Cancel",()=>{w.DialogResult=false;})); w.Loaded+=(_,_)=>{t.Focus();t.SelectAll();}; return w.ShowDialog()==true?t.Text:null;}
}

public sealed class ArtworkView:FrameworkElement
{
 public double Zoom{get;set;}=1; public PageArt? Art{get;set;} public System.Windows.Media.Color Paper{get;set;}=Colors.White; public bool Simulate{get;set;}=true; public Action<DrawingContext>? Overlay{get;set;}
 /// <summary>
 /// Setting Art or Zoom does not resize or redraw the view, so callers call this afterwards. The
 /// factor 96/25.4 converts millimetres to device-independent pixels: with no art and zoom 1, the
 /// view is 210×297 mm (A4), about 793.7×1122.5.
 /// </summary>
 public void Refresh(){Width=(Art?.Width??210)*3.7795275590551185*Zoom;Height=(Art?.Height??297)*3.7795275590551185*Zoom;InvalidateVisual();}
 /// <summary>
 /// The background is always white, and Paper is only passed on to the artwork drawing. The scale
 /// transform lets Overlay draw in the same millimetre coordinates as the artwork, over it. Pop
 /// removes the transform afterwards.
 /// </summary>
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);dc.DrawRectangle(Brushes.White,null,new Rect(0,0,ActualWidth,ActualHeight)); if(Art==null)return; dc.PushTransform(new ScaleTransform(3.7795275590551185*Zoom,3.7795275590551185*Zoom)); dc.DrawDrawing(Artwork.Drawing(Art,Simulate,Paper)); Overlay?.Invoke(dc); dc.Pop();}
}
