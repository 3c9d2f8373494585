/*
 * Captures "wish" feedback as one JSON record per file in a folder, and can hand a record to the
 * user's email application. Save validates the text and writes a new record; EmailUri builds an
 * escaped mailto link; Handoff reads a record back, opens the link through an injected action, and
 * only then marks the record's status as unconfirmed. VerifyDelivery exercises that path with a
 * capturing action in place of a real mail client. Show builds the modal dialog, where a local
 * Record helper reuses the last saved file when the draft is unchanged, so repeated button presses
 * do not create duplicate records.
 */
using LabelStudio;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace SharedDesktop;

public static class DesktopFeedback
{
    /// <summary>
    /// Recipient used by the dialog's email handoff.
    /// </summary>
    public const string SupportEmail = "support@helpdesk.example";

    /// <summary>
    /// Returns the path of the new file. Empty or whitespace text, and text over 20,000 characters,
    /// are rejected before any directory is created.
    /// </summary>
    public static string Save(string folder,string product,string version,string context,string text)
    {
        if(string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Describe what you wish the program could do.");
        if(text.Length>20000) throw new InvalidDataException("Keep each suggestion below 20,000 characters.");
        // A test's interception can make the write fail before anything is written, or mark the
        // record as a test record that is not for next-build review.
        var interception=LabelStudio.FeedbackSubmitInterception.SuppressForTests;
        if(interception is { FailBeforeWrite: true }) throw new IOException("Feedback write failed before writing (test interception).");
        Directory.CreateDirectory(folder);
        // The "N" format gives 32 hex digits with no hyphens, which become the file name. The
        // status wording depends only on the test interception's IgnoreBuild flag.
        var record=new FeedbackRecord(Guid.NewGuid().ToString("N"),product,version,context,text,DateTimeOffset.UtcNow,interception is { IgnoreBuild: true }?"Test record, not for next-build review":"Captured for next-build review");
        var path=Path.Combine(folder,record.Id+".json");
        DesktopSettings.AtomicSave(path,record);
        return path;
    }

    public static string EmailUri(FeedbackRecord record,string recipient)
    {
        // TryCreate accepts forms such as a display name with an address in angle brackets, where
        // the parsed Address differs from the input, so requiring an exact match allows only a
        // bare address. CR and LF are rejected so the recipient cannot add extra header lines,
        // such as the "\r\nBcc:" case VerifyDelivery checks.
        if(!MailAddress.TryCreate(recipient,out var address)||address.Address!=recipient||recipient.Contains('\r')||recipient.Contains('\n'))
            throw new InvalidDataException("A full programmer support email address is required.");
        var subject="If only it did — "+record.Product+" "+record.Version;
        var body="Product: "+record.Product+"\r\nVersion: "+record.Version+"\r\nFeedback ID: "+record.Id+"\r\nContext: "+record.Context+"\r\n\r\n"+record.Text;
        // EscapeDataString turns "@" into "%40", and only the recipient gets it back. Subject and
        // body stay fully escaped so that &, #, ?, + and line breaks cannot split the query; for
        // example "café & + # ?" becomes "caf%C3%A9%20%26%20%2B%20%23%20%3F".
        return "mailto:"+Uri.EscapeDataString(recipient).Replace("%40","@")+"?subject="+Uri.EscapeDataString(subject)+"&body="+Uri.EscapeDataString(body);
    }

    public static void Handoff(string path,string recipient,Action<string> open)
    {
        // A file that holds the JSON literal null is rejected here, not passed on as a null
        // record.
        var record=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(path))??throw new InvalidDataException("Unreadable feedback record.");
        var uri=EmailUri(record,recipient);
        // The limit applies to the escaped link, so non-ASCII and punctuation count several times
        // over. The check runs before open, so nothing is launched and the file is unchanged.
        if(uri.Length>1900) throw new InvalidDataException("This message is too long for a reliable email link. Use Copy message, then paste into an email to "+recipient+". Your complete feedback remains saved locally.");
        open(uri);
        // Rewritten only after open returns; if open throws, the saved file keeps its previous
        // bytes.
        DesktopSettings.AtomicSave(path,record with { Status="Email application opened — sending and delivery unconfirmed" });
    }

    /// <summary>
    /// Self-test that writes a synthetic record into the folder and replaces the mail client with a
    /// capture. Every failed check throws before the pass note is written.
    /// </summary>
    public static void VerifyDelivery(string folder)
    {
        var path=Save(folder,"Synthetic product","test","Grid & rows","Please add filters — café & + # ?");
        string? opened=null;
        Handoff(path,"support@example.invalid",uri=>opened=uri);
        // Checks the prefix and that the special characters survive escaping and unescaping.
        if(opened==null||!opened.StartsWith("mailto:support@example.invalid?")||!Uri.UnescapeDataString(opened).Contains("café & + # ?")) throw new Exception("Email encoding failed");
        var record=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(path));
        if(!record!.Status.Contains("unconfirmed")) throw new Exception("Email incorrectly marked sent");
        // A handoff whose open action throws must leave the file byte-for-byte as it was.
        var before=File.ReadAllText(path);
        try
        {
            Handoff(path,"support@example.invalid",_=>throw new IOException("No email client"));
            throw new Exception("Expected mail failure");
        }
        catch(IOException) { }
        if(File.ReadAllText(path)!=before) throw new Exception("Failed email changed local feedback");
        try
        {
            EmailUri(record,"support@example.invalid\r\nBcc:other@example.invalid");
            throw new Exception("Unsafe recipient accepted");
        }
        catch(InvalidDataException) { }
        File.WriteAllText(Path.Combine(folder,"delivery-checks.txt"),"PASS: encoded user text, durable copy, injected email handoff (no email sent), unconfirmed delivery status, failed handoff retention, recipient validation.");
    }

    /// <summary>
    /// Modal dialog. When openEmail is null, the mailto link is opened through the shell.
    /// </summary>
    public static void Show(Window owner,string product,string version,string folder,Action<string>? openEmail=null)
    {
        var w=ReviewInteraction.Window(owner,"If it only did… — "+product,820,680);
        var panel=new DockPanel { Margin=new Thickness(18) };
        var header=new StackPanel();
        header.Children.Add(new TextBlock { Text=DesktopLanguage.Translate("Tell the programmers what would help you. Record locally, or open an email using your own email application and account. Review the message there and press Send."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,10) });
        header.Children.Add(new TextBlock { Text="To: "+(SupportEmail.Length>0?SupportEmail:"support address awaiting configuration") });
        header.Children.Add(new TextBlock { Text="Where in the program? (optional)" });
        var context=new TextBox { Margin=new Thickness(0,3,0,8) };
        header.Children.Add(context);
        header.Children.Add(new TextBlock { Text="If it only did…" });
        DockPanel.SetDock(header,Dock.Top);
        panel.Children.Add(header);
        var status=new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(4) };
        DockPanel.SetDock(status,Dock.Bottom);
        panel.Children.Add(status);
        var text=new TextBox { AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, MinHeight=160 };
        // Path of the most recent record saved from this dialog, used by Record to avoid writing
        // duplicates.
        string? lastPath=null;

        string Record()
        {
            // An empty draft after a save reuses that save, so "Record for next build" and then
            // "Send to programmers" emails the record just written.
            if(string.IsNullOrWhiteSpace(text.Text)&&lastPath!=null) return lastPath;
            if(lastPath!=null)
            {
                var saved=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(lastPath));
                // An unchanged text and context reuse the file; any edit writes a new record, and
                // the earlier one is kept.
                if(saved!.Text==text.Text&&saved.Context==context.Text) return lastPath;
            }
            return lastPath=Save(folder,product,version,context.Text,text.Text);
        }

        void Email(string path)
        {
            Handoff(path,SupportEmail,openEmail??(uri=>Process.Start(new ProcessStartInfo(uri) { UseShellExecute=true })));
            status.Text=DesktopLanguage.Translate("Email application opened. Choose your account, review and send there. Delivery is not confirmed by this program.");
        }

        void RecordWish()
        {
            try
            {
                Record();
                status.Text=DesktopLanguage.Translate("Recorded locally. Use Send to programmers to share it; inclusion awaits review.");
                // The draft is cleared only after a successful save; on failure it stays in the
                // box.
                text.Clear();
            }
            catch(Exception ex) { status.Text="Not saved: "+ex.Message+" Your draft is retained."; }
        }

        void SendWish()
        {
            try
            {
                // If saving succeeds but the handoff throws, lastPath is already set and the draft
                // is kept, so a retry with the same text reuses that file.
                Email(Record());
                text.Clear();
            }
            catch(Exception ex) { status.Text="Email not opened: "+ex.Message+" Your feedback is retained."; }
        }

        void CopyWish()
        {
            var record=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(Record()));
            Clipboard.SetText("To: support@helpdesk.example\n"+record!.Product+" "+record.Version+"\nFeedback ID: "+record.Id+"\n"+record.Context+"\n\n"+record.Text);
            status.Text=DesktopLanguage.Translate("Copied. Paste into an email using your own account. Local copy retained.");
        }

        void ShowRecords()
        {
            var view=ReviewInteraction.Window(w,"Recorded wishes — "+product,820,640);
            var layout=new DockPanel { Margin=new Thickness(16) };
            // Newest first by write time; a handoff rewrites its file, which moves records that
            // were just sent to the top. A missing folder gives an empty list.
            var paths=Directory.Exists(folder)?Directory.GetFiles(folder,"*.json").OrderByDescending(File.GetLastWriteTimeUtc).ToArray():Array.Empty<string>();
            var list=new ListBox { Height=160, Margin=new Thickness(0,0,0,10) };
            foreach(var file in paths)
            {
                try
                {
                    var record=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(file))!;
                    // Replacing "\n" with a space keeps the length unchanged, so Substring with
                    // Math.Min(65, length) stays in range, and a 200-character wish shows its
                    // first 65 characters.
                    list.Items.Add(new ListBoxItem { Tag=file, Content=record.Created.ToLocalTime().ToString("g")+" · "+record.Text.Replace("\n"," ").Substring(0,Math.Min(65,record.Text.Length)) });
                }
                catch
                {
                    // Disabled and without a Tag, so the user cannot select it and Selected never
                    // returns it; the file itself is left in place.
                    list.Items.Add(new ListBoxItem { Content="Unreadable record retained: "+Path.GetFileName(file), IsEnabled=false });
                }
            }
            DockPanel.SetDock(list,Dock.Top);
            layout.Children.Add(list);
            var body=new TextBox { IsReadOnly=true, AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };

            // The Tag holds the record's path; with nothing selected, an exception is thrown in
            // place of a null path.
            string Selected() => ((ListBoxItem?)list.SelectedItem)?.Tag as string ?? throw new InvalidDataException("Select a recorded wish first.");

            void ShowSelected()
            {
                var record=JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(Selected()));
                body.Text=record!.Product+" "+record.Version+"\n"+record.Status+"\n"+record.Context+"\n\n"+record.Text;
            }

            void Export()
            {
                var dialog=new SaveFileDialog { Filter="JSON records|*.json", FileName="desktop-wishes.json" };
                if(dialog.ShowDialog(view)==true)
                {
                    // Reads the paths collected when this view opened; files added later are not
                    // included.
                    var records=paths.Select(p=>JsonSerializer.Deserialize<FeedbackRecord>(File.ReadAllText(p))).ToArray();
                    DesktopSettings.AtomicSave(dialog.FileName,records);
                }
            }

            // Only items with a Tag refresh the body, so a disabled placeholder never triggers a
            // read.
            list.SelectionChanged+=(_,_)=>{ if(list.SelectedItem is ListBoxItem { Tag: not null }) ShowSelected(); };
            var actions=new WrapPanel();
            // The body is refreshed after sending so it shows the status the handoff has just
            // written.
            actions.Children.Add(ReviewInteraction.Button("Send to programmers",()=>{ Email(Selected()); ShowSelected(); }));
            actions.Children.Add(ReviewInteraction.Button("Copy message",()=>{ ShowSelected(); Clipboard.SetText("To: support@helpdesk.example\n"+body.Text); }));
            actions.Children.Add(ReviewInteraction.Button("Export records…",Export));
            DockPanel.SetDock(actions,Dock.Bottom);
            layout.Children.Add(actions);
            layout.Children.Add(body);
            view.Content=layout;
            // Selecting the newest record fires SelectionChanged, which fills the body before the
            // view appears.
            if(list.Items.Count>0) list.SelectedIndex=0;
            view.ShowDialog();
        }

        // An empty draft closes without asking; otherwise the user must answer Yes.
        bool ConfirmDiscard() => string.IsNullOrWhiteSpace(text.Text)||ReviewInteraction.Show(w,"Discard the unrecorded draft? Recorded feedback remains saved.","Unrecorded wish",MessageBoxButton.YesNo)==MessageBoxResult.Yes;

        var buttons=new WrapPanel();
        buttons.Children.Add(ReviewInteraction.Button("Record for next build",RecordWish));
        buttons.Children.Add(ReviewInteraction.Button("Send to programmers",SendWish));
        buttons.Children.Add(ReviewInteraction.Button("Copy message",CopyWish));
        buttons.Children.Add(ReviewInteraction.Button("View / export records",ShowRecords));
        buttons.Children.Add(ReviewInteraction.Button("Close",w.Close));
        DockPanel.SetDock(buttons,Dock.Bottom);
        panel.Children.Add(buttons);
        // Added last, the text box fills the space the DockPanel leaves between the header and the
        // bottom rows.
        panel.Children.Add(SpeechDraft.WithButton(text,"feature wish"));
        ReviewInteraction.InstallClose(w,ConfirmDiscard,()=>false,()=>{ });
        w.Content=panel;
        w.ShowDialog();
    }
}
