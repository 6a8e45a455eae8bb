/*
 * A WPF grid for community chat: it lists rooms and shows message history fetched through the
 * session's ChatRequest calls. From it the user can write, reply, react, delete and attach items,
 * and it also tracks read markers and mentions. A DispatcherTimer calls Poll every four seconds.
 * Poll refreshes the room list when more than four seconds have passed, keeps the previous
 * selection where possible, and then loads messages while the view is visible. Any room switch,
 * whether by the user or by Poll, increments generation, saves the old room's text draft and
 * compose extras, restores the new room's, and clears cached messages and history. The lifetime
 * token source exists only from Loaded or becoming visible until Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Path = System.Windows.Shapes.Path;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Shapes; using System.Windows.Threading; using NAudio.Wave; using Forms = System.Windows.Forms;

namespace ValviNor.UI;

sealed partial class CommunityChatsView : Grid
{
    readonly LicenseClient session;
    readonly ListBox rooms = new();
    readonly StackPanel history = new();
    readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock heading = new() { FontSize = 22, FontWeight = FontWeights.SemiBold }, status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBox input = new() { AcceptsReturn = true, MaxLength = 2000, MinHeight = 58, TextWrapping = TextWrapping.Wrap };
    readonly Button send = new() { Content = "Отправить →" }, earlier = new() { Content = "Загрузить предыдущие" };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// lifetime is null outside the loaded period, and Poll and Delete return early while it is.
    /// busy stops Poll from overlapping itself. refreshing mutes the SelectionChanged handler while
    /// Poll rebuilds the room list. generation is incremented on every room switch.
    /// </summary>
    CancellationTokenSource? lifetime; bool busy, sending, refreshing; int generation;
    string? renderedSignature;
    bool olderAvailable;
    DateTime roomRefresh;
    /// <summary>
    /// oldest is the paging cursor passed to Load by the "earlier" button, and it is reset to null
    /// on each room switch.
    /// </summary>
    string? room, oldest, retryBody, retryRoom, retryId;
    readonly Dictionary<string, JsonElement> messages = [];
    readonly Dictionary<string, string> drafts = [];
    JsonElement? replyTo;
    string? pendingSticker;
    List<JsonElement> pendingScreens = [];
    /// <summary>
    /// Per-room reply target, sticker and screens, saved and restored by SwitchExtras. The screens
    /// list is copied both ways, so later edits in one room do not change another room's saved
    /// list.
    /// </summary>
    readonly Dictionary<string, (JsonElement? reply, string? sticker, List<JsonElement> screens)> composeDrafts = [];
    readonly StackPanel extraBar = new();
    readonly StackPanel searchPanel = new();
    readonly TextBox searchText = new() { Width = 180, MaxLength = 200 }, searchAuthor = new() { Width = 150, MaxLength = 100 }, searchFrom = new() { Width = 115, MaxLength = 10 }, searchTo = new() { Width = 115, MaxLength = 10 };
    string searchQuery = "", authorQuery = "", fromQuery = "", toQuery = "";
    bool screenBusy;
    string? jumpId;
    bool browsingOriginal;
    readonly Button latestButton = new() { Content = "К новым сообщениям ↓", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
    readonly Dictionary<string, FrameworkElement> messageViews = [];
    /// <summary>
    /// Set on each user room selection from knownRead, falling back to the room's LastReadId when
    /// it parses as a number, and to 0 otherwise.
    /// </summary>
    readonly Dictionary<string, ulong> readMarkers = [];
    readonly Dictionary<string, ulong> knownRead = [];
    readonly HashSet<string> notified = [];
    bool notificationsReady;
    JsonElement? latestMention;
    Forms.NotifyIcon? mentionIcon;
    readonly TextBlock mentionNotice = Text("", "Accent", 11);
    readonly Dictionary<string, byte[]> screenCache = [];
    readonly HashSet<string> expandedScreens = [];
    readonly StackPanel memberList = new();
    readonly TextBlock memberTitle = Text("УЧАСТНИКИ", "Muted", 10);
    readonly Dictionary<long, JsonElement> memberData = [];
    DateTime membersAt;
    string? membersRoom;
    readonly Dictionary<string, NoticeSetting> noticeSettings = [];
    bool noticeSettingsLoaded;
    readonly Popup mentionPicker = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Top };
    readonly ListBox mentionChoices = new() { MaxHeight = 220 };
    int mentionStart = -1;
    readonly HashSet<string> reactionsBusy = [];
    bool markingRead;

    internal event Action? MentionRequested;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    /// <summary>
    /// True when any of the four search fields holds text. SwitchExtras clears all four, so this is
    /// false right after a room switch.
    /// </summary>
    bool Searching => searchQuery.Length + authorQuery.Length + fromQuery.Length + toQuery.Length > 0;

    internal CommunityChatsView(LicenseClient session, bool preview = false)
    {
        this.session = session; BuildLayout();
        InitNotifications();
        // Only real vertical scrolling marks messages read. Extent or viewport changes without
        // vertical movement report a VerticalChange of 0 and are ignored.
        scroll.ScrollChanged += async (_, e) => { if (e.VerticalChange != 0) await MarkViewedRead(); };
        send.Click += async (_, _) => await Send();
        // Plain Enter sends. Shift+Enter falls through, so AcceptsReturn inserts a newline. Enter
        // is also left alone while the mention picker is open or when another handler already
        // handled the key.
        input.PreviewKeyDown += async (_, e) => { if (!e.Handled && !mentionPicker.IsOpen && e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; await Send(); } };
        // Skipped while Poll repopulates the list. The read marker prefers the locally known
        // value, so with knownRead 120 and server LastReadId "95" the marker becomes 120. With
        // neither value and an unparsable LastReadId it becomes 0.
        rooms.SelectionChanged += async (_, _) => { if (refreshing) return; generation++; if (room != null) drafts[room] = input.Text; var oldRoom = room; room = (rooms.SelectedItem as Room)?.Id; SwitchExtras(oldRoom, room); if (rooms.SelectedItem is Room selectedRoom) readMarkers[selectedRoom.Id] = knownRead.TryGetValue(selectedRoom.Id, out var known) ? known : ulong.TryParse(selectedRoom.LastReadId, out var serverKnown) ? serverKnown : 0; input.Text = room != null && drafts.TryGetValue(room, out var d) ? d : ""; messages.Clear(); oldest = null; history.Children.Clear(); await Load(); };
        earlier.Click += async (_, _) => await Load(oldest);
        timer.Tick += async (_, _) => await Poll();
        // Preview mode never creates lifetime or starts the timer. The ??= keeps one token source
        // across repeated Loaded and visibility events.
        Loaded += async (_, _) => { if (preview) return; lifetime ??= new(); timer.Start(); await Poll(); };
        IsVisibleChanged += async (_, _) => { if (preview || !IsVisible) return; lifetime ??= new(); timer.Start(); await Poll(); };
        // Cancelling and nulling lifetime makes in-flight requests stop and later Poll or Delete
        // calls return early. The tray icon and desktop notices are released here too.
        Unloaded += (_, _) => { timer.Stop(); lifetime?.Cancel(); lifetime = null; mentionIcon?.Dispose(); mentionIcon = null; DesktopChatNotice.CloseAll(); };
    }

    async Task Poll()
    {
        // Poll awaits network calls, so without this flag timer ticks and visibility events could
        // run it concurrently.
        if (busy || lifetime is null) return; busy = true;
        try
        {
            // roomRefresh starts at DateTime's default value, so the first poll always fetches
            // rooms. Afterwards strictly more than four seconds must elapse, so a tick at exactly
            // four seconds skips the refresh.
            if ((DateTime.UtcNow - roomRefresh).TotalSeconds > 4)
            {
                // This local shadows the rooms field, which is why the ListBox is reached through
                // this.rooms below.
                using var rooms = await session.ChatRequest("rooms", null, lifetime.Token);
                ObserveActivity(rooms.RootElement);
                ObserveMentions(rooms.RootElement);
                // Clearing and refilling the ListBox raises SelectionChanged. The refreshing flag
                // makes the handler ignore those events, and the finally block resets it even if
                // ChatRules throws.
                var selected = room; refreshing = true;
                try
                {
                    this.rooms.Items.Clear();
                    foreach (var r in ChatRules.Rooms(rooms.RootElement)) this.rooms.Items.Add(r);
                    this.rooms.SelectedItem = ChatRules.Keep(this.rooms.Items.Cast<Room>(), selected);
                    room = (this.rooms.SelectedItem as Room)?.Id;
                }
                finally { refreshing = false; }
                // Runs when the previous room disappeared or nothing was selected before. It
                // mirrors the user selection handler but does not set a read marker.
                if (selected != room)
                {
                    SwitchExtras(selected, room); generation++;
                    if (selected != null) drafts[selected] = input.Text;
                    input.Text = room != null && drafts.TryGetValue(room, out var d) ? d : ""; messages.Clear(); oldest = null; history.Children.Clear();
                }
                roomRefresh = DateTime.UtcNow;
            }
            // The room list, activity and mentions keep refreshing while hidden, because the timer
            // is not stopped on hide, but history loads only while visible.
            if (IsVisible) await Load();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // An authorization failure wipes everything shown and disables composing, while other
            // errors keep the content and show a retry message. The status shows the
            // LicenseException text when there is one and a generic message otherwise.
            if (exception is LicenseException { StatusCode: 401 or 403 })
            {
                messages.Clear();
                history.Children.Clear();
                renderedSignature = null;
                memberList.Children.Clear();
                memberData.Clear();
                send.IsEnabled = input.IsEnabled = false;
            }
            status.Text = exception is LicenseException ? exception.Message : "Не удалось обновить чаты. Повторяем подключение…";
        }
        finally { busy = false; }
    }

    async Task Delete(string selected, string id)
    {
        // Nothing is sent unless the user confirms and the view is still loaded.
        if (MessageBox.Show("Удалить сообщение?", "Чаты", MessageBoxButton.YesNo) != MessageBoxResult.Yes || lifetime is null) return;
        // History reloads only if the user is still in the room the message was deleted from.
        try { using var _ = await session.ChatRequest("delete", new { room = selected, id }, lifetime.Token); if (room == selected) await Load(); }
        catch (OperationCanceledException) { }
        catch (Exception) { status.Text = "Не удалось удалить сообщение."; }
    }

    /// <summary>
    /// The XAML is parsed anew on every call. The triggers give hovered rows the hover brush and
    /// selected rows the field brush with semibold text.
    /// </summary>
    static Style ChannelStyle()
    {
        return (Style)System.Windows.Markup.XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ListBoxItem"><Setter Property="Foreground" Value="{DynamicResource MutedBrush}"/><Setter Property="Padding" Value="10,8"/><Setter Property="Margin" Value="8,2"/><Setter Property="HorizontalContentAlignment" Value="Stretch"/><Setter Property="Cursor" Value="Hand"/><Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ListBoxItem"><Border x:Name="Row" Background="Transparent" CornerRadius="5" Padding="{TemplateBinding Padding}"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Row" Property="Background" Value="{DynamicResource ChatHoverBrush}"/><Setter Property="Foreground" Value="{DynamicResource TextBrush}"/></Trigger><Trigger Property="IsSelected" Value="True"><Setter TargetName="Row" Property="Background" Value="{DynamicResource ChatFieldBrush}"/><Setter Property="Foreground" Value="{DynamicResource TextBrush}"/><Setter Property="FontWeight" Value="SemiBold"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
""")!;
    }

    static FrameworkElement ChatIcon(string name)
    {
        // Any name other than reply, delete or more falls to the default face path, which is how
        // "smile" is drawn.
        var data = name switch
        {
            "reply" => "M9,4 L3,9 L9,14 M3,9 L13,9 C17,9 18,12 18,16",
            "delete" => "M4,5 L16,5 M8,5 L8,2 L12,2 L12,5 M6,5 L7,18 L13,18 L14,5 M9,8 L9,15 M11,8 L11,15",
            "more" => "M4,9 L4,11 M10,9 L10,11 M16,9 L16,11",
            _ => "M10,1 A9,9 0 1 1 9.99,1 M6,7 L6,8 M14,7 L14,8 M5,12 Q10,18 15,12",
        };
        return new Path
        {
            Data = Geometry.Parse(data),
            Stroke = AppTheme.Token("Muted"),
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
        };
    }

    void AddHoverActions(Border bubble, Grid row, JsonElement message, string selected)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The toolbar starts transparent and ignores hits. It sits over the row's top-right corner
        // through a negative top margin across three columns, and the handlers below reveal it on
        // hover or keyboard focus.
        var toolbar = new Border { Child = actions, Background = AppTheme.Token("ChatRail"), BorderBrush = AppTheme.Token("ChatLine"), BorderThickness = new(1), CornerRadius = new(6), Padding = new(2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, -18, 0, 0), Opacity = 0, IsHitTestVisible = false };
        Grid.SetColumnSpan(toolbar, 3);
        row.Children.Add(toolbar);
        // Buttons appear in creation order: the two quick reactions, add reaction, reply, the
        // optional delete, then more.
        foreach (var emoji in new[] { "👍", "❤\uFE0F" })
        {
            Button quick = Action(ChatEmoji.Image(emoji, 18), emoji == "👍" ? "Нравится" : "Сердце");
            // The message id is read on each click, so the JSON must carry a string "id" property
            // or GetProperty throws.
            quick.Click += async (_, _) => await ToggleReaction(selected, message.GetProperty("id").GetString()!, emoji, false);
        }
        Button add = Action(ChatIcon("smile"), "Добавить реакцию");
        add.Click += (_, _) => OpenEmojiPicker(add, async emoji => await ToggleReaction(selected, message.GetProperty("id").GetString()!, emoji, false));
        Action(ChatIcon("reply"), "Ответить").Click += (_, _) => { replyTo = message; UpdateExtras(); input.Focus(); };
        // Delete is offered only when the message's canDelete flag is true. A missing flag throws
        // while building the row.
        if (message.GetProperty("canDelete").GetBoolean())
        {
            Action(ChatIcon("delete"), "Удалить сообщение").Click += async (_, _) => await Delete(selected, message.GetProperty("id").GetString()!);
        }
        Button more = Action(ChatIcon("more"), "Другие действия");
        more.Click += (_, _) => ShowMoreMenu(more, message, selected);
        bubble.MouseEnter += (_, _) => { toolbar.Opacity = 1; toolbar.IsHitTestVisible = true; };
        // If keyboard focus is still inside the bubble, the toolbar stays visible after the mouse
        // leaves.
        bubble.MouseLeave += (_, _) => { if (!bubble.IsKeyboardFocusWithin) { toolbar.Opacity = 0; toolbar.IsHitTestVisible = false; } };
        bubble.IsKeyboardFocusWithinChanged += (_, e) => { var visible = e.NewValue is true; toolbar.Opacity = visible ? 1 : 0; toolbar.IsHitTestVisible = visible; };
        // Each button gets a borderless template that shows a ChatLine border on hover, an
        // automation name equal to its tooltip, and is appended to the toolbar.
        Button Action(FrameworkElement icon, string tip)
        {
            var action = new Button { Content = icon, ToolTip = tip, Style = (Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\"><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Button\"><Border Background=\"Transparent\" BorderBrush=\"Transparent\" BorderThickness=\"1\" CornerRadius=\"5\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Margin=\"{TemplateBinding Padding}\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter Property=\"BorderBrush\" Value=\"{DynamicResource ChatLineBrush}\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>")! };
            AutomationProperties.SetName(action, tip);
            actions.Children.Add(action);
            return action;
        }
    }

    /// <summary>
    /// The extras are read from the current fields at call time, so the payload reflects the reply,
    /// sticker and screens as they are when this runs.
    /// </summary>
    object ComposePayload(string selected, string text, string clientId)
    {
        return new { room = selected, text, clientId, replyTo = replyTo?.GetProperty("id").GetString(), sticker = pendingSticker, attachments = pendingScreens.Select(x => x.GetProperty("id").GetString()).ToArray() };
    }

    /// <summary>
    /// Room and clientId are left out, so the same text with the same extras gives an identical
    /// string in any room.
    /// </summary>
    string ComposeFingerprint(string text)
    {
        return JsonSerializer.Serialize(new { text, replyTo = replyTo?.GetProperty("id").GetString(), sticker = pendingSticker, attachments = pendingScreens.Select(x => x.GetProperty("id").GetString()).ToArray() });
    }

    /// <summary>
    /// The old room's extras are saved before the new room's are loaded. When the new room has
    /// nothing saved, all three extras are cleared.
    /// </summary>
    void SwitchExtras(string? oldRoom, string? newRoom)
    {
        if (oldRoom != null) composeDrafts[oldRoom] = (replyTo, pendingSticker, pendingScreens.ToList());
        if (newRoom != null && composeDrafts.TryGetValue(newRoom, out var saved))
        {
            replyTo = saved.reply;
            pendingSticker = saved.sticker;
            pendingScreens = saved.screens.ToList();
        }
        else
        {
            replyTo = null;
            pendingSticker = null;
            pendingScreens = [];
        }
        ResetOriginal();
        // Search fields and the original-browsing state are reset on every switch, and
        // UpdateExtras then redraws the compose bar for the restored extras.
        searchQuery = authorQuery = fromQuery = toQuery = "";
        searchText.Clear();
        searchAuthor.Clear();
        searchFrom.Clear();
        searchTo.Clear();
        UpdateExtras();
    }
}
