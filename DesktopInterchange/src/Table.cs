/*
 * Holds tabular data as a header array and a list of row arrays.
 */
namespace DesktopInterchange;

/// <summary>
/// Record equality compares Headers and Rows by reference, not by element contents.
/// </summary>
public sealed record Table(string[] Headers, List<string[]> Rows);
