/*
 * Runs a chain of named checks, each handed to the supplied test callback, against the SQLite
 * stock catalogue and the stock editor window, with Persistence.Root pointed at a fresh folder
 * under path and restored afterwards. The checks share state: the personal copy built between them
 * is saved, changed, reread and refavourited by later checks, so they rely on the callback running
 * each body in the order given. Edit drives a StockWindow by filling text boxes found by label
 * prefix, ticking the confirmation box, then queuing a screenshot and a save click before
 * ShowDialog blocks. Check, Near and Rejected turn failed expectations into exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;

namespace LabelStudio;

public static class CatalogueVerification
{
  public static void Run(string path, Action<string, Action> test)
  {
    string root = Persistence.Root;
    // A new GUID folder gives each run its own empty root, so the database and any saved files
    // start from nothing and no earlier run can affect the counts.
    Persistence.Root = Path.Combine(path, "catalogue-tests-" + Guid.NewGuid().ToString("N"));
    try
    {
      test("SQLite catalogue imports 1670 valid layouts and finds regional Avery L7173 codes", () =>
      {
        using var db = new StockDatabase();
        Check(db.All().Count == 1670, "Bundled count changed");
        // The database is still open through db, so the file is opened with FileShare.ReadWrite to
        // read the header beside that connection.
        using (var file = new FileStream(StockDatabase.DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          var header = new byte[16];
          file.ReadExactly(header);
          // The first 16 bytes of every SQLite database file are this ASCII text, ending in a NUL
          // character.
          Check(Encoding.ASCII.GetString(header) == "SQLite format 3\0", "Not SQLite");
        }
        // The second argument is the filter that later checks vary: 1 in the favourite check and 2
        // in the recent check.
        var found = db.Search("avery l7173", 0);
        Check(found.Count == 3 && found.All(s => s.Code == "L7173"), "Product search");
        Check(db.Search("l-7173", 0).Count == 3, "Punctuation-insensitive code search");
        Check(db.Search("Avery L 7173", 0).Count == 3, "Space-tolerant search");
        // Quote and comment characters must be matched as plain text, so the query finds nothing
        // instead of widening to every row.
        Check(db.Search("no-such-packet' OR 1=1 --", 0).Count == 0, "SQL text must be literal search input");
        var packet = found.Single(s => s.Brand == "Avery A4");
        Near(packet.Width, 99.06, "Source width changed");
        Near(packet.PitchX, 101.6, "Source pitch changed");
        Check(!packet.ShapeConfirmed, "Imported outline cannot be presented as verified");
        var job = Templates.Sample(packet, 1);
        job.Objects = new List<DesignObject>();
        // The job has no objects, so any blocking issue raised here must come from the unconfirmed
        // stock outline.
        Check(Artwork.Check(Plans.Freeze(job)).Any(i => i.Blocking), "Unconfirmed stock must block production");
      });

      // The personal copy is built once, outside any check, and every later check reads or changes
      // this same object.
      Stock stock;
      using (var catalogue = new StockDatabase())
        stock = catalogue.Search("Avery L7173", 0).Single(s => s.Brand == "Avery A4");
      var personal = StockDatabase.PersonalCopy(stock, "Robin's L7173 shelf labels");
      personal.Shape = DieShape.RoundedRectangle;
      personal.CornerRadius = 2;
      personal.ShapeConfirmed = true;
      // The manufacturer pitch is 57, as the later check on the source stock confirms, so 57.1
      // marks geometry that belongs only to the personal copy.
      personal.PitchY = 57.1;

      test("Personal reference, geometry, lineage, favourites and recents survive database reopening", () =>
      {
        using (var db = new StockDatabase())
        {
          db.SavePersonal(personal, true);
          db.Used(personal.Id);
        }
        // A second StockDatabase instance shows the values were written to the file, not just held
        // by the first instance.
        using (var db = new StockDatabase())
        {
          var saved = db.Get(personal.Id);
          Near(saved.PitchY, 57.1, "Adjusted spacing lost");
          Check(saved.Code == "L7173" && saved.Brand == "Avery A4", "Manufacturer identity lost");
          Check(saved.BasedOnId == stock.Id && saved.BasedOnVersion == stock.Version, "Source lineage lost");
          Check(db.Search("Robin's", 1).Single().Id == personal.Id, "Favourite not searchable");
          Check(db.Search("", 2).First().Id == personal.Id, "Recent not persistent");
          Near(db.Get(stock.Id).PitchY, 57, "Manufacturer changed");
        }
      });

      test("Updating a favourite preserves old job snapshots, and a second copy remains independent", () =>
      {
        var job = Templates.Sample(personal, 1);
        job.Objects = new List<DesignObject>();
        // The plan is frozen and the job saved before PitchY changes, so both must keep 57.1 after
        // the update.
        var plan = Plans.Freeze(job);
        string version = personal.Version;
        Persistence.Save(Path.Combine(path, "favourite-snapshot.labeljob"), job);
        using var db = new StockDatabase();
        personal.PitchY = 57.2;
        db.SavePersonal(personal, true);
        // Saving changed geometry must give the stock a new Version, which is what lets old
        // snapshots be told apart from the current revision.
        Check(personal.Version != version, "Revision must change");
        Near(plan.Job.Stock.PitchY, 57.1, "Frozen plan changed");
        Near(Persistence.Read<LabelJob>(Path.Combine(path, "favourite-snapshot.labeljob")).Stock.PitchY, 57.1, "Saved job changed");
        var copy = StockDatabase.PersonalCopy(personal, "Second packet");
        copy.Left = 4.8;
        db.SavePersonal(copy, true);
        Check(copy.Id != personal.Id, "Copy reused identity");
        // Only the copy's Left was set to 4.8, so the original must still read its earlier 4.67.
        Near(db.Get(personal.Id).Left, 4.67, "Copy altered original");
        db.SetFavourite(personal.Id, false);
        Check(!db.IsFavourite(personal.Id), "Unfavourite not saved");
        // The favourite is set again because the refresh check below expects this stock still to
        // be a favourite.
        db.SetFavourite(personal.Id, true);
      });

      test("Invalid geometry and manufacturer overwrites are rejected without changing saved stock", () =>
      {
        Stock bad;
        using var db = new StockDatabase();
        bad = Persistence.Clone(personal);
        bad.Left = 200;
        // Each case must throw ArgumentException, and after the first one the stored Left is read
        // back to show nothing was written.
        Rejected(() => db.SavePersonal(bad, true));
        Near(db.Get(personal.Id).Left, 4.67, "Invalid update persisted");
        // Saving the manufacturer stock itself counts as an overwrite, as does the clone below
        // that keeps its Id but claims to be personal.
        Rejected(() => db.SavePersonal(stock, true));
        bad = Persistence.Clone(stock);
        bad.IsPersonal = true;
        bad.PersonalReference = "Attempted overwrite";
        Rejected(() => db.SavePersonal(bad, true));
        bad = Persistence.Clone(personal);
        bad.Width = double.NaN;
        Rejected(() => db.SavePersonal(bad, true));
        bad = Persistence.Clone(personal);
        bad.PersonalReference = " ";
        Rejected(() => db.SavePersonal(bad, true));
      });

      test("Catalogue refresh leaves personal layouts and favourite flags unchanged", () =>
      {
        using (var connection = new SqliteConnection("Data Source=" + StockDatabase.DatabasePath))
        {
          connection.Open();
          using var command = connection.CreateCommand();
          // Deleting these metadata rows is how this check forces a catalogue refresh when the
          // next StockDatabase opens.
          command.CommandText = "DELETE FROM metadata WHERE key IN ('starter.json','libreoffice.json')";
          command.ExecuteNonQuery();
        }
        using var db = new StockDatabase();
        Near(db.Get(personal.Id).PitchY, 57.2, "Seed refresh overwrote personal geometry");
        Check(db.IsFavourite(personal.Id), "Seed refresh lost favourite");
        // 1672 is the 1670 bundled layouts plus the two personal stocks saved earlier, the
        // original and its second copy.
        Check(db.All().Count == 1672, "Refresh duplicated catalogue");
      });

      test("Legacy JSON migration is repeatable and preserves corrupt originals with a visible report", () =>
      {
        string previous = Persistence.Root;
        // A second fresh root means no database exists yet, so opening one has to migrate the JSON
        // files written below.
        Persistence.Root = Path.Combine(path, "legacy-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
          var legacy = Persistence.Clone(personal);
          legacy.Id = "custom-legacy";
          // The legacy stock is written as non-personal with an empty reference; migration must
          // still turn it into a personal stock.
          legacy.IsPersonal = false;
          legacy.PersonalReference = "";
          string folder = Path.Combine(Persistence.Root, "CustomStock");
          Persistence.Save(Path.Combine(folder, "valid.json"), legacy);
          File.WriteAllText(Path.Combine(folder, "broken.json"), "{broken");
          // Favourites and recents are stored as arrays of ids, mixing the legacy id with a
          // catalogue id.
          Persistence.Save(Path.Combine(Persistence.Root, "favourites.json"), new[] { legacy.Id, "lp-lp21-63" });
          Persistence.Save(Path.Combine(Persistence.Root, "recent.json"), new[] { legacy.Id, "lp-lp21-63" });
          using (var db = new StockDatabase())
          {
            Check(db.Get(legacy.Id).IsPersonal, "Legacy custom must be personal");
            Check(db.IsFavourite(legacy.Id), "Legacy favourite missing");
            Check(db.Search("", 2)[0].Id == legacy.Id, "Recent order changed");
            Check(db.MigrationIssues().Count == 1, "Corrupt file needs visible report");
          }
          // Opening again must not import the legacy files a second time: the count stays at 1670
          // plus one, and the single issue report remains.
          using (var db = new StockDatabase())
          {
            Check(db.All().Count == 1671, "Repeated migration duplicated stock");
            Check(db.MigrationIssues().Count == 1, "Report lost");
          }
          Check(File.ReadAllText(Path.Combine(folder, "broken.json")) == "{broken", "Original was altered");
        }
        finally
        {
          // This restores the catalogue-tests root set at the start, not the caller's root, which
          // the outer finally restores.
          Persistence.Root = previous;
        }
      });

      test("Measurement editor preserves irregular positions and creates and updates personal favourites", () =>
      {
        using var db = new StockDatabase();
        var source = db.Search("FC48A3", 0).Single();
        var edited = Edit(source, false);
        Check(edited.ExplicitPositions.SequenceEqual(source.ExplicitPositions), "Irregular positions flattened");
        Check(edited.Code == source.Code && edited.BasedOnId == source.Id, "Code/source lost");
        db.SavePersonal(edited, true);
        var renamed = Edit(edited, true);
        Check(renamed.Id == edited.Id && renamed.PersonalReference == "Renamed favourite", "Update identity/name failed");
        db.SavePersonal(renamed, true);
        // blank is true, so Edit also fills the manufacturer code and name, and an empty BasedOnId
        // shows the stock has no catalogue source.
        var custom = Edit(new Stock(), false, true);
        Check(custom.Code == "MY001" && custom.Brand == "My stock" && custom.BasedOnId == "", "New custom identity failed");
        db.SavePersonal(custom, true);
        var imperial = Edit(source, false, false, true);
        Check(imperial.ExplicitPositions.Count == 96, "Imperial irregular positions lost");
        // Converting to inches and back must keep each explicit position within the 1e-05
        // tolerance of Near.
        Near(imperial.ExplicitPositions[6].X, 220, "Inch round-trip outside displayed precision");
      });
    }
    finally
    {
      Persistence.Root = root;
    }

    // update picks the Update button over Save as new, blank fills manufacturer fields, and inches
    // opens the editor in inch units.
    Stock Edit(Stock original, bool update, bool blank = false, bool inches = false)
    {
      var window = new StockWindow(original, inches, blank);
      // The cast chain assumes the window content is a Grid whose first child is a ScrollViewer
      // holding the form StackPanel; the preview is its second child.
      var form = (StackPanel)((ScrollViewer)((Grid)window.Content).Children[0]).Content;

      void Set(string prefix, string value)
      {
        // The loop stops one short of the end so Children[i + 1] always exists; a field is a label
        // followed directly by its TextBox, and the first label matching the prefix wins.
        for (int i = 0; i < form.Children.Count - 1; i++)
        {
          if (form.Children[i] is TextBlock label && label.Text.StartsWith(prefix) && form.Children[i + 1] is TextBox box)
          {
            box.Text = value;
            return;
          }
        }
        throw new Exception("Missing editor field " + prefix);
      }

      Set("Your reference", update ? "Renamed favourite" : "Edited packet");
      if (blank)
      {
        Set("Manufacturer /", "MY001");
        Set("Manufacturer", "My stock");
      }
      foreach (var check in form.Children.OfType<CheckBox>())
      {
        if (check.Content is TextBlock text && text.Text.StartsWith("I have checked"))
          check.IsChecked = true;
      }
      // ShowDialog blocks this thread, so the screenshot and the save click are queued on the
      // dispatcher to run once the modal loop starts.
      window.Dispatcher.BeginInvoke(new Action(() =>
      {
        try
        {
          var content = (FrameworkElement)window.Content;
          // A fixed 1080 by 810 layout at 96 DPI makes the saved PNG the same size on every run.
          content.Measure(new Size(1080, 810));
          content.Arrange(new Rect(0, 0, 1080, 810));
          content.UpdateLayout();
          var bitmap = new RenderTargetBitmap(1080, 810, 96, 96, PixelFormats.Pbgra32);
          bitmap.Render(content);
          var encoder = new PngBitmapEncoder();
          encoder.Frames.Add(BitmapFrame.Create(bitmap));
          using (var file = File.Create(Path.Combine(path, "ui-stock-editor.png")))
            encoder.Save(file);
          var preview = (ScrollViewer)((Grid)window.Content).Children[1];
          Check(Grid.GetColumn(preview) == 1, "Preview must occupy its own column");
          ((StackPanel)preview.Content).Children.OfType<Button>()
            .Single(b => b.Content is TextBlock caption && caption.Text.StartsWith(update ? "Update this" : "Save as a new"))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        catch
        {
          // Closing the window ends the modal loop before the exception is rethrown, so a failure
          // does not leave the dialog waiting.
          window.Close();
          throw;
        }
      }));
      // ShowDialog returns true only when the editor saved, and Result then holds the stock it
      // built.
      Check(window.ShowDialog().GetValueOrDefault(), "Editor did not save");
      return window.Result;
    }
  }

  internal static void Check(bool condition, string message)
  {
    if (!condition)
      throw new Exception(message);
  }

  internal static void Near(double actual, double expected, string message)
  {
    // The tolerance is absolute, 1e-05 in the value's own units, not relative to its size.
    Check(Math.Abs(actual - expected) < 1e-05, message);
  }

  internal static void Rejected(Action action)
  {
    bool rejected = false;
    try
    {
      // Only ArgumentException counts as a rejection; any other exception leaves this method
      // uncaught.
      action();
    }
    catch (ArgumentException)
    {
      rejected = true;
    }
    Check(rejected, "Expected invalid change to be rejected");
  }
}
