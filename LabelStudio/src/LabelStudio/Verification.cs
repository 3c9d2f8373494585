/*
 * Runs the application's acceptance suite against an output folder and writes the results there as
 * checks.txt and summary.json. Each scenario is a local function over one shared catalogue, the
 * LP21/63 stock and a frozen 100-record plan. The local Check wrapper runs the scenarios in the
 * order of its calls, not in the order they are declared. It records PASS or FAIL lines and stops
 * the run at the first failure. The Check wrapper is also passed to the catalogue, studio and
 * output suites so that their results land in the same list. XlsxFixture builds minimal
 * spreadsheet packages for the import checks, and the Assert, Expect and Fails helpers raise the
 * exceptions that Check turns into FAIL lines.
 */
using System.IO.Compression;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharedPrinting;

namespace LabelStudio;

public static class Verification
{
    /// <summary>
    /// Writes PDFs, PNGs, jobs, a manifest and the result files into path. It throws on the first
    /// failing check, so the checks after that one never run.
    /// </summary>
    public static void Run(string path)
    {
        // This must be set before any persistence call, including Catalogue and the nested suites,
        // so that their stored data goes under this folder.
        Persistence.Root = Path.Combine(path, "test-local-data");
        var results = new List<string>();
        // On failure, this writes the partial list to checks.txt first and then rethrows with the
        // check name in front. A run that stops early still leaves a record, ending with the FAIL
        // line.
        void Check(string name, Action action) { try { action(); results.Add("PASS " + name); } catch (Exception e) { results.Add("FAIL " + name + ": " + e.Message); File.WriteAllLines(Path.Combine(path, "checks.txt"), results); throw new Exception(name + ": " + e.Message, e); } }
        // Any failure.txt already in the folder is deleted before the checks start.
        if (File.Exists(Path.Combine(path, "failure.txt"))) File.Delete(Path.Combine(path, "failure.txt"));
        // The export and example suites run before any local check and return their own result
        // lines. An exception from either one ends the run before checks.txt is written.
        results.AddRange(DataExportVerification.Run(path));
        results.AddRange(LabelExamplesVerification.Run(path));
        var stocks = Persistence.Catalogue();
        void Validate()
        {
            foreach (var s in stocks) s.Validate();
        }
        // Single throws unless exactly one catalogue entry has this code. This lookup runs outside
        // Check, so a missing or repeated stock aborts the run with no checks.txt.
        var lp = stocks.Single(s => s.Code == "LP21/63");
        void Geometry()
        {
            // For a 3-column, 7-row sheet, the last position must be Left + 2 × PitchX = 7.25 +
            // 132 = 139.25 across and Top + 6 × PitchY = 15.15 + 228.6 = 243.75 down.
            Assert(lp.Rows == 7 && lp.Columns == 3, "count");
            AssertNumber(lp.Width, 63.5, "width");
            AssertNumber(lp.Height, 38.1, "height");
            AssertNumber(lp.PitchX, 66, "horizontal pitch");
            AssertNumber(lp.PitchY, 38.1, "vertical pitch");
            AssertNumber(lp.Left, 7.25, "left");
            AssertNumber(lp.Top, 15.15, "top");
            var p = lp.Positions();
            AssertNumber(p[^1].X, 139.25, "last left");
            AssertNumber(lp.Positions()[^1].Y, 243.75, "last top");
        }
        // This job and its plan are shared by several checks. Frozen later sets job.Start to 999,
        // so only checks that run before it see the sample's original start value in the job.
        var job = Templates.Sample(lp, 100);
        var plan = Plans.Freeze(job);
        void Commercial()
        {
            // With 21 labels per sheet, 100 records fill four sheets (84 labels). The remaining 16
            // go on page index 4, which leaves 21 − 16 = 5 slots unused.
            Assert(plan.PageCount == 5, "page count");
            Assert(plan.Labels.Count(l => l.Page == 4) == 16, "last page count");
            Assert(plan.Unused == 5, "unused count");
            Assert(plan.Labels.Select(l => l.Identifier).Distinct().Count() == 100, "distinct ids");
        }
        void Schedule()
        {
            // Record 0 has quantity 3 and record 1 has the default quantity, so this expects 4
            // labels. The three copies share identifier 00007 and the next record gets 00008.
            // Slots 0, 2 and 4 must be skipped.
            var j = Templates.Sample(lp, 2); j.Prefix = ""; j.Start = 7; j.Records[0].Quantity = 3;
            j.ExcludedPositions = [0, 2, 4];
            var p = Plans.Freeze(j);
            Assert(p.Labels.Count == 4, "copies");
            Assert(p.Labels.Take(3).All(l => l.Identifier == "00007"), "id copies");
            Assert(p.Labels[^1].Identifier == "00008", "next record");
            Assert(p.Labels.All(l => !j.ExcludedPositions.Contains(l.Position)), "exclusions");
        }
        void Identifier()
        {
            // The identifier comes from the Asset field as text, so all its leading zeros must
            // survive into the {id} token.
            var j = Templates.Sample(lp, 1); j.IdField = "Asset"; j.Records[0].Fields["Asset"] = "00000000123";
            Assert(Plans.Expand("{id}", Plans.Freeze(j).Labels[0]) == "00000000123", "leading zeros");
        }
        void Duplicate()
        {
            // Both records get the same Asset value. Freezing must then fail with a message
            // containing "repeated" unless AllowDuplicateIds is set.
            var j = Templates.Sample(lp, 2); j.IdField = "Asset"; j.Records.ForEach(r => r.Fields["Asset"] = "0007");
            Fails(() => Plans.Freeze(j), "repeated");
            j.AllowDuplicateIds = true; Assert(Plans.Freeze(j).Labels.Count == 2, "allow copies");
        }
        void Feed()
        {
            // 21 labels fill exactly one sheet. At 180 degrees the order runs from the last slot
            // (20) to the first (0). At 90 degrees the first label must be slot 18 and the page
            // must become 297 × 210.
            var j = Templates.Sample(lp, 21); j.FeedRotation = 180;
            var p = Plans.Freeze(j); Assert(p.Labels[0].Position == 20 && p.Labels[^1].Position == 0, "reverse order");
            j.FeedRotation = 90; p = Plans.Freeze(j); Assert(p.Labels[0].Position == 18, "90-degree order");
            AssertNumber(Plans.PageSize(j).Width, 297, "landscape width"); AssertNumber(Plans.PageSize(j).Height, 210, "landscape height");
        }
        void Alignment()
        {
            // The clone keeps the shared job untouched. The offset is applied once, and the pitch
            // drift grows with the column or row index. First label: 7.25 + 1.2 = 8.45 and 15.15 −
            // 0.8 = 14.35. Last label: 139.25 + 1.2 + 2 × 0.1 = 140.65 and 243.75 − 0.8 + 6 × 0.2
            // = 244.15.
            var j = Persistence.Clone(job); j.Calibration = new Calibration { OffsetX = 1.2, OffsetY = -.8, PitchX = .1, PitchY = .2, StockId = lp.Id, StockVersion = lp.Version, SheetWidth = 210, SheetHeight = 297, Orientation = "Portrait" };
            var art = Artwork.Page(Plans.Freeze(j), 0, false, false, true);
            var first = art.Labels[0].Transform.Transform(new Point()); var last = art.Labels[^1].Transform.Transform(new Point());
            AssertNumber(first.X, 8.45, "one offset X"); AssertNumber(first.Y, 14.35, "one offset Y");
            AssertNumber(last.X, 140.65, "column drift"); AssertNumber(last.Y, 244.15, "row drift");
            AssertNumber(art.Labels[0].Transform.M11, 1, "no scale x"); AssertNumber(art.Labels[0].Transform.M22, 1, "no scale y");
            AssertNumber(j.Stock.Left, 7.25, "nominal unchanged");
            Assert(j.Objects[2].Width == job.Objects[2].Width, "object width unchanged");
        }
        void Rotation()
        {
            var cal = new Calibration { Rotation = 1, AnchorX = 10, AnchorY = 20 };
            // The label origin sits on the anchor, so rotating about the anchor must leave that
            // point at (10, 20). A determinant of 1 means rotation without scaling.
            var matrix = cal.Transform(new LabelPosition(10, 20, 20, 20, 0, 0)); var p = matrix.Transform(new Point());
            AssertNumber(p.X, 10, "anchor X"); AssertNumber(p.Y, 20, "anchor Y"); AssertNumber(matrix.Determinant, 1, "rotation no scale");
            // A calibration tied to a different stock id must make Freeze fail, and a default
            // Calibration must come back with Applied false.
            var j = Templates.Sample(lp, 1); j.Calibration = new Calibration { OffsetX = 1, StockId = "other" };
            Fails(() => Plans.Freeze(j), "different stock");
            j.Calibration = new Calibration();
            Assert(!Plans.Freeze(j).Job.Calibration.Applied, "reset");
            // A calibration made without profile details must not match this stock, printer,
            // driver, tray, media and orientation.
            Assert(!cal.Matches(lp, "printer", "driver", "tray", "media", "Portrait"), "profile mismatch");
        }
        void Feeds()
        {
            foreach (var rotation in new[] { 0, 90, 180, 270 })
            {
                var j = Templates.Sample(lp, 1); j.FeedRotation = rotation; var pos = lp.Positions()[0];
                // The unshifted placement is the baseline. The shifted one must differ by exactly
                // +1.25 in X and −0.75 in Y under every feed rotation, with a determinant of 1.
                var unshifted = Plans.Place(j, pos);
                var u = unshifted.Transform(new Point());
                j.Calibration = new Calibration { OffsetX = 1.25, OffsetY = -.75 };
                var m = Plans.Place(j, pos, true); var p = m.Transform(new Point());
                AssertNumber(p.X - u.X, 1.25, "physical right");
                AssertNumber(p.Y - u.Y, -.75, "physical up");
                var shifted = Plans.Place(j, pos, true);
                AssertNumber(shifted.Determinant, 1, "code proportions");
            }
        }
        void Controls()
        {
            // A PrintCapabilities with an empty root element is enough to drive ValidateTicket
            // without a real printer.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<psf:PrintCapabilities xmlns:psf='http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework' version='1'/>"));
            var caps = new PrintCapabilities(stream);
            // Media sizes are in 1/96-inch units, converted from millimetres by dividing by 25.4
            // and multiplying by 96. The ticket starts at 297 × 420. Each later step corrects the
            // previous problem, so the next guard (scaling, then duplex, then copies) is the one
            // that must reject it.
            var ticket = new PrintTicket { PageMediaSize = new PageMediaSize(297 / 25.4 * 96, 420 / 25.4 * 96), PageOrientation = PageOrientation.Portrait, Duplexing = Duplexing.OneSided, CopyCount = 1, PageScalingFactor = 100 };
            Fails(() => MainWindow.ValidateTicket(plan, ticket, caps), "job needs");
            ticket.PageMediaSize = new PageMediaSize(210 / 25.4 * 96, 297 / 25.4 * 96); ticket.PageScalingFactor = 95;
            Fails(() => MainWindow.ValidateTicket(plan, ticket, caps), "100%");
            ticket.PageScalingFactor = 100; ticket.Duplexing = Duplexing.TwoSidedLongEdge;
            Fails(() => MainWindow.ValidateTicket(plan, ticket, caps), "single-sided");
            ticket.Duplexing = Duplexing.OneSided; ticket.CopyCount = 2;
            Fails(() => MainWindow.ValidateTicket(plan, ticket, caps), "one print copy");
        }
        void Frozen()
        {
            // The job is saved before Start is changed, so the reopened file must still yield the
            // original last identifier.
            Persistence.Save(Path.Combine(path, "100-assets.labeljob"), job);
            var last = plan.Labels[^1].Identifier;
            // The history plan read afterwards is expected under
            // Root/History/<PlanId>/plan.labelplan.
            Persistence.Event(plan, "Print submission cancelled", "Synthetic cancellation; no printer invoked");
            // Changing the job after freezing must not change identifiers already in the plan.
            job.Start = 999;
            Assert(plan.Labels[^1].Identifier == last, "immutable plan");
            var old = Persistence.Read<JobPlan>(Path.Combine(Persistence.Root, "History", plan.PlanId, "plan.labelplan"));
            // Reprinting only the last record's key must give back the same identifier and link to
            // the old plan through ReprintOf.
            var reprint = Plans.Reprint(old, [old.Labels[^1].RecordKey]);
            Assert(reprint.Labels[0].Identifier == last, "reprint id");
            Assert(reprint.ReprintOf == old.PlanId, "audit link");
            var reopened = Plans.Freeze(Persistence.Read<LabelJob>(Path.Combine(path, "100-assets.labeljob")));
            Assert(reopened.Labels[^1].Identifier == last, "reopened ids");
        }
        void Import()
        {
            // CSV valid and invalid cases
            var csv = DataImport.Csv("Asset,Name\r\n0007,\"A, B\"\r\n0008,\"Line 1\nLine 2\"\r\n0009,=1+1\r\n");
            // The CSV text covers a quoted comma, a quoted bare newline inside CRLF rows, and a
            // cell starting with "=". All three must come back as literal text, and 0007 must keep
            // its zeros.
            Assert(csv.Records[0].Fields["Asset"] == "0007", "csv zeros"); Assert(csv.Records[1].Fields["Name"].Contains('\n'), "newline");
            Assert(csv.Records[2].Fields["Name"] == "=1+1", "literal string");
            // Each malformed input must fail with a message containing the given word, ignoring
            // case: a short row must name "Row 2", repeated headers "unique", and an open quote
            // "unclosed".
            Expect(() => DataImport.Csv("A,B\n1\n"), "Row 2"); Expect(() => DataImport.Csv("A,A\n1,2"), "unique"); Expect(() => DataImport.Csv("A\n\"bad"), "unclosed");
        }
        void Xlsx()
        {
            // A2 holds the number 42 with a "00000" format, so import must produce "00042". The
            // second fixture adds a formula to that cell and must be rejected naming row 2.
            XlsxFixture(Path.Combine(path, "import-fixture.xlsx"), false);
            var x = DataImport.Xlsx(Path.Combine(path, "import-fixture.xlsx"));
            Assert(x.Records[0].Fields["Asset"] == "00042", "xlsx zero padding");
            Assert(x.Records[0].Fields["Name"] == "Literal name", "inline text");
            XlsxFixture(Path.Combine(path, "formula-fixture.xlsx"), true);
            Expect(() => DataImport.Xlsx(Path.Combine(path, "formula-fixture.xlsx")), "Row 2");
        }
        void Errors()
        {
            var j = Templates.Sample(lp, 1);
            // Each object here is built to trip one preflight rule: 500 characters in a 12 × 5
            // box, a font name that does not exist, an unknown field token, and an image asset the
            // job does not embed.
            j.Objects = [new DesignObject { Name = "Too much text", Text = new string('W', 500), Width = 12, Height = 5 }];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("does not fit")), "overflow");
            j.Objects[0].Text = "Hello"; j.Objects[0].Font = "Definitely Missing Font";
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("missing")), "font");
            j.Objects = [new DesignObject { Text = "{Missing}" }];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("missing field")), "field");
            j.Objects = [new DesignObject { Kind = ObjectKind.Image, AssetId = "missing.png" }];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("Missing embedded")), "image");
            // Encoding "é" must fail with a message containing "ASCII".
            Fails(() => Artwork.Encode("é", false), "ASCII");
        }
        void Codes()
        {
            // Every module within 4 of any edge of the encoded matrix must be light, which is the
            // quiet border this check expects.
            var m = Artwork.Encode("00001", true);
            for (int y = 0; y < m.Height; y++) for (int x = 0; x < m.Width; x++)
                if (x < 4 || y < 4 || x >= m.Width - 4 || y >= m.Height - 4) Assert(!m[x, y], "QR border");
            var j = Templates.Sample(lp, 1);
            j.Objects = [new DesignObject { Kind = ObjectKind.QR, Text = "abc", Width = 4, Height = 4 }];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("too small")), "small rejected");
            // A 4 × 4 code must be reported as too small. A text box placed over a 20 × 20 code
            // must be reported as entering its protected area.
            j.Objects = [new DesignObject { Kind = ObjectKind.QR, Text = "abc", Width = 20, Height = 20 }, new DesignObject { Text = "Overlap", X = 5, Y = 5, Width = 15, Height = 5 }];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("protected area")), "quiet zone intrusion");
            var background = new DesignObject { Kind = ObjectKind.Rectangle, Name = "Background", X = 0, Y = 0, Width = 60, Height = 35, Fill = "#FF0000", Stroke = 0 };
            var qr = new DesignObject { Kind = ObjectKind.QR, Name = "QR", Text = "background-qr-check", X = 15, Y = 7, Width = 20, Height = 20 };
            // Stacking order decides the result. A background listed before the QR is allowed, and
            // it is still allowed when the QR is rotated 30 degrees. Listed after the QR, it is
            // rejected. A transparent stock must still raise the substrate warning.
            j.Objects = [background, qr];
            Assert(Artwork.Check(Plans.Freeze(j)).Count == 0, "background behind opaque QR allowed");
            File.WriteAllBytes(Path.Combine(path, "qr-background.pdf"), PdfOutput.Create(Plans.Freeze(j)));
            j.Objects = [qr, background];
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("protected area")), "foreground still rejected");
            j.Objects = [background, qr]; qr.Rotation = 30;
            Assert(Artwork.Check(Plans.Freeze(j)).Count == 0, "rotated QR backing covers lower layers");
            j.TransparentStock = true;
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("opaque white substrate")), "transparent stock warning retained");
        }
        void Mono()
        {
            var green = Color.FromRgb(30, 200, 80);
            // Black-and-white output must turn a colour into pure black or pure white with equal
            // channels.
            var bw = Artwork.ConvertInk(green, InkMode.BlackAndWhite);
            Assert(bw.R == bw.G && bw.G == bw.B && (bw.R == 0 || bw.R == 255), "binary vector");
            var j = Templates.Sample(lp, 1); var colour = j.Objects[0].Colour; j.Ink = InkMode.BlackAndWhite;
            // Rendering a page in black-and-white ink must leave the object's stored colour
            // unchanged.
            Artwork.Page(Plans.Freeze(j), 0, false, false, true);
            Assert(j.Objects[0].Colour == colour, "editable original");
        }
        void Preflight()
        {
            // The failure message lists up to five issue messages so that a failed preflight shows
            // why.
            var issues = Artwork.Check(plan); Assert(issues.Count == 0, string.Join("\n", issues.Take(5).Select(i => i.Message)));
        }
        void Imprint()
        {
            var j = Templates.Sample(lp, 2);
            j.Objects = [new DesignObject { Text = "SAMPLE IMPRINT LABEL", X = 3, Y = 3, Width = 57, Height = 6, FontSize = 9 }];
            // A 16 mm band with a fitting address must pass preflight. The same imprint with a
            // 500-character address must be reported as not fitting.
            j.Imprint = new PrinterImprint { Enabled = true, Name = "Example Print Workshop (sample)", Address = "1 Example Road, Example Town, AB1 2CD", Placement = "Every page", BandMm = 16, InsetMm = 3, FontSize = 8 };
            var p = Plans.Freeze(j);
            Assert(Artwork.Check(p).Count == 0, "imprint fit");
            File.WriteAllBytes(Path.Combine(path, "imprint-example.pdf"), PdfOutput.Create(p));
            j.Imprint = j.Imprint with { Address = new string('W', 500) };
            Assert(Artwork.Check(Plans.Freeze(j)).Any(i => i.Message.Contains("does not fit")), "imprint overflow blocked");
        }
        void Outputs()
        {
            File.WriteAllBytes(Path.Combine(path, "100-assets.pdf"), PdfOutput.Create(plan));
            // Page indexes 0 and 4 are the first and last of the five sheets checked in
            // Commercial.
            File.WriteAllBytes(Path.Combine(path, "100-assets-first.png"), Artwork.Png(Artwork.Page(plan, 0, false, false, true), 144, false));
            File.WriteAllBytes(Path.Combine(path, "100-assets-last.png"), Artwork.Png(Artwork.Page(plan, 4, false, false, true), 144, false));
            File.WriteAllText(Path.Combine(path, "100-assets-manifest.csv"), Plans.Manifest(plan));
            File.WriteAllBytes(Path.Combine(path, "outline-proof.pdf"), PdfOutput.Create(plan, true));
            File.WriteAllBytes(Path.Combine(path, "calibration.pdf"), PdfOutput.Create(plan, false, true));
            // A clone carries the calibration, so the shared plan and its earlier outputs stay
            // uncalibrated.
            var calibrated = Persistence.Clone(plan);
            calibrated.Job.Calibration = new Calibration { Name = "Synthetic acceptance profile", StockId = lp.Id, StockVersion = lp.Version, SheetWidth = 210, SheetHeight = 297, Orientation = "Portrait", OffsetX = 1.2, OffsetY = -.8, PitchX = .1, PitchY = .2 };
            File.WriteAllBytes(Path.Combine(path, "calibrated-assets.pdf"), PdfOutput.Create(calibrated));
            // Stocks whose id starts with "lo-" are skipped. Every other stock gets an outline
            // proof with its brand and code.
            foreach (var s in stocks.Where(s => !s.Id.StartsWith("lo-")))
            {
                var j = Templates.Sample(s, 1);
                j.Objects = [new DesignObject { Text = s.Brand + " " + s.Code, X = 10, Y = 10, Width = Math.Min(100, s.Width - 20), Height = 8, FontSize = 12 }];
                // Text width is Math.Min(100, Width − 20), which leaves 20 mm or less below 40 mm.
                // Narrow stocks therefore get a full-size filled ellipse instead.
                if (s.Width < 40) j.Objects = [new DesignObject { Kind = ObjectKind.Ellipse, X = 0, Y = 0, Width = s.Width, Height = s.Height, Fill = "#167A78", Stroke = 0 }];
                var p = Plans.Freeze(j);
                File.WriteAllBytes(Path.Combine(path, "stock-" + s.Id + ".pdf"), PdfOutput.Create(p, true));
            }
            var barcode = Templates.Sample(lp, 1); barcode.Objects = Templates.Build("Tools · Code 128", lp, true);
            var bp = Plans.Freeze(barcode); File.WriteAllBytes(Path.Combine(path, "code128.pdf"), PdfOutput.Create(bp));
            File.WriteAllBytes(Path.Combine(path, "code128.png"), Artwork.Png(Artwork.Page(bp, 0, false, false, true), 300, false));
            Persistence.Save(Path.Combine(path, "tool-barcode.labeljob"), barcode);
            var longJob = Templates.Sample(stocks.Single(s => s.Code == "FF1A3SB"), 1);
            // The payload is 32 characters of prefix plus 650 'A's, 682 characters in all, to
            // force a large code. The payload text is written next to the PDF.
            var payload = "https://example.org/asset?value=" + new string('A', 650);
            longJob.Objects = [new DesignObject { Kind = ObjectKind.QR, Text = payload, X = 20, Y = 20, Width = 100, Height = 100 }];
            var longPlan = Plans.Freeze(longJob); File.WriteAllBytes(Path.Combine(path, "long-qr.pdf"), PdfOutput.Create(longPlan));
            File.WriteAllText(Path.Combine(path, "long-qr-payload.txt"), payload);
            var smallJob = Templates.Sample(lp, 1);
            var smallMatrix = Artwork.Encode("00001", true);
            // Sizing the object at 0.25 mm per module gives the smallest code this check produces.
            smallJob.Objects = [new DesignObject { Kind = ObjectKind.QR, Text = "00001", X = 5, Y = 5, Width = smallMatrix.Width * .25, Height = smallMatrix.Height * .25 }];
            File.WriteAllBytes(Path.Combine(path, "small-qr.pdf"), PdfOutput.Create(Plans.Freeze(smallJob)));
            var image = Templates.Sample(lp, 1);
            // A small vector drawing is rendered to PNG and embedded as base64 under the asset id
            // the image object refers to.
            var artwork = new PageArt { Width = 20, Height = 20, Marks = [
                new VectorInk(new EllipseGeometry(new Rect(1, 1, 18, 18)), Color.FromRgb(40, 180, 90)),
                new VectorInk(new RectangleGeometry(new Rect(6, 5, 8, 10)), Color.FromRgb(220, 80, 50))] };
            var png = Artwork.Png(artwork, 150, false);
            image.Assets["original-logo.png"] = Convert.ToBase64String(png);
            image.Objects = [new DesignObject { Kind = ObjectKind.Image, Name = "Logo", X = 4, Y = 4, Width = 20, Height = 20, AssetId = "original-logo.png" },
                new DesignObject { Text = "STORE\nLOCAL", X = 28, Y = 5, Width = 28, Height = 16, FontSize = 14, Bold = true, Colour = "#167A78" }];
            // One PDF is written per InkMode value from the same image job.
            foreach (InkMode mode in Enum.GetValues<InkMode>()) { image.Ink = mode; File.WriteAllBytes(Path.Combine(path, "image-" + mode + ".pdf"), PdfOutput.Create(Plans.Freeze(image))); }
            Persistence.Save(Path.Combine(path, "packaging-image.labeljob"), image);
            foreach (var shape in new[] { DieShape.Circle, DieShape.Oval })
            {
                var j = Templates.Sample(lp, 1); j.Stock = Persistence.Clone(lp); j.Stock.Shape = shape;
                // A circle gets a width equal to the 38.1 mm height. The oval keeps 63.5 mm. A
                // filled rectangle covering the label then shows the clipping to the die shape.
                j.Stock.Width = shape == DieShape.Circle ? 38.1 : 63.5;
                j.Objects = [new DesignObject { Kind = ObjectKind.Rectangle, X = 0, Y = 0, Width = j.Stock.Width, Height = j.Stock.Height, Fill = "#167A78", Stroke = 0 }];
                File.WriteAllBytes(Path.Combine(path, "clip-" + shape + ".pdf"), PdfOutput.Create(Plans.Freeze(j)));
            }
        }
        void Ux()
        {
            // WPF only lets a window be created on an STA thread, so this check depends on the
            // thread Run is called on.
            var window = new MainWindow();
            window.VerifyRoutes(path);
            window.Close();
        }
        Check("Every shipped stock stays inside its page without overlapping positions", Validate);
        Check("LP21/63 exact published 3 x 7 fixture and first/last positions", Geometry);
        Check("100 records produce five sheets and 16 labels on the last sheet", Commercial);
        Check("Leading zeros, deliberate quantities and excluded slots", Schedule);
        Check("Imported identifier used identically in text and code", Identifier);
        Check("Duplicate identifiers rejected except explicitly allowed or quantity copies", Duplicate);
        Check("Feed 180 remaps physical positions and 90 swaps page dimensions", Feed);
        Check("Constant displacement and pitch drift change positions once, not stock or code dimensions", Alignment);
        Check("Rotation anchor, profile mismatch and reset", Rotation);
        Check("Move-right compensation remains right in every feed orientation", Feeds);
        Check("Driver mismatch, scaling, duplex and copy-count guards", Controls);
        Check("Frozen plan survives edits, save/reopen, cancellation event and explicit reprint", Frozen);
        Check("CSV quoted commas/newlines, malformed rows, reserved tokens and formula strings", Import);
        Check("XLSX literal text and numeric zero formats; formulas rejected with row numbers", Xlsx);
        Check("Text overflow, missing font, missing field/image and malformed code are repairable errors", Errors);
        Check("Quiet zones, square QR modules and minimum code size enforced", Codes);
        Check("Black and white converts vector and image channels while originals survive", Mono);
        Check("All 100 sample records pass complete layout preflight", Preflight);
        Check("Full imprint wraps on every finished label and rejects overflows", Imprint);
        Check("Representative vector PDFs, shape clipping, image, proof and calibration output", Outputs);
        Check("Novice packet-to-proof and advanced imported-data repeat job UI routes", Ux);
        // These suites receive Check, so their results go into the same list and follow the same
        // stop-at-first-failure rule.
        CatalogueVerification.Run(path, Check);
        StudioVerification.Run(path, Check);
        OutputApiVerification.Run(path, Check);
        // This runs only when every check passed, so checks.txt here holds only PASS lines.
        File.WriteAllLines(Path.Combine(path, "checks.txt"), results);
        // The summary records the number of result lines, the licensing client's offline flag, a
        // fixed printer-validation note and the local time, serialised with the persistence
        // options.
        File.WriteAllText(Path.Combine(path, "summary.json"), JsonSerializer.Serialize(new
        {
            checks = results.Count,
            offlineBypass = LicensingClient.OfflineBypassAvailable,
            printerValidation = "Pending: exact Brother model and stock not supplied; no physical print submitted",
            at = DateTimeOffset.Now
        }, Persistence.Options));
    }
    /// <summary>
    /// Writes a minimal spreadsheet package: content types, package and workbook relationships, one
    /// sheet named Records, and a style table. Style index 1 applies custom format 164, "00000".
    /// Row 1 holds inline-string headers Asset and Name. A2 holds 42 with style 1 and, when formula
    /// is true, an &lt;f&gt; element as well. B2 holds inline text.
    /// </summary>
    private static void XlsxFixture(string path, bool formula)
    {
        using var stream = File.Create(path); using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // Each entry's writer is disposed inside the call, so every part is flushed before the
        // archive itself is disposed.
        void Part(string n, string text) { using var w = new StreamWriter(zip.CreateEntry(n).Open()); w.Write(text); }
        Part("[Content_Types].xml", "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/><Override PartName='/xl/styles.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml'/></Types>");
        Part("_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='xl/workbook.xml'/></Relationships>");
        Part("xl/workbook.xml", "<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='Records' sheetId='1' r:id='r1'/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet' Target='worksheets/sheet1.xml'/></Relationships>");
        Part("xl/styles.xml", "<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><numFmts count='1'><numFmt numFmtId='164' formatCode='00000'/></numFmts><cellXfs count='2'><xf numFmtId='0'/><xf numFmtId='164'/></cellXfs></styleSheet>");
        Part("xl/worksheets/sheet1.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData><row r='1'><c r='A1' t='inlineStr'><is><t>Asset</t></is></c><c r='B1' t='inlineStr'><is><t>Name</t></is></c></row><row r='2'><c r='A2' s='1'>" + (formula ? "<f>40+2</f>" : "") + "<v>42</v></c><c r='B2' t='inlineStr'><is><t>Literal name</t></is></c></row></sheetData></worksheet>");
    }
    internal static void Assert(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Values count as equal when they differ by less than 0.00001. Both values are appended to the
    /// message.
    /// </summary>
    internal static void AssertNumber(double a, double b, string message) => Assert(Math.Abs(a - b) < .00001, message + $" ({a} vs {b})");
    /// <summary>
    /// This passes only if the action throws with a message containing token, ignoring case. A
    /// different message fails with that message. Completing normally throws an "Expected
    /// rejection" exception, which sits outside the try.
    /// </summary>
    internal static void Expect(Action action, string token)
    {
        try { action(); } catch (Exception e) { Assert(e.Message.Contains(token, StringComparison.OrdinalIgnoreCase), e.Message); return; }
        throw new Exception("Expected rejection: " + token);
    }
    private static void Fails(Action action, string token) => Expect(action, token);
}
