/*
 * Checks the calibration solver that turns measured print errors into offset and pitch
 * corrections. It also covers the imprint rules for which pages carry a printer line and how that
 * text is built, and a printer profile round trip that comes back switched off.
 */
using SharedPrinting;
using Xunit;

namespace LabelStudio.Tests;

public class CalibrationAndImprintTests
{
    static LabelJob Job(int columns = 3, int rows = 7) => new() { Stock = new Stock { Columns = columns, Rows = rows } };

    [Fact]
    public void MeasuredSolveSeparatesOffsetAndPitchAndHoldsBadMeasurements()
    {
        // The expected values fit offset as the negated error at the first label and pitch as the
        // negated spread shared over the gaps. For x that is -(1.0 - 0.4)/2 = -0.3 over three
        // columns, and for y -(0.3 - (-0.3))/6 = -0.1 over seven rows.
        var solved = MeasuredCalibration.Solve(Job(), new Calibration { Name = "Tray 2" }, 100.2, .4, -.3, 1.0, .3);
        Assert.Equal((-.4, .3, "Tray 2"), (solved.OffsetX, solved.OffsetY, solved.Name));
        Assert.Equal(-.3, solved.PitchX, 9);
        Assert.Equal(-.1, solved.PitchY, 9);
        // All other measurements are zero, so this refusal rests on the third argument alone.
        Assert.Throws<ArgumentException>(() => MeasuredCalibration.Solve(Job(), new(), 99.4, 0, 0, 0, 0));
        // With one column there is no gap to share an x difference over, so differing first and
        // last x values are refused while equal ones give zero pitch.
        Assert.Throws<ArgumentException>(() => MeasuredCalibration.Solve(Job(1, 7), new(), 100, .2, 0, .3, 0));
        Assert.Equal(0, MeasuredCalibration.Solve(Job(1, 7), new(), 100, .2, 0, .2, 0).PitchX);
        var rotated = Job(); rotated.FeedRotation = 90;
        Assert.Throws<ArgumentException>(() => MeasuredCalibration.Solve(rotated, new(), 100, 0, 0, 0, 0));
    }

    [Fact]
    public void ImprintPlacementChoosesThePagesAndValidates()
    {
        var first = new PrinterImprint { Enabled = true, Name = "X", Address = "1 Road", Placement = "First page" };
        Assert.Equal(new[] { true, false, false }, Enumerable.Range(0, 3).Select(p => first.OnPage(p, 3)));
        Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(p => (first with { Placement = "Last page" }).OnPage(p, 3)));
        Assert.False((first with { Enabled = false }).OnPage(0, 1));
        // Line breaks, the blank line and the leading space in the address collapse into one comma
        // separator.
        Assert.Equal("Printed by X, 1 Road, Town", (first with { Address = "1 Road\r\n\r\n Town" }).Text());
        Assert.Throws<ArgumentException>(() => (first with { BandMm = 7 }).Validate());
        // With legacy text switched on, Validate needs a non-empty line; the next call passes one
        // and must not throw.
        Assert.Throws<ArgumentException>(() => (first with { UseLegacyText = true }).Validate(""));
        (first with { UseLegacyText = true }).Validate("Legacy line");
    }

    [Fact]
    public void PrinterProfileIsStoredSwitchedOff()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("profile-").FullName, "printer-profile.json");
        PrinterProfile.Save(new PrinterImprint { Enabled = true, UseLegacyText = true, Name = "Shop", Address = "2 Street", Placement = "Every page" }, path);
        var loaded = PrinterProfile.Load(path);
        // Enabled and UseLegacyText come back false although both were saved true, while the text
        // fields survive unchanged.
        Assert.Equal((false, false, "Shop", "2 Street", "Every page"), (loaded.Enabled, loaded.UseLegacyText, loaded.Name, loaded.Address, loaded.Placement));
    }
}
