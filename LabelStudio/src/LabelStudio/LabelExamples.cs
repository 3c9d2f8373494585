/*
 * Builds three sample label jobs on one catalogue stock and verifies them end to end. Create fills
 * each job's records with synthetic fields; LabelExamplesVerification.Run then freezes each job
 * into a plan and checks counts, identifiers, barcode payloads, calibration, and the save, PDF and
 * data-export round trips, writing the files into an examples folder. Any failed check throws at
 * once, and the list of passed checks is saved as results.json and returned.
 */
namespace LabelStudio;

public static class LabelExamples
{
    /// <summary>
    /// Index order matches the record counts 42, 30 and 63 used in Create and Run.
    /// </summary>
    public static readonly string[] Names = ["Warehouse QR — 42 records", "Workshop tools — 30 records", "Community mailing — 63 records"];

    public static LabelJob Create(int example)
    {
        if (example is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(example));
        // Single throws unless exactly one non-personal catalogue stock has this code.
        var stock = Persistence.Catalogue().Single(s => s.Code == "LP21/63" && !s.IsPersonal);
        var job = Templates.Sample(stock, new[] { 42, 30, 63 }[example]); job.Title = Names[example]; job.Prefix = ""; job.IdField = "Asset";
        job.Objects = Templates.Build(example == 1 ? "Tools · Code 128" : example == 2 ? "Address" : "Inventory · QR", stock, false);
        for (var i = 0; i < job.Records.Count; i++)
        {
            // IDs are six-digit zero-padded text such as 000001, and Run checks that they survive
            // merging and export.
            var r = job.Records[i]; r.Fields["Asset"] = (i + 1).ToString("000000");
            r.Fields["Name"] = example == 1 ? "Tool " + (i + 1).ToString("00") : example == 2 ? "Example recipient " + (i + 1).ToString("00") : "Étagère " + (i + 1).ToString("00");
            r.Fields["Address"] = (i + 1) + " Example Road\nExample Town"; r.Fields["Postcode"] = "AB1 2CD";
            r.Fields["Notes"] = i == 0 ? "Synthetic data, for review\nNo customer records" : "Example row " + (i + 1);
            // In the tools example, quantities cycle 1, 2, 3 and every tenth row (indexes 9, 19,
            // 29) is deselected, which exercises selected-quantity allocation.
            if (example == 1) { r.Quantity = i % 3 + 1; r.Selected = i % 10 != 9; }
        }
        // Only the first example gets calibration; Run checks its offsets of 0.35 and -0.2 in the
        // placement transform.
        if (example == 0) job.Calibration = new() { Name = "Synthetic alignment example — measure your own stock", StockId = stock.Id, StockVersion = stock.Version, SheetWidth = stock.SheetWidth, SheetHeight = stock.SheetHeight, OffsetX = 0.35, OffsetY = -0.2, PitchX = 0.02, PitchY = -0.015 };
        return job;
    }
}

public static class LabelExamplesVerification
{
    public static IEnumerable<string> Run(string output)
    {
        var folder = Path.Combine(output, "examples"); Directory.CreateDirectory(folder); var checks = new List<string>();
        // Stops at the first failure, using the label as the message; passes are collected in
        // order.
        void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add("PASS " + label); }
        // Both offline bypass flags must be off before any example is built.
        Check(!LicensingClient.OfflineBypassAvailable && !LicensingClient.OfflineBypassActive, "Standard production candidate excludes owner bypass");
        for (var e = 0; e < 3; e++)
        {
            // The JSON taken before any other work is the reference for the later round-trip and
            // unchanged-data checks.
            var job = LabelExamples.Create(e); var json = System.Text.Json.JsonSerializer.Serialize(job, Persistence.Options); var plan = Plans.Freeze(job);
            Check(job.Records.Count == new[] { 42, 30, 63 }[e], "Substantial example record count " + e);
            Check(Artwork.Check(plan).Count == 0, "Complete example artwork preflight " + e);
            // The label count must equal the sum of quantities over selected records only.
            Check(plan.Labels.Count == job.Records.Where(r => r.Selected).Sum(r => r.Quantity), "Selected quantities allocate exactly " + e);
            Check(plan.Labels.All(l => l.Identifier == l.Fields["Asset"]), "Merged ID exactly equals imported leading-zero text " + e);
            Check(plan.Labels[0].Identifier == "000001", "Leading zeros retained " + e);
            foreach (var label in plan.Labels) foreach (var o in job.Objects.Where(o => o.Kind is ObjectKind.QR or ObjectKind.Code128)) Check(Plans.Expand(o.Text, label) == label.Identifier, $"Exact barcode payload {e} / {label.Identifier} / {label.Copy}");
            if (e == 0)
            {
                var p = job.Stock.Positions()[0];
                // Placing the first position with and without calibration and comparing where the
                // origin lands isolates the calibration offset, so X must differ by 0.35 and Y by
                // -0.2.
                var left = Plans.Place(job, p, true).Transform(new System.Windows.Point()); var right = Plans.Place(job, p, false).Transform(new System.Windows.Point());
                Check(Math.Abs(left.X - right.X - .35) < 1e-9 && Math.Abs(left.Y - right.Y + .2) < 1e-9, "Example calibration moves geometry by exact physical offset");
                // A determinant of 1 means the calibrated transform does not change area.
                var scaled = Plans.Place(job, p, true); Check(Math.Abs(scaled.Determinant - 1) < 1e-9, "Calibration does not scale barcode");
            }
            var path = Path.Combine(folder, "example-" + e + ".labeljob"); Persistence.Save(path, job);
            Check(System.Text.Json.JsonSerializer.Serialize(Persistence.Read<LabelJob>(path), Persistence.Options) == json, "Portable job preserves artwork/data/quantities/calibration " + e);
            File.WriteAllBytes(Path.Combine(folder, "example-" + e + ".pdf"), PdfOutput.Create(plan));
            Persistence.Save(Path.Combine(folder, "example-" + e + ".labelplan"), plan);
            var table = DataExport.Capture(job.Records);
            foreach (var extension in new[] { "csv", "xlsx" })
            {
                // Exports every record, selected or not, then reads the file back to compare the
                // row count and the Asset values in order.
                var path2 = Path.Combine(folder, "data-" + e + "." + extension); DataExport.Write(path2, table, []);
                var imported = DataImport.Read(path2, "Data");
                Check(imported.Records.Count == job.Records.Count, "Export includes unselected rows once " + e + " " + extension);
                Check(imported.Records.Select(x => x.Fields["Asset"]).SequenceEqual(job.Records.Select(x => x.Fields["Asset"])), "Data roundtrip exact IDs " + e + " " + extension);
            }
            // Confirms that planning, saving and exports did not alter the job.
            Check(System.Text.Json.JsonSerializer.Serialize(job, Persistence.Options) == json, "Proof/export leaves editable data unchanged " + e);
        }
        // The window adds its own checks to the same list before the results are written.
        var window = new MainWindow(); window.VerifyLabelExamples(folder, checks); window.Close();
        File.WriteAllText(Path.Combine(folder, "results.json"), System.Text.Json.JsonSerializer.Serialize(new { count = checks.Count, checks, note = "Synthetic software evidence; physical print/scan and native linguistic qualification pending." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); return checks;
    }
}
