/*
 * Modal dialog for picking an opaque RGB fill colour from three 0–255 sliders, a fixed palette or
 * a typed #RRGGBB value. Every change funnels through SetColour, which keeps the Colour property,
 * hex field, swatch and sliders in agreement. Use colour parses the typed text and closes with
 * true; Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LabelStudio;

// A deliberately small managed dialog avoids handling Win32 colour ownership or swallowing WM_QUIT.
public sealed class ColourPickerWindow:Window
{
    /// <summary>
    /// Updated by every slider or palette change, so it reflects a confirmed choice only when the
    /// dialog returned true.
    /// </summary>
    public string Colour { get; private set; }

    public ColourPickerWindow(string initial)
    {
        Colour=initial;
        Title="Choose artwork colour";Width=470;Height=580;Background=Brushes.White;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;
        var stack=new StackPanel{Margin=new Thickness(22)};
        Content=UI.Scroll(stack);(Content as Control)!.Background=Brushes.White;
        stack.Children.Add(UI.Text("Fill colour",23,true));
        var swatch=new Border{Height=48,BorderBrush=Brushes.SlateGray,BorderThickness=new Thickness(1),Margin=new Thickness(0,0,0,12)};stack.Children.Add(swatch);
        var hex=UI.Field(stack,"RGB hex colour (#RRGGBB)",initial);
        var sliders=new List<Slider>();
        foreach(var label in new[]{"Red","Green","Blue"})
        {
            stack.Children.Add(UI.Text(label,12,true));
            var slider=new Slider{Minimum=0,Maximum=255,TickFrequency=1,IsSnapToTickEnabled=true,Margin=new Thickness(0,0,0,8)};sliders.Add(slider);stack.Children.Add(slider);
        }
        // Guards against re-entry: setting the red slider inside SetColour fires ValueChanged
        // before green and blue are updated, which would otherwise rebuild the colour from a mix
        // of new and old channel values.
        var changing=false;
        void SetColour(Color c)
        {
            changing=true;
            // Two uppercase hex digits per channel, so R=187, G=48, B=48 gives #BB3030.
            Colour=$"#{c.R:X2}{c.G:X2}{c.B:X2}";
            hex.Text=Colour;swatch.Background=new SolidColorBrush(c);
            sliders[0].Value=c.R;sliders[1].Value=c.G;sliders[2].Value=c.B;
            changing=false;
        }
        void SliderChanged(object? sender,RoutedPropertyChangedEventArgs<double> e) { if(!changing) SetColour(Color.FromRgb((byte)sliders[0].Value,(byte)sliders[1].Value,(byte)sliders[2].Value)); }
        foreach(var slider in sliders) slider.ValueChanged+=SliderChanged;
        var palette=new WrapPanel();stack.Children.Add(palette);
        foreach(var colour in new[]{"#FFFFFF","#000000","#FFF2C9","#E7B84B","#BB3030","#254C3B","#168B84","#2288CC","#593F87","#888888"})
        {
            var button=new Button{Background=new SolidColorBrush(Artwork.Parse(colour)),Width=32,Height=28,Margin=new Thickness(3),ToolTip=colour};
            button.Click+=(_,_)=>SetColour(Artwork.Parse(colour));palette.Children.Add(button);
        }
        var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0)};stack.Children.Add(buttons);
        // Typed hex text takes effect only here; editing the field alone does not move the sliders
        // or swatch, and a colour with alpha below 255 is rejected.
        buttons.Children.Add(UI.Button("Use colour",()=>{var value=Artwork.Parse(hex.Text.Trim());if(value.A is not 255)throw new ArgumentException("Choose an opaque colour; use No fill for transparency.");SetColour(value);DialogResult=true;}));
        buttons.Children.Add(UI.Button("Cancel",()=>DialogResult=false));
        SetColour(Artwork.Parse(initial));
    }
}
