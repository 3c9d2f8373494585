using global::ZXing;
using global::ZXing.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SharedDesktop;
using System.Data.Common;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PdfSharp.Pdf.Content;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using System.IO.Compression;

namespace LabelStudio;

/// <summary>
/// A finding reported by a check; it counts as blocking unless Blocking is passed as false.
/// </summary>
public sealed record Issue(string Message, bool Blocking = true);
/// <summary>
/// A shape paired with its colour.
/// </summary>
public sealed record VectorInk(Geometry Shape, Color Colour);
