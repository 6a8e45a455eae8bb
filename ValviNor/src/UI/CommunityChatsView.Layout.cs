/*
 * Builds the community chat view in code and renders its messages, reactions and read state.
 * BuildLayout creates a fixed-width room list on the left and, on the right, a header, a scrolling
 * message history and a composer, then hands the composer and header to BuildFeatures. MessageRow
 * turns one JSON message into a row whose reaction buttons come from ReactionBar. React and
 * MarkViewedRead post to the "messages" chat route, and ShowReactors opens a popup listing who
 * reacted. The request methods return early when lifetime is null, and they use its token to
 * cancel.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ValviNor.UI;

sealed partial class CommunityChatsView : Grid
{
    /// <summary>
    /// Call this once, because every call adds two more column definitions to this grid and re-adds
    /// the shared rooms, input and send controls.
    /// </summary>
    private void BuildLayout()
    {
        Margin = new(18, 16, 18, 16);
        Background = AppTheme.Token("ChatCanvas");
        // Column 0 holds the room rail and starts at 220 pixels, which the SizeChanged handler
        // below later adjusts. Column 1 takes the remaining width.
        ColumnDefinitions.Add(new() { Width = new(220) });
        ColumnDefinitions.Add(new());

        // DockPanel fills its last child by default, so rooms is added after the top and bottom
        // blocks and takes the height between them.
        var side = new DockPanel { };
        var top = new StackPanel { Margin = new(16, 16, 16, 12) };
        top.Children.Add(new TextBlock { Text = "Общение", FontSize = 17, FontWeight = FontWeights.SemiBold });
        top.Children.Add(new TextBlock { Text = "СООБЩЕСТВО", FontSize = 10, Foreground = AppTheme.Token("Muted"),
            Margin = new(0, 16, 0, 0) });
        DockPanel.SetDock(top, Dock.Top);
        side.Children.Add(top);
        var hint = Text("Общение, вопросы и обсуждение модулей.", "Muted", 11);
        hint.Margin = new(18);
        DockPanel.SetDock(hint, Dock.Bottom);
        side.Children.Add(hint);
        rooms.Background = System.Windows.Media.Brushes.Transparent;
        rooms.BorderThickness = new(0);
        rooms.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        rooms.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // The item template binds ChannelLabel and Badge on each room item. The DataTrigger
        // collapses the badge only when Badge is exactly the empty string, so a null Badge still
        // shows an empty pill.
        rooms.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions><TextBlock Text=\"{Binding ChannelLabel}\" Foreground=\"{Binding Foreground, RelativeSource={RelativeSource AncestorType=ListBoxItem}}\" FontSize=\"13\" TextTrimming=\"CharacterEllipsis\" VerticalAlignment=\"Center\"/><Border Grid.Column=\"1\" x:Name=\"Badge\" CornerRadius=\"8\" Background=\"{DynamicResource AccentBrush}\" Padding=\"6,2\" Margin=\"8,0,0,0\" MinWidth=\"22\"><TextBlock Text=\"{Binding Badge}\" FontSize=\"10\" Foreground=\"{DynamicResource OnAccentBrush}\" FontWeight=\"Bold\" TextAlignment=\"Center\"/></Border></Grid><DataTemplate.Triggers><DataTrigger Binding=\"{Binding Badge}\" Value=\"\"><Setter TargetName=\"Badge\" Property=\"Visibility\" Value=\"Collapsed\"/></DataTrigger></DataTemplate.Triggers></DataTemplate>")!;
        side.Children.Add(rooms);
        // The Panel helper wraps the rail in a border, and the lines after it remove that border's
        // margin, corners and outline so the rail sits flush against the edge.
        var sideShell = Panel(side, "Card", new(0));
        sideShell.Margin = new(0);
        sideShell.Background = AppTheme.Token("ChatRail");
        sideShell.CornerRadius = new(0);
        sideShell.BorderThickness = new(0);
        Children.Add(sideShell);

        // The right-hand grid has three rows: the header sizes to its content, the history takes
        // the rest, and the composer sizes to its content.
        var right = new Grid();
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        right.RowDefinitions.Add(new());
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var shell = Panel(right, "Card", new(0));
        shell.Background = AppTheme.Token("ChatCanvas");
        shell.CornerRadius = new(0);
        shell.BorderBrush = AppTheme.Token("ChatLine");
        // Only the left and right edges get a border, which draws divider lines against the room
        // rail and the outer edge.
        shell.BorderThickness = new(1, 0, 1, 0);
        Grid.SetColumn(shell, 1);
        Children.Add(shell);

        BuildMembers();

        var header = new StackPanel { Margin = new(16, 12, 16, 10) };
        heading.FontSize = 16;
        header.Children.Add(heading);
        status.Foreground = AppTheme.Token("Muted"); status.FontSize = 11;
        status.Margin = new(0, 4, 0, 0); header.Children.Add(status);
        // The container style is applied here, after the template has been assigned above, and
        // both affect every room item.
        rooms.ItemContainerStyle = ChannelStyle();
        right.Children.Add(new Border { Child = header, BorderBrush = AppTheme.Token("ChatLine"), BorderThickness = new(0, 0, 0, 1) });
        // Horizontal scrolling is disabled so long message content wraps to the viewport width
        // instead of widening the history.
        scroll.Content = history; scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.Padding = new(8, 12, 8, 12);
        Grid.SetRow(scroll, 1); right.Children.Add(scroll);

        var composer = new Grid { Margin = new(14, 8, 14, 12) };
        composer.ColumnDefinitions.Add(new());
        composer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        composer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        composer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        input.Background = AppTheme.Token("ChatField");
        input.Foreground = AppTheme.Token("Text");
        input.BorderBrush = AppTheme.Token("ChatField");
        input.BorderThickness = new(1); input.Padding = new(13, 11, 13, 11);
        input.MinHeight = 44; input.MaxHeight = 120;
        input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        input.ToolTip = "Напишите сообщение…";
        // The input and the placeholder share one grid cell, so the placeholder text is drawn over
        // the empty text box.
        var inputWithHint = new Grid();
        inputWithHint.Children.Add(input);
        var placeholder = Text("Напишите сообщение…", "Muted", 13);
        placeholder.Margin = new(14, 13, 14, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Top;
        // Because the placeholder is not hit-testable, clicks pass through it to the input
        // underneath.
        placeholder.IsHitTestVisible = false;
        inputWithHint.Children.Add(placeholder);
        // The placeholder is visible only while the input text is empty. It is not hidden until
        // the first change, even if the input starts with text.
        input.TextChanged += (_, _) => placeholder.Visibility =
            input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        composer.Children.Add(inputWithHint);
        send.Content = "Отправить  ↗";
        send.Background = AppTheme.Token("Accent");
        send.Foreground = AppTheme.Token("OnAccent");
        send.BorderThickness = new(0); send.Padding = new(16, 12, 16, 12);
        send.Margin = new(10, 0, 0, 0);
        send.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(send, 1); composer.Children.Add(send);
        var composerShell = new Border { Child = composer,
            BorderBrush = AppTheme.Token("ChatLine"),
            BorderThickness = new(0, 1, 0, 0) };
        Grid.SetRow(composerShell, 2);
        right.Children.Add(composerShell);
        // BuildFeatures runs last so that the composer and header it receives already contain
        // their standard children.
        BuildFeatures(composerShell, composer, header);

        SizeChanged += (_, _) =>
        {
            // The rail shrinks to 180 pixels below an 800-pixel width. For example, at 760 wide
            // the rail is 180, and at 1024 it is 220.
            ColumnDefinitions[0].Width = new(ActualWidth < 800 ? 180 : 220);
            // The clip is rebuilt on every resize so the 10-pixel rounded corners follow the
            // current size.
            Clip = new System.Windows.Media.RectangleGeometry(new(0, 0, ActualWidth, ActualHeight), 10, 10);
        };
    }
    /// <summary>
    /// When grouped is true, the avatar and the name/time heading are left out and the vertical
    /// spacing is tighter, which makes the row read as a continuation.
    /// </summary>
    private UIElement MessageRow(System.Text.Json.JsonElement message, string? selected, bool grouped = false)
    {
        // A null author falls back to a generic user label. The role may be null, and RoleBrush
        // handles that case.
        var author = message.GetProperty("author").GetString() ?? "Пользователь";
        var role = message.GetProperty("role").GetString();
        var row = new Grid { Margin = new(0, 0, 0, 20) };
        row.ColumnDefinitions.Add(new() { Width = new(44) });
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // If authorId is missing, 0 is passed to Avatar.
        if (!grouped) row.Children.Add(Avatar(author, message.TryGetProperty("authorId", out var authorId)
            ? authorId.GetInt64() : 0, false, role));
        // Время, автор и текст находятся в одной колонке; аватар остаётся отдельным блоком слева.
        var body = new StackPanel { Margin = new(0, 1, 6, 0) };
        Grid.SetColumn(body, 1); row.Children.Add(body);
        var heading = new WrapPanel();
        var name = Text(author, "Text", 13);
        name.Foreground = RoleBrush(role); name.FontWeight = FontWeights.SemiBold;
        if (!grouped) heading.Children.Add(name);
        // Only the exact lowercase roles "owner" and "support" get a badge, while RoleBrush
        // colours names without regard to case.
        if (!grouped && (role == "owner" || role == "support"))
        {
            var badge = Panel(Text(role == "owner" ? "Owner" : "Support", "Accent", 9), "Active", new(5, 2, 5, 2));
            ((TextBlock)badge.Child).Foreground = RoleBrush(role);
            badge.Background = AppTheme.Token("ChatRail"); badge.CornerRadius = new(4);
            badge.BorderThickness = new(0);
            badge.Margin = new(8, 0, 0, 0); heading.Children.Add(badge);
        }
        // createdAt must be present and parseable, or this line throws. The value is shown in
        // local time, for example "05.03 · 14:07".
        var createdAt = DateTime.Parse(message.GetProperty("createdAt").GetString()!).ToLocalTime();
        var time = Text(createdAt.ToString("dd.MM · HH:mm"), "Muted", 10);
        time.Margin = new(10, 2, 0, 0); heading.Children.Add(time);
        // The heading is still built when grouped is true, but it is collapsed so it takes no
        // space.
        heading.Visibility = grouped ? Visibility.Collapsed : Visibility.Visible;
        body.Children.Add(heading);
        var text = MessageText(message); text.Margin = new(0, grouped ? 0 : 4, 0, 0);
        text.LineHeight = 20;
        // The text block is skipped when the text is exactly one of the two bracketed labels.
        // AddMedia below still runs for those messages.
        if (message.GetProperty("text").GetString() is not ("[Скриншот]" or "[Стикер]")) body.Children.Add(text);
        AddMessageFeatures(body, row, message, selected);
        AddMedia(body, message);
        body.Children.Add(ReactionBar(message, selected));
        // A missing "mine" property counts as not own. Own rows are capped at 760 pixels and
        // aligned right further down.
        var own = message.TryGetProperty("mine", out var mineElement) && mineElement.GetBoolean();
        row.Margin = new(0);
        // The top padding is 1 for grouped rows and 5 otherwise. The background is then made
        // transparent unless the message is a personal mention.
        var shell = Panel(row, "ChatCanvas", new(12, grouped ? 1 : 5, 12, 3));
        shell.Background = System.Windows.Media.Brushes.Transparent;
        // A personal mention gets a 3-pixel left bar plus the mention surface colour. All other
        // rows get no border.
        shell.BorderThickness = new(IsPersonalMention(message) ? 3 : 0, 0, 0, 0);
        if (IsPersonalMention(message))
        {
            shell.Background = AppTheme.Token("MentionSurface");
            shell.BorderBrush = AppTheme.Token("MentionMark");
        }
        shell.CornerRadius = new(3);
        shell.Margin = new(0, grouped ? 0 : 8, 0, grouped ? 0 : 3);
        shell.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        if (own) { row.MaxWidth = 760; row.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; }
        AddHoverActions(shell, row, message, selected);
        return shell;
    }
    /// <summary>
    /// The role is lowercased before matching. Each known role uses one colour for the "dark" theme
    /// and another for every other theme, and unknown or null roles use the normal text colour.
    /// </summary>
    private static Brush RoleBrush(string? role) => role?.ToLowerInvariant() switch
    {
        "owner" => BrushFromHex(AppTheme.Current.Name == "dark" ? "#F47782" : "#BC3148"),
        "support" => BrushFromHex(AppTheme.Current.Name == "dark" ? "#72A8FF" : "#285DB5"),
        _ => AppTheme.Token("Text")
    };

    /// <summary>
    /// Builds one toggle button per entry in the optional "reactions" array, showing the emoji, its
    /// count and whether the current user has reacted with it.
    /// </summary>
    private WrapPanel ReactionBar(System.Text.Json.JsonElement message, string? selected)
    {
        var id = message.GetProperty("id").GetString()!;
        var bar = new WrapPanel();
        if (message.TryGetProperty("reactions", out var reactions))
            foreach (var reaction in reactions.EnumerateArray())
            {
                var emoji = reaction.GetProperty("emoji").GetString()!;
                var mine = reaction.GetProperty("mine").GetBoolean();
                var stack = new StackPanel { Orientation = global::System.Windows.Controls.Orientation.Horizontal };
                stack.Children.Add(ChatEmoji.Image(emoji, 18));
                var count = new TextBlock { Text = reaction.GetProperty("count").GetInt32().ToString(),
                    Foreground = AppTheme.Token("Text"), FontSize = 12, Margin = new(5, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                    ToolTip = "Кто поставил реакцию" };
                // The count handles the left press in the preview phase and marks it handled, so
                // clicking the number opens the reactor list without toggling the reaction.
                count.PreviewMouseLeftButtonDown += async (_, e) => { e.Handled = true;
                    await ShowReactors(count, selected!, id, emoji); };
                stack.Children.Add(count);
                var button = new Button { Content = stack,
                    Padding = new(6, 3, 6, 3), MinHeight = 26, Margin = new(0, 0, 5, 0),
                    Background = AppTheme.Token(mine ? "Active" : "ChatRail"),
                    BorderBrush = AppTheme.Token(mine ? "Accent" : "ChatLine"),
                    ToolTip = mine ? "Убрать реакцию" : "Поставить реакцию" };
                // Right-clicking anywhere on the button also opens the reactor list instead of
                // toggling.
                button.PreviewMouseRightButtonUp += async (_, e) => { e.Handled = true;
                    await ShowReactors(button, selected!, id, emoji); };
                // Clicking sends active as the opposite of this message's snapshot of "mine", so
                // an existing reaction is removed and a missing one is added.
                button.Click += async (_, _) => await React(selected!, id, emoji, !mine);
                bar.Children.Add(button);
            }
        // The margin is set only when buttons exist, so a message without reactions gets no extra
        // space.
        if (bar.Children.Count > 0) bar.Margin = new(0, 5, 0, 2);
        return bar;
    }
    /// <summary>
    /// Opens the emoji picker. For the picked emoji, it sets the reaction if the current user has
    /// not already reacted with it, and removes it if they have.
    /// </summary>
    private void PickReaction(System.Windows.FrameworkElement target,
        System.Text.Json.JsonElement message, string selected) => ChatEmoji.Open(target, async emoji =>
    {
        var id = message.GetProperty("id").GetString()!;
        // This checks the message JSON captured when the row was built, not a reloaded copy.
        var mine = message.TryGetProperty("reactions", out var items) && System.Linq.Enumerable.Any(items.EnumerateArray(),
            reaction => reaction.GetProperty("emoji").GetString() == emoji && reaction.GetProperty("mine").GetBoolean());
        await React(selected, id, emoji, !mine);
    });
    /// <summary>
    /// Sends one reaction change for a message in room selected, then reloads if that room is still
    /// open.
    /// </summary>
    private async Task React(string selected, string id, string emoji, bool active)
    {
        // The key combines room, message and emoji, so different emojis on the same message can be
        // sent at the same time.
        var reactionKey = selected + ":" + id + ":" + emoji;
        if (lifetime is null) { status.Text = "Откройте чат повторно для отправки реакции."; return; }
        // If the same key is already in flight, the call returns without sending, so repeated
        // clicks do not send duplicate requests.
        if (!reactionsBusy.Add(reactionKey)) return;
        try
        {
            using (await session.ChatRequest("messages",
                new { room = selected, action = "reaction", id, emoji, active }, lifetime.Token))
            {
                // The reload is skipped when the user has switched rooms while the request was
                // running.
                if (room == selected) await Load(null);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (room == selected) status.Text = ex is LicenseException ? ex.Message : "Не удалось изменить реакцию."; }
        finally { reactionsBusy.Remove(reactionKey); }
    }
    /// <summary>
    /// Opens a popup under target with a loading line, a scrollable list and a hidden "show more"
    /// button, and then lets ReactorList fill them.
    /// </summary>
    private async Task ShowReactors(System.Windows.FrameworkElement target, string selected,
        string id, string emoji)
    {
        if (lifetime is null) return;
        var panel = new StackPanel();
        panel.Children.Add(Text("Кто поставил " + emoji, "Text", 14));
        var list = new StackPanel { Margin = new(0, 12, 0, 0) };
        var loading = Text("Загрузка…", "Muted", 12);
        list.Children.Add(loading);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 280,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var next = new Button { Content = "Показать ещё", Visibility = Visibility.Collapsed,
            Margin = new(0, 8, 0, 0) };
        panel.Children.Add(next);
        // With StaysOpen set to false, the popup closes when the user clicks outside it.
        var popup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            AllowsTransparency = true, StaysOpen = false, VerticalOffset = 5,
            Child = Panel(panel, "Card", new(16)) };
        ((Border)popup.Child).Width = 290;
        ((Border)popup.Child).Resources.MergedDictionaries.Add(new() { Source = new(ThemeSource, UriKind.Relative) });
        // The popup is opened before any data arrives, so the loading text appears at once.
        popup.IsOpen = true;
        long after = 0;
        bool running = false;
        async Task Show(CancellationToken token)
        {
            if (running) return; running = true;
            try
            {
                using var response = await session.ChatRequest("reactions", new { room = selected, id, emoji,
                    after = after.ToString() }, token);
                var data = response.RootElement.GetProperty("data");
                var users = data.GetProperty("users");
                if (after == 0) list.Children.Remove(loading);
                foreach (var user in users.EnumerateArray())
                {
                    var row = new StackPanel { Orientation = global::System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 2, 0, 2) };
                    row.Children.Add(Avatar(user.GetProperty("nickname").GetString() ?? "Пользователь",
                        user.GetProperty("userId").GetInt64(), true, user.GetProperty("role").GetString(), 24));
                    row.Children.Add(new TextBlock { Text = user.GetProperty("nickname").GetString(),
                        Foreground = AppTheme.Token("Text"), FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) });
                    list.Children.Add(row);
                }
                var updated = long.Parse(data.GetProperty("after").GetString()!);
                if (users.GetArrayLength() == 0 && after == 0)
                    list.Children.Add(Text("Пока никто не поставил реакцию.", "Muted", 12));
                after = updated;
                next.Visibility = data.GetProperty("hasMore").GetBoolean() ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { list.Children.Add(Text(ex is LicenseException ? ex.Message : "Не удалось загрузить список.", "Muted", 12)); }
            finally { running = false; }
        }
        // The list pages through the allowed "rooms?reactors=" route.
        var reactors = new ReactorList(this, popup, list, loading, next, id, selected, emoji);
        // The "show more" button is wired to ReactorList before the first page loads.
        next.Click += reactors.OnNextClick;
        await reactors.LoadAsync();
    }
    /// <summary>Проверяет, что активное окно принадлежит текущему процессу.</summary>
    private static bool LauncherActive()
    {
        // Compares the foreground window's owning process with this process. It returns false when
        // no window is in the foreground.
        var activeWindow = GetForegroundWindow();
        if (activeWindow == nint.Zero) return false;
        GetWindowThreadProcessId(activeWindow, out var processId);
        return processId == Environment.ProcessId;
    }
    /// <summary>
    /// Marks the newest loaded message as read, but only when the user is actually looking at the
    /// bottom of the current room.
    /// </summary>
    private async Task MarkViewedRead()
    {
        // The request is skipped if one is already running, the view is hidden, another app is in
        // front, a search or jump is active, there is no lifetime or room, or the history is
        // scrolled 30 pixels or more above the bottom.
        if (markingRead || !IsVisible || !LauncherActive() || Searching || jumpId is not null || lifetime is null
            || room is null || messages.Count == 0 || scroll.ScrollableHeight - scroll.VerticalOffset >= 30) return;
        var selected = room;
        // Message keys are parsed as unsigned numbers, so "10" counts as newer than "9". Any key
        // that cannot be parsed throws here.
        var last = messages.Keys.Max(ulong.Parse);
        // If this room is already known to be read up to last or beyond, no request is sent.
        if (knownRead.GetValueOrDefault(selected) >= last) return;
        markingRead = true;
        try
        {
            using (await session.ChatRequest("messages", new { room = selected, action = "read",
                lastId = last.ToString(System.Globalization.CultureInfo.InvariantCulture) }, lifetime.Token))
            {
                // Both maps are updated only after the server accepted the read.
                knownRead[selected] = last;
                readMarkers[selected] = last;
                // Текущий список комнат уже может кешироваться; следующая перерисовка обязана его перечитать.
                roomRefresh = DateTime.MinValue;
                if (room == selected)
                {
                    // The unread divider is removed only if the same room is still shown. The
                    // array copy allows removal while the children are enumerated.
                    foreach (var divider in history.Children.OfType<TextBlock>()
                        .Where(t => Equals(t.Tag, "unread-divider")).ToArray())
                        history.Children.Remove(divider);
                    renderedSignature = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (LicenseException)
        {
        }
        catch (HttpRequestException)
        {
        }
        finally
        {
            // The flag is cleared on every path, so a failed or cancelled attempt does not block
            // later ones.
            markingRead = false;
        }
    }
    /// <summary>
    /// Parses a colour string such as "#BC3148" into a new solid brush.
    /// </summary>
    internal static Brush BrushFromHex(string color) => new System.Windows.Media.SolidColorBrush(
        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
}

sealed partial record Room(string Id, string Name, string Description, bool Allowed, int Unread,
    string LastReadId = "0", int Mentions = 0);
