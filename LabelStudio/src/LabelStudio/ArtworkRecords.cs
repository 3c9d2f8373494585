/*
 * Immutable records that pair a message with a blocking flag, and a geometry with a colour.
 */
using System.Windows.Media;

namespace LabelStudio;

public sealed record Issue(string Message, bool Blocking = true);
public sealed record VectorInk(Geometry Shape, Color Colour);
