using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Geometry = System.Windows.Media.Geometry;
using Matrix = System.Windows.Media.Matrix;

namespace LabelStudio;

/// <summary>
/// A PNG image of ink, along with where to position it on the page.
/// </summary>
/// <param name="Png">The ink itself, encoded as a PNG.</param>
/// <param name="Box">The bounding box of the ink, on the page it was drawn on.</param>
/// <param name="Transform">The transform to position the ink on the page.</param>
public sealed record ImageInk(byte[] Png, Rect Box, Matrix Transform);

/// <summary>
/// A description of a label's content and where it is, extracted from a template.
/// </summary>
public sealed class LabelArt
{
	/// <summary>
	/// The position of the label.
	/// </summary>
	public int Position { get; set; }

	/// <summary>
	/// The area of the page that the label occupies.
	/// </summary>
	public Geometry Clip { get; set; } = Geometry.Empty;

	/// <summary>
	/// The positioning transform for the area of the page where ink was placed.
	/// </summary>
	public Matrix Transform { get; set; } = Matrix.Identity;

	/// <summary>
	/// All the ink (vector ink and possibly some ImageInk objects) marking up the label.
	/// </summary>
	public List<object> Ink { get; set; } = new();

	/// <summary>
	/// Problems found for this label. The page's Issues property copies them together with those of
	/// its other labels.
	/// </summary>
	public List<Issue> Issues { get; set; } = new();
}

/// <summary>
/// A description of a page's content and label locations extracted from a template.
/// </summary>
public sealed class PageArt
{
	/// <summary>
	/// The page size, set alongside the height.
	/// </summary>
	public double Width { get; set; }
	public double Height { get; set; }
	/// <summary>
	/// The page's Issues property builds a fresh list from these labels on every read. Adding to
	/// that result changes nothing stored, so record problems on a label instead. Issues appear in
	/// the same order as the labels.
	/// </summary>
	public List<LabelArt> Labels { get; set; } = new();

	/// <summary>
	/// Marks on the page that are independent of any label.
	/// </summary>
	public List<VectorInk> Marks { get; set; } = new();

	/// <summary>
	/// The issues of all labels on the page.
	/// </summary>
	public List<Issue> Issues => Labels.SelectMany(l => l.Issues).ToList();
}
