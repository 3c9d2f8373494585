/*
 * Keeps a catalogue of literal codes as an immutable document and stores it in a single-file
 * SQLite database. Validate enforces the count, length and uniqueness rules, and the editing,
 * conversion and persistence methods call it. Open reads a file read-only, checks its identity
 * markers and schema, and returns the document with its stored revision. Save takes that revision
 * back for optimistic concurrency, backs up the existing file and rewrites every row in one
 * transaction. Table and Import convert to and from a tabular form, and Labels turns chosen
 * records into a label job.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DesktopInterchange;
namespace LabelStudio;
public static class CodeCatalogue
{
    /// <summary>
    /// MaximumRecords applies both in Validate and while reading rows. MaximumBytes applies to the
    /// file size before opening and to page_count × page_size before a save commits.
    /// </summary>
    public const int MaximumRecords = 20_000, MaximumBytes = 64 * 1024 * 1024;
    private const int ApplicationId = 0x504C4344;
    public static CodeCatalogueDocument Empty() => new(1, "Local code catalogue", [], []);
    /// <summary>
    /// The hash covers the whole JSON form, including record order and field enumeration order.
    /// Reordering records therefore changes the fingerprint even when the content is the same.
    /// </summary>
    public static string Fingerprint(CodeCatalogueDocument d) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(d)));
    public static void Validate(CodeCatalogueDocument d)
    {
        // A null Title fails the Title.Length property pattern, so it is rejected here along with
        // a wrong version or null collections.
        if (d is not { Version: 1, Title.Length: <= 160, Records: not null, ImportedSources: not null } || string.IsNullOrWhiteSpace(d.Title) || d.Records.Count > MaximumRecords || d.ImportedSources.Count > 500) throw new ArgumentException("Use a version 1 catalogue, a title up to 160 characters and at most 20,000 records.");
        // IDs and codes compare ordinally, so "a1" and "A1" are distinct. chars totals all text
        // across records and their fields.
        var ids = new HashSet<string>(StringComparer.Ordinal); var codes = new HashSet<string>(StringComparer.Ordinal); long chars = 0;
        foreach (var r in d.Records)
        {
            if (r is null || string.IsNullOrWhiteSpace(r.Id) || r.Id.Length > 80 || !ids.Add(r.Id) || string.IsNullOrEmpty(r.Code) || r.Code.Length > 2048 || !codes.Add(r.Code) || r.Title is null || r.Title.Length > 500 || r.Symbology is null || r.Symbology.Length > 40 || r.Fields is null || r.Fields.Count > 40) throw new ArgumentException("Each record needs a unique ID and literal code (up to 2,048 characters), a title up to 500 characters and at most 40 custom fields. Duplicate code text is not imported automatically.");
            // Tab, LF and CR are allowed, so multiline codes pass here. Labels still refuses them
            // for Code 128.
            if (r.Code.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) throw new ArgumentException("The code contains unsupported control characters. Review the original scan; nothing was added.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // unambiguous after custom-column matching uses the same comparison
            // Each name's and value's length is added to the running catalogue total.
            foreach (var (n, v) in r.Fields) { if (string.IsNullOrWhiteSpace(n) || n.Length > 80 || !names.Add(n) || v is null || v.Length > 2048 || n.Contains('\n') || n.Contains('\r')) throw new ArgumentException("Custom field names must be unique, 1–80 characters; values may contain up to 2,048 characters."); chars += n.Length + v.Length; }
            // The limit is cumulative, so it can trip on a late record even when every record is
            // within its own bounds. For example, 20,000 records of 840 characters each total
            // 16,800,000, which exceeds 16,777,216.
            chars += r.Code.Length + r.Title.Length + r.Id.Length + r.Symbology.Length; if (chars > 16_777_216L) throw new ArgumentException("Catalogue text exceeds 16 million characters. Split the catalogue before continuing.");
        }
        if (d.ImportedSources.Any(p => p is null || p.Length > 4096)) throw new ArgumentException("Imported source metadata is invalid.");
    }
    public static CodeCatalogueDocument Upsert(CodeCatalogueDocument d, CodeRecord record)
    {
        // The input is validated first. A matching ID is replaced in place, keeping its position,
        // and a new ID is appended. Validating the result catches a code that duplicates another
        // record's code.
        Validate(d);var rows = d.Records.ToList(); var i = rows.FindIndex(x => x.Id == record.Id); if (i < 0) rows.Add(record); else rows[i] = record;
        var next = d with { Records = rows }; Validate(next); return next;
    }
    public static CodeCatalogueDocument Delete(CodeCatalogueDocument d, IEnumerable<string> ids)
    {
        // Duplicate IDs in the request collapse into one. An empty request, or any ID not present,
        // throws before anything is removed.
        var set = ids.ToHashSet(StringComparer.Ordinal); if (set.Count == 0 || set.Any(id => !d.Records.Any(r => r.Id == id))) throw new ArgumentException("Select existing catalogue records.");
        return d with { Records = d.Records.Where(r => !set.Contains(r.Id)).ToList() };
    }
    /// <summary>
    /// This is a case-insensitive substring match over code, symbology, title and field names and
    /// values, but not the ID. An empty query matches every record. The result is lazy and is
    /// evaluated against d.Records when enumerated.
    /// </summary>
    public static IEnumerable<CodeRecord> Search(CodeCatalogueDocument d, string query) => d.Records.Where(r => new[]{r.Code,r.Symbology,r.Title}.Concat(r.Fields.Keys).Concat(r.Fields.Values).Any(v=>v.Contains(query,StringComparison.OrdinalIgnoreCase)));

    private static SqliteConnection Connection(string path, SqliteOpenMode mode)
    {
        // With pooling off, disposing the connection releases the file, which Save relies on
        // before moving or deleting it. Commands time out after 5 seconds.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = mode, Pooling = false, DefaultTimeout = 5 }.ToString()); c.Open(); return c;
    }
    /// <summary>
    /// Values are bound as named parameters rather than placed in the SQL text.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql, SqliteTransaction? tx = null, params (string, object?)[] args) { var q = c.CreateCommand(); q.CommandText = sql; q.Transaction = tx; foreach (var (name,value) in args) q.Parameters.AddWithValue(name,value); return q; }
    /// <summary>
    /// A missing row or NULL result yields an empty string, which then fails the callers'
    /// comparisons or parsing.
    /// </summary>
    private static string Scalar(SqliteConnection c, string sql, SqliteTransaction? tx = null) { using var q = Command(c,sql,tx); return Convert.ToString(q.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
    private static void Owned(SqliteConnection c)
    {
        // Files whose application_id or user_version differ are rejected before anything is read
        // or written.
        if (Scalar(c, "PRAGMA application_id") != ApplicationId.ToString() || Scalar(c, "PRAGMA user_version") != "1") throw new ArgumentException("This is not a supported Label Studio code catalogue. The file is unchanged.");
        // Only the metadata and records tables plus SQLite's internal tables are allowed. Any
        // trigger or view rejects the file.
        if (Scalar(c, "SELECT count(*) FROM sqlite_master WHERE type IN ('trigger','view') OR (type='table' AND name NOT IN ('metadata','records') AND name NOT LIKE 'sqlite_%')") != "0") throw new ArgumentException("Unexpected database objects are present. Keep the original unchanged.");
    }
    public static CodeCatalogueFile Open(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes) throw new ArgumentException("Choose an existing code catalogue no larger than 64 MiB.");
        using var c = Connection(path, SqliteOpenMode.ReadOnly); Owned(c);
        // quick_check returns the single row "ok" when no problems are found.
        if (Scalar(c, "PRAGMA quick_check") != "ok") throw new ArgumentException("The catalogue did not pass SQLite integrity checks. Keep the original and restore a backup.");
        var title = Scalar(c, "SELECT value FROM metadata WHERE key='title'"); var revisionText = Scalar(c, "SELECT value FROM metadata WHERE key='revision'"); var sources = Scalar(c, "SELECT value FROM metadata WHERE key='sources'");
        // Rows come back in stored ordinal order, restoring the list order Save wrote. Reading
        // stops with an error at the first row beyond MaximumRecords.
        var rows = new List<CodeRecord>(); using (var q = Command(c, "SELECT id,code,symbology,title,fields_json FROM records ORDER BY ordinal")) using (var h = q.ExecuteReader()) while (h.Read()) { if (rows.Count >= MaximumRecords) throw new ArgumentException("Catalogue has too many records."); rows.Add(new CodeRecord(h.GetString(0),h.GetString(1),h.GetString(2),h.GetString(3),JsonSerializer.Deserialize<Dictionary<string,string>>(h.GetString(4))??throw new ArgumentException("Invalid custom fields."))); }
        // Validate then applies the same rules to loaded data as to edited data. This includes
        // rejecting field names that differ only by case.
        var doc = new CodeCatalogueDocument(1, title, rows, JsonSerializer.Deserialize<List<string>>(sources)??[]); Validate(doc);
        // Every save writes a revision of at least 1, so a smaller or non-numeric value means the
        // file was not written by Save.
        if (!long.TryParse(revisionText, out var revision) || revision < 1) throw new ArgumentException("Invalid catalogue revision."); return new(doc,revision);
    }
    public static long Save(string path, CodeCatalogueDocument d, long expectedRevision, CancellationToken token = default)
    {
        // A listed import source is compared case-insensitively by full path and is never
        // overwritten.
        Validate(d); var full = Path.GetFullPath(path); if (d.ImportedSources.Any(s => Path.GetFullPath(s).Equals(full, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Save the catalogue under a new filename to preserve an imported source.");
        // expectedRevision 0 means "create a new file". A nonzero revision whose file is gone is
        // refused rather than recreated.
        var existed = File.Exists(full); if (!existed && expectedRevision != 0) throw new ArgumentException("The saved catalogue disappeared; save a separate copy rather than silently recreating it."); if (existed && new FileInfo(full).Length > MaximumBytes) throw new ArgumentException("Existing catalogue exceeds the size limit.");
        // A new catalogue is built in a uniquely named pending file, and the finally block deletes
        // it and its journal if they remain after a failure or cancellation. The revision
        // increments with overflow checking: expecting 3 writes and returns 4.
        var target = existed ? full : full + "." + Guid.NewGuid().ToString("N") + ".pending"; var next = checked(expectedRevision + 1);
        try
        {
            using (var c = Connection(target, existed ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate)) {
                if (existed) Owned(c);
                else using (var q = Command(c, $"PRAGMA application_id={ApplicationId};PRAGMA user_version=1;CREATE TABLE metadata(key TEXT PRIMARY KEY,value TEXT NOT NULL);CREATE TABLE records(id TEXT PRIMARY KEY,code TEXT NOT NULL UNIQUE COLLATE BINARY,symbology TEXT NOT NULL,title TEXT NOT NULL,fields_json TEXT NOT NULL,ordinal INTEGER NOT NULL UNIQUE);")) q.ExecuteNonQuery();
                // An early revision check avoids making a backup for a save that would be refused
                // anyway.
                token.ThrowIfCancellationRequested(); if (existed && long.Parse(Scalar(c, "SELECT value FROM metadata WHERE key='revision'")) != expectedRevision) throw new ArgumentException("The catalogue changed in another window or process. Reopen and review before saving.");
                // Each save of an existing file first copies its current contents to a new backup
                // named with a UTC timestamp to the millisecond and eight hex digits.
                if (existed) { using var backup = Connection(full+"."+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+"."+Guid.NewGuid().ToString("N")[..8]+".bak", SqliteOpenMode.ReadWriteCreate); c.BackupDatabase(backup); }
                using var tx = c.BeginTransaction();
                // The revision is checked again after the transaction begins, just before the rows
                // are replaced.
                if ((existed ? long.Parse(Scalar(c, "SELECT value FROM metadata WHERE key='revision'", tx)) : 0) != expectedRevision) throw new ArgumentException("The catalogue changed in another window or process. Reopen and review before saving.");
                // Saving replaces everything: all rows are deleted and then reinserted from the
                // document.
                token.ThrowIfCancellationRequested(); using (var q = Command(c, "DELETE FROM records;DELETE FROM metadata;", tx)) q.ExecuteNonQuery();
                // Ordinals start at 0 in list order and are the key Open sorts by.
                int ordinal=0; foreach (var r in d.Records) { token.ThrowIfCancellationRequested(); using var q = Command(c, "INSERT INTO records VALUES($id,$code,$symbol,$title,$fields,$ordinal)", tx, ("$id",r.Id),("$code",r.Code),("$symbol",r.Symbology),("$title",r.Title),("$fields",JsonSerializer.Serialize(r.Fields)),("$ordinal",ordinal++)); q.ExecuteNonQuery(); }
                foreach (var (k,v) in new[]{("title",d.Title),("revision",next.ToString()),("sources",JsonSerializer.Serialize(d.ImportedSources))}) { using var q=Command(c,"INSERT INTO metadata VALUES($k,$v)",tx,("$k",k),("$v",v)); q.ExecuteNonQuery(); }
                // The size is measured inside the transaction. Throwing here disposes the
                // transaction without committing, which rolls it back.
                token.ThrowIfCancellationRequested(); if (long.Parse(Scalar(c,"PRAGMA page_count",tx))*long.Parse(Scalar(c,"PRAGMA page_size",tx))>MaximumBytes) throw new ArgumentException("The saved catalogue would exceed 64 MiB. Split the records; the previous file is unchanged.");
                tx.Commit();
            }
            // The move happens only after the connection is disposed. File.Move without overwrite
            // throws if the final path has appeared in the meantime.
            if (!existed) { token.ThrowIfCancellationRequested(); File.Move(target,full); }
            return next;
        }
        finally { if (!existed && File.Exists(target)) File.Delete(target); if (!existed && File.Exists(target+"-journal")) File.Delete(target+"-journal"); }
    }
    public static Table Table(CodeCatalogueDocument d)
    {
        // Field names from all records are merged case-insensitively and sorted, and the first
        // spelling encountered is kept for the header.
        Validate(d); var custom = d.Records.SelectMany(r=>r.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // Headers are Id, Code, Symbology, Title, then one "Field:name" column per custom name. A
        // record without a field gets an empty cell, because the default pair's null Value becomes
        // "".
        return new([.. new[]{"Id","Code","Symbology","Title"}, .. custom.Select(k=>"Field:"+k)], [.. d.Records.Select(r=>new[]{r.Id,r.Code,r.Symbology,r.Title}.Concat(custom.Select(k=>r.Fields.FirstOrDefault(x=>x.Key.Equals(k,StringComparison.OrdinalIgnoreCase)).Value??"")).ToArray())]);
    }
    public static CodeCatalogueDocument Import(Table table, string title = "Imported code catalogue")
    {
        // The first four headers must match exactly and ordinally. Each extra header must start
        // with "Field:" and carry a name, since a header of length 6 is just the prefix.
        Tabular.Validate(table); if (table.Headers.Length < 4 || !table.Headers.Take(4).SequenceEqual(new[]{"Id","Code","Symbology","Title"}) || table.Headers.Skip(4).Any(h=>!h.StartsWith("Field:",StringComparison.Ordinal)||h.Length==6)) throw new ArgumentException("Use Id,Code,Symbology,Title followed by optional Field:name columns. Every row is validated before replacement.");
        // h[6..] strips the prefix, so "Field:Location" becomes key "Location". Every row gets
        // every column, so empty cells become empty-string fields. ToDictionary throws if two
        // headers differ only by case.
        var records = table.Rows.Select(r=>new CodeRecord(r[0],r[1],r[2],r[3],table.Headers.Skip(4).Select((h,i)=>(h[6..],r[i+4])).ToDictionary(x=>x.Item1,x=>x.Item2,StringComparer.OrdinalIgnoreCase))).ToList();
        // An imported document starts with no import sources.
        var doc = new CodeCatalogueDocument(1,title,records,[]); Validate(doc); return doc;
    }
    public static CodeCatalogueDocument Example(int example)
    {
        // Examples 0–2 yield 24, 30 and 18 records. For example 0 with i=7, the ID is EX1-007 and
        // the code is "01000007". Even i uses QR and odd i uses Code128. Location groups six
        // records per shelf, so i=7 gives Shelf 02. Every seventh record is "Review due", and
        // record 1's notes contain a newline.
        if (example is < 0 or > 2) throw new ArgumentException("Choose one of the three code catalogue examples."); string[] names = ["Workshop assets","Garden seed lots","Library equipment loans"]; var records = Enumerable.Range(1,new[]{24,30,18}[example]).Select(i=>new CodeRecord($"EX{example+1}-{i:000}",$"{example+1:00}{i:000000}",i%2==0?"QR":"Code128",example==0?$"Workshop tool {i:00}":example==1?$"Seed lot {i:00}":$"Loan item {i:00}",new(){["Category"]=example==0?(i%2==0?"Measuring":"Hand tools"):example==1?(i%2==0?"Herbs":"Vegetables"):(i%2==0?"Audio":"Books"),["Location"]="Shelf "+((i-1)/6+1).ToString("00"),["Status"]=i%7==0?"Review due":"Available",["Notes"]=i==1?"Synthetic café example, no customer data\nLeading zeros are intentional":"Example record "+i,["Reference"]=$"LOT-{example+1}-{i:000}"})).ToList();
        return new(1,names[example],records,[]);
    }
    public static LabelJob Labels(CodeCatalogueDocument d, IEnumerable<string> recordIds, bool qr, Stock stock)
    {
        // Duplicate selections collapse, and any unknown ID makes the counts differ and throws.
        // Rows follow catalogue order, not selection order.
        Validate(d); var ids=recordIds.ToHashSet(StringComparer.Ordinal); var rows=d.Records.Where(r=>ids.Contains(r.Id)).ToList(); if(rows.Count==0||rows.Count!=ids.Count)throw new ArgumentException("Select existing code catalogue records for the label handoff.");
        // Code 128 accepts only characters from space to tilde, so tabs, newlines and non-ASCII
        // text require QR.
        if(!qr && rows.Any(r=>r.Code.Any(c=>c is < ' ' or > '~'))) throw new ArgumentException("Code 128 labels require printable ASCII. Choose QR to preserve Unicode or multiline payloads.");
        var job=Templates.Sample(stock,rows.Count); job.Title=d.Title;job.IdField="Code";job.Prefix="";
        // Custom fields carry the same "Field:" prefix as Table headers, so they cannot collide
        // with the Code, Asset, Name and Symbology entries added next. The code is stored under
        // both Code and Asset.
        job.Records=rows.Select(r=>new DataRecord{Key=r.Id,Selected=true,Quantity=1,Fields=r.Fields.ToDictionary(x=>"Field:"+x.Key,x=>x.Value,StringComparer.OrdinalIgnoreCase)}).ToList(); for(int i=0;i<rows.Count;i++) { var f=job.Records[i].Fields; f["Code"]=rows[i].Code;f["Asset"]=rows[i].Code;f["Name"]=rows[i].Title;f["Symbology"]=rows[i].Symbology; }
        // Every barcode object's text is set to "{Code}", whichever kind of template was built.
        job.Objects=Templates.Build(qr?"Inventory · QR":"Tools · Code 128",stock,false); foreach(var o in job.Objects) if(o.Kind is ObjectKind.Code128 or ObjectKind.QR) o.Text="{Code}";
        // The job is returned only if the check reports no issues. Otherwise at most the first
        // five messages are joined into the error.
        var issues=Artwork.Check(Plans.Freeze(job)); if(issues.Count>0) throw new ArgumentException("The selected label template needs correction: "+string.Join("; ",issues.Take(5).Select(x=>x.Message))); return job;
    }
}
