namespace LabelStudio;

/// <summary>
/// One physical label cell on a supported sheet, measured from the top-left corner.
/// </summary>
public sealed record LabelPosition(
    double X,
    double Y,
    double Width,
    double Height,
    int Row,
    int Column);
