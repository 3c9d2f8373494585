/*
 * Runs a scripted self-check of licence renewal scheduling, operator templates, text fitting,
 * measured calibration and the staff window, and writes PDFs, PNGs and a JSON summary into the
 * given folder. Every check goes through Assert or Held, and each passing check adds its label to
 * the shared list. The first failing check throws, which ends the run before results.json is
 * written. The licence checks inject a fake clock and fake fetch delegates, so scheduling can be
 * tested without a network and without waiting.
 */
namespace LabelStudio;

using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class BusinessVerification
{
    /// <summary>
    /// Holds the labels of passed checks, in order; Run replaces it at the start so labels from an
    /// earlier run are not counted again.
    /// </summary>
    static List<string> checks = [];

    public static async Task Run(MainWindow host, string path)
    {
        checks = [];
        // A fixed instant keeps the schedule comparisons exact; the clock lambdas capture this
        // local, so reassigning it later moves the controllers' time forward.
        DateTimeOffset now = DateTimeOffset.Parse("2026-09-26T12:00:00Z");
        int requests = 0;
        // A lease valid for one hour from the fake now, returned by the fetch delegates as the
        // renewed lease.
        var lease = new LicenceLease(
            1,
            "print-label-studio",
            "test",
            "test",
            "test",
            "paid",
            now.ToUnixTimeSeconds(),
            now.AddHours(1).ToUnixTimeSeconds(),
            null,
            "Synthetic");
        // The first delegate returns false and the second returns null; one Tick must not call the
        // fetch delegate, which the request counter shows.
        LicenceRenewalController controller = new(
            () => false,
            () => null,
            async () =>
            {
                // Counts fetch-delegate calls so the following asserts can tell whether a Tick
                // actually requested renewal.
                requests++;
                return lease;
            },
            () => now);
        await controller.Tick();
        Assert(requests == 0, "Unactivated startup makes no request and starts no trial");
        controller = new LicenceRenewalController(
            () => true,
            () => lease,
            async () =>
            {
                requests++;
                return lease;
            },
            () => now);
        await controller.Tick();
        // With a one-hour lease, the expected next attempt is 30 minutes after now; the second
        // Tick at the same instant must not fetch again.
        Assert(requests == 1 && controller.NextAttempt == now.AddMinutes(30), "Startup renews and schedules short lease before expiry");
        await controller.Tick();
        Assert(requests == 1, "Painting/activation before due time does not repeat requests");
        // Moving 31 minutes ahead passes the 30-minute due time, so the next Tick should fetch
        // once more.
        now = now.AddMinutes(31);
        await controller.Tick();
        Assert(requests == 2, "Resume after due time renews automatically");
        // The fetch returns a task that is left pending, so the first Tick stays in flight and the
        // second Tick is expected to finish at once while Busy is true.
        var completion = new TaskCompletionSource<LicenceLease>();
        controller = new LicenceRenewalController(
            () => true,
            () => lease,
            () => completion.Task,
            () => now);
        Task first = controller.Tick();
        Task overlap = controller.Tick();
        Assert(controller.Busy && overlap.IsCompleted, "Overlapping timer requests coalesce");
        // Completing and awaiting the first Tick keeps the pending request from outliving this
        // check.
        completion.SetResult(lease);
        await first;
        // Every fetch throws IOException; the expected retry delays are 1, 5 and 15 minutes and
        // then one hour, and the clock advances by exactly the previous delay so each Tick is due.
        controller = new LicenceRenewalController(
            () => true,
            () => lease,
            () => throw new IOException("offline"),
            () => now);
        await controller.Tick();
        Assert(
            controller.Failures == 1 &&
            controller.NextAttempt == now.AddMinutes(1) &&
            controller.Status.Contains("saved registration"),
            "Offline first retry keeps valid lease with one-minute backoff");
        now = now.AddMinutes(1);
        await controller.Tick();
        Assert(controller.NextAttempt == now.AddMinutes(5), "Second failure backs off to five minutes");
        now = now.AddMinutes(5);
        await controller.Tick();
        Assert(controller.NextAttempt == now.AddMinutes(15), "Third failure backs off to fifteen minutes");
        now = now.AddMinutes(15);
        await controller.Tick();
        Assert(controller.NextAttempt == now.AddHours(1), "Repeated failures capped at hourly retry");
        // Here the lease delegate itself throws ArgumentException, and with fetch still failing
        // the status must report that attention is needed.
        controller = new LicenceRenewalController(
            () => true,
            () => throw new ArgumentException("expired"),
            () => throw new IOException("offline"),
            () => now);
        await controller.Tick();
        Assert(controller.Status.Contains("needs attention"), "Expired lease is not extended by offline retry");
        // Fingerprint of the designer's open job, compared after each staff run to prove the staff
        // window works on its own copy.
        string before = Persistence.Fingerprint(host.Job);
        // The same checks run for both example templates; the bool is appended to each label to
        // tell them apart.
        foreach (bool workshop in new[]{false, true})
        {
            OperatorTemplate template = OperatorTemplate.Example(workshop);
            template.Validate();
            List<DataRecord> rows = template.EditableRows();
            JobPlan accepted = Plans.Freeze(template.Prepare(rows));
            Assert(accepted.Labels.Count == 30 && accepted.PageCount == 2, "Example quantities and sheet allocation " + workshop);
            Assert(Artwork.Check(accepted).Count == 0, "All example labels pass rendering " + workshop);
            Assert(accepted.Labels[0].Identifier == "000001", "Leading-zero identifiers retained " + workshop);
            string file = Path.Combine(path, workshop ? "workshop.labeltemplate" : "shop.labeltemplate");
            Persistence.Save(file, template);
            OperatorTemplate loaded = Persistence.Read<OperatorTemplate>(file);
            Assert(Persistence.Fingerprint(loaded.Design) == Persistence.Fingerprint(template.Design), "Template portable round trip " + workshop);
            File.WriteAllBytes(Path.Combine(path, workshop ? "workshop.pdf" : "shop.pdf"), PdfOutput.Create(accepted, false, false));
            // Each negative case starts from a fresh clone, so exactly one change from the valid
            // rows causes the hold.
            List<DataRecord> changed = Persistence.Clone(rows);
            changed[0].Fields["Product"] = "";
            Held(() => template.Prepare(changed), "Selected required field held " + workshop);
            // Deselecting the row with the blank required field must make Prepare succeed again.
            changed[0].Selected = false;
            Assert(template.Prepare(changed).Records.Count == 24, "Unselected incomplete row retained " + workshop);
            changed = Persistence.Clone(rows);
            changed[0].Fields["Unapproved"] = "bad";
            Held(() => template.Prepare(changed), "Unapproved field held " + workshop);
            changed = Persistence.Clone(rows);
            changed[0].Quantity = 0;
            Held(() => template.Prepare(changed), "Invalid quantity held " + workshop);
            changed = Persistence.Clone(rows);
            changed[1].Key = changed[0].Key;
            Held(() => template.Prepare(changed), "Duplicate record keys held " + workshop);
            // The window is shown and laid out so that Review and the screenshot use the rendered
            // grid.
            OperatorWindow staff = new(host, template);
            staff.Show();
            staff.UpdateLayout();
            staff.Review();
            Assert(staff.RequireReviewed().Labels.Count == 30, "Actual staff grid preview and production snapshot " + workshop);
            SaveWindow(staff, Path.Combine(path, workshop ? "staff-workshop.png" : "staff-shop.png"));
            int productIndex = template.Fields.FindIndex(f => f.Name == "Product");
            // Editing a cell after review must make RequireReviewed throw ArgumentException until
            // Review runs again.
            staff.SetTestValue(0, productIndex, "Changed product");
            Held(() => staff.RequireReviewed(), "Native grid edit invalidates reviewed output " + workshop);
            staff.Review();
            Assert(staff.RequireReviewed().Labels[0].Fields["Product"] == "Changed product", "New review contains edited data " + workshop);
            staff.FinishVerification();
            Assert(Persistence.Fingerprint(host.Job) == before, "Staff run never changes open designer job " + workshop);
        }
        OperatorTemplate unapproved = OperatorTemplate.Example(false);
        // With the Batch field removed from the template, Prepare must still keep the row's preset
        // Batch value.
        unapproved.Fields.RemoveAll(f => f.Name == "Batch");
        List<DataRecord> old = unapproved.EditableRows();
        Assert(unapproved.Prepare(old).Records[0].Fields["Batch"] == "DEMO-26", "Unapproved default value remains locked");
        // A 30 by 10 box with size 24 text, auto-fit on and a minimum of 7; FitText returns the
        // laid-out text and the chosen size, checked with a small height tolerance.
        DesignObject o = new()
        {
            Width = 30,
            Height = 10,
            FontSize = 24,
            AutoFitText = true,
            MinimumFontSize = 7
        };
        var fitted = Artwork.FitText("Handmade lavender soap", o);
        Assert(fitted.Item2 >= 7 && fitted.Item2 < 24 && fitted.Item1.Height <= 10.001, "Text shrinks and wraps within minimum without changing box");
        Assert(o.FontSize == 24 && o.Width == 30, "Fitting leaves source size and geometry unchanged");
        // A 0.1 high box cannot hold the text even at the minimum size, so Format must throw
        // rather than clip.
        o.Height = .1;
        Held(() => Artwork.Format("Cannot fit", o), "Impossible minimum size blocks rather than clips");
        o.Height = 10;
        o.MinimumFontSize = 25;
        Held(() => Artwork.Format("Text", o), "Minimum above chosen type size rejected");
        o.MinimumFontSize = double.NaN;
        Held(() => Artwork.Format("Text", o), "Non-finite minimum rejected");
        LabelJob model = OperatorTemplate.Example(false).Design;
        // Solve receives 100 plus the measured first and last errors; the expected result negates
        // the first errors as offsets and applies a pitch of -0.2 per position on both axes.
        Calibration solved = MeasuredCalibration.Solve(
            model,
            new Calibration{Name = "Synthetic", Printer = "Test"},
            100,
            1,
            2,
            1.4,
            3.2);
        Assert(
            Math.Abs(solved.OffsetX + 1) < .00000001 &&
            Math.Abs(solved.OffsetY + 2) < .00000001 &&
            Math.Abs(solved.PitchX + .2) < .00000001 &&
            Math.Abs(solved.PitchY + .2) < .00000001,
            "Measured first/last errors invert offset and per-position drift");
        LabelPosition last = model.Stock.Positions()[^1];
        // A determinant of 1 for the last position's transform means the correction moves artwork
        // without scaling it.
        Assert(Math.Abs(solved.Transform(last).Determinant - 1) < .000000001, "Calibration does not resize artwork/barcodes");
        Held(() => MeasuredCalibration.Solve(model, new Calibration(), 98, 0, 0, 0, 0), "Driver scaling error held before compensation");
        // A 90-degree feed rotation must be rejected; the rotation is reset to 0 before the solved
        // calibration is stored.
        model.FeedRotation = 90;
        Held(() => MeasuredCalibration.Solve(model, new Calibration(), 100, 0, 0, 0, 0), "Unsupported rotated wizard geometry explicitly held");
        model.FeedRotation = 0;
        model.Calibration = solved;
        // The test plan's job must have no calibration applied, while the model keeps its stored
        // calibration.
        JobPlan testPlan = MeasuredCalibration.TestPlan(model);
        Assert(!testPlan.Job.Calibration.Applied && model.Calibration.Applied, "Test sheet removes previous correction without changing job");
        File.WriteAllBytes(Path.Combine(path, "calibration.pdf"), PdfOutput.Create(testPlan, false, true));
        OperatorTemplate unknown = OperatorTemplate.Example(false);
        unknown.Version = 100;
        Held(unknown.Validate, "Unknown template versions held");
        // The host adds its own wizard checks to the same list before the summary is written.
        host.VerifyMeasuredWizard(path, checks);
        File.WriteAllText(Path.Combine(path, "results.json"), JsonSerializer.Serialize(new
        {
            product = true,
            checks = checks.Count,
            details = checks,
            email = "Injected scheduler only; no customer activation or email",
            physical = "No physical printing"
        }, new JsonSerializerOptions{WriteIndented = true}));
    }
    /// <summary>
    /// A failed check throws a plain Exception carrying the label, so only passed labels ever reach
    /// the list.
    /// </summary>
    static void Assert(bool valid, string label)
    {
        if (!valid) throw new Exception(label);
        checks.Add(label);
    }
    /// <summary>
    /// Passes only when the action throws ArgumentException or a subclass of it; other exceptions
    /// propagate, and a normal return is reported as a missing hold.
    /// </summary>
    static void Held(Action action, string label)
    {
        try
        {
            action();
        }
        catch (ArgumentException)
        {
            checks.Add(label);
            return;
        }
        throw new Exception("Expected hold: " + label);
    }
    /// <summary>
    /// Lays out the window first so ActualWidth and ActualHeight are current, then renders it at 96
    /// DPI with those sizes truncated to whole pixels and writes a single-frame PNG.
    /// </summary>
    internal static void SaveWindow(Window w, string file)
    {
        w.UpdateLayout();
        RenderTargetBitmap bitmap = new((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(w);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }
}
