/*
 * Adds replies, pending attachments, stickers, message search, jumping to an original message and
 * mention notifications to the community chat view. BuildFeatures runs during setup. It wraps the
 * composer with a bar of pending extras and adds a sticker button, a toggleable search panel, a
 * "latest" button and a mention notice to the header. It also hooks Ctrl+V for clipboard
 * screenshots. Search, jump and "latest" reload the list the same way: bump generation, clear
 * messages and the rendered signature, then Load(null), with SearchSuffix supplying the current
 * filters. ObserveMentions tracks read markers and raises sound or desktop notices, and
 * AddMessageFeatures gives each rendered row a reply card and a context menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValviNor.UI;

internal sealed partial class CommunityChatsView : Grid
{
	/// <summary>
	/// Rebuilds the extras bar from nothing out of replyTo, pendingScreens and pendingSticker. Each
	/// close button clears its own piece of state and calls back in, so the bar is redrawn from
	/// state rather than edited in place.
	/// </summary>
	private void UpdateExtras()
	{
		extraBar.Children.Clear();
		if (replyTo is { } reply)
		{
			DockPanel panel = new();
			Button close = new() { Content = "×", Padding = new Thickness(5), ToolTip = "Отменить ответ" };
			close.Click += (_, _) => { replyTo = null; UpdateExtras(); };
			DockPanel.SetDock(close, Dock.Right); panel.Children.Add(close);
			panel.Children.Add(Text("↪ Ответ: " + reply.GetProperty("author").GetString() + " · " + reply.GetProperty("text").GetString(), "Muted", 11));
			extraBar.Children.Add(panel);
		}
		foreach (var screen in pendingScreens.ToArray())
		{
			DockPanel panel = new();
			Button close = new() { Content = "×", Padding = new Thickness(5) };
			// Each lambda captures its own screen element, so a click removes exactly that pending
			// attachment.
			close.Click += (_, _) => { pendingScreens.Remove(screen); UpdateExtras(); };
			DockPanel.SetDock(close, Dock.Right); panel.Children.Add(close);
			panel.Children.Add(Text("▧ " + screen.GetProperty("name").GetString(), "Muted", 11));
			extraBar.Children.Add(panel);
		}
		if (pendingSticker is not null)
		{
			WrapPanel panel = new(); panel.Children.Add(Sticker(pendingSticker, 60));
			Button close = new() { Content = "×", Padding = new Thickness(6) };
			close.Click += (_, _) => { pendingSticker = null; UpdateExtras(); };
			panel.Children.Add(close); extraBar.Children.Add(panel);
		}
		// With no reply, screenshot or sticker pending, the bar takes no space above the composer.
		extraBar.Visibility = extraBar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Each call appends another set of buttons and handlers to the header, composer and input, so
	/// it belongs in one-time setup.
	/// </summary>
	private void BuildFeatures(Border footer, Grid composer, StackPanel header)
	{
		// If the composer was the footer's child, it must be detached before being added to the
		// stack, since a WPF element can have only one parent.
		footer.Child = null;
		StackPanel stack = new();
		extraBar.Margin = new Thickness(20, 8, 20, 0); extraBar.Visibility = Visibility.Collapsed;
		stack.Children.Add(extraBar); stack.Children.Add(composer); footer.Child = stack;
		// A sticker is a catalog emoji sent large: the picker sets the pending sticker, which the bar
		// above the composer shows until it is sent or removed.
		Button sticker = new() { Content = ChatEmoji.Image("😊", 20), ToolTip = "Стикер", Padding = new Thickness(8), Margin = new Thickness(6,0,0,0), VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
		// Maps the picked emoji back to its catalog code; First throws if the emoji is not in
		// ChatEmoji.Catalog.
		sticker.Click += (_, _) => OpenEmojiPicker(sticker, emoji => { pendingSticker = ChatEmoji.Catalog.First(e => e.Emoji == emoji).Code; UpdateExtras(); });
		// The sticker button gets a new auto-width column at index 2 of the composer grid.
		composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); Grid.SetColumn(sticker, 2); composer.Children.Add(sticker);
		// The negative top margin pulls the right-aligned button up beside the content above it in
		// the header.
		Button search = new() { Content = "⌕ Поиск", Background = AppTheme.Token("ChatField"), BorderBrush = AppTheme.Token("ChatLine"), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8,4,8,4), Margin = new Thickness(0,-22,0,0) };
		search.Click += (_, _) => searchPanel.Visibility = searchPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
		header.Children.Add(search);
		WrapPanel fields = new();
		// Pairs each search box with its label; the two date boxes expect ГГГГ-ММ-ДД, which
		// ApplySearch checks.
		foreach (var item in new (TextBox box, string label)[] { (searchText, "Текст"), (searchAuthor, "Автор"), (searchFrom, "С даты: ГГГГ-ММ-ДД"), (searchTo, "По дату: ГГГГ-ММ-ДД") })
		{ StackPanel field = new() { Margin = new Thickness(0,8,8,0) }; field.Children.Add(Text(item.label, "Muted", 10)); item.box.MinHeight = 32; field.Children.Add(item.box); fields.Children.Add(field); }
		searchPanel.Children.Add(fields);
		WrapPanel buttons = new() { Margin = new Thickness(0,8,0,0) };
		Button run = new() { Content = "Найти", Padding = new Thickness(10,5,10,5) }; run.Click += async (_, _) => await ApplySearch(); buttons.Children.Add(run);
		// Clearing the boxes and then running ApplySearch copies the empty values into the queries
		// and reloads the unfiltered list.
		Button reset = new() { Content = "Сбросить", Padding = new Thickness(10,5,10,5), Margin = new Thickness(6,0,0,0) }; reset.Click += async (_, _) => { searchText.Clear(); searchAuthor.Clear(); searchFrom.Clear(); searchTo.Clear(); await ApplySearch(); };
		buttons.Children.Add(reset); searchPanel.Children.Add(buttons);
		searchPanel.Visibility = Visibility.Collapsed; header.Children.Add(searchPanel);
		latestButton.Margin = new Thickness(0,7,0,0);
		// Leaves the jump view: ResetOriginal clears jumpId, so SearchSuffix no longer carries it,
		// then the newest messages are loaded and scrolled to the end.
		latestButton.Click += async (_, _) => { ResetOriginal(); generation++; messages.Clear(); renderedSignature = null; await Load(null); scroll.ScrollToEnd(); };
		header.Children.Add(latestButton);
		mentionNotice.Margin = new Thickness(0,7,0,0); header.Children.Add(mentionNotice);
		mentionNotice.Cursor = Cursors.Hand;
		mentionNotice.MouseLeftButtonUp += async (_,_) => await OpenMention();
		input.PreviewKeyDown += async (_, e) =>
		{
			// Only Ctrl+V with an image available is intercepted; any other key, including a plain
			// text paste, passes through to the TextBox.
			if (e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0 || !ClipboardScreen.Available()) return;
			// Handled is set before the role check, so a refused image paste also inserts nothing
			// into the text box.
			e.Handled = true;
			if (session.AccountRole != "admin" && session.AccountRole != "support") { status.Text = "Скриншоты могут отправлять только Owner и Support."; return; }
			try
			{
				var image = await ClipboardScreen.Read();
				if (image is null) { status.Text = "В буфере обмена нет доступного изображения."; return; }
				await AttachScreen(image, "Скриншот.png");
			}
			catch (LicenseException error) { status.Text = error.Message; }
			catch (Exception) { status.Text = "Не удалось прочитать изображение из буфера обмена. Повторите вставку."; }
		};
	}

	/// <summary>
	/// Both date fields are checked before any state changes, so an invalid date leaves the current
	/// filters and list untouched.
	/// </summary>
	private async Task ApplySearch()
	{
		foreach (string value in new[] { searchFrom.Text, searchTo.Text })
			if (!ChatRules.ValidDate(value)) { status.Text = "Дата должна быть в формате ГГГГ-ММ-ДД"; return; }
		ResetOriginal();
		// Trimmed copies are stored, so later edits in the boxes have no effect until the next
		// search.
		searchQuery = searchText.Text.Trim(); authorQuery = searchAuthor.Text.Trim(); fromQuery = searchFrom.Text.Trim(); toQuery = searchTo.Text.Trim();
		generation++; messages.Clear(); renderedSignature = null; await Load(null);
	}

	/// <summary>
	/// Combines the four stored queries with jumpId into the filter suffix built by
	/// ChatRules.Filters.
	/// </summary>
	private string SearchSuffix() => ChatRules.Filters(searchQuery, authorQuery, fromQuery, toQuery, jumpId);

	private void ResetOriginal()
	{
		jumpId = null; browsingOriginal = false; latestButton.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// A message already shown is just scrolled to; otherwise all filters are cleared and the list
	/// is reloaded around jumpId.
	/// </summary>
	private async Task Jump(string id)
	{
		// The Contains check matters because messageViews can still hold a view that is no longer
		// in history.
		if (messageViews.TryGetValue(id, out FrameworkElement? existing) && history.Children.Contains(existing))
		{ existing.BringIntoView(); return; }
		searchText.Clear(); searchAuthor.Clear(); searchFrom.Clear(); searchTo.Clear();
		searchQuery = authorQuery = fromQuery = toQuery = "";
		jumpId = id; browsingOriginal = true; latestButton.Visibility = Visibility.Visible;
		generation++; messages.Clear(); renderedSignature = null;
		try
		{
			await Load(null);
			if (messageViews.TryGetValue(id, out FrameworkElement? loaded)) { loaded.BringIntoView(); return; }
			status.Text = "Исходное сообщение удалено или недоступно.";
		}
		finally
		{ if (!browsingOriginal) jumpId = null; }
	}

	private async void MentionClicked(object sender, EventArgs e)
	{
		await OpenMention();
	}

	private async Task OpenMention()
	{
		if (latestMention is { } mention) await OpenNotification(mention);
	}

	/// <summary>
	/// MentionRequested fires even when the room is then not found or not allowed; otherwise the
	/// room is selected before the jump.
	/// </summary>
	private async Task OpenNotification(JsonElement mention)
	{
		MentionRequested?.Invoke();
		Room? target = rooms.Items.Cast<Room>().FirstOrDefault(r => r.Id == mention.GetProperty("room").GetString());
		if (target is null || !target.Allowed) return;
		rooms.SelectedItem = target;
		await Jump(mention.GetProperty("id").GetString()!);
	}

	private void ObserveMentions(JsonElement data)
	{
		// knownRead keeps the highest lastReadId seen per room, while readMarkers keeps the first
		// one seen. Example: "15" then "12" leaves knownRead at 15 and readMarkers at 15; "12"
		// then "15" gives 15 and 12.
		if (data.TryGetProperty("rooms", out JsonElement list))
			foreach (JsonElement room in list.EnumerateArray())
				if (room.TryGetProperty("lastReadId", out var read) && ulong.TryParse(read.GetString(), out ulong value))
				{
					string id = room.GetProperty("id").GetString()!;
					knownRead[id] = Math.Max(knownRead.GetValueOrDefault(id), value);
					if (!readMarkers.ContainsKey(id)) readMarkers[id] = value;
				}
		if (!data.TryGetProperty("mentions", out JsonElement mentions)) return;
		// Only the first mention is kept. It is cloned so it stays usable after the parsed
		// document is gone.
		latestMention = mentions.GetArrayLength() > 0 ? mentions[0].Clone() : null;
		mentionNotice.Text = mentions.GetArrayLength() > 0 ? $"Вас упомянули · {mentions.GetArrayLength()}" : "";
		var candidates = ChatRules.Candidates(mentions, data);
		foreach (var candidate in candidates.Values)
		{
			JsonElement message = candidate.message;
			string channel = message.GetProperty("room").GetString()!;
			string id = message.GetProperty("id").GetString()!; string key = channel + ":" + id;
			// Rooms without a stored setting use mode "default" with sound on and desktop notices
			// off.
			NoticeSetting setting = noticeSettings.GetValueOrDefault(channel, new NoticeSetting("default", true, false));
			// notified.Add removes duplicates by room:id. On the first call notificationsReady is
			// still false, so existing mentions are recorded but not announced.
			if (notified.Add(key) && notificationsReady)
			{
				// A message counts as read if its room is open, the view is visible, the launcher
				// is active and the scroll is within 30 pixels of the bottom.
				bool currentlyRead = room == channel && IsVisible && LauncherActive() && scroll.ScrollableHeight - scroll.VerticalOffset < 30;
				if (NotificationAllowed(setting.Mode, candidate.personal, currentlyRead))
				{
					if (setting.Sound) System.Media.SystemSounds.Asterisk.Play();
					if (setting.Desktop)
					{
						// Cloned because the desktop notice callback may run after the source JSON
						// is gone.
						JsonElement notification = message.Clone();
						DesktopChatNotice.ShowMessage((candidate.personal ? "Вас упомянули" : "Новое сообщение") + " · " + (rooms.Items.Cast<Room>().FirstOrDefault(r => r.Id == channel)?.Name ?? "Общение"), message.GetProperty("author").GetString() + ": " + message.GetProperty("text").GetString(), async () => await OpenNotification(notification));
					}
				}
			}
		}
		notificationsReady = true;
	}

	private bool IsPersonalMention(JsonElement message) => message.TryGetProperty("mentioned", out JsonElement value) && value.ValueKind == JsonValueKind.True;

	private TextBlock MessageText(JsonElement message)
	{
		string text = message.GetProperty("text").GetString() ?? "";
		TextBlock block = Text("", "Text", 13);
		int offset = 0;
		foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"@[\p{L}\p{N}_-]{2,32}"))
		{
			block.Inlines.Add(new System.Windows.Documents.Run(text[offset..match.Index]));
			block.Inlines.Add(new System.Windows.Documents.Run(match.Value) { Foreground = AppTheme.Token(IsPersonalMention(message) ? "MentionText" : "Accent"), Background = AppTheme.Token(IsPersonalMention(message) ? "MentionHover" : "Active") });
			offset = match.Index + match.Length;
		}
		block.Inlines.Add(new System.Windows.Documents.Run(text[offset..]));
		return block;
	}

	private void AddMessageFeatures(StackPanel content, Grid row, JsonElement message, string selected)
	{
		// The reply card is inserted first in the content, and clicking it jumps to the original
		// message.
		if (message.TryGetProperty("reply", out JsonElement reply) && reply.ValueKind == JsonValueKind.Object)
		{
			string id = reply.GetProperty("id").GetString()!;
			StackPanel card = new();
			card.Children.Add(new TextBlock { Text = reply.GetProperty("author").GetString(), FontWeight = FontWeights.SemiBold, FontSize = 11, Foreground = AppTheme.Token("Accent") });
			card.Children.Add(new TextBlock { Text = reply.GetProperty("text").GetString(), FontSize = 12, Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, MaxHeight = 38, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,3,0,0) });
			Border border = new() { Child = card, BorderBrush = AppTheme.Token("Accent"), BorderThickness = new Thickness(3,0,0,0), Background = AppTheme.Token("ChatField"), CornerRadius = new CornerRadius(4), Padding = new Thickness(10,7,10,7) };
			Button jump = new() { Content = border, ToolTip = "Перейти к оригиналу", HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0), Margin = new Thickness(0,0,0,9), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
			jump.Click += async (_, _) => await Jump(id);
			content.Children.Insert(0, jump);
		}
		ContextMenu menu = new() { Background = AppTheme.Token("ChatRail"), BorderBrush = AppTheme.Token("ChatLine"), Foreground = AppTheme.Token("Text") };
		MenuItem replyItem = new() { Header = "Ответить" };
		JsonElement source = message.Clone();
		// selected is the room the row was rendered for; replying is ignored once another room is
		// open.
		replyItem.Click += (_, _) => { if (room != selected) return; replyTo = source; UpdateExtras(); input.Focus(); };
		menu.Items.Add(replyItem);
		MenuItem copyText = new() { Header = "Копировать текст" };
		copyText.Click += (_, _) => Clipboard.SetText(source.GetProperty("text").GetString() ?? "");
		menu.Items.Add(copyText);
		// GetProperty and GetBoolean throw if canDelete is missing or not a boolean.
		if (message.GetProperty("canDelete").GetBoolean())
		{
			MenuItem delete = new() { Header = "Удалить сообщение" };
			delete.Click += async (_, _) => await Delete(selected, message.GetProperty("id").GetString()!);
			menu.Items.Add(delete);
		}
			// The context menu opens in its own popup outside the view's visual tree, so the theme
			// dictionary is merged into it directly.
			menu.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(ThemeSource, UriKind.Relative) });
		row.ContextMenu = menu;
	}
}
