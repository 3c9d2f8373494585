/*
 * Keeps the imprint as indented JSON in the user's local application data. Save validates and
 * writes a copy with Enabled and UseLegacyText cleared, going through a temporary file that is
 * then moved over the target.
 */
using System.Text.Json;

namespace SharedPrinting;

/// <summary>Private per-computer imprint.</summary>
public static class PrinterProfile
{
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "Printing", "printer-profile.json");

    /// <summary>
    /// A JSON null literal yields a default record instead of null.
    /// </summary>
    public static PrinterImprint Load(string? path = null)
        => JsonSerializer.Deserialize<PrinterImprint>(File.ReadAllText(path ?? DefaultPath)) ?? new();

    public static void Save(PrinterImprint value, string? path = null)
    {
        value = value with { Enabled = false, UseLegacyText = false };
        value.Validate();
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            // Move replaces any existing profile, and the finally block removes the temporary file
            // if writing or moving failed.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
