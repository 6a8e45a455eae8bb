/*
 * Loads the selected chat room's messages and member roster from the chat service, renders them,
 * and sends or uploads content for that room. Load fetches up to 100 messages, optionally older
 * than a cursor, merges them, refreshes members through LoadMembers, and redraws the feed only
 * when a signature of the loaded state changes. After each await, Load and LoadMembers compare the
 * current room (and in Load the generation and token) with the captured values and drop responses
 * that no longer apply. Send and AttachScreen share the sending and screenBusy flags, which keep
 * input and the send button disabled while a request runs.
 */
using System.Drawing.Imaging;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using D=System.Windows.Media;using WF=System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.Json;
using WpfClipboard=System.Windows.Clipboard;

namespace ValviNor.UI;

sealed partial class CommunityChatsView : Grid
{
 async Task Load(string? before = null)
 {
  // The generation and token are captured before any await so later checks can tell whether the
  // room was switched meanwhile; with no lifetime an already cancelled token is used, so the
  // checks after the awaits return early.
  Room? selected=rooms.SelectedItem as Room;int expected=generation;CancellationToken cancellation=lifetime?.Token??new(true);
  if(selected is null){memberData.Clear();memberList.Children.Clear();messages.Clear();history.Children.Clear();return;}
  heading.Text=selected.Name;
  // Writing needs room access and no send in flight.
  bool write=selected.Allowed&&!sending;input.IsEnabled=write;send.IsEnabled=write;
  status.Text=selected.Description;
  if(!selected.Allowed){messages.Clear();history.Children.Clear();renderedSignature=null;memberList.Children.Clear();memberData.Clear();memberTitle.Text="Нет доступа к чату";return;}
  try{
   using JsonDocument response=await session.ChatRequest("messages?room="+Uri.EscapeDataString(selected.Id)+"&limit=100"+SearchSuffix()+(before is null?"":"&before="+Uri.EscapeDataString(before)),null,cancellation);
   if(room!=selected.Id||expected!=generation||cancellation.IsCancellationRequested)return;
   // Measured before merging, so the view follows new messages only if the user was within 30
   // pixels of the bottom.
   bool nearBottom=scroll.ScrollableHeight-scroll.VerticalOffset<30;
   ChatRules.Merge(messages,response.RootElement);
   await LoadMembers(selected,cancellation);if(room!=selected.Id||expected!=generation||cancellation.IsCancellationRequested)return;
   olderAvailable=ChatRules.OlderAvailable(before,messages.Count,olderAvailable,response.RootElement);
   // Message keys are sorted numerically, so "10" follows "9", and members by id; identical polls
   // give the same string and skip RenderFeed, while a change in messages, members, theme, paging
   // flag or generation forces a redraw.
   string signature=generation+":"+AppTheme.Current.Name+":"+olderAvailable+":"+string.Join("|",messages.OrderBy(x=>ulong.Parse(x.Key)).Select(x=>x.Value.GetRawText()))+":"+string.Join("|",memberData.OrderBy(x=>x.Key).Select(x=>x.Value.GetRawText()));
   if(signature!=renderedSignature){renderedSignature=signature;RenderFeed(selected); }
   oldest=ChatRules.Oldest(messages.Keys);
   // Older pages requested with a before cursor never jump to the bottom.
   if(nearBottom&&before is null)scroll.ScrollToEnd();scroll.UpdateLayout();
   await MarkViewedRead();
  }catch(OperationCanceledException){}catch(Exception exception){if(room==selected.Id&&expected==generation){bool denied=exception is LicenseException { StatusCode:401 or 403 };
    if(denied){messages.Clear();history.Children.Clear();renderedSignature=null;memberList.Children.Clear();memberData.Clear();input.IsEnabled=send.IsEnabled=false;roomRefresh=DateTime.MinValue;}
    status.Text=exception is LicenseException ?exception.Message:"Не удалось загрузить сообщения.";
  }}
 }
 async Task LoadMembers(Room selected,CancellationToken cancellation)
 {
  try
  {
   // The roster for the same room is reused for 15 seconds.
   if(membersRoom==selected.Id&&(DateTime.UtcNow-membersAt).TotalSeconds<15)return;
   if(membersRoom!=selected.Id){memberList.Children.Clear();memberData.Clear();memberTitle.Text="УЧАСТНИКИ";}
   // Pages collect into next and replace memberData only after every page succeeds, so a failed
   // page leaves the previous roster in place.
   Dictionary<long,JsonElement> next=[];long cursor=0;
   do
   {
    using JsonDocument response=await session.ChatRequest("rooms?members="+Uri.EscapeDataString(selected.Id)+"&after="+cursor,null,cancellation);
    if(room!=selected.Id||cancellation.IsCancellationRequested)return;
    foreach(JsonElement member in response.RootElement.GetProperty("members").EnumerateArray())next[member.GetProperty("id").GetInt64()]=member.Clone();
    JsonElement value=response.RootElement.GetProperty("nextCursor");
    // A null cursor ends paging; a cursor that does not grow, such as 40 followed by 40, throws
    // instead of looping forever.
    long nextCursor=value.ValueKind==JsonValueKind.Null?0:value.GetInt64();
    if(nextCursor!=0&&nextCursor<=cursor)throw new InvalidOperationException("Invalid member cursor");
    cursor=nextCursor;
   }while(cursor>0);
   memberData.Clear();foreach(var member in next)memberData[member.Key]=member.Value;
   membersRoom=selected.Id;membersAt=DateTime.UtcNow;
   memberList.Children.Clear();
   memberTitle.Text=$"С ДОСТУПОМ · {memberData.Count}";
   memberTitle.Text=$"ОНЛАЙН · {memberData.Values.Count(m=>m.GetProperty("online").GetBoolean())}";
   // Groups are listed in this order; only online members whose role matches one of these strings
   // exactly appear, sorted by name.
   foreach(string role in new[]{"Owner","Support","Пользователь"})
   {
    JsonElement[] list=memberData.Values.Where(m=>m.GetProperty("online").GetBoolean()&&m.GetProperty("role").GetString()==role).OrderBy(m=>m.GetProperty("name").GetString()) .ToArray();
    if(list.Length==0)continue;
    var header=Text(role.ToUpperInvariant()+$" · {list.Length}","Muted",10);header.Margin=new Thickness(0,8,0,14);memberList.Children.Add(header);
    foreach(JsonElement member in list)
    {
     Grid row=new(){Margin=new Thickness(0,0,0,14)};
     row.ColumnDefinitions.Add(new(){Width=new GridLength(40)});row.ColumnDefinitions.Add(new());
     string name=member.GetProperty("name").GetString()??"";row.Children.Add(Avatar(name,member.GetProperty("id").GetInt64(),true,role,32));
     var label=Text(name,"Text",12);label.Foreground=RoleBrush(role);label.TextWrapping=TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;label.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(label,1);row.Children.Add(label);
     memberList.Children.Add(row);
    }
   }
  }
  catch(OperationCanceledException){}catch{if(room==selected.Id)memberTitle.Text="Участники недоступны";}
 }
 async Task Send()
 {
  if(sending)return;
  Room? selected=rooms.SelectedItem as Room;
  // Since && binds tighter than ||, the message is empty only when there is no text, no screenshot
  // and no sticker.
  if(selected is null||!selected.Allowed||string.IsNullOrWhiteSpace(input.Text)&&pendingScreens.Count==0&&pendingSticker is null||screenBusy||lifetime is null)return;
  string text=input.Text;
  string fingerprint=ComposeFingerprint(text);sending=true;
  send.IsEnabled=input.IsEnabled=false;
  // The same content to the same room reuses retryId, so a retry after failure sends the same id;
  // new content gets a fresh Guid.
  if(retryBody!=fingerprint||retryRoom!=selected.Id){retryBody=fingerprint;retryRoom=selected.Id;retryId=Guid.NewGuid().ToString();}
  try
  {
   using JsonDocument _=await session.ChatRequest("messages",ComposePayload(selected.Id,text,retryId),lifetime.Token);
   drafts.Remove(selected.Id);
   // The composer is cleared only if the user has not edited it while the request ran.
   if(room==selected.Id&&ComposeFingerprint(input.Text)==fingerprint){input.Clear();replyTo=null;pendingSticker=null;pendingScreens.Clear();UpdateExtras();}
   composeDrafts.Remove(selected.Id);retryId=retryBody=retryRoom=null;
   if(room==selected.Id)await Load(null);
  }catch(OperationCanceledException){}catch(Exception exception){status.Text=exception is LicenseException ?exception.Message:"Не удалось отправить. Текст сохранён, повторите попытку.";}finally
  {
   sending=false;
   // Uses the room selected now, which may differ from the one sent to.
   send.IsEnabled=input.IsEnabled=(rooms.SelectedItem as Room)?.Allowed==true;
  }
 }
 async Task AttachScreen(byte[] bytes,string name)
 {
  if(session.AccountRole is not "admin"and not "support")
  {
   status.Text="Скриншоты могут отправлять только Owner и Support.";return;
  }
  // At most four screenshots can be pending.
  if(sending||screenBusy||pendingScreens.Count>=4||rooms.SelectedItem is not Room selected||!selected.Allowed||lifetime is null)return;
  // 8 × 1024 × 1024 = 8,388,608 bytes, checked on the raw bytes before Base64 encoding.
  if(bytes.Length>8*1024*1024){status.Text="Скриншот — до 8 МБ";return;}
  screenBusy=true;send.IsEnabled=false;status.Text="Загружаем скриншот…";
  // Without a catch, failures reach the caller, while finally still releases screenBusy.
  try
  {
   using JsonDocument response=await session.ChatRequest("messages",new{room=selected.Id,action="upload",name,data=Convert.ToBase64String(bytes)},lifetime.Token);
   // An upload that finishes after the user switched rooms is discarded.
   if(this.room==selected.Id)
   {
    pendingScreens.Add(response.RootElement.Clone());UpdateExtras();status.Text="Скриншот прикреплён. Нажмите «Отправить».";
   }
  }
  finally{screenBusy=false;send.IsEnabled=!sending&& (rooms.SelectedItem as Room)?.Allowed==true;}
 }
}
