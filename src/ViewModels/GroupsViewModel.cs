/*
 * Lists stored groups with their connection counts and edits one group at a time, either an
 * existing group or a new one that has not been saved. Each load, save or delete reads the whole
 * storage root again, rebuilds the list and then selects by id. Every entry point checks the
 * canEdit callback and the busy flag first. Changes to the editor state raise a change notice for
 * every property at once.
 */
using System.Collections.ObjectModel; using System.ComponentModel; using System.Windows.Input; using Cynovik.RemoteManager.Models; using Cynovik.RemoteManager.Storage; using Cynovik.RemoteManager.Services;
namespace Cynovik.RemoteManager.ViewModels;
/// <summary>
/// The label uses the singular only for exactly one connection, as in "1 connection" and "3
/// connections".
/// </summary>
public sealed record GroupListItem(Group Group,int ConnectionCount){public string Name=>Group.Name;public string CountLabel=>$"{ConnectionCount} connection{(ConnectionCount==1?"":"s")}";}
public sealed class GroupsViewModel:INotifyPropertyChanged{
 readonly IStorageProvider _storage;readonly IUiDialogs _dialogs;readonly Func<bool> _canEdit;bool _isNew;IReadOnlyList<Connection> _connections=[];string _name="";
 public ObservableCollection<GroupListItem> Groups{get;}=[];public GroupListItem? SelectedGroup{get;private set;}public string Name{get=>_name;set{_name=value;Notify();Notify(nameof(HasUnsavedChanges));}}public string Error{get;private set;}="";
 public GroupsViewModel(IStorageProvider storage,IUiDialogs dialogs,Func<bool> canEdit){_storage=storage;_dialogs=dialogs;_canEdit=canEdit;}
 /// <summary>
 /// A new group always counts as unsaved. For an existing group, the raw Name is compared with the
 /// stored name, so adding only spaces also counts as a change.
 /// </summary>
 public bool HasDetails=>_isNew||SelectedGroup is not null;public bool HasUnsavedChanges=>_isNew||(SelectedGroup is not null&&Name!=SelectedGroup.Name);
 public bool CanDelete=>!_isNew&&SelectedGroup is not null;public bool IsBusy{get;private set;}
 public string EditorTitle=>_isNew?"New group":SelectedGroup?.Name??"Group details";
 /// <summary>
 /// Filters the connections cached by the last reload, so the list reflects storage as it was at
 /// that time.
 /// </summary>
 public IEnumerable<Connection> GroupConnections=>_isNew?[]:_connections.Where(c=>c.GroupId==SelectedGroup?.Group.Id).OrderBy(c=>c.Name);
 public bool HasNoConnections=>!GroupConnections.Any();
 public async Task LoadAsync(Guid? selectedId=null){if(!_canEdit())return;IsBusy=true;Notify(nameof(IsBusy));try{await ReloadAsync(selectedId);}catch(Exception ex){SetError(ex.Message);}finally{IsBusy=false;Notify(nameof(IsBusy));}}
 /// <summary>
 /// Counts connections per group from the same root that was just loaded. It then selects the
 /// requested id, or the first group when that id is missing or null.
 /// </summary>
 async Task ReloadAsync(Guid? selectedId){var root=await _storage.LoadRootAsync();_connections=root.Connections;Groups.Clear();foreach(var group in root.Groups.OrderBy(g=>g.Name))Groups.Add(new(group,_connections.Count(c=>c.GroupId==group.Id)));Select(Groups.FirstOrDefault(g=>g.Group.Id==selectedId)??Groups.FirstOrDefault());}
 /// <summary>
 /// Choosing a group discards any edited name and leaves new-group mode. A null property name tells
 /// bindings to refresh everything.
 /// </summary>
 public void Select(GroupListItem? group){SelectedGroup=group;_isNew=false;_name=group?.Name??"";Error="";NotifyAll();}
 public void Add(){if(IsBusy||!_canEdit())return;SelectedGroup=null;_isNew=true;_name="";Error="";NotifyAll();}
 public void Cancel()=>Select(SelectedGroup??Groups.FirstOrDefault());
 /// <summary>
 /// A new group gets a fresh id and an empty RowVersion, while an existing group sends back its
 /// stored RowVersion to storage. The name is trimmed only when saved.
 /// </summary>
 public async Task<bool> SaveAsync(){if(IsBusy||!_canEdit()||!HasDetails)return false;var validation=ApiInputPolicy.ValidateGroupName(Name);if(validation is not null){SetError(validation);return false;}IsBusy=true;Notify(nameof(IsBusy));try{var group=new Group{Id=SelectedGroup?.Group.Id??Guid.NewGuid(),Name=Name.Trim(),RowVersion=SelectedGroup?.Group.RowVersion??[]};await _storage.UpsertGroupAsync(group);await ReloadAsync(group.Id);return true;}catch(Exception ex){SetError(ex.Message);return false;}finally{IsBusy=false;Notify(nameof(IsBusy));}}
 /// <summary>
 /// The confirmation is asked while busy, so nothing else can start in the meantime. If it is
 /// declined, the method returns early but the finally block still clears the busy flag.
 /// </summary>
 public async Task DeleteAsync(){if(IsBusy||!_canEdit()||!CanDelete)return;var group=SelectedGroup!.Group;IsBusy=true;Notify(nameof(IsBusy));try{if(!await _dialogs.ConfirmAsync("Delete group","Delete “"+group.Name+"”? Its connections will be kept as ungrouped.","Delete group","Cancel"))return;await _storage.DeleteGroupAsync(group.Id,group.RowVersion);await ReloadAsync(null);}catch(Exception ex){SetError(ex.Message);}finally{IsBusy=false;Notify(nameof(IsBusy));}}
 void SetError(string error){Error=error;Notify(nameof(Error));} void NotifyAll()=>PropertyChanged?.Invoke(this,new(null));
 public event PropertyChangedEventHandler? PropertyChanged;void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));}
