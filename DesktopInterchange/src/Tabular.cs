/*
 * Reads and writes tables as CSV text or as single-sheet .xlsx packages, within fixed limits on
 * size, rows, columns and cell length. The CSV path parses characters into records and treats the
 * first record as headers. The xlsx path checks the zip package, resolves worksheets through the
 * workbook relationships and fills sparse cells into dense rows. Both readers finish with
 * Validate. Both writers validate first, then write through AtomicWrite, so the target file is
 * replaced only after a complete write, and an existing target is first copied to a .bak file.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace DesktopInterchange;
public static class Tabular
{
    /// <summary>
    /// S is the SpreadsheetML main namespace, R the relationship-id attribute namespace, and P the
    /// package relationships namespace.
    /// </summary>
    static readonly XNamespace S="http://schemas.openxmlformats.org/spreadsheetml/2006/main", R="http://schemas.openxmlformats.org/officeDocument/2006/relationships", P="http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// MaxExpanded is reused as a byte limit for CSV files, a character limit for parsing and XML,
    /// and a cap on the declared uncompressed size of zip entries. MaxRows counts data rows, so
    /// readers allow MaxRows+1 records, the extra one being the header.
    /// </summary>
    const long MaxExpanded=128L*1024*1024; public const int MaxRows=200_000,MaxColumns=1024;
    /// <summary>
    /// The GUID gives a fresh temp name, and CreateNew makes the open fail rather than overwrite an
    /// existing file. Flush(true) pushes the data to disk before the move. Any existing target is
    /// copied to ".bak", replacing an older backup. The finally block deletes the temp file only if
    /// the write or move failed, because after a successful move it no longer exists.
    /// </summary>
    public static void AtomicWrite(string path,Action<Stream> write,CancellationToken cancellation=default){string full=Path.GetFullPath(path);string tmp=full+"."+Guid.NewGuid().ToString("N")+".tmp";Directory.CreateDirectory(Path.GetDirectoryName(full)!);try{using(FileStream fs=new(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){cancellation.ThrowIfCancellationRequested();write(fs);fs.Flush(true);}cancellation.ThrowIfCancellationRequested();if(File.Exists(full))File.Copy(full,full+".bak",true);File.Move(tmp,full,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
    /// <summary>
    /// Oversized files are rejected by byte length before reading. The default UTF-8 decoder throws
    /// on invalid bytes, and a byte order mark, if present, overrides the chosen encoding.
    /// </summary>
    public static Table ReadCsv(string path,Encoding? encoding=null,char separator=',',CancellationToken cancellation=default){if(new FileInfo(path).Length>MaxExpanded)throw new InvalidDataException("CSV exceeds the 128 MiB interchange limit. Split the source before importing.");using StreamReader r=new(path,encoding??new UTF8Encoding(false,true),true);return ParseCsv(r,separator,cancellation);}
    public static Table ParseCsv(TextReader reader,char separator=',',CancellationToken cancellation=default){
        // Newline and quote characters drive the state machine below, so they cannot serve as the
        // separator. Any other character is accepted.
        if(separator is '\n' or '\r' or '"') throw new ArgumentException("Choose comma, tab or semicolon as delimiter.");
        // quoted means the reader is inside a quoted cell. closed means a closing quote has been
        // seen in the current cell. started means the current line has at least one character.
        // meaningful means the line held a separator or quote, so it is kept even if every cell is
        // blank.
        var records=new List<string[]>();var row=new List<string>();var cell=new StringBuilder();bool quoted=false,closed=false,started=false,meaningful=false;long read=0;
        // The column check runs after the add, so it throws when a row reaches MaxColumns+1 cells.
        void EndCell(){row.Add(cell.ToString());cell.Clear();closed=false;if(row.Count>MaxColumns)throw new InvalidDataException("Too many CSV columns.");}
        // Lines with no separator or quote and only whitespace, such as an empty line, are
        // dropped. ",," yields three empty cells and is kept, and Validate later checks its width.
        void EndRow(){EndCell();if(meaningful||row.Any(v=>!string.IsNullOrWhiteSpace(v)))records.Add(row.ToArray());row.Clear();started=false;meaningful=false;if(records.Count>MaxRows+1)throw new InvalidDataException("Too many CSV records.");}
        // Cancellation is polled every 4096 characters. The read count limits characters, not
        // bytes.
        int ch;while((ch=reader.Read())!=-1){if(++read%4096==0)cancellation.ThrowIfCancellationRequested();if(read>MaxExpanded)throw new InvalidDataException("CSV expanded text limit exceeded.");char c=(char)ch;started=true;
            // Inside quotes, separators and newlines are literal and a doubled quote becomes one
            // quote. For example, "a""b",c gives the cells a"b and c. A single quote ends quoting.
            if(quoted){if(c=='"'){if(reader.Peek()=='"'){reader.Read();cell.Append('"');}else{quoted=false;closed=true;}}else cell.Append(c);if(cell.Length>1_000_000)throw new InvalidDataException("A CSV cell exceeds one million characters.");}
            else if(c==separator){meaningful=true;EndCell();}
            else if(c is '\n'or'\r'){if(c=='\r'&&reader.Peek()=='\n')reader.Read();EndRow();}
            else{if(closed)throw new InvalidDataException("Unexpected text after a closing quote. Correct the CSV quoting; no records imported.");if(c=='"'){if(cell.Length!=0)throw new InvalidDataException("Quote inside an unquoted CSV cell.");quoted=true;meaningful=true;}else cell.Append(c);if(cell.Length>1_000_000)throw new InvalidDataException("A CSV cell exceeds one million characters.");}}
        // The final line is flushed even without a trailing newline. After a trailing newline
        // started is false and row is empty, so no extra record is added.
        cancellation.ThrowIfCancellationRequested();if(quoted)throw new InvalidDataException("Unfinished quoted CSV cell.");if(started||row.Count>0||cell.Length>0||closed)EndRow();if(records.Count==0)throw new InvalidDataException("The file has no header row.");var t=new Table(records[0],records.Skip(1).ToList());Validate(t);return t;}
    /// <summary>
    /// Header uniqueness ignores case, so "Id" and "ID" conflict. Each row must have exactly as
    /// many non-null values as there are headers.
    /// </summary>
    public static void Validate(Table table){if(table.Headers.Length==0||table.Headers.Length>MaxColumns||table.Rows.Count>MaxRows)throw new InvalidDataException("Unsupported table dimensions.");if(table.Headers.Any(string.IsNullOrWhiteSpace)||table.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=table.Headers.Length)throw new InvalidDataException("Headers must be nonempty and unique. Rename duplicate columns before import.");if(table.Rows.Any(r=>r.Length!=table.Headers.Length||r.Any(v=>v==null)))throw new InvalidDataException("Rows have inconsistent column counts. Choose the correct separator and review the source.");}
    /// <summary>
    /// Validation runs before the temp file is created, so an invalid table leaves the target
    /// untouched.
    /// </summary>
    public static void WriteCsv(string path,Table table,bool spreadsheetSafe=true,CancellationToken cancellation=default,IProgress<int>? progress=null){Validate(table);
        // The writer emits a UTF-8 BOM and leaves the stream open. Disposing it at the end of the
        // lambda flushes its buffer before AtomicWrite calls Flush(true).
        AtomicWrite(path,stream=>{using var writer=new StreamWriter(stream,new UTF8Encoding(true),65536,true);
        // Every value is quoted, with inner quotes doubled. When spreadsheetSafe is set, a value
        // whose first non-space character is =, +, - or @ gets a leading apostrophe unless it
        // parses as an invariant decimal: "-12.5" stays as is, while "=SUM(A1)" becomes
        // "'=SUM(A1)".
        string Q(string value){var v=value.TrimStart();if(spreadsheetSafe&&v.Length>0&&"=+-@".Contains(v[0])&&!decimal.TryParse(v,NumberStyles.Number,CultureInfo.InvariantCulture,out _))value="'"+value;return "\""+value.Replace("\"","\"\"")+"\"";}
        writer.WriteLine(string.Join(',',table.Headers.Select(Q)));
        // Progress rises to 99 with the last row, for example 49 after row 100 of 200. The 100
        // report comes only after the move has completed.
        for(int i=0;i<table.Rows.Count;i++){cancellation.ThrowIfCancellationRequested();writer.WriteLine(string.Join(',',table.Rows[i].Select(Q)));progress?.Report((int)(99L*(i+1)/Math.Max(1,table.Rows.Count)));}},cancellation);progress?.Report(100);}
    /// <summary>
    /// The size check sums the uncompressed lengths recorded in the archive. Any entry name
    /// containing "vbaProject", in any case, is rejected.
    /// </summary>
    static void CheckPackage(ZipArchive zip){if(zip.Entries.Count>10_000||zip.Entries.Sum(e=>e.Length)>MaxExpanded)throw new InvalidDataException("Office package exceeds the expanded-size limit.");if(zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.Ordinal).Count()!=zip.Entries.Count)throw new InvalidDataException("Duplicate Office package entries.");if(zip.Entries.Any(e=>e.FullName.Contains("vbaProject",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Macro-enabled workbooks are not supported. Save a values-only .xlsx copy.");}
    /// <summary>
    /// DTDs are prohibited and no resolver is set, so parts cannot pull in external content, and
    /// each part is capped at MaxExpanded characters.
    /// </summary>
    static XDocument Xml(ZipArchive zip,string part){using Stream s=(zip.GetEntry(part)??throw new InvalidDataException("Missing Office package part: "+part)).Open();using var xml=XmlReader.Create(s,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=MaxExpanded});return XDocument.Load(xml);}
    /// <summary>
    /// Each sheet's r:id must match a non-external relationship. Its target is resolved against a
    /// placeholder base URI for xl/workbook.xml, so "worksheets/sheet1.xml" becomes
    /// "xl/worksheets/sheet1.xml". A target that resolves to another host, or that carries a query
    /// or fragment, is rejected.
    /// </summary>
    static List<Sheet> Sheets(ZipArchive zip){var wb=Xml(zip,"xl/workbook.xml");var rels=Xml(zip,"xl/_rels/workbook.xml.rels");var list=new List<Sheet>();foreach(var sh in wb.Descendants(S+"sheet")){string id=(string?)sh.Attribute(R+"id")??"";var rel=rels.Root!.Elements(P+"Relationship").SingleOrDefault(r=>(string?)r.Attribute("Id")==id);if(rel==null||(string?)rel.Attribute("TargetMode")=="External")throw new InvalidDataException("Missing or external worksheet relationship.");string target=(string?)rel.Attribute("Target")??"";var u=new Uri(new Uri("https://local.invalid/xl/workbook.xml"),target);if(u.Host!="local.invalid"||u.Query.Length>0||u.Fragment.Length>0)throw new InvalidDataException("Invalid worksheet target.");list.Add(new Sheet((string?)sh.Attribute("name")??"Worksheet",Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));}return list;}
    /// <summary>
    /// Opens and checks the package on each call, so it shares no state with ReadXlsx.
    /// </summary>
    public static List<Sheet> ListSheets(string path){using var zip=ZipFile.OpenRead(path);CheckPackage(zip);return Sheets(zip);}
    /// <summary>
    /// The sheet is matched by exact, case-sensitive name.
    /// </summary>
    public static Table ReadXlsx(string path,string sheetName,CancellationToken cancellation=default){using var zip=ZipFile.OpenRead(path);CheckPackage(zip);var sheet=Sheets(zip).SingleOrDefault(s=>s.Name==sheetName)??throw new InvalidDataException("Choose an existing worksheet.");
    // Shared strings join all text runs of each item. Formulas, merged cells and error cells stop
    // the import. Row numbers must strictly increase, and each cell's row must match its row.
    // Cells with no type keep their stored text, so numbers and dates arrive as raw values. width
    // is one past the rightmost nonempty cell, so trailing blank cells are dropped. Rows with no
    // cell elements are skipped. Dense fills gaps with "": cells A1 and C1 give ["a","","c"].
    var strings=zip.GetEntry("xl/sharedStrings.xml")==null?Array.Empty<string>():Xml(zip,"xl/sharedStrings.xml").Descendants(S+"si").Select(si=>string.Concat(si.Descendants(S+"t").Select(t=>t.Value))).ToArray();var sheetXml=Xml(zip,sheet.Part);if(sheetXml.Descendants(S+"mergeCell").Any())throw new InvalidDataException("Merged cells cannot be imported as records. Unmerge the data table in Excel first.");var rows=new List<Dictionary<int,string>>();int width=0;int previousRow=0;foreach(var row in sheetXml.Descendants(S+"sheetData").Elements(S+"row")){cancellation.ThrowIfCancellationRequested();var dict=new Dictionary<int,string>();if(!int.TryParse((string?)row.Attribute("r"),out int rowIndex)||rowIndex<=previousRow||rowIndex>1_048_576)throw new InvalidDataException("Worksheet row numbers must be valid, unique and increasing.");previousRow=rowIndex;foreach(var c in row.Elements(S+"c")){if(c.Element(S+"f")!=null)throw new InvalidDataException("Worksheet contains formulas. In Excel, copy and Paste Values into a separate worksheet before importing; this importer does not calculate formulas.");var addr=(string?)c.Attribute("r")??throw new InvalidDataException("A cell address is missing.");int col=Column(addr);if(col>=MaxColumns)throw new InvalidDataException("Worksheet exceeds the supported column limit.");if(!int.TryParse(new string(addr.SkipWhile(char.IsLetter).ToArray()),out int cellRow)||cellRow!=rowIndex)throw new InvalidDataException("Cell address does not match its worksheet row.");string type=(string?)c.Attribute("t")??"n";string value=c.Element(S+"v")?.Value??"";if(type=="inlineStr")value=string.Concat(c.Descendants(S+"t").Select(t=>t.Value));else if(type=="s"){if(!int.TryParse(value,out int i)||i<0||i>=strings.Length)throw new InvalidDataException("Invalid shared string reference.");value=strings[i];}else if(type=="b")value=value=="1"?"TRUE":"FALSE";else if(type=="e")throw new InvalidDataException("Worksheet contains an Excel error. Correct it before importing.");if(!dict.TryAdd(col,value))throw new InvalidDataException("Duplicate worksheet cell address.");if(value.Length>0)width=Math.Max(width,col+1);}if(dict.Count>0)rows.Add(dict);if(rows.Count>MaxRows+1)throw new InvalidDataException("Worksheet exceeds the supported row limit.");}if(rows.Count==0)throw new InvalidDataException("Worksheet has no records.");string[] Dense(Dictionary<int,string> r)=>Enumerable.Range(0,width).Select(i=>r.GetValueOrDefault(i,"")).ToArray();var result=new Table(Dense(rows[0]),rows.Skip(1).Select(Dense).ToList());Validate(result);return result;}
    /// <summary>
    /// Only uppercase letters are read, as a base-26 number without a zero digit: "AB" is 1*26+2 =
    /// 28, returned as 27. The remainder must be a positive row number.
    /// </summary>
    static int Column(string address){int col=0;int i=0;while(i<address.Length&&address[i]is>='A'and<='Z'){col=checked(col*26+address[i++]-'A'+1);if(col>MaxColumns)throw new InvalidDataException("Column outside supported range.");}if(i==0||!int.TryParse(address.Substring(i),out int row)||row<1)throw new InvalidDataException("Invalid cell address.");return col-1;}
    /// <summary>
    /// Inverse of Column: index 27 becomes 28, which gives 'B' then 'A', so "AB".
    /// </summary>
    static string Address(int index){string s="";index++;while(index>0){s=(char)('A'+(index-1)%26)+s;index=(index-1)/26;}return s;}
    /// <summary>
    /// The entry stream is disposed before returning, so the next entry can be created.
    /// </summary>
    static void Part(ZipArchive zip,string name,XDocument doc){using var s=zip.CreateEntry(name,CompressionLevel.Optimal).Open();doc.Save(s);}
    /// <summary>
    /// Excel's 32,767-character cell limit is checked before any file is created. The archive
    /// leaves the output stream open for AtomicWrite's flush.
    /// </summary>
    public static void WriteXlsx(string path,Table table,CancellationToken cancellation=default,IProgress<int>? progress=null){Validate(table);if(table.Headers.Concat(table.Rows.SelectMany(r=>r)).Any(v=>v.Length>32_767))throw new InvalidDataException("An Excel cell exceeds 32,767 characters. Use the project format to retain this text.");AtomicWrite(path,output=>{using var zip=new ZipArchive(output,ZipArchiveMode.Create,true);XNamespace ct="http://schemas.openxmlformats.org/package/2006/content-types";
        // Declares content types for the fixed parts this method writes: the workbook and a single
        // sheet1.
        Part(zip,"[Content_Types].xml",new(new XElement(ct+"Types",new XElement(ct+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(ct+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/workbook.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/worksheets/sheet1.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        Part(zip,"_rels/.rels",new(new XElement(P+"Relationships",new XElement(P+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type",R.NamespaceName+"/officeDocument"),new XAttribute("Target","xl/workbook.xml")))));
        // The workbook always holds one sheet named "Data", linked through rId1.
        Part(zip,"xl/workbook.xml",new(new XElement(S+"workbook",new XAttribute(XNamespace.Xmlns+"r",R),new XElement(S+"sheets",new XElement(S+"sheet",new XAttribute("name","Data"),new XAttribute("sheetId",1),new XAttribute(R+"id","rId1"))))));
        // The target is relative to xl/, so it resolves to xl/worksheets/sheet1.xml.
        Part(zip,"xl/_rels/workbook.xml.rels",new(new XElement(P+"Relationships",new XElement(P+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type",R.NamespaceName+"/worksheet"),new XAttribute("Target","worksheets/sheet1.xml")))));
        // Rows are streamed into the entry. The using declarations dispose the writer, then the
        // entry stream, then the archive, so the entry is complete before the archive is
        // finalised. Entitize writes carriage returns in cell text as character references.
        using var s=zip.CreateEntry("xl/worksheets/sheet1.xml",CompressionLevel.Optimal).Open();using var w=XmlWriter.Create(s,new XmlWriterSettings{Encoding=new UTF8Encoding(false),CloseOutput=false,NewLineHandling=NewLineHandling.Entitize});
        // Headers become row 1 and data starts at row 2. Every cell is written as an inline string
        // with xml:space="preserve", so numbers are stored as text and edge spaces are kept. With
        // 3 data rows, progress reports 24 for the header and 99 for the last row.
        w.WriteStartDocument();w.WriteStartElement("worksheet",S.NamespaceName);w.WriteStartElement("sheetData",S.NamespaceName);int r=0;foreach(var row in new[]{table.Headers}.Concat(table.Rows)){cancellation.ThrowIfCancellationRequested();r++;w.WriteStartElement("row",S.NamespaceName);w.WriteAttributeString("r",r.ToString(CultureInfo.InvariantCulture));for(int c=0;c<row.Length;c++){w.WriteStartElement("c",S.NamespaceName);w.WriteAttributeString("r",Address(c)+r);w.WriteAttributeString("t","inlineStr");w.WriteStartElement("is",S.NamespaceName);w.WriteStartElement("t",S.NamespaceName);w.WriteAttributeString("xml","space",XNamespace.Xml.NamespaceName,"preserve");w.WriteString(row[c]);w.WriteEndElement();w.WriteEndElement();w.WriteEndElement();}w.WriteEndElement();progress?.Report((int)(99L*r/(table.Rows.Count+1)));}
        // The autoFilter spans the header and all data rows. For 3 columns and 10 rows it is
        // "A1:C11". Validate guarantees at least one header, so the column index is never
        // negative.
        w.WriteEndElement();w.WriteStartElement("autoFilter",S.NamespaceName);w.WriteAttributeString("ref","A1:"+Address(table.Headers.Length-1)+(table.Rows.Count+1).ToString(CultureInfo.InvariantCulture));w.WriteEndElement();w.WriteEndElement();w.WriteEndDocument();},cancellation);progress?.Report(100);}
}
