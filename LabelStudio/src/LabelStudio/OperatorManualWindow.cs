/*
 * A WPF window splits a Markdown guide into topics at each "## " heading and lists their titles in
 * a left column under a search box. It shows the selected topic as a simplified FlowDocument on
 * the right. The constructor builds the layout and loads the topics, then wires selection and
 * search so that Filter rebuilds the list, selects the first match and calls Render. The localised
 * flag, fixed in the constructor, decides whether the file follows the current language and
 * whether a language change reloads the window. Two internal methods drive searches and each
 * language through the real controls, throwing on unexpected counts and saving screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
namespace LabelStudio;
public sealed class OperatorManualWindow:Window{
    /// <summary>
    /// topics holds every parsed section of the document, while contents only ever shows the subset
    /// that matches the search.
    /// </summary>
    private readonly List<Topic>topics=[];private readonly ListBox contents=new(){Margin=new Thickness(0,8,12,0)};private readonly TextBox search=new(){Margin=new Thickness(0,5,12,0),Padding=new Thickness(6)};private readonly FlowDocumentScrollViewer reader=new(){IsToolBarVisible=false,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    /// <summary>
    /// textSize starts at 16 and outlives each render, so a size chosen with the text buttons
    /// carries over to every topic that is opened later.
    /// </summary>
    private double textSize=16;private readonly string requestedFile;private readonly string manualCaption;private bool localised;public OperatorManualWindow(string filename="OPERATING-GUIDE.md",string caption="Operator manual"){
        // localised is true only for the small-business guide or for the operating guide with its
        // default caption; opening "OPERATING-GUIDE.md" with any other caption reads that file
        // directly from the Guide folder and ignores language changes.
        requestedFile=filename;manualCaption=caption;localised=filename=="SMALL-BUSINESS-GUIDE.md"||(filename=="OPERATING-GUIDE.md"&&caption=="Operator manual");Title=$"{Brand.WindowTitle} · {Localisation.T(caption)}";Icon=Brand.Logo;Width=980;Height=790;MinWidth=680;MinHeight=450;Background=Brushes.White;FontFamily=new FontFamily("Segoe UI");FontSize=14;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        DockPanel root=new(){Margin=new Thickness(18),Background=Brushes.White};Content=root;var header=new StackPanel{};DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);header.Children.Add(UI.Text(caption,24,true));header.Children.Add(UI.Text("PRINT LABEL STUDIO 0.5.1 · PRINT SOFTWARE HOUSE",12));var tools=new WrapPanel();header.Children.Add(tools);var topmost=new CheckBox{Content=Localisation.Caption("Keep above other windows"),Margin=new Thickness(4,8,20,8)};topmost.Checked+=(_,_)=>Topmost=true;topmost.Unchecked+=(_,_)=>Topmost=false;tools.Children.Add(topmost);tools.Children.Add(UI.Button("Text −",()=>ChangeText(-2)));tools.Children.Add(UI.Button("Text +",()=>ChangeText(2)));tools.Children.Add(UI.Button("Clear search",()=>search.Clear()));
        // Titles wrap at 195 pixels, and the horizontal scroll bar is disabled so that a long
        // title wraps instead of widening the list.
        var note=UI.Text("Leave this manual open while you work. F1 opens the operator manual.",12);DockPanel.SetDock(note,Dock.Bottom);root.Children.Add(note);var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(245)});grid.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(grid);var left=new DockPanel();left.Children.Add(contents);var searchPanel=new StackPanel{};searchPanel.Children.Add(UI.Text("Search topics and instructions",12,true));searchPanel.Children.Add(search);DockPanel.SetDock(searchPanel,Dock.Top);left.Children.Insert(0,searchPanel);grid.Children.Add(left);Grid.SetColumn(reader,1);grid.Children.Add(reader);LoadTopics();var topicTemplate=new FrameworkElementFactory(typeof(TextBlock));topicTemplate.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding(nameof(Topic.Title)));topicTemplate.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);topicTemplate.SetValue(WidthProperty,195.0);topicTemplate.SetValue(MarginProperty,new Thickness(3,4,3,4));contents.ItemTemplate=new DataTemplate{VisualTree=topicTemplate};ScrollViewer.SetHorizontalScrollBarVisibility(contents,ScrollBarVisibility.Disabled);
        // Unsubscribing on Closed stops language changes from reloading a window that has already
        // closed. The final Filter call fills the list and draws the first topic.
        Localisation.LanguageChanged+=ReloadLanguage;Closed+=(_,_)=>Localisation.LanguageChanged-=ReloadLanguage;contents.SelectionChanged+=(_,_)=>Render();search.TextChanged+=(_,_)=>Filter();Filter();
        // Ctrl+F works only with Ctrl alone held, because the modifier test is exact; the preview
        // event catches it even while another control has focus.
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F&&Keyboard.Modifiers==ModifierKeys.Control){search.Focus();search.SelectAll();e.Handled=true;}};
    }
    private void LoadTopics(){
        // The small-business guide uses only the six listed languages and falls back to English. A
        // missing localised file also falls back to the same document in English. If no file exists, a single
        // placeholder topic is shown.
        topics.Clear();var directory=Path.Combine(AppContext.BaseDirectory,"Guide");var path=requestedFile=="SMALL-BUSINESS-GUIDE.md"?Path.Combine(directory,"SMALL-BUSINESS-GUIDE-"+(new[]{"en","es","fr","de","pt","it"}.Contains(Localisation.Language)?Localisation.Language:"en")+".md"):localised?HelpDocuments.OperatorPath(Localisation.Language):Path.Combine(directory,requestedFile);if(!File.Exists(path)&&localised)path=requestedFile=="SMALL-BUSINESS-GUIDE.md"?Path.Combine(directory,"SMALL-BUSINESS-GUIDE-en.md"):HelpDocuments.OperatorPath("en");var markdown=File.Exists(path)?File.ReadAllText(path):"## Manual unavailable\nKeep the complete Guide folder beside the program.";var title="PRINT LABEL STUDIO";List<string>lines=[];
        // Text before the first heading is filed under the default title, and a finished section
        // is kept only if it has a non-blank line, so an empty preamble disappears. For example,
        // "intro\n## A\nx\n## B\ny" yields "PRINT LABEL STUDIO", "A" and "B".
        foreach(var original in markdown.Replace("\r","").Split('\n')){if(original.StartsWith("## ")){if(lines.Any(l=>!string.IsNullOrWhiteSpace(l)))topics.Add(new(title,string.Join("\n",lines)));title=original[3..];lines.Clear();}else{lines.Add(original);}}
        // The last section is kept whenever it has any line, even a blank one, so a file ending in
        // "## B\n" still yields topic B with an empty body. Right-to-left layout applies only to
        // Arabic in the localised operator guide.
        if(lines.Count>0)topics.Add(new(title,string.Join("\n",lines)));contents.FlowDirection=localised&&requestedFile!="SMALL-BUSINESS-GUIDE.md"&&Localisation.Language=="ar"?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
    }
    /// <summary>
    /// The search is cleared before Filter so that the new language's list starts with all of its
    /// topics shown.
    /// </summary>
    private void ReloadLanguage(){if(!localised)return;Title=Brand.WindowTitle+" · "+Localisation.T(manualCaption);LoadTopics();search.Clear();Filter();}
    /// <summary>
    /// ChangeText clamps the size to between 12 and 28, so 26 + 2 gives 28 and a further + 2 stays
    /// at 28. Filter matches titles or bodies without regard to case, and an empty query matches
    /// every topic. It then selects the first match, or -1 if there is none. Render is called
    /// directly, so the reader refreshes even when no selection event fires.
    /// </summary>
    private void ChangeText(double delta){textSize=Math.Clamp(textSize+delta,12,28);if(reader.Document!=null)reader.Document.FontSize=textSize;}private void Filter(){var query=search.Text.Trim();contents.ItemsSource=topics.Where(t=>t.Title.Contains(query,StringComparison.OrdinalIgnoreCase)||t.Body.Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();contents.SelectedIndex=contents.Items.Count>0?0:-1;Render();}
    /// <summary>
    /// Links become "text (target)" and bold markers and backticks are dropped, so "[Guide](a.md)
    /// **now**" renders as "Guide (a.md) now".
    /// </summary>
    private static string Plain(string value)=>System.Text.RegularExpressions.Regex.Replace(value,@"\[([^\]]+)\]\(([^)]+)\)","$1 ($2)").Replace("**","").Replace("`","");
    /// <summary>
    /// Blocks are split on blank lines. A fenced block loses its opening line and closing backticks
    /// and is set in Consolas. A block that starts with # is bolded with its leading # marks and
    /// spaces removed, and because only blank lines separate blocks, a heading followed directly by
    /// a line bolds both. Blocks left empty after Plain are skipped.
    /// </summary>
    private void Render(){var document=new FlowDocument{FontFamily=FontFamily,FontSize=textSize,Foreground=new SolidColorBrush(Color.FromRgb(0x1a,0x2f,0x38)),PagePadding=new Thickness(20,12,20,20),FlowDirection=localised&&requestedFile!="SMALL-BUSINESS-GUIDE.md"&&Localisation.Language=="ar"?FlowDirection.RightToLeft:FlowDirection.LeftToRight};var topic=contents.SelectedItem as Topic;if(topic!=null){document.Blocks.Add(new Paragraph(new Run(topic.Title)){FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,16)});foreach(var block in topic.Body.Split("\n\n",StringSplitOptions.RemoveEmptyEntries)){var text=block.Trim();var code=text.StartsWith("```");if(code){text=text[(text.IndexOf('\n')+1)..];text=text.TrimEnd().TrimEnd('`').TrimEnd();}var plain=Plain(text);if(plain.Length==0)continue;var h=plain.StartsWith('#');if(h)plain=plain.TrimStart('#',' ');document.Blocks.Add(new Paragraph(new Run(plain)){Margin=new Thickness(0,0,0,14),FontWeight=h?FontWeights.SemiBold:FontWeights.Normal,FontFamily=code?new FontFamily("Consolas"):FontFamily});}}else document.Blocks.Add(new Paragraph(new Run(Localisation.T("No matching topics."))));reader.Document=document;}
    /// <summary>
    /// Setting search.Text fires TextChanged, so each assignment runs Filter; "proportions" has to
    /// match a body, the nonsense word has to match nothing, and at least 12 topics are required.
    /// </summary>
    internal void VerifySearch(){search.Text="proportions";if(contents.Items.Count==0)throw new Exception("Manual body search failed");search.Text="no-such-topic-472829";if(contents.Items.Count!=0)throw new Exception("Manual empty search failed");search.Clear();if(topics.Count<12)throw new Exception("Operator manual topics missing");}
    /// <summary>
    /// Each language has to give exactly 22 topics and one whose title starts with "09 ". For five
    /// languages, a dispatcher frame is pumped until ApplicationIdle so that layout finishes before
    /// the window is captured to manual-&lt;code&gt;.png in path. The finally block restores the
    /// starting language.
    /// </summary>
    internal void VerifyLocalised(string path){string original=Localisation.Language;Show();try{foreach(var language in Localisation.Codes){Localisation.Set(language,false);if(topics.Count!=22)throw new Exception("Missing localised topics: "+language);search.Text="PDF";if(contents.Items.Count==0)throw new Exception("Localised search failed");search.Clear();contents.SelectedItem=topics.First(t=>t.Title.StartsWith("09 "));if(reader.Document.FlowDirection!=(language=="ar"?FlowDirection.RightToLeft:FlowDirection.LeftToRight))throw new Exception("Manual text direction incorrect");if(language is "de" or "ar" or "hi" or "ja" or "zh-Hans"){System.Windows.Threading.DispatcherFrame frame=new();Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>frame.Continue=false));System.Windows.Threading.Dispatcher.PushFrame(frame);UpdateLayout();var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));using var stream=File.Create(Path.Combine(path,"manual-"+language+".png"));encoder.Save(stream);}}}finally{Localisation.Set(original,false);}}
    /// <summary>
    /// ToString returns Title, so a topic shows as its title wherever no template applies.
    /// </summary>
    public sealed record Topic(string Title,string Body){public override string ToString()=>Title;}
}
