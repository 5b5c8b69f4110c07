/*
 * Turns audit events fetched from the admin service into display rows and holds the filter,
 * paging, selection and export state that an audit screen binds to. AuditRow wraps one event and
 * derives its local time, user, outcome, readable action, affected item and a full detail text.
 * AuditViewModel builds a validated query from the filter fields, loads one page into Events, and
 * keeps the query that was last applied so that paging and export repeat the same filters. A busy
 * flag blocks overlapping loads, and every failure ends up as a Status message rather than an
 * exception.
 */
using System.Collections.ObjectModel; using System.ComponentModel; using System.Globalization; using System.Runtime.CompilerServices; using System.Text.RegularExpressions; using Cynovik.RemoteManager.Core; using Cynovik.RemoteManager.Services;
namespace Cynovik.RemoteManager.ViewModels;
public sealed class AuditRow
{
 public ApiAuditEventSummary Event { get; }
 public AuditRow(ApiAuditEventSummary value) => Event = value;
 /// <summary>
 /// Shows the event time converted to the machine's local time zone, in day, abbreviated month,
 /// year and 24-hour format.
 /// </summary>
 public string Time => Utc.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss");
 /// <summary>
 /// CreatedUtc is re-tagged as UTC so that ToLocalTime really converts it; a value left unspecified
 /// or tagged local would not be shifted correctly.
 /// </summary>
 DateTime Utc => DateTime.SpecifyKind(Event.CreatedUtc, DateTimeKind.Utc);
 /// <summary>
 /// A missing user email is treated as an action by the server operator or setup. Outcome depends
 /// only on whether AuditQueryPolicy classes the action code as a failure.
 /// </summary>
 public string User => Event.UserEmail ?? "Server operator / setup"; public string Outcome => AuditQueryPolicy.IsFailure(Event.Action)?"Failure":"Success";
    /// <summary>
    /// Maps known action codes to friendly text. User.SetActive also reads Details to choose
    /// between activated and deactivated. For an unknown code, dots become spaces and a space is
    /// placed at each lower-to-upper case change, so "Foo.BarBaz" becomes "Foo Bar Baz".
    /// </summary>
    public string Action => Event.Action switch
    {
        "Credential.Checkout" => "Credentials requested",
        "Credential.CheckoutDenied" => "Credential request denied",
        "Connection.AdminView" => "Connection details opened",
        "SharedCredential.AdminView" => "Shared credentials viewed",
        "Auth.SignIn" => "Signed in",
        "Auth.SignOut" => "Signed out",
        "Auth.Refresh" => "Session refreshed",
        "Auth.Failed" => "Sign-in failed",
        "Auth.OperatorRecovery" => "Administrator recovery initiated",
        "Auth.BootstrapAdmin" => "First administrator created",
        "Auth.BootstrapDenied" => "First-administrator setup denied",
        "User.ResetOtp" => "Account recovery initiated",
        "User.SetActive" => Event.Details == "True" ? "User activated" : "User deactivated",
        "User.Create" => "User created",
        "Connection.Save" => "Connection saved",
        "Connection.Delete" => "Connection deleted",
        "Group.Save" => "Group saved",
        "Group.Delete" => "Group deleted",
        "License.Import" => "Licence imported",
        "User.AssignmentsSave" => "User connection assignments saved",
        "User.LicenseAssignment" => "Licence seat assignment changed",
        "Connection.AssignUsers" => "Connection user assignments saved",
        "SharedCredential.Save" => "Shared credentials saved",
        "SharedCredential.Delete" => "Shared credentials deleted",
        "Audit.View" => "Audit log viewed",
        "Audit.Export" => "Audit export requested",
        "Connection.ImportRdm" => "RDM connections imported",
        "SharedCredential.ImportRdm" => "RDM shared credentials imported",
        _ => Regex.Replace(Event.Action.Replace('.', ' '), "([a-z])([A-Z])", "$1 $2")
    };
 /// <summary>
 /// Prefers the entity's name. Without one, it uses "Type: id" when an id exists, then the bare
 /// type, then a dash.
 /// </summary>
 public string Entity => Event.EntityName ?? (Event.EntityId is {} id ? $"{Event.EntityType}: {id}" : Event.EntityType ?? "—");
 /// <summary>
 /// Builds the multi-line text for the details pane, giving both local and UTC time and using a
 /// dash for each absent optional field.
 /// </summary>
 public string Details => $"Local time: {Time}\nUTC: {Utc:yyyy-MM-dd HH:mm:ss} UTC\n\nUser: {User}\nUser ID: {Event.UserId?.ToString() ?? "—"}\n\nAction: {Action}\nEvent code: {Event.Action}\nOutcome: {Outcome}\n\nAffected item: {Entity}\nEntity type: {Event.EntityType ?? "—"}\nEntity ID: {Event.EntityId?.ToString() ?? "—"}\n\nDetails: {Event.Details ?? "—"}\n\nEvent ID: {Event.Id}";
}
public sealed class AuditViewModel:INotifyPropertyChanged,IDisposable
{
 /// <summary>
 /// _applied is the last query that loaded successfully, carrying the server's snapshot time.
 /// Paging and export reuse it instead of the current, possibly edited, filter fields. _lifetime
 /// cancels pending server calls when the view model is disposed.
 /// </summary>
 readonly IAdminService _service; ApiAuditQuery? _applied; ApiAuditPage? _page; bool _busy; AuditRow? _selected; readonly CancellationTokenSource _lifetime=new(); string _status="Apply filters to load activity. Times are shown in your local time zone.";
 public ObservableCollection<AuditRow> Events { get; } = new();
 public string FromDate{get;set;}=""; public string ToDate{get;set;}=""; public string User{get;set;}=""; public string Search{get;set;}=""; public string Category{get;set;}="All"; public string Outcome{get;set;}="All";
 public string[] Categories{get;}={"All","Authentication","Credentials","Connections","Users","Groups","Licences","Audit"}; public string[] Outcomes{get;}={"All","Success","Failure"};
 public AuditViewModel(IAdminService service)=>_service=service; public bool IsSupported=>_service.SupportsAudit;
 /// <summary>
 /// Each change to the busy flag also re-raises the three command-availability properties, because
 /// all of them depend on it.
 /// </summary>
 public bool IsBusy{get=>_busy;private set{_busy=value;Notify(nameof(IsBusy));Notify(nameof(CanPrevious));Notify(nameof(CanNext));Notify(nameof(CanExport));}}
 /// <summary>
 /// With 120 events and 50 per page, page 2 allows Next (2*50=100&lt;120) but page 3 does not (150
 /// is not below 120).
 /// </summary>
 public bool CanPrevious=>!IsBusy&&_page?.Page>1; public bool CanNext=>!IsBusy&&_page is {} p&&p.Page*p.PageSize<p.TotalCount;
 /// <summary>
 /// Export is offered only when the loaded result has between 1 and 10,000 events.
 /// </summary>
 public bool CanExport=>!IsBusy&&_page is {TotalCount:>0 and <=10000};
 public string Status{get=>_status;private set{_status=value;Notify();}}
 /// <summary>
 /// Rounds the page count up and never shows fewer than one page. For example, 120 events at 50 per
 /// page gives 3 pages, and 0 events gives "Page 1 of 1".
 /// </summary>
 public string PageSummary=>_page is null?"Local time":$"Page {_page.Page} of {Math.Max(1,(int)Math.Ceiling(_page.TotalCount/(double)_page.PageSize))} · {_page.TotalCount:N0} events · Local time";
 public AuditRow? Selected{get=>_selected;set{_selected=value;Notify();Notify(nameof(SelectedDetails));}}
 public string SelectedDetails=>Selected?.Details ?? "Select an event to see its details.\n\nNames reflect the current records. Deleted items retain their identifiers.\n\nCredentials requested does not confirm a successful remote session.";
 public event PropertyChangedEventHandler? PropertyChanged; void Notify([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
 ApiAuditQuery BuildQuery()
 {
  // An empty field means no bound, and a badly formatted date throws. An end date is moved to the
  // start of the next day so the whole chosen day is covered. Both bounds are read as local
  // midnight and then converted to UTC.
  DateTime? Date(string text,bool end){if(string.IsNullOrWhiteSpace(text))return null;if(!DateTime.TryParseExact(text.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))throw new InvalidOperationException("Enter dates as YYYY-MM-DD.");return DateTime.SpecifyKind(end?d.AddDays(1):d,DateTimeKind.Local).ToUniversalTime();}
  // Every new query starts at page 1 with 50 rows per page. A policy rejection is raised as
  // InvalidOperationException so that Error shows its message unchanged.
  var query=new ApiAuditQuery(Date(FromDate,false),Date(ToDate,true),User,Category,Outcome,Search,1,50);var error=AuditQueryPolicy.Validate(query);if(error is not null)throw new InvalidOperationException(error);return query;
 }
 /// <summary>
 /// Runs with the current filter fields. Errors from building or validating the query become the
 /// status text instead of escaping to the caller.
 /// </summary>
 public async Task RefreshAsync(){if(IsBusy)return; try{await LoadAsync(BuildQuery());}catch(Exception ex){Status=Error(ex);}}
 public Task PreviousAsync()=>CanPrevious?LoadAsync(_applied! with{Page=_page!.Page-1}):Task.CompletedTask;
 public Task NextAsync()=>CanNext?LoadAsync(_applied! with{Page=_page!.Page+1}):Task.CompletedTask;
 /// <summary>
 /// Rows, page and applied query are replaced only after the service call succeeds, so a failed
 /// load leaves the previous page on screen. The selection is cleared because the old row objects
 /// are gone.
 /// </summary>
 async Task LoadAsync(ApiAuditQuery query){if(IsBusy)return;IsBusy=true;try{var result=await _service.GetAuditAsync(query,_lifetime.Token);_page=result;_applied=query with{SnapshotUtc=result.SnapshotUtc};Events.Clear();foreach(var e in result.Events)Events.Add(new(e));Selected=null;Status=result.TotalCount==0?"No activity matches these filters.":result.TotalCount>10000?"Narrow the filters to 10,000 events or fewer to export.":"Filters applied. Refresh to include new activity.";Notify(nameof(PageSummary));}catch(Exception ex){Status=Error(ex);}finally{IsBusy=false;}}
 /// <summary>
 /// Exports with the applied query rather than the filter fields, and returns null when export is
 /// not allowed or the call fails.
 /// </summary>
 public async Task<ApiAuditExport?> ExportAsync(){if(!CanExport)return null;IsBusy=true;try{return await _service.ExportAuditAsync(_applied!,_lifetime.Token);}catch(Exception ex){Status=Error(ex);return null;}finally{IsBusy=false;}}
 public void ExportCompleted(int count)=>Status=$"Exported {count:N0} events using the applied filters. Times in CSV are UTC."; public void ExportFailed()=>Status="The CSV file could not be saved. Check the destination and retry.";
 /// <summary>
 /// Checks status codes first: 404 means the server lacks audit support, 401 or 403 means the
 /// session has expired, and 400 means rejected filters. An InvalidOperationException passes its
 /// own message through, and anything else gets a generic connection message.
 /// </summary>
 static string Error(Exception ex)=>ex is ServerResponseException s&&s.StatusCode==404?"Audit browsing requires an updated server.":ex is ServerResponseException{StatusCode:401 or 403}?"Your administrator session is no longer authorised. Sign in again.":ex is ServerResponseException{StatusCode:400}?"The request was rejected. Check the filters; exports are limited to 10,000 events.":ex is InvalidOperationException?ex.Message:"Could not load audit activity. Check the server connection and retry.";
 public void Dispose(){_lifetime.Cancel();_lifetime.Dispose();} }
