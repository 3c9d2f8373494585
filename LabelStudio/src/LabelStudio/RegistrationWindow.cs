/*
 * Builds a scrolling registration form whose buttons send email verification, trial start and
 * activation requests through LicensingClient, then show the description of the stored lease in
 * one shared status line. Email verification returns a server session, which is kept in a local
 * variable. Each trial and activation button calls Evidence, which refuses to go on until that
 * session exists and the email box still matches the verified address. Network buttons go through
 * the local Button helper, which runs one request at a time and writes any exception message into
 * the status line.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LabelStudio;
/// <summary>Business-registration and trial screen backed by signed leases.</summary>
public sealed class RegistrationWindow:Window
{ readonly TextBlock status=UI.Text("",14,true); bool busy; readonly List<Button> buttons=[];
 public RegistrationWindow(){Background=Brushes.White;FontFamily=new("Segoe UI");FontSize=14;Title=Brand.WindowTitle+" · Registration & trials";Icon=Brand.Logo;Width=740;Height=850;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var form=new StackPanel{Margin=new(24)};var scroll=UI.Scroll(form);scroll.Background=Brushes.White;Content=scroll;
  form.Children.Add(UI.Text("HARBOR LABEL WORKS registration",24,true));
  status.Padding=new(10);
  // The tone is set before the status block is added so the first render already has the right
  // colours.
  ApplyStatusTone();
  form.Children.Add(status);
  RefreshStatus();
  form.Children.Add(UI.Text("Existing activations refresh automatically on startup and while the app is open. Failed connections retry quietly; a valid saved lease remains usable within its signed offline allowance.",14,false));
  form.Children.Add(UI.Text("Start a 7-day trial with verified email, or a separate 30-day trial with your full details. The 30 days start when you choose Start, even after an earlier trial. Both provide normal-quality, multi-page PDF and printing. No card or automatic purchase.",14,false));
  if(LicensingClient.OfflineBypassAvailable)
   form.Children.Add(UI.Button("Enable offline printing bypass (this session)",()=>{LicensingClient.EnableOfflineBypass();RefreshStatus();}));
  var email=UI.Field(form,"Email","");var code=UI.Field(form,"Email verification code","");string? session=null;string verifiedEmail="";
  // Clearing the session means a code requested again, possibly for another address, must be
  // verified before any trial or activation.
  Button(form,"Send verification code",async()=>{session=null;await LicensingClient.Call("email/request",new(){["email"]=email.Text.Trim()});status.Text="Code sent. Enter it below and choose Verify email. No trial has started.";});
  // The address is recorded as trimmed at verification time, and Evidence compares against it
  // later; a reply without "session" throws, and the Button wrapper shows that message.
  Button(form,"Verify email",async()=>{var r=await LicensingClient.Call("email/verify",new(){["email"]=email.Text.Trim(),["code"]=code.Text.Trim()});session=r.GetProperty("session").GetString();verifiedEmail=email.Text.Trim();status.Text="Email verified. Choose when to start a trial or activate your registered copy.";});
  form.Children.Add(UI.Text("Registration privacy",17,true));form.Children.Add(UI.Text("Registration sends your email and a hashed computer identity to harborlabelworks.example. The 30-day option also sends the details below. They are used to administer licences, trial limits and support; this is not a marketing subscription. Signed activation checks allow up to 72 hours offline. Label designs and customer datasets are not uploaded.",12,false));
  form.Children.Add(UI.Button("Read registration privacy notice",()=>Process.Start(new ProcessStartInfo("https://harborlabelworks.example/licensing-privacy/"){UseShellExecute=true})));
  var accepted=UI.Check(form,"I have read the registration privacy notice",false);
  Dictionary<string,object?>Evidence()
  {if(session is null||!verifiedEmail.Equals(email.Text.Trim(),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Verify this email address first.");
   // privacyAccepted carries the checkbox state even when it is false; Evidence itself does not
   // block on it.
   return new(){["session"]=session,["device"]=LicensingClient.Device,["explicitStart"]=true,["privacyAccepted"]=accepted.IsChecked==true};}
  Button(form,"Start my 7-day email trial now",async()=>{var evidence=Evidence();evidence["kind"]="trial7";status.Text=LicensingClient.Describe(LicensingClient.Store(await LicensingClient.Call("trial/start",evidence)));});
  form.Children.Add(UI.Text("Full details for the separate 30-day trial",18,true));
  var fields30=new Dictionary<string,TextBox>();
  // The tuple names become the evidence keys sent by the 30-day button, so every field, including
  // the optional organisation, is sent even when empty.
  foreach(var(name,label)in new[]{("fullName","Full name"),("organisation","Company / organisation (optional)"),("address","Postal address"),("city","Town / city"),("postcode","Postcode"),("country","Country"),("telephone","Telephone")})fields30[name]=UI.Field(form,label,"");
  Button(form,"Start my separate 30-day full trial now",async()=>{var evidence=Evidence();evidence["kind"]="trial30";foreach(var(name,box)in fields30)evidence[name]=box.Text.Trim();status.Text=LicensingClient.Describe(LicensingClient.Store(await LicensingClient.Call("trial/start",evidence)));});
  form.Children.Add(UI.Text("Registered copy",18,true));var activation=UI.Field(form,"Registration / activation key","");
  Button(form,"Activate registered copy",async()=>{var evidence=Evidence();evidence["activationKey"]=activation.Text.Trim();status.Text=LicensingClient.Describe(LicensingClient.Store(await LicensingClient.Call("activate",evidence)));});
  Button(form,"Check registration now (optional)",async()=>{status.Text=LicensingClient.Describe(await LicensingClient.Refresh());});
  Button(form,"Test for updates",async()=>{status.Text=await LicensingClient.CheckUpdates();});
  form.Children.Add(UI.Button("Close",Close));
  // The UI.Button action is empty and the async work is attached to Click instead; the busy flag
  // plus disabling every listed button stops overlapping requests, and finally re-enables them
  // even after a failure. Close and the privacy buttons are not listed and stay enabled.
  void Button(StackPanel p,string caption,Func<Task> run){var b=UI.Button(caption,()=>{});b.Click+=async(_,__)=>{if(busy)return;busy=true;buttons.ForEach(x=>x.IsEnabled=false);status.Text="Contacting HARBOR LABEL WORKS…";try{await run();}catch(Exception ex){status.Text=ex.Message;}finally{ApplyStatusTone();busy=false;buttons.ForEach(x=>x.IsEnabled=true);}};buttons.Add(b);p.Children.Add(b);}
 }
 void ApplyStatusTone()
 {bool attention;try{attention=LicensingClient.Current() is null&&(!LicensingClient.OfflineBypassAvailable||!LicensingClient.OfflineBypassActive);}catch{attention=true;}
  status.Foreground=attention?Brushes.Firebrick:Brushes.Black;
  status.Background=attention?new SolidColorBrush(Color.FromRgb(255,235,235)):Brushes.White;
 }
 void RefreshStatus()
 {ApplyStatusTone();
  // The bypass is checked before the lease, so while it is active its text replaces any lease
  // description.
  if(LicensingClient.OfflineBypassActive){status.Text="Offline printing bypass active for this session · version 0.5.1";return;}
  try{var lease=LicensingClient.Current();status.Text=lease is null?"No active registration. Opening the program does not start a trial.":LicensingClient.Describe(lease);}catch(Exception e){status.Text=e.Message;}
 }
}
