/*
 * Keeps a licence lease renewed as long as the caller calls Tick repeatedly. A call does nothing
 * while a refresh is running or before NextAttempt. A success schedules the next check at half the
 * remaining lease time, and failures back off progressively. Credentials, lease access, refresh
 * and time are all injected. Changed is raised after each attempt so the UI can show Status.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Win32;
namespace LabelStudio;

/// <summary>Makes the lease visible, renews it while open, and gives a clear path back when offline or expired.</summary>
public sealed class LicenceRenewalController {
    private readonly Func<bool>hasCredentials;private readonly Func<LicenceLease>current;
    private readonly Func<Task<LicenceLease>>refresh;private readonly Func<DateTimeOffset>clock;
    public DateTimeOffset NextAttempt { get; private set; }
    public string Status { get; private set; }
    public bool Busy { get; private set; }
    public int Failures { get; private set; }
    public LicenceRenewalController(Func<bool>hasCredentials,Func<LicenceLease>current,Func<Task<LicenceLease>>refresh,Func<DateTimeOffset>clock){ this.hasCredentials=hasCredentials; this.current=current; this.refresh=refresh; this.clock=clock; NextAttempt=DateTimeOffset.MinValue;Status="Registration checks run automatically."; }
    public async Task Tick(){
        // Busy stops a second Tick from starting another refresh while one is awaiting.
        if(Busy||clock()<NextAttempt)return;
        Busy=true; try{
            // Without credentials it rechecks every 30 s and leaves Failures unchanged.
            if(!hasCredentials()){Status="No activation yet. Choose when to start a trial or activate.";NextAttempt=clock().AddSeconds(30);return;}
            Status="Checking registration automatically…"; Changed?.Invoke();
            // The lease expiry is in Unix seconds. Four hours remaining (14400 s) schedules the
            // next check in 7200 s. An expired lease gives a negative value, which clamps to 30 s,
            // and the longest wait is 6 hours.
            LicenceLease signed=await refresh(); Failures=0; long remaining=signed.LeaseExpiresAt-clock().ToUnixTimeSeconds(); double interval=Math.Clamp(remaining/2d,30,21600); NextAttempt=clock().AddSeconds(interval);
            Status="Registration active · automatic checks enabled.";
        }catch(Exception){
            // Consecutive failures wait 1, 5, then 15 minutes, then 60 minutes for every further
            // failure.
            Failures++;int minutes=Failures==1?1:Failures==2?5:Failures==3?15:60;NextAttempt=clock().AddMinutes(minutes);
            // If reading the saved lease throws, the lease is treated as absent.
            LicenceLease still=null;try{still=current();}catch{}
            Status=still!=null?"Online check unavailable · saved registration remains valid. Retrying automatically.":"Registration needs attention · automatic retry scheduled. Open Registration & trials for details.";
        }finally{Busy=false;Changed?.Invoke();}
    }
    public event Action Changed;
    /// <summary>
    /// Ignored during a refresh; otherwise the next Tick runs at once.
    /// </summary>
    public void RetrySoon(){if(!Busy)NextAttempt=DateTimeOffset.MinValue;}
}
