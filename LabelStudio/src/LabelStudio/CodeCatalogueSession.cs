/*
 * Keeps the one catalogue document being edited, with its full path, the revision last read or
 * written, a dirty flag, and undo and redo stacks. Replace is the edit entry point that validates
 * and records history. Open, New, Save, Saved, Discard and Restore set the path and revision
 * around it. Changed is raised after each state change, sometimes twice in one call.
 */
using System.IO;

namespace LabelStudio;

public sealed class CodeCatalogueSession
{
    /// <summary>
    /// Earlier documents, newest last; Replace trims this list to ten by dropping the oldest.
    /// </summary>
    private readonly List<CodeCatalogueDocument> undo=[];
    private readonly List<CodeCatalogueDocument> redo=[];

    public CodeCatalogueDocument Document { get;private set; } = CodeCatalogue.Empty();
    public string PathName { get;private set; } = "";
    public long SavedRevision { get;private set; }
    public bool Dirty { get;private set; }
    public string Revision => CodeCatalogue.Fingerprint(Document);
    public event Action? Changed;

    public void Replace(CodeCatalogueDocument value)
    {
        CodeCatalogue.Validate(value);
        undo.Add(Document);
        while(undo.Count>10)undo.RemoveAt(0);
        redo.Clear();
        Document=value;
        Dirty=true;
        Changed?.Invoke();
    }
    /// <summary>
    /// Passing forward redoes: the two stacks swap roles, the current document is pushed onto the
    /// other stack, and the source's last entry becomes current. An empty source stack changes
    /// nothing and raises nothing.
    /// </summary>
    public void Undo(bool forward=false)
    {
        var from=forward?redo:undo;
        var to=forward?undo:redo;
        if(from.Count==0)return;
        to.Add(Document);
        Document=from[^1];
        from.RemoveAt(from.Count-1);
        Dirty=true;
        Changed?.Invoke();
    }
    public void Open(string path)=>Opened(path,CodeCatalogue.Open(path));
    public void Opened(string path,CodeCatalogueFile file)
    {
        Replace(file.Document);
        PathName=Path.GetFullPath(path);
        SavedRevision=file.Revision;
        Dirty=false;
        Changed?.Invoke();
    }
    public void New(CodeCatalogueDocument value)
    {
        Replace(value);
        PathName="";
        SavedRevision=0;
        Changed?.Invoke();
    }
    public void Save(string? path=null,CancellationToken cancellation=default)
    {
        var target=Path.GetFullPath(path??(PathName.Length>0?PathName:throw new ArgumentException("Choose a code catalogue filename first.")));
        // Only a save to the open path, compared case-insensitively, passes on the stored
        // revision. Any other path passes 0, and 0 with an existing file is refused, so saving
        // elsewhere cannot overwrite a catalogue that was not opened here.
        var observed=target.Equals(PathName,StringComparison.OrdinalIgnoreCase)?SavedRevision:0;
        if(observed==0&&File.Exists(target))throw new ArgumentException("Choose a new filename or open the catalogue before updating it.");
        var saved=CodeCatalogue.Save(target,Document,observed,cancellation);
        PathName=target;
        SavedRevision=saved;
        Dirty=false;
        Changed?.Invoke();
    }
    public void Saved(string path,long revision,string expected)
    {
        if(Revision!=expected)throw new ArgumentException("The working catalogue changed while saving. Review the saved copy before continuing.");
        PathName=Path.GetFullPath(path);SavedRevision=revision;Dirty=false;Changed?.Invoke();
    }
    public void Discard()
    {
        // Reverts to the file on disk when there is one, otherwise to an empty unnamed catalogue;
        // history is cleared either way.
        if(PathName.Length>0&&File.Exists(PathName)){var file=CodeCatalogue.Open(PathName);Document=file.Document;SavedRevision=file.Revision;}
        else {Document=CodeCatalogue.Empty();PathName="";SavedRevision=0;}
        undo.Clear();redo.Clear();Dirty=false;Changed?.Invoke();
    }
    public void Restore(CodeCatalogueDocument value,string path,long revision)
    {
        CodeCatalogue.Validate(value);
        Replace(value);
        PathName=path.Length>0?Path.GetFullPath(path):"";
        SavedRevision=revision;
        Dirty=true;
        Changed?.Invoke();
    }
    public CodeRecord Record(string id)=>Document.Records.SingleOrDefault(r=>r.Id==id)?? throw new ArgumentException("Choose an existing catalogue record.");
}
