/*
 * Pairs a sheet name with a Part string in an immutable record.
 */
namespace DesktopInterchange;

public sealed record Sheet(string Name, string Part);
