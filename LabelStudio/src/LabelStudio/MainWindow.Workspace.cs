/*
 * Finishes marquee selection in the design view, manages the job's embedded image library, and
 * handles desktop preferences, named workspace files, the examples gallery and loading example
 * jobs into the editor. A workspace is a snapshot of the window size, tab, zoom, units, snap and
 * the scanner and code-catalogue window layouts. CaptureWorkspace and ApplyWorkspace convert
 * between that snapshot and the live window, and every preference write goes through
 * Persistence.Save to the file named by PreferencesPath. Preference edits are made on a clone and
 * assigned back to the preferences field only after the save succeeds. Automatic saving waits on
 * preferenceTimer, which each layout change restarts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
namespace LabelStudio {
public sealed partial class MainWindow:Window{ void DesignUp(object s,MouseButtonEventArgs e){if(marqueeStart is{} start){var r=new Rect(start,marqueeEnd);selecting=true;if(!marqueeAdd)layers.SelectedItems.Clear();foreach(var group in EditorGeometry.Units(Editing.Where(o=>!o.Hidden)))if(group.All(o=>r.Contains(EditorGeometry.Bounds(o))))foreach(var o in group)if(!layers.SelectedItems.Contains(o))layers.SelectedItems.Add(o);selecting=false;BuildInspector();}FinishGesture();designView.ReleaseMouseCapture();}

        /// <summary>
        /// Modal dialog whose list shows a fresh copy of the asset keys; the copy is reassigned
        /// after every add or remove because a plain List gives the ListBox no change notification.
        /// </summary>
        void AssetLibrary(){var w=new Window{Title="Embedded image library",Owner=this,Width=620,Height=530,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new StackPanel{Margin=new Thickness(24)};w.Content=panel;panel.Children.Add(UI.Text("Portable images",22,true));
            panel.Children.Add(UI.Text("Select images to copy into this job. An image object's name can be {ImageColumn}; each row then chooses an embedded filename. No imported path or URL is opened automatically.",14,false));
            var list=new ListBox{Height=220,ItemsSource=Job.Assets.Keys.ToList()};panel.Children.Add(list);
            // All chosen files are read through Artwork.ImportImage before Change runs, so a file
            // that fails to import leaves Job.Assets untouched. Keys are bare file names, so
            // importing "a.png" from two folders keeps only the last one read.
            panel.Children.Add(UI.Button("Add selected image files…",()=>{var dlg=new OpenFileDialog{Multiselect=true,Filter="Images|*.png;*.jpg;*.jpeg;*.bmp"};if(dlg.ShowDialog(w)==true){var imported=dlg.FileNames.Select(f=>(Path.GetFileName(f),Artwork.ImportImage(f))).ToList();Change(()=>{foreach(var (n,b)in imported)Job.Assets[n]=Convert.ToBase64String(b);},true);list.ItemsSource=Job.Assets.Keys.ToList();}}));
            // Does nothing when no item is selected; removal goes through Change like the add.
            panel.Children.Add(UI.Button("Remove selected embedded image",()=>{if(list.SelectedItem is string key){Change(()=>Job.Assets.Remove(key),true);list.ItemsSource=Job.Assets.Keys.ToList();}}));
            panel.Children.Add(UI.Button("Close",w.Close));w.ShowDialog();
        }

        string PreferencesPath=>Path.Combine(Persistence.Root,"desktop-settings.json");
        /// <summary>
        /// When the window is maximised or minimised, RestoreBounds is saved so that reopening
        /// gives the normal-window size. SelectedIndex is -1 when no tab is selected, so the tab is
        /// clamped to 0. An open scanner or code window supplies its live layout; otherwise the
        /// cached layout is kept.
        /// </summary>
        DesktopWorkspace CaptureWorkspace()=>new(){Width=WindowState==WindowState.Normal?Width:RestoreBounds.Width,Height=WindowState==WindowState.Normal?Height:RestoreBounds.Height,Tab=Math.Max(0,tabs.SelectedIndex),Zoom=designZoom.Value,Inches=inches,Snap=snap.IsChecked==true,Scanner=scanWindow?.CaptureLayout()??scanLayout,CodeCatalogue=codeWindow?.CaptureLayout()??codeLayout};
        /// <summary>
        /// Validate runs first, so an invalid snapshot throws before anything changes. The
        /// self-check below relies on this when it applies Zoom=99. applyingWorkspace stops the
        /// size, zoom, tab and snap handlers from scheduling an autosave while values are assigned.
        /// Size is clamped to the work area and the window is centred in it. For example, a
        /// 1366×728 area gives MinWidth 1150 and MinHeight 720, and a stored width of 2000 becomes
        /// 1366 with Left at area.Left.
        /// </summary>
        void ApplyWorkspace(DesktopWorkspace value){value.Validate();applyingWorkspace=true;scanLayout=Persistence.Clone(value.Scanner);scanWindow?.ApplyLayout(scanLayout);codeLayout=Persistence.Clone(value.CodeCatalogue);codeWindow?.ApplyLayout(codeLayout);try{WindowState=WindowState.Normal;var area=SystemParameters.WorkArea;MinWidth=Math.Min(1150,area.Width);MinHeight=Math.Min(720,area.Height);Width=Math.Clamp(value.Width,MinWidth,area.Width);Height=Math.Clamp(value.Height,MinHeight,area.Height);Left=area.Left+(area.Width-Width)/2;Top=area.Top+(area.Height-Height)/2;inches=value.Inches;unitChoice.SelectedIndex=inches?1:0;designZoom.Value=value.Zoom;snap.IsChecked=value.Snap;tabs.SelectedIndex=value.Tab;RefreshAll();}finally{applyingWorkspace=false;}}
        /// <summary>
        /// Saves the live language, hover and layout. preferences is replaced only after
        /// Persistence.Save returns, so a failed write leaves the in-memory settings as they were.
        /// </summary>
        void SavePreferences(){var updated=Persistence.Clone(preferences);updated.Language=Localisation.Language;updated.Hover=HoverHelp.Enabled;updated.Layout=CaptureWorkspace();updated.Validate();Persistence.Save(PreferencesPath,updated);preferences=updated;}
        /// <summary>
        /// Restarting the timer debounces the save: a burst of resize or zoom events gives one save
        /// when the timer next ticks. Nothing is scheduled during ApplyWorkspace or when AutoSave
        /// is off.
        /// </summary>
        void PreferencesChanged(){if(!applyingWorkspace&&preferences.AutoSave){preferenceTimer.Stop();preferenceTimer.Start();}}
        /// <summary>
        /// Builds the menu, wires the autosave triggers, then loads preferences and the startup
        /// layout. Handlers are attached before loading, but ApplyWorkspace's guard keeps the
        /// startup load from scheduling a save.
        /// </summary>
        void InitializeWorkspace(Menu menu){var workspace=new MenuItem{Header=Localisation.Caption("Settings & workspace")};menu.Items.Add(workspace);
            workspace.Items.Add(Item("Settings…",SettingsDialog,true));
            workspace.Items.Add(Item("Save workspace",()=>SaveWorkspace(false),true));workspace.Items.Add(Item("Save workspace as…",()=>SaveWorkspace(true),true));
            // ApplyWorkspace validates again. The path is recorded only after the layout applied,
            // and PreferencesChanged then schedules an autosave of the new layout.
            workspace.Items.Add(Item("Open workspace…",()=>{var d=new OpenFileDialog{Filter="Label workspace|*.labelworkspace"};if(d.ShowDialog(this)==true){var loaded=Persistence.Read<DesktopWorkspace>(d.FileName);loaded.Validate();ApplyWorkspace(loaded);workspacePath=d.FileName;PreferencesChanged();WorkspaceStatus();}},true));
            // Re-reads and validates the named file so that a deleted or corrupt file is not
            // recorded as the startup workspace.
            workspace.Items.Add(Item("Set as default workspace",()=>{if(workspacePath.Length==0)throw new ArgumentException("Save a named workspace first.");Persistence.Read<DesktopWorkspace>(workspacePath).Validate();var updated=Persistence.Clone(preferences);updated.StartupWorkspace=workspacePath;Persistence.Save(PreferencesPath,updated);preferences=updated;WorkspaceStatus();},true));
            // Clears both the startup path and the stored layout, so the next launch also uses a
            // default DesktopWorkspace.
            workspace.Items.Add(Item("Restore supplied default workspace",()=>{var updated=Persistence.Clone(preferences);updated.StartupWorkspace="";updated.Layout=new DesktopWorkspace();Persistence.Save(PreferencesPath,updated);preferences=updated;workspacePath="";ApplyWorkspace(new DesktopWorkspace());WorkspaceStatus();},true));
            workspace.Items.Add(Item("Workspace information",WorkspaceStatus,true));
            // The tick stops the timer, so each scheduling gives exactly one save. Failures go to
            // the status bar instead of propagating.
            preferenceTimer.Tick+=(_,_)=>{preferenceTimer.Stop();try{SavePreferences();status.Text="Settings saved automatically";}catch(Exception ex){status.Text="Settings could not be saved: "+ex.Message;}};
            // SelectionChanged bubbles up from selectors nested inside tab content, so only events
            // whose Source is tabs count as a tab change.
            SizeChanged+=(_,_)=>PreferencesChanged();tabs.SelectionChanged+=(_,e)=>{if(ReferenceEquals(e.Source,tabs))PreferencesChanged();};designZoom.ValueChanged+=(_,_)=>PreferencesChanged();snap.Click+=(_,_)=>PreferencesChanged();
            Localisation.LanguageChanged+=RetitleExampleGallery;Localisation.LanguageChanged+=LanguageChanged;
            // Detaches the handlers from the static Localisation event so the closed window is no
            // longer referenced. A final save happens only with AutoSave on, and a failure is
            // shown without cancelling the close.
            Closing+=(_,_)=>{preferenceTimer.Stop();Localisation.LanguageChanged-=RetitleExampleGallery;Localisation.LanguageChanged-=LanguageChanged;if(preferences.AutoSave)try{SavePreferences();}catch(Exception ex){MessageBox.Show(this,"Settings could not be saved: "+ex.Message,"PRINT LABEL STUDIO");}};
            // With no settings file, the defaults take the current language and hover state
            // instead of the DesktopPreferences defaults.
            try{if(File.Exists(PreferencesPath)){preferences=Persistence.Read<DesktopPreferences>(PreferencesPath);preferences.Validate();}else{preferences=new DesktopPreferences{Language=Localisation.Language,Hover=HoverHelp.Enabled};}
                Localisation.Set(preferences.Language,false);HoverHelp.Set(preferences.Hover,false);DesktopWorkspace startup=preferences.Layout;
                // If the startup workspace file cannot be read or fails validation, a default
                // DesktopWorkspace is used instead of preferences.Layout, and startupMessage keeps
                // the reason.
                if(preferences.StartupWorkspace.Length>0){try{startup=Persistence.Read<DesktopWorkspace>(preferences.StartupWorkspace);startup.Validate();workspacePath=preferences.StartupWorkspace;}catch(Exception ex){startup=new DesktopWorkspace();startupMessage="Startup workspace unavailable; supplied default loaded. "+ex.Message;}}
                // Any failure above falls through to fresh defaults. The settings file is not
                // rewritten here.
                ApplyWorkspace(startup);
            }catch(Exception ex){preferences=new DesktopPreferences();ApplyWorkspace(new DesktopWorkspace());startupMessage="Settings could not be read; originals retained. "+ex.Message;}
        }

        /// <summary>
        /// "startup default" appears only when the current named path equals the stored startup
        /// path.
        /// </summary>
        void WorkspaceStatus(){status.Text="Workspace: "+(workspacePath.Length==0?"Supplied / session layout":workspacePath)+(workspacePath.Length>0&&preferences.StartupWorkspace==workspacePath?" · startup default":"")+" · named files change only when saved";}
        /// <summary>
        /// Reuses the current path unless "Save as" was chosen or no path exists yet. Cancelling
        /// the dialog saves nothing. Only the workspace file is written; the preferences file is
        /// not touched.
        /// </summary>
        void SaveWorkspace(bool choose){var path=workspacePath;if(choose||path.Length==0){var d=new SaveFileDialog{Filter="Label workspace|*.labelworkspace",FileName="My workspace.labelworkspace"};if(d.ShowDialog(this)!=true)return;path=d.FileName;}var value=CaptureWorkspace();value.Validate();Persistence.Save(path,value);workspacePath=path;WorkspaceStatus();}
        /// <summary>
        /// The controls are drafts; nothing changes until Apply.
        /// </summary>
        void SettingsDialog(){var w=new Window{Owner=this,Title="Settings & workspace",Width=640,Height=550,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new StackPanel{Margin=new Thickness(22)};w.Content=UI.Scroll(panel);
            panel.Children.Add(UI.Text("Automatic settings saving is separate from job recovery and named workspace files. Language and hover choices below are a draft until Apply. Layout changes save automatically only when enabled.",14,false));
            var automatic=UI.Check(panel,"Automatically save settings and preferences",preferences.AutoSave);
            // Localisation.Codes and Localisation.Names are indexed in parallel: the current
            // code's position picks the name shown, and the selected index maps back to a code on
            // Apply.
            var language=UI.Choice(panel,"Language",Localisation.Names,Localisation.Names[Array.IndexOf(Localisation.Codes,Localisation.Language)]);
            var hover=UI.Check(panel,"Hover help",HoverHelp.Enabled);
            // The file is written before language and hover are switched, so a failed save leaves
            // both and the dialog as they were.
            panel.Children.Add(UI.Button("Apply / Save settings",()=>{var updated=Persistence.Clone(preferences);updated.AutoSave=automatic.IsChecked==true;updated.Language=Localisation.Codes[language.SelectedIndex];updated.Hover=hover.IsChecked==true;updated.Layout=CaptureWorkspace();updated.Validate();Persistence.Save(PreferencesPath,updated);preferences=updated;Localisation.Set(updated.Language,false);HoverHelp.Set(updated.Hover,false);w.Close();}));
            panel.Children.Add(UI.Button("Cancel",w.Close));
            // Exports the live state. StartupWorkspace is cleared, so importing the file never
            // sets a startup workspace path.
            panel.Children.Add(UI.Button("Export settings…",()=>{var d=new SaveFileDialog{Filter="Label settings|*.labelsettings",FileName="Label settings.labelsettings"};if(d.ShowDialog(w)==true){var exported=Persistence.Clone(preferences);exported.Language=Localisation.Language;exported.Hover=HoverHelp.Enabled;exported.Layout=CaptureWorkspace();exported.StartupWorkspace="";Persistence.Save(d.FileName,exported);}}));
            // The file is validated before confirmation. On Yes, the imported object replaces the
            // preferences file and field whole, including its StartupWorkspace, and its layout is
            // applied.
            panel.Children.Add(UI.Button("Restore / import settings…",()=>{var d=new OpenFileDialog{Filter="Label settings|*.labelsettings|Settings backup|*.json"};if(!(d.ShowDialog(w)==true))return;var imported=Persistence.Read<DesktopPreferences>(d.FileName);imported.Validate();if(MessageBox.Show(w,"Apply these settings? Your documents and registration are unchanged.","PRINT LABEL STUDIO",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;Persistence.Save(PreferencesPath,imported);preferences=imported;Localisation.Set(imported.Language,false);HoverHelp.Set(imported.Hover,false);ApplyWorkspace(imported.Layout);w.Close();}));
            panel.Children.Add(UI.Button("Restore factory settings…",()=>{if(MessageBox.Show(w,"Reset language, hover help, layout, startup workspace and preference autosaving? A restorable settings backup is kept. Jobs, recovery, assets, stock, history, credentials and trial/licence state are preserved.","PRINT LABEL STUDIO",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;ResetPreferences();w.Close();}));
            w.ShowDialog();
        }
        /// <summary>
        /// Backups are named from the UTC time in yyyyMMdd-HHmmss-ffff form, which sorts
        /// alphabetically in time order; the self-check uses this to pick the newest backup. The
        /// backup holds the live state, and then the factory DesktopPreferences are saved and
        /// applied with English and hover help on.
        /// </summary>
        void ResetPreferences(){var backup=Path.Combine(Persistence.Root,"SettingsBackups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-ffff")+".labelsettings");var before=Persistence.Clone(preferences);before.Language=Localisation.Language;before.Hover=HoverHelp.Enabled;before.Layout=CaptureWorkspace();Persistence.Save(backup,before);var factory=new DesktopPreferences();Persistence.Save(PreferencesPath,factory);preferences=factory;workspacePath="";Localisation.Set("en",false);HoverHelp.Set(true,false);ApplyWorkspace(factory.Layout);status.Text="Factory settings restored. Backup: "+backup;}
        /// <summary>
        /// Self-check that uses the real settings file and window state. It round-trips a workspace
        /// (tab 2, zoom 1.7, inches) and expects Zoom=99 to raise ArgumentException without moving
        /// the zoom. It then confirms that PreferencesChanged schedules only when AutoSave is on. A
        /// write failure is simulated by replacing the settings file with a directory of the same
        /// name. The save must throw, and the original file is put back in finally and compared
        /// with its saved text.
        /// </summary>
        internal void VerifyWorkspace(string folder){var document=Persistence.Fingerprint(Job);var value=CaptureWorkspace();value.Tab=2;value.Zoom=1.7;value.Inches=true;var path=Path.Combine(folder,"roundtrip.labelworkspace");Persistence.Save(path,value);ApplyWorkspace(Persistence.Read<DesktopWorkspace>(path));if(tabs.SelectedIndex!=2||Math.Abs(designZoom.Value-1.7)>.001||!inches)throw new Exception("Workspace roundtrip failed");var bad=new DesktopWorkspace{Zoom=99};var rejected=false;try{ApplyWorkspace(bad);}catch(ArgumentException){rejected=true;}if(!rejected||Math.Abs(designZoom.Value-1.7)>.001)throw new Exception("Invalid workspace changed layout");preferences.AutoSave=false;preferenceTimer.Stop();PreferencesChanged();if(preferenceTimer.IsEnabled)throw new Exception("Preferences saved with automatic saving off");preferences.AutoSave=true;PreferencesChanged();if(!preferenceTimer.IsEnabled)throw new Exception("Automatic preference save not scheduled");preferenceTimer.Stop();SavePreferences();if(!Persistence.Read<DesktopPreferences>(PreferencesPath).AutoSave)throw new Exception("Saving mode not persisted");var saved=File.ReadAllText(PreferencesPath);var blocked=PreferencesPath+".verify-old";File.Move(PreferencesPath,blocked);Directory.CreateDirectory(PreferencesPath);rejected=false;try{SavePreferences();}catch(IOException){rejected=true;}catch(UnauthorizedAccessException){rejected=true;}finally{Directory.Delete(PreferencesPath);File.Move(blocked,PreferencesPath);}if(!rejected||File.ReadAllText(PreferencesPath)!=saved)throw new Exception("Settings write-failure recovery failed");
            // The reset must leave the job's fingerprint and the named workspace file unchanged.
            // The newest backup, found by name order, is then applied.
            ResetPreferences();if(preferences.AutoSave||preferences.StartupWorkspace.Length!=0||Localisation.Language!="en"||!HoverHelp.Enabled)throw new Exception("Factory reset defaults failed");if(Persistence.Fingerprint(Job)!=document||!File.Exists(path))throw new Exception("Reset changed document or named workspace");var backupFile=Directory.GetFiles(Path.Combine(Persistence.Root,"SettingsBackups"),"*.labelsettings").OrderBy(x=>x).Last();var restored=Persistence.Read<DesktopPreferences>(backupFile);restored.Validate();ApplyWorkspace(restored.Layout);
            // The backup was taken while inches and zoom 1.7 were live, so applying it must
            // restore both.
            if(!inches||Math.Abs(designZoom.Value-1.7)>.001)throw new Exception("Settings backup could not restore layout");}

        internal void InitializeLabelExamples(Menu menu)=>menu.Items.Add(Item("Examples and workflows…",()=>ShowLabelExamples(),true));

        /// <summary>
        /// Only one gallery exists at a time. A second call activates the open one. Closing it
        /// detaches the language handler and clears exampleGallery, so the next call builds a new
        /// window. The paragraphs start at 16, which matches the slider's initial value.
        /// </summary>
        internal Window ShowLabelExamples(){if(exampleGallery!=null){exampleGallery.Activate();return exampleGallery;}var gallery=new ExampleGalleryState{owner=this};var dialog=new Window{Owner=this,Title=Localisation.T("Examples and workflows"),Background=Brushes.White,Width=820,Height=760,MinWidth=620,MinHeight=520,WindowStartupLocation=WindowStartupLocation.CenterOwner};gallery.window=dialog;exampleGallery=dialog;var root=new DockPanel{Margin=new Thickness(18),Background=Brushes.White};dialog.Content=root;var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);top.Children.Add(UI.Text("Choose a complete example",20,true));gallery.choice=UI.Choice(top,"Examples",LabelExamples.Names,LabelExamples.Names[0]);var load=UI.Button("Load example into editor",gallery.LoadSelected);top.Children.Add(load);load.ToolTip=Localisation.T("Review replacing the current draft. Save first, use Undo after replacement, or cancel without changing anything.");var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(scroll);var content=new StackPanel();scroll.Content=content;top.Children.Add(UI.Text("Search help",12,true));gallery.search=new TextBox();top.Children.Add(SpeechEntry.WithButton(gallery.search,"Search help"));top.Children.Add(UI.Text("Text size",12,true));gallery.textSize=new Slider{Minimum=12,Maximum=26,Value=16,ToolTip=Localisation.T("Text size")};top.Children.Add(gallery.textSize);gallery.blocks=LabelExampleGuide.Paragraphs.Select(text=>UI.Text(text,16,false)).ToArray();foreach(var block in gallery.blocks)content.Children.Add(block);gallery.search.TextChanged+=gallery.SearchChanged;gallery.textSize.ValueChanged+=gallery.TextSizeChanged;Localisation.LanguageChanged+=gallery.Retranslate;dialog.Closed+=gallery.DetachLanguage;dialog.PreviewKeyDown+=gallery.GalleryKeyDown;dialog.Closed+=gallery.ForgetGallery;dialog.Show();return dialog;}
        /// <summary>
        /// Cancel or None returns false with nothing changed. Yes needs a non-blank path and saves
        /// a clone of the current job there first; a blank path returns false without loading. No
        /// replaces without saving, and any other result throws. True means the example was loaded.
        /// </summary>
        internal bool ApplyLabelExample(int index,MessageBoxResult decision,string savePath=null){if(decision==MessageBoxResult.Cancel||decision==MessageBoxResult.None)return false;
            // The save happens before the load, so a save that throws leaves the current draft in
            // place.
            if(decision==MessageBoxResult.Yes){if(string.IsNullOrWhiteSpace(savePath))return false;Persistence.Save(savePath,Persistence.Clone(Job));}
            else if(decision!=MessageBoxResult.No)throw new ArgumentException("Choose save, replace or cancel.");
            LoadLabelExample(index);return true;}
        internal void LoadLabelExample(int index){
            var example=LabelExamples.Create(index);
            // The example is frozen into a plan and checked by Artwork.Check before Job is
            // touched. Any reported issue throws with every message joined by "; ".
            var issues=Artwork.Check(Plans.Freeze(example));
            if(issues.Count>0){throw new ArgumentException("Example did not pass layout checks: "+string.Join("; ",issues.Select(i=>i.Message)));}
            // The replacement goes through Change with true, which the status text below describes
            // as undoable. jobPath and editOverride are cleared so the example is not linked to
            // the previous job's file.
            Change(()=>{Job=example;jobPath="";editOverride="";},true);
            // Switches to the second tab and refreshes all views for the new job.
            tabs.SelectedIndex=1;RefreshAll();
            status.Text=Localisation.T("Example loaded. Current draft replacement is undoable; no trial or print was started.");
        }
    }}
