/*
 * Adds display text to Room records and gives the community chats view a paged list of the users
 * who reacted with one emoji, a toggle for the current user's reaction, and cleanup on unload.
 * ReactorList keeps a cursor between pages and a running flag, so its next button cannot start a
 * second request while one is pending. Both the reactor requests and the reaction toggle depend on
 * the view's lifetime token source, which OnUnloaded cancels and clears.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ValviNor.UI;

sealed partial record Room
{
    public string ChannelLabel => "#  " + Name;
    /// <summary>
    /// Mentions win over unread: Mentions 2 and Unread 5 give "@ 2", Mentions 0 and Unread 5 give
    /// "+5", and both zero give an empty badge.
    /// </summary>
    public string Badge => Mentions > 0 ? "@ " + Mentions : Unread > 0 ? "+" + Unread : "";
    public string Label => Name;
}

internal sealed partial class CommunityChatsView : Grid
{
    private sealed record NoticeSetting(string Mode = "default", bool Desktop = true, bool Sound = false);
    private sealed record MentionChoice(string Name, string Role, ImageSource? Avatar)
    {
        public string Initial => Name.Length > 0 ? Name.Substring(0, 1) : "?";
    }

    private sealed class ReactorList(CommunityChatsView view, Popup popup, StackPanel list, TextBlock loading, Button next, string id, string selected, string emoji)
    {
        private bool running;
        /// <summary>
        /// Paging cursor sent as after; it is 0 for the first page and again once the server
        /// reports no further page.
        /// </summary>
        private long after;

        public async Task LoadAsync()
        {
            // Ignores clicks while a page is loading and does nothing after the view has been
            // unloaded.
            if (running || view.lifetime == null)
                return;
            running = true;
            next.IsEnabled = false;
            try
            {
                try
                {
                    using JsonDocument doc = await view.session.ChatRequest("rooms?reactors=" + id + "&reactionRoom=" + Uri.EscapeDataString(selected) + "&emoji=" + Uri.EscapeDataString(emoji) + "&after=" + after, null, view.lifetime.Token);
                    // If the popup closed during the request, the results are dropped, but finally
                    // still resets the flag and the button.
                    if (!popup.IsOpen)
                        return;
                    list.Children.Remove(loading);
                    foreach (JsonElement user in doc.RootElement.GetProperty("users").EnumerateArray())
                    {
                        string name = user.GetProperty("name").GetString();
                        string role = user.GetProperty("role").GetString();
                        Grid row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                        row.ColumnDefinitions.Add(new ColumnDefinition());
                        row.Children.Add(view.Avatar(name, user.GetProperty("id").GetInt64(), false, role, 32));
                        StackPanel info = new StackPanel();
                        TextBlock title = Text(name, "Text", 12);
                        title.Foreground = RoleBrush(role);
                        info.Children.Add(title);
                        info.Children.Add(Text(role, "Muted", 10));
                        Grid.SetColumn(info, 1);
                        row.Children.Add(info);
                        list.Children.Add(row);
                    }
                    // Earlier pages' rows stay in the list, so this shows only when no user has
                    // been added at all.
                    if (list.Children.Count == 0)
                        list.Children.Add(Text("Реакций больше нет", "Muted", 12));
                    JsonElement cursor = doc.RootElement.GetProperty("nextCursor");
                    // A null nextCursor ends paging: after drops to 0 and the next button is
                    // hidden.
                    after = cursor.ValueKind == JsonValueKind.Null ? 0 : cursor.GetInt64();
                    next.Visibility = after > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    loading.Text = "Не удалось загрузить список.";
                }
            }
            finally
            {
                running = false;
                next.IsEnabled = true;
            }
        }

        public async void OnNextClick(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Adds the reaction unless the message already lists this emoji as mine, in which case it
    /// removes it; with no reactions property the reaction is added.
    /// </summary>
    private async Task ToggleReaction(JsonElement message, string selected, string emoji)
    {
        bool add = true;
        if (message.TryGetProperty("reactions", out JsonElement reactions))
        {
            foreach (JsonElement reaction in reactions.EnumerateArray())
            {
                if (reaction.GetProperty("emoji").GetString() == emoji)
                    add = !reaction.GetProperty("mine").GetBoolean();
            }
        }
        await React(selected, message.GetProperty("id").GetString(), emoji, add);
    }

    /// <summary>
    /// Cancelling before clearing lifetime ends pending requests, and the null makes later
    /// LoadAsync calls return at once.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        timer.Stop();
        lifetime?.Cancel();
        lifetime = null;
        mentionIcon?.Dispose();
        mentionIcon = null;
        DesktopChatNotice.CloseAll();
    }
}
