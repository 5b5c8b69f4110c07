/*
 * Presents a user's connection assignments as checkable items grouped by group name. Each group
 * watches the assigned flag of its items and exposes a three-state value that summarises them or
 * sets them all at once.
 */
using System.Collections.ObjectModel; using System.ComponentModel; using System.Runtime.CompilerServices; using Cynovik.RemoteManager.Services; using Cynovik.RemoteManager.Storage; namespace Cynovik.RemoteManager.ViewModels;
public sealed class UserConnectionAssignmentItem:INotifyPropertyChanged{private bool _isAssigned;public UserConnectionAssignmentItem(Guid id,string name,string groupName,bool isAssigned){Id=id;Name=name;GroupName=groupName;_isAssigned=isAssigned;}
 /// <summary>
 /// The change notice fires only when the value actually changes, so setting every item in a group
 /// does not raise extra notices.
 /// </summary>
 public Guid Id{get;}public string Name{get;}public string GroupName{get;}public bool IsAssigned{get=>_isAssigned;set{if(_isAssigned!=value){_isAssigned=value;OnPropertyChanged();}}}
 public event PropertyChangedEventHandler? PropertyChanged; void OnPropertyChanged([CallerMemberName] string? propertyName=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(propertyName));}
public sealed class UserConnectionAssignmentGroup:INotifyPropertyChanged,IDisposable{
 /// <summary>
 /// A blank group name is shown as "Ungrouped". The group subscribes to every item here, and
 /// Dispose must undo this.
 /// </summary>
 public UserConnectionAssignmentGroup(string name,IReadOnlyList<UserConnectionAssignmentItem> connections){Name=string.IsNullOrWhiteSpace(name)?"Ungrouped":name;Connections=connections;foreach(var c in connections)c.PropertyChanged+=OnConnectionChanged;}
 public string Name{get;}public IReadOnlyList<UserConnectionAssignmentItem> Connections{get;}public int Count=>Connections.Count;
 /// <summary>
 /// Returns true when all items are assigned, null when some are, and false when none are. An empty
 /// group reads as true because All holds on no items. Setting null is ignored, so only true or
 /// false is applied to every item.
 /// </summary>
 public bool? IsAssigned{get=>Connections.All(item=>item.IsAssigned)?true:Connections.Any(item=>item.IsAssigned)?null:false;set{if(value is not bool selected)return;foreach(var c in Connections)c.IsAssigned=selected;}}
 /// <summary>
 /// Any item's assigned change re-raises the group's IsAssigned so the group's three-state checkbox
 /// stays in step.
 /// </summary>
 public event PropertyChangedEventHandler? PropertyChanged; void OnConnectionChanged(object? sender,PropertyChangedEventArgs e){if(e.PropertyName==nameof(UserConnectionAssignmentItem.IsAssigned))PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(IsAssigned)));} public void Dispose(){foreach(var c in Connections)c.PropertyChanged-=OnConnectionChanged;}}
