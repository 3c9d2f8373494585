/*
 * Tests desktop settings and feedback. Workspace layouts must validate within range, and
 * preferences start from factory values and survive a save and read. Feedback is written as JSON
 * with its text intact and encoded into a mailto link, and it is refused on oversized text or a
 * recipient containing line breaks. A static interception hook lets one save fail before writing.
 */
using System.Text.Json;
using SharedDesktop;
using Xunit;

namespace LabelStudio.Tests;

public class SettingsAndFeedbackTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("settings-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void WorkspaceValidationRefusesOutOfRangeLayouts()
    {
        // The default workspace must validate.
        new DesktopWorkspace().Validate();
        Assert.Throws<ArgumentException>(() => new DesktopWorkspace { Zoom = 99 }.Validate());
        Assert.Throws<ArgumentException>(() => new DesktopWorkspace { Tab = 5 }.Validate());
        // Order has to name each column once, so a repeated 0 is refused.
        Assert.Throws<ArgumentException>(() => new DesktopWorkspace { Scanner = new() { Order = [0, 0, 1, 2] } }.Validate());
        // A column as narrow as 10 is refused, while 100 is accepted.
        Assert.Throws<ArgumentException>(() => new DesktopWorkspace { CodeCatalogue = new() { Columns = [10, 100, 100, 100] } }.Validate());
    }

    [Fact]
    public void PreferencesStartFromFactoryDefaultsAndSurviveSaving()
    {
        var factory = new DesktopPreferences();
        Assert.Equal((false, "", "en", true), (factory.AutoSave, factory.StartupWorkspace, factory.Language, factory.Hover));
        factory.Layout.Validate();
        var path = Path.Combine(folder, "desktop-settings.json");
        // These column widths and this order pass validation and read back unchanged.
        Persistence.Save(path, new DesktopPreferences { Language = "de", AutoSave = true, Layout = new() { Zoom = 1.7, Inches = true, Scanner = new() { Columns = [177, 233, 166, 111], Order = [1, 0, 3, 2] } } });
        var read = Persistence.Read<DesktopPreferences>(path);
        read.Layout.Validate();
        Assert.Equal(("de", true, 1.7, true, 177.0, 1), (read.Language, read.AutoSave, read.Layout.Zoom, read.Layout.Inches, read.Layout.Scanner.Columns[0], read.Layout.Scanner.Order[0]));
    }

    [Fact]
    public void FeedbackIsSavedDurablyAndHandedToEmailEncoded()
    {
        var path = DesktopFeedback.Save(folder, "PRINT LABEL STUDIO", "0.5.1", "Examples", "Keep café & + # ?\nexact");
        var record = JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(path))!;
        Assert.Equal("Keep café & + # ?\nexact", record.Text);
        // Text of 20001 characters is refused.
        Assert.Throws<InvalidDataException>(() => DesktopFeedback.Save(folder, "P", "1", "", new string('x', 20001)));
        var uri = DesktopFeedback.EmailUri(record, "support@example.invalid");
        Assert.StartsWith("mailto:support@example.invalid?subject=", uri);
        // Unescaping the link gives the text back, so &, +, # and ? were percent-encoded instead
        // of splitting the query.
        Assert.Contains("café & + # ?", Uri.UnescapeDataString(uri));
        // A line break in the recipient could add header lines such as Bcc, so it is refused.
        Assert.Throws<InvalidDataException>(() => DesktopFeedback.EmailUri(record, "support@example.invalid\r\nBcc:x@example.invalid"));
        // The hook is static, so finally clears it to keep other tests unaffected.
        FeedbackSubmitInterception.SuppressForTests = new() { FailBeforeWrite = true };
        try { Assert.Throws<IOException>(() => DesktopFeedback.Save(folder, "P", "1", "", "wish")); }
        finally { FeedbackSubmitInterception.SuppressForTests = null; }
        // Only the first feedback file remains, because the failed save left nothing behind.
        Assert.Single(Directory.GetFiles(folder, "*.json"));
    }
}
