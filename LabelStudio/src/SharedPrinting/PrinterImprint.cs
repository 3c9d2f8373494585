/*
 * Describes an optional printer imprint and its layout: name, address, placement, and sizes in
 * millimetres and points. Text builds the printed line, OnPage picks which pages carry it,
 * Validate rejects bad lengths, ranges and missing fields, and Wrap breaks text into lines that
 * fit a measured width.
 */
namespace SharedPrinting;

/// <summary>Optional identity of whoever physically printed a document.</summary>
public sealed record PrinterImprint
{
    public bool Enabled { get; init; }

    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    public bool UseLegacyText { get; init; }
    public string Placement { get; init; } = "Last page";
    public double BandMm { get; init; } = 16;
    public double InsetMm { get; init; } = 5;
    public double FontSize { get; init; } = 8;

    /// <summary>
    /// Blank address lines are dropped and the rest trimmed; e.g. Name " Shop " with Address "1
    /// Road\r\n\nTown" gives "Printed by Shop, 1 Road, Town", while a disabled imprint gives "".
    /// </summary>
    public string Text(string legacy = "")
        => Enabled ? (UseLegacyText ? legacy : "Printed by " + Name.Trim() + ", " + string.Join(", ",
            Address.Replace("\r","").Split('\n').Select(static line => line.Trim()).Where(static line => line.Length > 0))) : "";

    /// <summary>
    /// Any placement other than the two named ones falls through to the last page; with count 3,
    /// "Last page" matches index 2 only.
    /// </summary>
    public bool OnPage(int index, int count) => Enabled && (Placement == "Every page"
                                                            || index == (Placement == "First page" ? 0 : count - 1));

    public void Validate(string legacy = "")
    {
        if (Name == null || Address == null || Name.Length > 1000 || Address.Length > 8000 ||
            legacy.Length > 10000)
            throw new ArgumentException("Printer details are too long (name 1,000; address 8,000 characters).");
        // IsFinite runs first because NaN compares false to both bounds and would otherwise slip
        // past the range patterns.
        if (Placement is not ("First page" or "Last page" or "Every page") || !double.IsFinite(BandMm)
            || BandMm is < 8 or > 60 || !double.IsFinite(InsetMm) || InsetMm is < 3 or > 40
            || !double.IsFinite(FontSize) || FontSize is < 8 or > 18)
            throw new ArgumentException("Imprint: use an 8–60 mm band, 3–40 mm inset and 8–18 pt type.");
        // Only enabled imprints need text: legacy mode needs non-blank legacy text, otherwise both
        // name and address must be non-blank.
        if (Enabled && (UseLegacyText ? string.IsNullOrWhiteSpace(legacy)
                        : string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Address)))
            throw new ArgumentException("Enter the printer's name and full postal address, or switch Include printer's imprint off.");
    }

    /// <summary>Wraps at spaces; a word wider than the width fails instead of being silently cut off.</summary>
    public static IReadOnlyList<string> Wrap(string text, double width, Func<string, double> measure)
    {
        var lines = new List<string>();
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (measure(word) > width)
                    throw new ArgumentException("An imprint word is wider than the available area. Increase the area or add a space; no text was cut off.");
                string candidate = line.Length == 0 ? word : line + " " + word;
                // Since each word already fits on its own, an overflowing candidate always leaves
                // a non-empty line to push.
                if (measure(candidate) > width) { lines.Add(line); line = word; }
                else line = candidate;
            }

            // The last line is added even when empty, so blank paragraphs stay blank lines and
            // empty text yields one empty line.
            lines.Add(line);
        }

        return lines;
    }
}
