/*
 * Locates the operator manual for a language under the application folder and splits it into
 * titled sections at level-two Markdown headings.
 */
namespace LabelStudio;

public static class HelpDocuments
{
    /// <summary>
    /// A language outside Localisation.Codes falls back to the English file name.
    /// </summary>
    public static string OperatorPath(string language) => Path.Combine(AppContext.BaseDirectory, "Guide", "manuals", "OPERATOR-" + (Localisation.Codes.Contains(language) ? language : "en") + ".md");

    public static List<(string Title, string Body)> Sections(string language)
    {
        var path = OperatorPath(language);
        // A listed language whose file is absent also falls back to English; if that file is also
        // absent, no sections are returned.
        if (!File.Exists(path)) path = OperatorPath("en");
        if (!File.Exists(path)) return [];
        // Text before the first heading is dropped; each section's first line is its title, and
        // the trimmed rest is its body.
        return System.Text.RegularExpressions.Regex.Split(File.ReadAllText(path), "(?m)^## ").Skip(1).Select(part =>
        {
            var newline = part.IndexOf('\n');
            if (newline < 0) return (part.Trim(), "");
            return (part[..newline].Trim(), part[(newline + 1)..].Trim());
        }).ToList();
    }
}
