/*
 * Checks data that ships with the program: the bundled stock catalogue and its search, and the
 * embedded tab-separated translation table. It also checks how the licensing client handles a
 * refused call from a local server, and verifies a signed lease read from an embedded fixture. The
 * lease test shows the payload is Base64-encoded JSON whose signature must match both its content
 * and the key used.
 */
using System.Text.Json;
using LicenceServer;
using Xunit;

namespace LabelStudio.Tests;

public class ProgramDataTests
{
    [Fact]
    public void StockCatalogueLoadsTheBundledLayouts()
    {
        // The database is disposable, so using releases it at the end of the test.
        using var db = new StockDatabase();
        Assert.Equal("lp-lp21-63", db.All()[0].Id);
        var lp = Persistence.Catalogue().Single(s => s.Code == "LP21/63");
        Assert.Equal((3, 7, 63.5, 38.1, 66, 38.1, 7.25, 15.15), (lp.Columns, lp.Rows, lp.Width, lp.Height, lp.PitchX, lp.PitchY, lp.Left, lp.Top));
        // Search matches this lower-case query as well as the mixed-case one on the next line.
        Assert.Equal(3, db.Search("avery l7173").Count);
        Assert.False(db.Search("Avery L7173").Single(s => s.Brand == "Avery A4").ShapeConfirmed);
        Assert.Equal(96, db.Search("FC48A3").Single().Positions().Count);
        var circle = db.Search("L4853REV-25").Single();
        Assert.Equal((DieShape.Circle, 15), (circle.Shape, circle.Positions().Count));
        Assert.Single(db.Search("FF1A3SB"));
        // Every bundled layout must pass its own Validate without throwing.
        Assert.All(db.All(), s => s.Validate());
        // A personal copy keeps the code; the examples still take the manufacturer layout.
        db.SavePersonal(StockDatabase.PersonalCopy(lp, "My LP21/63"));
        Assert.Equal(lp.Id, OperatorTemplate.Example(true).Design.Stock.Id);
        Assert.Equal(lp.Id, LabelExamples.Create(0).Stock.Id);
    }

    [Fact]
    public void TranslationTableIsEmbeddedWithAColumnPerLanguage()
    {
        using var stream = typeof(LicensingClient).Assembly.GetManifestResourceStream("PrintLabelStudio.Languages")!;
        // Rows are split on newlines and then on tabs; the first field is the key and the rest are
        // translations.
        var rows = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
        Assert.All(rows, r => Assert.Equal(10, r.Length));
        // Keys must be unique across the table.
        Assert.Equal(rows.Count, rows.Select(r => r[0]).Distinct().Count());
        // Every translation of Save must differ from the key, so a column that just copies the key
        // fails.
        Assert.All(rows.Single(r => r[0] == "Save").Skip(1), t => Assert.NotEqual("Save", t));
    }

    [Fact]
    public async Task LicensingCallsAreRefusedByTheStandIn()
    {
        using var stop = new CancellationTokenSource();
        // The server runs until the token is cancelled, and awaiting it at the end ensures it has
        // stopped before the test finishes.
        var server = LicenceServerStandIn.Serve(LicenceServerStandIn.DefaultPrefix, stop.Token);
        var refused = await Assert.ThrowsAsync<LicenceApiException>(() => LicensingClient.Call("trial/start", new() { ["kind"] = "trial7" }));
        Assert.True(refused.Authoritative);
        Assert.Contains("trial/start", refused.Message);
        stop.Cancel();
        await server;
    }

    [Fact]
    public void LeaseFixtureVerifiesAndRefusesAlteration()
    {
        using var stream = typeof(LicensingClient).Assembly.GetManifestResourceStream("PrintLabelStudio.PhpLeaseFixture")!;
        var fixture = JsonSerializer.Deserialize<JsonElement>(stream, LicensingClient.Json);
        var signed = JsonSerializer.Deserialize<SignedMessage>(fixture.GetProperty("lease"), LicensingClient.Json)!;
        var key = fixture.GetProperty("publicKeyPem").GetString()!;
        // The payload is Base64 JSON, and the device and issue time read from it are passed back
        // so VerifyLease checks them against the signed content.
        var lease = JsonSerializer.Deserialize<LicenceLease>(Convert.FromBase64String(signed.Payload), LicensingClient.Json)!;
        Assert.Equal("trial30", LicensingClient.VerifyLease(signed, key, lease.Device, lease.IssuedAt).Kind);
        // Re-encoding the payload with a different kind keeps the old signature, which no longer
        // matches.
        var altered = signed with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(lease with { Kind = "paid" }, LicensingClient.Json)) };
        Assert.Throws<ArgumentException>(() => LicensingClient.VerifyLease(altered, key, lease.Device, lease.IssuedAt));
        // The untouched lease is refused under the configured key, because it was signed with the
        // fixture's key.
        Assert.Throws<ArgumentException>(() => LicensingClient.VerifyLease(signed, LicensingClient.Configuration.PublicKeyPem, lease.Device, lease.IssuedAt));
    }
}
