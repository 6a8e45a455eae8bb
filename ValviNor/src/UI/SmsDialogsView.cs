/*
 * Shows a two-pane SMS and call history for the signed-in game account: a searchable conversation
 * list on the left and a chat of message bubbles with a compose box and call button on the right.
 * The view rebuilds the list in Refresh, which runs on a one-second timer, on
 * PhoneBook.Shared.Changed, and on search or server-choice edits. Refresh skips the rebuild when
 * neither the account key nor SmsDialogs.Shared.Revision has changed. Picking a conversation goes
 * through SelectContact, which swaps per-contact drafts and redraws the chat. Sending captures the
 * target and text first, so switching contacts during the await clears the right draft. Messages
 * count as read only while the chat is scrolled to the bottom and this process owns the foreground
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValviNor.UI;

internal sealed class SmsDialogsView : Grid {
	/// <summary>
	/// DisplayMemberPath is set here but cleared further down, before the item template is
	/// assigned.
	/// </summary>
	private readonly ListBox conversations=new() { DisplayMemberPath="Label", Background=Brushes.Transparent, BorderThickness=new(0), Foreground=AppTheme.Token("Text") };
	private readonly ComboBox serverChoice=new() { Margin=new(0,0,0,12), Padding=new(8) };
	private readonly Button call=new() { Content="☎", ToolTip="Позвонить", Padding=new(12,7,12,7), Margin=new(12,0,0,16) };
	private readonly TextBox search=new() { Padding=new(10), Margin=new(0,0,0,12), ToolTip="Ник, маска или телефон" };
	private readonly TextBlock heading=new() { Text="Выберите диалог", FontSize=18, Margin=new(0,0,0,12) }, maskText=new() { FontSize=11, FontWeight=FontWeights.SemiBold, Foreground=AppTheme.Token("Accent") }, contactDetails=new() { FontSize=11, Foreground=AppTheme.Token("Muted"), Margin=new(0,5,0,0) };
	private readonly Border maskBadge =new() { CornerRadius=new(8), Background=AppTheme.Token("Active"), BorderBrush=AppTheme.Token("Accent"), BorderThickness=new(1), Padding=new(8,4,8,4), Margin=new(0,0,10,0), VerticalAlignment=VerticalAlignment.Center, Visibility=Visibility.Collapsed };
	private readonly StackPanel bubbles=new();
	private readonly ScrollViewer history=new() { VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled };
	/// <summary>
	/// The 120-character limit matches the counter text and the tooltips on the send button and
	/// input.
	/// </summary>
	private readonly TextBox input=new() { MaxLength=120, MinHeight=44, Padding=new(10), TextWrapping=TextWrapping.Wrap };
	private readonly TextBlock status=new() { Text="SMS и звонки сохраняются в вашем аккаунте.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,0) };
	/// <summary>
	/// Each tick calls Refresh, which is cheap when nothing changed because of the revision check.
	/// </summary>
	private readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(1) };
	private PhoneBook.Contact? selected;
	/// <summary>
	/// True while an SMS send is awaited; it keeps the send button disabled even if the input
	/// changes meanwhile.
	/// </summary>
	private bool sending;
	private Border panel=null!, listPanel=null!;
	private Grid right=null!;
	/// <summary>
	/// Unsent input per contact, keyed "nickname:server:phone" so each account keeps separate
	/// drafts for the same phone.
	/// </summary>
	private readonly Dictionary<string,string> drafts=[];
	/// <summary>
	/// drawnContact holds "server:phone" of the last drawn chat and is ":" when nothing is
	/// selected; renderedServer holds the "server:nickname" key of the last rebuilt list.
	/// </summary>
	private string? drawnContact, renderedServer;
	/// <summary>
	/// -1 never matches a real revision, so setting it forces the next Refresh to rebuild the list.
	/// </summary>
	private int revision=-1;
	private TextBlock counter=null!;private Button send=null!;
	/// <summary>
	/// Both the list and the call button follow the current account's server, not the server combo
	/// box.
	/// </summary>
	private string ViewedServer => GameAccounts.Current?.Server;
	private static Brush Brush(string hex)=>AppTheme.Brush(hex);
	internal SmsDialogsView() {
		HorizontalAlignment=HorizontalAlignment.Stretch;MinHeight=220;
		ColumnDefinitions.Add(new() { Width=new(220) });ColumnDefinitions.Add(new());
		// The notification toggle sits in row 0 and spans both columns above the list and chat
		// panels.
		PersonalNotificationToggle dialogNotifications=new("dialogs","Лог в Telegram · только входящие SMS и звонки") { VerticalAlignment=VerticalAlignment.Top, Margin=new(0,0,0,14), MinHeight=44 };Grid.SetColumnSpan(dialogNotifications,2);Children.Add(dialogNotifications);
		// List
		ScrollViewer.SetHorizontalScrollBarVisibility(conversations,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(conversations,ScrollBarVisibility.Auto);
		conversations.HorizontalContentAlignment=HorizontalAlignment.Stretch;
		Style itemStyle=new(typeof(ListBoxItem));
		itemStyle.Setters.Add(new Setter(ListBoxItem.ForegroundProperty,AppTheme.Token("Text")));
		// The border is named "Frame" so the selection and hover triggers can target its
		// background by TargetName.
		FrameworkElementFactory border=new(typeof(Border));border.Name="Frame";border.SetValue(Border.CornerRadiusProperty,new CornerRadius(10));border.SetValue(Border.BackgroundProperty,Brushes.Transparent);
		FrameworkElementFactory content=new(typeof(ContentPresenter));content.SetValue(MarginProperty,new Thickness(10,8,10,8));border.AppendChild(content);
		ControlTemplate template=new(typeof(ListBoxItem)){VisualTree=border};
		Trigger selectedTrigger=new(){Property=ListBoxItem.IsSelectedProperty,Value=true};selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty,AppTheme.Token("Active"),"Frame"));selectedTrigger.Setters.Add(new Setter(ListBoxItem.ForegroundProperty,AppTheme.Token("Text")));template.Triggers.Add(selectedTrigger);
		Trigger hoverTrigger=new(){Property=IsMouseOverProperty,Value=true};hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty,Brush("#294158"),"Frame"));template.Triggers.Add(hoverTrigger);
		itemStyle.Setters.Add(new Setter(Control.TemplateProperty,template));itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,8,10,8)));itemStyle.Setters.Add(new Setter(MarginProperty,new Thickness(0,3,0,3)));
		conversations.ItemContainerStyle=itemStyle;
		DockPanel listHost=new() { Margin=new(12) };TextBlock listTitle=new TextBlock { Text="ПЕРЕПИСКИ", FontSize=11, FontWeight=FontWeights.SemiBold, Foreground=AppTheme.Token("Muted"), Margin=new(0,0,0,14) };DockPanel.SetDock(listTitle,Dock.Top);listHost.Children.Add(listTitle);
		// Index 0 is a placeholder entry before the known servers; the combo stays collapsed.
		serverChoice.Items.Add("Текущий сервер");foreach(string server in PhoneBook.Servers)serverChoice.Items.Add(server);serverChoice.SelectedIndex=0;
		DockPanel.SetDock(serverChoice,Dock.Top);serverChoice.Visibility=Visibility.Collapsed;listHost.Children.Add(serverChoice);
		// Resetting revision makes Refresh rebuild even when the account key and data revision are
		// unchanged.
		serverChoice.SelectionChanged+=(_,_)=>{revision=-1;Refresh();};
		Grid searchBox=WithPlaceholder(search,"Ник, маска или телефон");DockPanel.SetDock(searchBox,Dock.Top);listHost.Children.Add(searchBox);
		listHost.Children.Add(conversations);
		listPanel=new() { Child=listHost,CornerRadius=new(16),Background=AppTheme.Token("Card"),BorderBrush=AppTheme.Token("Line"),BorderThickness=new(1),Margin=new(0,0,14,0) };
		Grid.SetRow(listPanel,1);Children.Add(listPanel);
		// WPF throws if both DisplayMemberPath and ItemTemplate are set, so the path is cleared
		// before the template below is assigned.
		conversations.DisplayMemberPath="";
		FrameworkElementFactory itemTemplate=new(typeof(StackPanel));itemTemplate.SetValue(MarginProperty,new Thickness(4,5,4,5));
		FrameworkElementFactory dock=new(typeof(DockPanel));
		// The unread badge is docked right and shown only when the item's HasUnread is true.
		FrameworkElementFactory badge=new(typeof(Border));badge.SetValue(DockPanel.DockProperty,Dock.Right);badge.SetValue(Border.CornerRadiusProperty,new CornerRadius(8));badge.SetValue(Border.BorderThicknessProperty,new Thickness(1));badge.SetValue(Border.BorderBrushProperty,Brush("#69C8B3"));badge.SetValue(Border.BackgroundProperty,Brush("#254C51"));badge.SetValue(Border.PaddingProperty,new Thickness(6,2,6,2));badge.SetValue(MarginProperty,new Thickness(8,0,0,0));badge.SetBinding(VisibilityProperty,new Binding("HasUnread"){Converter=new BooleanToVisibilityConverter()});
		FrameworkElementFactory badgeText=new(typeof(TextBlock));badgeText.SetBinding(TextBlock.TextProperty,new Binding("Badge"));badgeText.SetValue(TextBlock.ForegroundProperty,Brush("#A5F5DF"));badgeText.SetValue(TextBlock.FontSizeProperty,11.0);badge.AppendChild(badgeText);dock.AppendChild(badge);
		FrameworkElementFactory nickname=new(typeof(TextBlock));nickname.SetBinding(TextBlock.TextProperty,new Binding("DisplayName"));nickname.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold);nickname.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);nickname.SetValue(TextBlock.TextWrappingProperty,TextWrapping.NoWrap);
		FrameworkElementFactory details=new(typeof(TextBlock));details.SetBinding(TextBlock.TextProperty,new Binding("Details"));details.SetValue(TextBlock.FontSizeProperty,11.0);details.SetValue(TextBlock.ForegroundProperty,AppTheme.Token("Muted"));details.SetValue(MarginProperty,new Thickness(0,5,0,0));details.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
		FrameworkElementFactory identity=new(typeof(StackPanel));identity.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);identity.SetValue(MarginProperty,new Thickness(0,6,0,0));
		FrameworkElementFactory maskChip=new(typeof(Border));maskChip.SetValue(Border.BackgroundProperty,AppTheme.Token("Active"));maskChip.SetValue(Border.BorderBrushProperty,AppTheme.Token("Accent"));maskChip.SetValue(Border.BorderThicknessProperty,new Thickness(1));maskChip.SetValue(Border.CornerRadiusProperty,new CornerRadius(6));maskChip.SetValue(Border.PaddingProperty,new Thickness(6,2,6,2));maskChip.SetValue(MarginProperty,new Thickness(0,0,8,0));maskChip.SetBinding(VisibilityProperty,new Binding("HasMask"){Converter=new BooleanToVisibilityConverter()});FrameworkElementFactory maskLabel=new(typeof(TextBlock));maskLabel.SetBinding(TextBlock.TextProperty,new Binding("Mask"));maskLabel.SetValue(TextBlock.ForegroundProperty,AppTheme.Token("Accent"));maskLabel.SetValue(TextBlock.FontSizeProperty,10.0);maskChip.AppendChild(maskLabel);maskChip.SetValue(DockPanel.DockProperty,Dock.Left);maskChip.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);dock.AppendChild(maskChip);
		// This margin replaces the 0,5 top margin set on details earlier, so the later value wins.
		dock.AppendChild(nickname);itemTemplate.AppendChild(dock);details.SetValue(MarginProperty,new Thickness(0,3,0,0));identity.AppendChild(details);
		itemTemplate.AppendChild(identity);
		conversations.ItemTemplate=new(){VisualTree=itemTemplate};
		// Bubble chat
		right=new Grid { Margin=new(18) };right.RowDefinitions.Add(new() { Height=GridLength.Auto });right.RowDefinitions.Add(new());right.RowDefinitions.Add(new() { Height=GridLength.Auto });right.RowDefinitions.Add(new() { Height=GridLength.Auto });
		maskBadge.Child = maskText;
		WrapPanel titleRow=new() { Orientation=Orientation.Horizontal };titleRow.Children.Add(maskBadge);titleRow.Children.Add(heading);
		StackPanel headerText=new() { Margin=new(0,0,0,16) };headerText.Children.Add(titleRow);
		headerText.Children.Add(contactDetails);
		Grid header=new();header.ColumnDefinitions.Add(new());header.ColumnDefinitions.Add(new() { Width=GridLength.Auto });header.Children.Add(headerText);
		Grid.SetColumn(call,1);header.Children.Add(call);right.Children.Add(header);
		// A null text asks PhoneBookActions.Send for a call; afterwards the button is re-enabled
		// only if the selection still belongs to the viewed server.
		call.Click+=async(_,_)=>{if(selected is null)return;call.IsEnabled=false;try{status.Text=await PhoneBookActions.Send(selected,null);}finally{call.IsEnabled=selected is not null&&selected.Server==ViewedServer;}};
		history.Content=bubbles;Grid.SetRow(history,1);right.Children.Add(history);
		Grid compose=new() { Margin=new(0,12,0,0) };compose.ColumnDefinitions.Add(new());compose.ColumnDefinitions.Add(new() { Width=GridLength.Auto });compose.Children.Add(WithPlaceholder(input,"Написать SMS…"));send=new(){Content="Отправить",Margin=new(10,0,0,0),Padding=new(14,8,14,8)};Grid.SetColumn(send,1);compose.Children.Add(send);Grid.SetRow(compose,2);right.Children.Add(compose);
		Grid.SetRow(status,3);right.Children.Add(status);
		panel=new Border { Child=right,CornerRadius=new(16),Background=AppTheme.Token("Card"),BorderBrush=AppTheme.Token("Line"),BorderThickness=new(1) };Grid.SetColumn(panel,1);Grid.SetRow(panel,1);Children.Add(panel);
		// Theme-matched small typography and counters.
		heading.TextWrapping=TextWrapping.Wrap;heading.FontWeight=FontWeights.SemiBold;heading.FontSize=16;heading.Margin=new(0);heading.VerticalAlignment=VerticalAlignment.Center;status.FontSize=10;status.Foreground=AppTheme.Token("Muted");counter=new(){Foreground=AppTheme.Token("Muted"),FontSize=10,Margin=new(0,3,0,0)};StackPanel statusHost=new();right.Children.Remove(status);statusHost.Children.Add(counter);statusHost.Children.Add(status);Grid.SetRow(statusHost,3);right.Children.Add(statusHost);send.Content="Отправить  ↗";send.Foreground=AppTheme.Token("Muted");send.Background=Brush("#2A5559");input.TextChanged+=(_,_)=>{counter.Text=$"{input.Text.Length}/120";send.IsEnabled=!sending&&selected is not null&&!string.IsNullOrWhiteSpace(input.Text);};send.ToolTip="Отправить SMS · Enter · до 120 символов";input.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;if(send.IsEnabled)send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));}};input.ToolTip="Сообщение до 120 символов. Enter — отправить.";send.IsEnabled=false;send.Click+=async(_,_)=>{if(selected is null||string.IsNullOrWhiteSpace(input.Text))return;sending=true;send.IsEnabled=false;var target=selected;var text=input.Text;string draft=$"{GameAccounts.Current?.Nickname}:{target.Server}:{target.Phone}";try{string result=await PhoneBookActions.Send(target,text);status.Text=result+". История обновится по подтверждению в чатлоге.";if(result=="Команда SMS отправлена"){if(selected?.Server==target.Server&&selected.Phone==target.Phone)input.Clear();else if(drafts.GetValueOrDefault(draft)==text)drafts.Remove(draft);}}finally{sending=false;send.IsEnabled=selected is not null&&!string.IsNullOrWhiteSpace(input.Text);}};
		// A selected conversation becomes a new Contact with a null last field, so list clicks and
		// external openings share SelectContact's draft handling.
		conversations.SelectionChanged+=(_,_)=>{if(conversations.SelectedItem is SmsDialogs.Conversation conversation)SelectContact(new(conversation.Server,conversation.Nickname,conversation.Phone,conversation.At,null));};
		// Row 2 has zero height until AdaptLayout moves the chat panel there in narrow mode.
		RowDefinitions.Add(new() { Height=GridLength.Auto });RowDefinitions.Add(new());RowDefinitions.Add(new() { Height=new(0) });SizeChanged+=(_,_)=>AdaptLayout();history.SizeChanged+=(_,_)=>AdaptLayout();search.TextChanged+=(_,_)=>{revision=-1;Refresh();};timer.Tick+=(_,_)=>Refresh();
		// A pending Opening request is cleared before use so a later Loaded does not reopen it;
		// Unloaded detaches the handler and stops the timer.
		Loaded+=(_,_)=>{PhoneBook.Shared.Changed+=OnDataChanged;timer.Start();Refresh();if(SmsDialogs.Shared.Opening is { } opening){SmsDialogs.Shared.Opening=null;SelectContact(opening);}};Unloaded+=(_,_)=>{PhoneBook.Shared.Changed-=OnDataChanged;timer.Stop();};
	}
	/// <summary>
	/// Ignores contacts from a server other than the current account's server. The current input is
	/// saved as the outgoing contact's draft before the new contact's draft, or an empty string, is
	/// loaded.
	/// </summary>
	internal void SelectContact(PhoneBook.Contact contact) {
		GameAccounts.Profile? owner=GameAccounts.Current;if(owner is null||owner.Server!=contact.Server)return;
		if(selected is not null)drafts[$"{GameAccounts.Current?.Nickname}:{selected.Server}:{selected.Phone}"]=input.Text;if(ViewedServer!=contact.Server)serverChoice.SelectedItem=contact.Server;selected=contact;input.Text=drafts.GetValueOrDefault($"{owner.Nickname}:{contact.Server}:{contact.Phone}","");Draw();
	}
	/// <summary>
	/// The hint is not hit-testable, so clicks reach the text box; it is shown only while the box
	/// is empty.
	/// </summary>
	private static Grid WithPlaceholder(TextBox box,string text) { Grid host=new();host.Children.Add(box);TextBlock hint=new(){Text=text,Foreground=AppTheme.Token("Muted"),Margin=new(12,10,8,0),IsHitTestVisible=false,FontSize=11};host.Children.Add(hint);void Show()=>hint.Visibility=box.Text.Length==0?Visibility.Visible:Visibility.Collapsed;box.TextChanged+=(_,_)=>Show();Show();return host; }
	private void OnDataChanged() {
		revision=-1;Refresh();
	}
	/// <summary>
	/// Marks messages read first, then rebuilds only if the "server:nickname" key or the data
	/// revision moved.
	/// </summary>
	private void Refresh() {
		MarkVisibleRead();
		// For server "A" and nickname "Bob" the key is "A:Bob"; with no account it is ":".
		string? server=ViewedServer;string key=server+":"+GameAccounts.Current?.Nickname;if(key==renderedServer&&revision==SmsDialogs.Shared.Revision)return;
		// A different account or server drops the selection and the unsaved input rather than
		// carrying them over.
		if(renderedServer!=key){selected=null;input.Clear();}renderedServer=key;revision=SmsDialogs.Shared.Revision;
		// The list is rebuilt with new Conversation objects, so the old selection is remembered
		// and matched again below.
		PhoneBook.Contact? keep=selected;conversations.ItemsSource=server is null?[]:SmsDialogs.Shared.Conversations(server,search.Text.Trim());
		// Matching is by server and phone; reselecting fires SelectionChanged, which runs
		// SelectContact and writes back the same input as that contact's draft.
		if(keep is not null)conversations.SelectedItem=conversations.Items.Cast<SmsDialogs.Conversation>().FirstOrDefault(x=>x.Server==keep.Server&&x.Phone==keep.Phone);
		if(server is null)status.Text="Войдите в игровой аккаунт, чтобы открыть его переписки.";if(selected is not null&&selected.Server!=server){selected=null;input.Clear();}Draw();
	}
	/// <summary>
	/// Rebuilds every bubble from SmsDialogs.Shared.History and keeps the scroll position unless
	/// the view should stay pinned to the latest message.
	/// </summary>
	private void Draw() {
		// Pinned means within 30 px of the bottom or a different contact: with ScrollableHeight
		// 500 and offset 480 the gap is 20, so it scrolls to the end.
		MarkVisibleRead();bool pinned=history.ScrollableHeight-history.VerticalOffset<30||drawnContact!=selected?.Server+":"+selected?.Phone;double offset=history.VerticalOffset;drawnContact=selected?.Server+":"+selected?.Phone;
		call.IsEnabled=selected is not null&&selected.Server==ViewedServer;
		// The mask badge collapses when IdentityMask returns an empty string, and the server line
		// is hidden with no selection.
		bubbles.Children.Clear();string selectedIdentity=selected is null?"Выберите диалог":SmsDialogs.Shared.ContactIdentity(selected.Server,selected.Phone,selected.Nickname);heading.Text=SmsDialogs.IdentityName(selectedIdentity)+(selected is null?"":" — "+selected.Phone);string selectedMask=SmsDialogs.IdentityMask(selectedIdentity);maskText.Text=selectedMask;maskBadge.Visibility=selectedMask.Length>0?Visibility.Visible:Visibility.Collapsed;contactDetails.Text=selected?.Server??"";contactDetails.Visibility=selected is null?Visibility.Collapsed:Visibility.Visible;
		if(selected is null){bubbles.Children.Add(new TextBlock { Text="Выберите переписку слева или нажмите «Написать» в телефонной книге.",TextWrapping=TextWrapping.Wrap,Foreground=AppTheme.Token("Muted"),Margin=new(16,60,16,0)});return;}
		// Outgoing bubbles align right on the "Active" background with a 36 px left margin. Bubble
		// width is history width minus 48, clamped to 80–480: 300 gives 252, 100 gives 80, 600
		// gives 480.
		foreach(SmsDialogs.Message message in SmsDialogs.Shared.History(selected.Server,selected.Phone)){StackPanel inner=new();inner.Children.Add(new TextBlock { Text=(message.Kind=="call"?"☎  ":"")+message.Text,TextWrapping=TextWrapping.Wrap,Foreground=AppTheme.Token("Text")});inner.Children.Add(new TextBlock { Text=$"{(message.Outgoing?"Вы":"Входящее")} · {message.At.ToLocalTime():dd.MM HH:mm}",FontSize=10,Foreground=AppTheme.Token("Muted"),Margin=new(0,6,0,0)});bubbles.Children.Add(new Border { Child=inner,Background=AppTheme.Token(message.Outgoing?"Active":"Surface"),CornerRadius=new(12),Padding=new(12),Margin=new(message.Outgoing?36:0,0,message.Outgoing?0:36,10),HorizontalAlignment=message.Outgoing?HorizontalAlignment.Right:HorizontalAlignment.Left,MaxWidth=Math.Max(80,Math.Min(480,history.ActualWidth-48))});}
		if(pinned)history.ScrollToEnd();else history.ScrollToVerticalOffset(offset);
	}
	private void MarkVisibleRead() {
		// Uses the same 30 px bottom threshold as pinning in Draw, so a message counts as seen
		// only when the end of the chat is in view.
		if(!IsVisible||selected is null||history.ScrollableHeight-history.VerticalOffset>30)return;
		int processId;Native.GetWindowThreadProcessId(Native.GetForegroundWindow(),out processId);
		// Only the app's own foreground window counts, so messages arriving while another program
		// is in front stay unread.
		if(processId==Environment.ProcessId)SmsDialogs.Shared.MarkRead(selected.Server,selected.Phone);
	}
	/// <summary>
	/// Below 540 px wide the chat panel moves under the list in one column; otherwise the two sit
	/// side by side.
	/// </summary>
	private void AdaptLayout() {
		bool narrow=ActualWidth<540;
		// Wide list width is 30% clamped to 180–250: 800 px gives 240, 1000 px gives 250.
		ColumnDefinitions[0].Width=narrow?new(1,GridUnitType.Star):new(Math.Clamp(ActualWidth*0.30,180,250));
		// In narrow mode the list row is 32% of height clamped to 110–170, so a 400 px height
		// gives 128 and the chat fills the rest.
		ColumnDefinitions[1].Width=narrow?new(0):new(1,GridUnitType.Star);RowDefinitions[1].Height=narrow?new(Math.Min(170,Math.Max(110,ActualHeight*0.32))):new(1,GridUnitType.Star);RowDefinitions[2].Height=narrow?new(1,GridUnitType.Star):new(0);
		Grid.SetColumn(panel,narrow?0:1);Grid.SetRow(panel,narrow?2:1);
		listPanel.Margin=narrow?new(0,0,0,10):new(0,0,12,0);right.Margin=new(ActualWidth<700?12:18);
		// Existing bubbles get the same width clamp as in Draw, so resizing does not wait for a
		// redraw.
		foreach(Border bubble in bubbles.Children.OfType<Border>())bubble.MaxWidth=Math.Max(80,Math.Min(480,history.ActualWidth-48));
	}
}
