/*
 * Keeps the label-stock catalogue in a local SQLite file. The file holds manufacturer records
 * loaded from bundled JSON, personal layouts saved by the user, and per-stock favourite and
 * last-used flags. The constructor does the setup in a fixed order: it checks the schema version,
 * creates the tables, re-imports changed bundles, migrates the older per-file storage once, then
 * rebuilds the search text if its format is out of date. Each stock is stored as its full JSON,
 * beside a normalised search string used for substring queries. Personal and manufacturer rows
 * share one table, and the personal flag decides which writes may replace an existing row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace LabelStudio;
public sealed class StockDatabase:IDisposable{
 private readonly SqliteConnection connection;
 public static string DatabasePath=>Path.Combine(Persistence.Root,"catalogue.sqlite");
 /// <summary>
 /// Pooling is off and foreign keys are on, so preference rows must point at an existing stock. Any
 /// failure during setup disposes the connection before the exception propagates.
 /// </summary>
 public StockDatabase(){Directory.CreateDirectory(Persistence.Root);connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,ForeignKeys=true,Pooling=false}.ToString());connection.Open();
 try{
  // A user_version above 1 means a newer schema, so the catalogue is refused rather than altered.
  if(int.Parse(Scalar("PRAGMA user_version")??"0")>1){connection.Dispose();throw new ArgumentException("This catalogue was created by a newer version of Label Printing Studio. Use that version to open it.");}
 // WAL lets readers run while a write is in progress, and the busy timeout makes a locked database
 // wait up to 5000 ms instead of failing at once.
 Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;");
 Execute("""
 CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY,value TEXT NOT NULL);
 CREATE TABLE IF NOT EXISTS stocks(id TEXT PRIMARY KEY,brand TEXT NOT NULL,code TEXT NOT NULL,reference TEXT NOT NULL,
  personal INTEGER NOT NULL CHECK(personal IN (0,1)),version TEXT NOT NULL,search_text TEXT NOT NULL,geometry_json TEXT NOT NULL);
 CREATE INDEX IF NOT EXISTS stock_code ON stocks(code);
 CREATE TABLE IF NOT EXISTS preferences(stock_id TEXT PRIMARY KEY REFERENCES stocks(id) ON DELETE CASCADE,
  favourite INTEGER NOT NULL DEFAULT 0,used_at TEXT);
 CREATE TABLE IF NOT EXISTS migration_issues(path TEXT PRIMARY KEY,message TEXT NOT NULL);
 PRAGMA user_version=1;
 """);
 // A bundle is re-imported only when its SHA-256 differs from the hash stored for that file name.
 // Every record is validated before the transaction opens. The hash is written in the same
 // transaction as the records, so a failed import is retried on the next start.
 foreach(string file in new[]{"starter.json","libreoffice.json"}){string bundle=Path.Combine(AppContext.BaseDirectory,"Catalogue",file);if(!File.Exists(bundle))continue;string hash=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(bundle)));if(Scalar("SELECT value FROM metadata WHERE key=$k",("$k",file))==hash)continue;var values=Persistence.Read<List<Stock>>(bundle);foreach(var s in values)s.Validate();using var tx=connection.BeginTransaction();foreach(var s in values){if(s.IsPersonal)throw new ArgumentException("Bundled records cannot be personal.");Write(s,true,tx);}Execute("INSERT INTO metadata VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value",tx,("$k",file),("$v",hash));tx.Commit();}
 MigrateLegacy();
 // Refills search_text for every row when the stored search format is not "2", so rows written
 // under an older format still match new queries.
 if(Scalar("SELECT value FROM metadata WHERE key='search-format'")!="2"){var all=All();using var tx=connection.BeginTransaction();foreach(var s in all)Execute("UPDATE stocks SET search_text=$q WHERE id=$id",tx,("$q",SearchText(s)),("$id",s.Id));Execute("INSERT OR REPLACE INTO metadata VALUES('search-format','2')",tx);tx.Commit();}
 }catch{connection.Dispose();throw;}
}
 private SqliteCommand Command(string sql,SqliteTransaction? tx,params(string,object?)[] args){var c=connection.CreateCommand();c.CommandText=sql;c.Transaction=tx;foreach(var(k,v)in args)c.Parameters.AddWithValue(k,v);return c;}
 private void Execute(string sql,params(string,object?)[] args)=>Execute(sql,null,args);
 private void Execute(string sql,SqliteTransaction? tx,params(string,object?)[] args){using var c=Command(sql,tx,args);c.ExecuteNonQuery();}
 private string? Scalar(string sql,params(string,object?)[] args){using var c=Command(sql,null,args);return c.ExecuteScalar()?.ToString();}
 /// <summary>
 /// Upper-cases the text and strips everything but letters and digits, so "lp21/63" becomes
 /// "LP2163".
 /// </summary>
 public static string Normalize(string text)=>Regex.Replace(text.ToUpperInvariant(),@"[^\p{L}\p{N}]","");
 /// <summary>
 /// Each field is normalised separately and then joined with "|". Because query terms are
 /// normalised too, they contain no "|" and cannot match across two fields. A width of 63.5 is
 /// stored as "635". The label count uses explicit positions when there are any, otherwise rows ×
 /// columns.
 /// </summary>
 private static string SearchText(Stock s)=>string.Join("|",new[]{s.Brand,s.Code,s.PersonalReference,s.Width.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),s.Height.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture),s.Shape.ToString(),s.SheetName,(s.ExplicitPositions.Count>0?s.ExplicitPositions.Count:s.Rows*s.Columns).ToString()}.Concat(s.ExactAliases).Select(Normalize));
 /// <summary>
 /// The upsert only changes a row whose personal flag matches the incoming one. A mismatched id
 /// leaves the existing row untouched without raising an error, and the personal column itself is
 /// never updated.
 /// </summary>
 private void Write(Stock s,bool manufacturer,SqliteTransaction?tx=null){
 Execute("""
INSERT INTO stocks VALUES($id,$brand,$code,$reference,$personal,$version,$search,$json)
ON CONFLICT(id) DO UPDATE SET brand=excluded.brand,code=excluded.code,reference=excluded.reference,
 version=excluded.version,search_text=excluded.search_text,geometry_json=excluded.geometry_json
WHERE stocks.personal=excluded.personal
""",tx,("$id",s.Id),("$brand",s.Brand),("$code",s.Code),("$reference",s.PersonalReference),("$personal",manufacturer?0:1),("$version",s.Version),("$search",SearchText(s)),("$json",JsonSerializer.Serialize(s,Persistence.Options)));}
 public List<Stock> All()=>Search("",0);
 /// <summary>
 /// Every normalised term must occur somewhere in search_text. Filter 1 keeps favourites, and
 /// filter 2 keeps the 12 most recently used stocks, newest first; ISO "O" UTC stamps sort
 /// chronologically as text. Otherwise one fixed id is listed first, then personal rows, then
 /// brand, code and reference.
 /// </summary>
 public List<Stock> Search(string query,int filter=0){
 var terms=query.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(Normalize).Where(t=>t.Length>0).ToArray();string sql="SELECT s.geometry_json FROM stocks s LEFT JOIN preferences p ON s.id=p.stock_id WHERE 1=1";if(filter==1)sql+=" AND p.favourite=1";if(filter==2)sql+=" AND p.used_at IS NOT NULL";for(int i=0;i<terms.Length;i++)sql+=$" AND instr(s.search_text,$q{i})>0";
 sql+=filter==2?" ORDER BY p.used_at DESC LIMIT 12":" ORDER BY CASE WHEN s.id='lp-lp21-63' THEN 0 ELSE 1 END,s.personal DESC,s.brand,s.code,s.reference";
 using var c=Command(sql,null,terms.Select((t,i)=>($"$q{i}",(object?)t)).ToArray());using var r=c.ExecuteReader();var result=new List<Stock>();while(r.Read())result.Add(JsonSerializer.Deserialize<Stock>(r.GetString(0),Persistence.Options)!);return result;
 }
 /// <summary>
 /// Returns null when no row has this id.
 /// </summary>
 public Stock? Get(string id){var json=Scalar("SELECT geometry_json FROM stocks WHERE id=$id",("$id",id));return json==null?null:JsonSerializer.Deserialize<Stock>(json,Persistence.Options);}
 /// <summary>
 /// A stock with no preference row counts as not favourite.
 /// </summary>
 public bool IsFavourite(string id)=>Scalar("SELECT favourite FROM preferences WHERE stock_id=$id",("$id",id))=="1";
 public void SetFavourite(string id,bool value)=>Execute("INSERT INTO preferences(stock_id,favourite) VALUES($id,$v) ON CONFLICT(stock_id) DO UPDATE SET favourite=excluded.favourite",("$id",id),("$v",value?1:0));
 /// <summary>
 /// The insert fails under the foreign key if the id is not in stocks.
 /// </summary>
 public void Used(string id)=>Execute("INSERT INTO preferences(stock_id,used_at) VALUES($id,$at) ON CONFLICT(stock_id) DO UPDATE SET used_at=excluded.used_at",("$id",id),("$at",DateTime.UtcNow.ToString("O")));
 public void SavePersonal(Stock stock,bool favourite=true){
 // The caller's object is cloned, so a rejected save changes nothing. The id must carry the
 // "custom-" prefix, and an existing manufacturer record with the same id blocks the save. Each
 // save gets a fresh version.
 var s=Persistence.Clone(stock);s.Validate();if(string.IsNullOrWhiteSpace(s.PersonalReference))throw new ArgumentException("Enter your own reference for this layout.");if(!s.IsPersonal||!s.Id.StartsWith("custom-",StringComparison.Ordinal))throw new ArgumentException("Save manufacturer stock as a personal copy.");var existing=Get(s.Id);if(existing!=null&&!existing.IsPersonal)throw new ArgumentException("Manufacturer records are protected.");s.Verification="User measured";s.Reviewed=DateTime.Today.ToString("yyyy-MM-dd");s.Version=Guid.NewGuid().ToString("N");
 // The stock and its favourite flag commit together. Only after the commit are the new version and
 // verification stamps copied back to the caller's object.
 using var tx=connection.BeginTransaction();Write(s,false,tx);Execute("INSERT INTO preferences(stock_id,favourite) VALUES($id,$v) ON CONFLICT(stock_id) DO UPDATE SET favourite=excluded.favourite",tx,("$id",s.Id),("$v",favourite?1:0));tx.Commit();stock.Version=s.Version;stock.Verification=s.Verification;stock.Reviewed=s.Reviewed;}
 /// <summary>
 /// Creates a new "custom-" id from a GUID. The copy is linked to its source only when the source
 /// is a manufacturer record. Aliases and near matches are cleared so the copy does not claim the
 /// packet's identifiers.
 /// </summary>
 public static Stock PersonalCopy(Stock source,string reference){var s=Persistence.Clone(source);s.Id="custom-"+Guid.NewGuid().ToString("N");s.IsPersonal=true;s.PersonalReference=reference;if(!source.IsPersonal){s.BasedOnId=source.Id;s.BasedOnVersion=source.Version;}s.ExactAliases=[];s.NearMatches=[];return s;}
 public List<string> MigrationIssues(){using var c=Command("SELECT path || ': ' || message FROM migration_issues",null);using var r=c.ExecuteReader();var result=new List<string>();while(r.Read())result.Add(r.GetString(0));return result;}
 /// <summary>
 /// Runs once: the "legacy-v1" marker is written in the same transaction as the migrated data.
 /// </summary>
 private void MigrateLegacy(){if(Scalar("SELECT value FROM metadata WHERE key='legacy-v1'")=="done")return;using var tx=connection.BeginTransaction();
 // Old custom files become personal rows, and an empty reference falls back to the code.
 string custom=Path.Combine(Persistence.Root,"CustomStock");if(Directory.Exists(custom))foreach(var path in Directory.GetFiles(custom,"*.json"))Try(path,()=>{var s=Persistence.Read<Stock>(path);s.Validate();s.IsPersonal=true;s.PersonalReference=s.PersonalReference.Length>0?s.PersonalReference:s.Code;s.Verification="User measured";Write(s,false,tx);});
 // Only ids that still exist in stocks are inserted. The i-th recent entry is stamped i seconds
 // before now, so the list order is kept as recency. Merging never clears a favourite and keeps an
 // existing used_at when the new one is null.
 foreach(var name in new[]{"favourites.json","recent.json"})Try(Path.Combine(Persistence.Root,name),()=>{var ids=Persistence.Read<List<string>>(Path.Combine(Persistence.Root,name));for(int i=0;i<ids.Count;i++)Execute("INSERT INTO preferences(stock_id,favourite,used_at) SELECT id,$fav,$at FROM stocks WHERE id=$id ON CONFLICT(stock_id) DO UPDATE SET favourite=MAX(preferences.favourite,excluded.favourite),used_at=COALESCE(excluded.used_at,preferences.used_at)",tx,("$id",ids[i]),("$fav",name=="favourites.json"?1:0),("$at",name=="recent.json"?DateTime.UtcNow.AddSeconds(-i).ToString("O"):DBNull.Value));});
 Execute("INSERT INTO metadata VALUES('legacy-v1','done')",tx);tx.Commit();
 // Missing files are skipped. A file that throws is recorded in migration_issues and does not stop
 // the rest of the migration.
 void Try(string path,Action action){if(!File.Exists(path))return;try{action();}catch(Exception ex){Execute("INSERT OR REPLACE INTO migration_issues VALUES($p,$m)",tx,("$p",path),("$m",ex.Message));}}}
 public void Dispose()=>connection.Dispose();
}
