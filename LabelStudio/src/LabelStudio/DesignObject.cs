/*
 * Holds the editable settings of one item placed on a label design. The defaults give a new object
 * a small text box near the top-left corner that reads "Your text", with cropping and a
 * human-readable line preset.
 */
namespace LabelStudio;

/// <summary>What a design object draws; Text comes first so a new object defaults to text.</summary>
public enum ObjectKind { Text, QR, Code128, Image, Rectangle, Ellipse, Line }

public sealed class DesignObject
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the default Id is new for every
    /// object.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ObjectKind Kind { get; set; }
    public string Name { get; set; } = "Text";
    public double X { get; set; } = 3;
    public double Y { get; set; } = 3;
    public double Width { get; set; } = 35;
    public double Height { get; set; } = 8;
    public double Rotation { get; set; }
    public string Text { get; set; } = "Your text";
    public string Font { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 11;
    public bool Bold { get; set; }
    public string Colour { get; set; } = "#172F36";
    public string Fill { get; set; } = "Transparent";
    public double Stroke { get; set; } = .35;
    public string Alignment { get; set; } = "Left";
    public bool Locked { get; set; }
    public bool Hidden { get; set; }
    public string Group { get; set; } = "";
    public string AssetId { get; set; } = "";
    public double CropX { get; set; }
    public double CropY { get; set; }
    public double CropWidth { get; set; } = 1;
    public double CropHeight { get; set; } = 1;
    public bool HumanReadable { get; set; } = true;
    public bool AutoFitText { get; set; }
    public double MinimumFontSize { get; set; } = 7;
    /// <summary>
    /// Locked objects get a padlock in front of their list text, so a default object reads "Text ·
    /// Text" and, once locked, "🔒 Text · Text".
    /// </summary>
    public override string ToString() => $"{(Locked ? "🔒 " : "")}{Name} · {Kind}";
}
