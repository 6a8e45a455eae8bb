/*
 * Shows a searchable phone book of game-server contacts: a server picker, a search box and a find
 * button sit above a virtualized list of contact cards. Picker and search changes write into the
 * shared PhoneBook and call Render. Render asks the book for the current server's matches and
 * swaps the list's ItemsSource only when their fingerprint changes, and a two-second timer repeats
 * Render while the view is loaded. Each list item is a ContactPresenter that finds this view
 * through a binding and asks it to build the card, whose buttons either open an SMS dialog or
 * place a call through PhoneBookActions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
namespace ValviNor.UI;
sealed class PhoneBookView:StackPanel
{
 /// <summary>
 /// These controls are kept in fields because Render, the card buttons and the event lambdas update
 /// them after construction.
 /// </summary>
 readonly ComboBox realm;readonly TextBox search;readonly TextBlock status,count;readonly ListBox contacts;
 static Brush Brush(string value)=>AppTheme.Brush(value);
 internal PhoneBookView()
 {
  realm=new(){MinWidth=160,Margin=new(0,0,12,0)};
  search=new(){MinWidth=220,Padding=new(9),ToolTip="Поиск по нику, номеру или маске"};
  status=new(){Margin=new(0,12,0,12),TextWrapping=TextWrapping.Wrap};
  contacts=new(){MaxHeight=620,BorderThickness=new(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch};
  count=new(){FontSize=11,Margin=new(0,0,0,12)};
  // The first entry is a plain string, not a ComboBoxItem, so picking it leaves ManualServer null
  // and the picker text in the Text colour.
  realm.Items.Add("Автоматически");
  foreach(var server in GameServers.All)
  {
   // Tag carries the server name that SelectionChanged copies into ManualServer and uses to pick
   // the matching Server theme token.
   var item=new ComboBoxItem{Content=server.Name,Tag=server.Name,ToolTip=server.Endpoint};
   item.Foreground=AppTheme.Token("Server"+server.Name);
   realm.Items.Add(item);
  }
  realm.SelectedIndex=0;
  var find=new Button{Content="Найти / обновить",Margin=new(12,0,0,0)};
  // The button only pushes the trimmed query and asks for a sync; the list itself redraws on the
  // next Render, from a tick or another event.
  find.Click+=(_,_)=>{PhoneBook.Shared.SearchQuery=search.Text.Trim();PhoneBook.Shared.RequestSync();};
  var controls=new WrapPanel{Children={realm,search,find}};
  var shell=new StackPanel{Margin=new(18),Children={controls,status}};
  Children.Add(new Border{Child=shell,CornerRadius=new(14),BorderThickness=new(1),BorderBrush=AppTheme.Token("Line"),Background=AppTheme.Token("Card"),Margin=new(0,0,0,20)});
  // Recycling reuses item containers while scrolling, so each ContactPresenter must rebuild its
  // card whenever its DataContext changes.
  VirtualizingPanel.SetIsVirtualizing(contacts,true);
  VirtualizingPanel.SetVirtualizationMode(contacts,VirtualizationMode.Recycling);
  ScrollViewer.SetCanContentScroll(contacts,true);
  ScrollViewer.SetHorizontalScrollBarVisibility(contacts,ScrollBarVisibility.Disabled);
  var presenter=new FrameworkElementFactory(typeof(ContactPresenter));
  // A binding with no path and a FindAncestor source sets Owner to the nearest enclosing
  // PhoneBookView itself, which is how each presenter reaches ContactCard.
  presenter.SetBinding(ContactPresenter.OwnerProperty,new Binding{RelativeSource=new(RelativeSourceMode.FindAncestor,typeof(PhoneBookView),1)});
  contacts.ItemTemplate=new DataTemplate{VisualTree=presenter};
  count.Foreground=Brush("#8BA7BB");Children.Add(count);Children.Add(contacts);
  realm.SelectionChanged+=(_,_)=>{
   if(realm.SelectedItem is ComboBoxItem selected)realm.Foreground=AppTheme.Token("Server"+selected.Tag);else realm.Foreground=AppTheme.Token("Text");
   PhoneBook.Shared.ManualServer=(realm.SelectedItem as ComboBoxItem)?.Tag as string;
   Render();
   PhoneBook.Shared.RequestSync();
  };
  search.TextChanged+=(_,_)=>{PhoneBook.Shared.SearchQuery=search.Text.Trim();Render();};
  // While the view is loaded, Render runs every two seconds so the list follows changes in the
  // shared PhoneBook that no event here reports.
  refresh=new(){Interval=TimeSpan.FromSeconds(2)};
  refresh.Tick+=(_,_)=>Render();
  Loaded+=(_,_)=>{refresh.Start();Render();SmsDialogs.Shared.OpenRequested+=ShowDialogs;};
  // Stopping the timer and unsubscribing on Unloaded keeps the shared SmsDialogs from calling into
  // a view that is no longer shown; Loaded adds both back.
  Unloaded+=(_,_)=>{refresh.Stop();SmsDialogs.Shared.OpenRequested-=ShowDialogs;};
 }
 // "Написать" opens the dialogs page (12) of the shell this book is shown in.
 void ShowDialogs(){for(DependencyObject? node=this;node!=null;node=VisualTreeHelper.GetParent(node)??LogicalTreeHelper.GetParent(node))if(node is HarvestShell shell){shell.SelectPage(12);return;}}
 Border ContactCard(PhoneBook.Contact contact)
 {
  var row=new Grid{Margin=new(16,12,16,12)};
  row.ColumnDefinitions.Add(new(){Width=new(46)});row.ColumnDefinitions.Add(new());row.ColumnDefinitions.Add(new(){Width=System.Windows.GridLength.Auto});
  var avatar=new Border{Width=34,Height=34,CornerRadius=new(11),Background=AppTheme.Token("Active"),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left};
  // Initials take the first letter of up to two underscore-separated parts: night_owl gives NO,
  // solo gives S, and a nickname of only underscores gives an empty avatar.
  var initials=new string(contact.Nickname.Split(new[]{'_'},StringSplitOptions.RemoveEmptyEntries).Take(2).Select(x=>char.ToUpperInvariant(x[0])).ToArray());
  avatar.Child=new TextBlock{Text=initials,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=Brush("#8DE7D3"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
  row.Children.Add(avatar);
  var texts=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
  var identity=SmsDialogs.Shared.ContactIdentity(contact.Server,contact.Phone,contact.Nickname);
  var mask=SmsDialogs.IdentityMask(identity);
  var heading=new WrapPanel{Orientation=Orientation.Horizontal};
  // The mask badge is added only when IdentityMask returns non-empty text.
  if(mask.Length>0)heading.Children.Add(new Border{Child=new TextBlock{Text=mask,FontSize=11,Foreground=Brush("#A5F5DF")},CornerRadius=new(8),Background=Brush("#254C51"),BorderBrush=Brush("#69C8B3"),BorderThickness=new(1),Padding=new(7,3,7,3),Margin=new(0,0,8,0)});
  heading.Children.Add(new TextBlock{Text=SmsDialogs.IdentityName(identity),FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brush("#EDF4FC"),TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center});
  texts.Children.Add(heading);
  texts.Children.Add(new TextBlock{Text=contact.Phone,FontSize=14,FontFamily=new("Consolas"),Foreground=Brush("#86DCC8"),Margin=new(0,5,0,0)});
  Grid.SetColumn(texts,1);row.Children.Add(texts);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new(12,0,0,0)};
  // True builds the SMS button and false the call button; both route to Contact with the same
  // flag.
  foreach(var sms in new[]{true,false})
  {
   var button=new Button{Content=sms?"✉  Написать":"☎  Позвонить",FontSize=11,Padding=new(12,9,12,9),Margin=new(6,0,0,0),Foreground=AppTheme.Token(sms?"Accent":"Text"),Background=AppTheme.Token(sms?"Active":"Surface"),BorderBrush=AppTheme.Token("Line")};
   button.Click+=async(_,_)=>await Contact(contact,sms);
   actions.Children.Add(button);
  }
  Grid.SetColumn(actions,2);row.Children.Add(actions);
  var card=new Border{Child=row,CornerRadius=new(13),BorderThickness=new(1),BorderBrush=AppTheme.Token("Line"),Background=AppTheme.Token("Card"),Margin=new(0,0,0,8)};
  // Hovering swaps to the Active and Accent tokens, and leaving restores the Card and Line tokens
  // used at creation.
  card.MouseEnter+=(_,_)=>{card.Background=AppTheme.Token("Active");card.BorderBrush=AppTheme.Token("Accent");};
  card.MouseLeave+=(_,_)=>{card.Background=AppTheme.Token("Card");card.BorderBrush=AppTheme.Token("Line");};
  return card;
 }
 /// <summary>
 /// SMS hands the contact to SmsDialogs and returns at once. A call awaits PhoneBookActions.Send
 /// and shows the returned text in status, where the next Render, at most about two seconds later,
 /// writes the server line over it.
 /// </summary>
 async Task Contact(PhoneBook.Contact contact,bool sms)
 {
  if(sms){SmsDialogs.Shared.Open(contact);return;}
  status.Text=await PhoneBookActions.Send(contact);
 }
 void Render()
 {
  var book=PhoneBook.Shared;var server=book.CurrentServer;
  status.Text=server==null?"Текущий сервер: не определён":"Текущий сервер: "+server;
  // Without a known current server the list is emptied rather than searched.
  var results=server==null?Array.Empty<PhoneBook.Contact>():book.Search(server,search.Text.Trim());
  // Each result contributes server, identity and phone, joined with a bar, so a changed identity,
  // phone, order or count yields a different string.
  var fingerprint=string.Join("|",results.Select(x=>x.Server+":"+SmsDialogs.Shared.ContactIdentity(x.Server,x.Phone,x.Nickname)+":"+x.Phone));
  // Skipping an unchanged list keeps the 2-second ticks from replacing ItemsSource, which would
  // rebuild every card, and keeps its count text. The ItemsSource check forces the first render
  // through even when nothing matches.
  if(fingerprint==rendered&&contacts.ItemsSource!=null)return;
  rendered=fingerprint;contacts.ItemsSource=results;
  count.Text=$"КОНТАКТЫ  ·  {results.Length}";
  // An empty result replaces the count line with the not-found hint.
  if(results.Length==0)count.Text="Контакты не найдены. Попробуйте другой ник, номер или маску.";
 }
 readonly DispatcherTimer refresh;string rendered="";
 internal sealed class ContactPresenter:ContentControl
 {
  /// <summary>
  /// A change of Owner, which the binding makes once the item is in the tree, rebuilds the card.
  /// </summary>
  public static readonly DependencyProperty OwnerProperty=DependencyProperty.Register("Owner",typeof(PhoneBookView),typeof(ContactPresenter),new PropertyMetadata(null,(d,_)=>((ContactPresenter)d).Refresh()));
  public ContactPresenter(){HorizontalContentAlignment=HorizontalAlignment.Stretch;DataContextChanged+=(_,_)=>Refresh();Loaded+=(_,_)=>Refresh();}
  void Refresh()
  {
   // A card appears only when both an owner view and a Contact data context are present; otherwise
   // Content is cleared.
   Content=GetValue(OwnerProperty) is PhoneBookView owner&&DataContext is PhoneBook.Contact contact?owner.ContactCard(contact):null;
  }
 }
}
