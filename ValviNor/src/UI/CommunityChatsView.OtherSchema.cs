/*
 * Handles the chat view's events and builds each chat message as WPF elements in the history
 * panel. Switching rooms stashes the outgoing draft, records a read marker, clears `messages`,
 * `oldest` and `history`, and then calls `Load`. Loading, visibility and the timer drive `Poll`,
 * and Enter or the send button calls `Send`. `RenderMessage` turns one message JSON element into a
 * row with its quote, markdown body, reaction chips, Moscow-time stamp, optional failure menu,
 * telemetry button, screenshot loader and a hover toolbar. The row's handlers reach back into
 * shared state such as `room`, `failed`, `screenCache`, `expandedScreens`, `session` and
 * `lifetime`.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValviNor.UI;

internal sealed partial class CommunityChatsView : Grid
{
	async void OnRoomChanged(object? sender, SelectionChangedEventArgs args)
	{
		// While `refreshing` is set, a selection change is dropped entirely: no draft is saved,
		// the room is not switched and nothing loads.
		if (refreshing)
		{
			return;
		}
		generation++;
		if (room != null)
		{
			// The draft is stored under the room being left, so this must run before `room` is
			// overwritten on the next lines.
			drafts[room] = input.Text;
		}
		var previousRoom = room;
		// `room` becomes null when nothing, or a non-Room item, is selected; the input is then
		// cleared below.
		room = (rooms.SelectedItem as Room)?.Id;
		SwitchExtras(previousRoom, room);
		if (rooms.SelectedItem is Room opened)
		{
			// A locally known read id wins over the room's advertised `LastReadId`; if that string
			// is not a valid ulong (for example "abc"), the marker falls back to 0.
			readMarkers[opened.Id] = knownRead.TryGetValue(opened.Id, out var read) ? read : ulong.TryParse(opened.LastReadId, out var advertised) ? advertised : 0;
		}
		input.Text = room != null && drafts.TryGetValue(room, out var draft) ? draft : "";
		messages.Clear();
		// Resetting `oldest` keeps `More` from paging the new room with the previous room's
		// cursor; `Load()` with no argument starts fresh.
		oldest = null;
		history.Children.Clear();
		await Load();
	}

	async void More(object? sender, RoutedEventArgs args)
	{
		// Passes the current `oldest` cursor so `Load` fetches the page before what is already
		// shown.
		await Load(oldest);
	}

	async void OnSendClick(object? sender, RoutedEventArgs args)
	{
		await Send();
	}

	async void OnTick(object? sender, EventArgs args)
	{
		await Poll();
	}

	async void OnScroll(object sender, ScrollChangedEventArgs e)
	{
		// Scroll events with no vertical movement, such as horizontal or layout-only changes, do
		// not mark anything read.
		if (e.VerticalChange == 0) { return; }
		await MarkViewedRead();
	}

	async void OnPreview(object? sender, KeyEventArgs args)
	{
		// While the mention picker is open, Enter is left for the picker instead of sending.
		if (args.Handled || mentionPicker.IsOpen)
		{
			return;
		}
		// Only Enter without Shift sends and is marked handled; Shift+Enter passes through to the
		// input untouched.
		if (args.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
		{
			args.Handled = true;
			await Send();
		}
	}

	async void OnVisible(object sender, DependencyPropertyChangedEventArgs args)
	{
		// Preview instances never poll; the token source is created once and reused if `OnLoaded`
		// already made it.
		if (preview || !IsVisible)
		{
			return;
		}
		if (lifetime == null)
		{
			lifetime = new CancellationTokenSource();
		}
		timer.Start();
		await Poll();
	}

	async void OnLoaded(object sender, RoutedEventArgs args)
	{
		// Mirrors `OnVisible`, so when both events fire, `Poll` can run twice while the timer and
		// token are shared.
		if (!preview)
		{
			if (lifetime == null)
			{
				lifetime = new CancellationTokenSource();
			}
			timer.Start();
			await Poll();
		}
	}

	void ShowNotification(JsonElement notification)
	{
		var channel = notification.GetProperty("channelId").GetString();
		// Notifications for channels that are not in the room list are ignored.
		if (!rooms.Items.OfType<Room>().Any(item => item.Id == channel))
		{
			return;
		}
		// `OpenNotification` is queued on the dispatcher and not awaited, so this method returns
		// before it runs.
		Dispatcher.InvokeAsync(async () => await OpenNotification(notification));
	}

	static IEnumerable<JsonElement> OnlineInRole(IEnumerable<JsonElement> members, string role)
	{
		// Filters lazily; `GetProperty` throws when a member lacks `online` or `role`, and that
		// happens during enumeration.
		return members.Where(member => member.GetProperty("online").GetBoolean()
			&& member.GetProperty("role").GetString() == role);
	}

	/// <summary>
	/// `selected` is the room id at render time; the reply, reaction, report and delete handlers
	/// send it rather than the current `room`.
	/// </summary>
	void RenderMessage(JsonElement message, string selected)
	{
		var text = message.GetProperty("text").GetString() ?? "";
		// Edited messages have tags stripped before markdown parsing, while unedited text is
		// parsed as it stands.
		var effective = message.GetProperty("editedAtUtc").ValueKind == JsonValueKind.Null ? text : ChatMarkdown.StripTags(text);
		// `author.name` is used unless it is JSON null, then `authorName`, then an empty string.
		var author = message.GetProperty("author").GetProperty("name").GetString()
			?? message.GetProperty("authorName").GetString() ?? "";
		// `right` places the bubble in column 1, adds the Delete menu item and puts the toolbar on
		// the left.
		var right = message.GetProperty("rightToDelete").ValueKind == JsonValueKind.True;
		var failedMessage = message.GetProperty("failed").ValueKind == JsonValueKind.True;

		var row = new Grid { Margin = new Thickness(8, 0, 8, 5) };
		var bubble = new Border
		{
			Background = message.GetProperty("mentionsSelf").ValueKind == JsonValueKind.True
				? AppTheme.Token("MentionSurface") : AppTheme.Token("ChatBubble"),
			BorderBrush = message.GetProperty("mentionsSelf").ValueKind == JsonValueKind.True
				? AppTheme.Token("MentionAccent") : AppTheme.Token("CardPressedBorder"),
			BorderThickness = new Thickness(message.GetProperty("mentionsSelf").ValueKind == JsonValueKind.True ? 2 : 1),
			CornerRadius = new CornerRadius(6),
			Padding = new Thickness(8),
			MaxWidth = 520
		};
		var column = new StackPanel();
		if (message.TryGetProperty("replyTo", out var quote))
		{
			var quoted = new Border
			{
				Background = AppTheme.Token("CardHover"),
				BorderBrush = AppTheme.Token("SeaLine"),
				BorderThickness = new Thickness(1, 0, 0, 0),
				Padding = new Thickness(8, 5, 8, 5),
				Margin = new Thickness(0, 0, 0, 5),
				Cursor = System.Windows.Input.Cursors.Hand
			};
			// The quote's click target comes from the first entry of `links`, not from `replyTo`
			// itself.
			var link = message.GetProperty("links")[0];
			quoted.MouseLeftButtonUp += (_, _) =>
				FocusMessage(link.GetProperty("channelId").GetString()!,
					link.GetProperty("messageId").GetString()!);
			var stack = new StackPanel();
			stack.Children.Add(new TextBlock
			{
				Text = quote.GetProperty("author").GetProperty("name").GetString(),
				Foreground = AppTheme.Brush(AppTheme.GoldText), FontSize = 11,
				FontWeight = FontWeights.Bold
			});
			stack.Children.Add(new TextBlock
			{
				Text = ChatMarkdown.StripTags(quote.GetProperty("text").GetString() ?? ""),
				Foreground = AppTheme.Brush(AppTheme.MutedText), FontSize = 11,
				TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 34
			});
			quoted.Child = stack;
			column.Children.Add(quoted);
		}
		column.Children.Add(new TextBlock
		{
			Text = author,
			Foreground = AppTheme.Brush(AppTheme.MutedText),
			FontSize = 11,
			FontWeight = FontWeights.SemiBold
		});
		var body = new TextBlock
		{
			Foreground = AppTheme.Brush(AppTheme.TextColor),
			TextWrapping = TextWrapping.Wrap
		};
		foreach (var run in ChatMarkdown.Parse(effective))
		{
			body.Inlines.Add(ChatMarkdown.Inline(run));
		}
		column.Children.Add(body);
		if (message.TryGetProperty("reactions", out var reactionRows))
		{
			var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
			foreach (var reaction in reactionRows.EnumerateArray())
			{
				var emoji = reaction.GetProperty("emoji").GetString()!;
				var chip = new Button
				{
					Content = emoji,
					Height = 24,
					Margin = new Thickness(0, 0, 4, 0),
					Cursor = System.Windows.Input.Cursors.Hand
				};
				chip.Click += async (_, _) =>
				{
					// Toggle logic: an emoji with no matching entry counts as an add (true), while
					// a matching entry flips its `mine`. For example, mine=true becomes false,
					// which removes the reaction. The check reads the message captured at render
					// time.
					var mine = true;
					if (message.TryGetProperty("reactions", out var current))
					{
						foreach (var value in current.EnumerateArray())
						{
							if (value.GetProperty("emoji").GetString() == emoji)
							{
								mine = !value.GetProperty("mine").GetBoolean();
							}
						}
					}
					await React(selected, message.GetProperty("id").GetString()!, emoji, mine);
				};
				chips.Children.Add(chip);
			}
			column.Children.Add(chips);
		}
		// The parsed time of day plus three hours is formatted with `hh`, which keeps only the
		// hours component; 22:30 gives 25:30, which prints as 01:30 МСК.
		var time = new TextBlock
		{
			Text = TimeSpan.FromHours(3)
				.Add(DateTimeOffset.Parse(message.GetProperty("createdAtUtc").GetString()!).TimeOfDay)
				.ToString(@"hh\:mm") + " МСК" + (message.GetProperty("editedAtUtc").ValueKind == JsonValueKind.Null ? "" : " · изменено"),
			Foreground = AppTheme.Brush(AppTheme.MutedText),
			FontSize = 10.5,
			Margin = new Thickness(0, 4, 0, 0)
		};
		if (failedMessage)
		{
			// `body` keeps the unsent text so Resend can put it back in the input and call `Send`
			// again.
			var raw = message.GetProperty("body").GetString() ?? "";
			var errors = message.GetProperty("errors").GetString() ?? "";
			time.Text = "Не отправлено" + (errors == "" ? "" : " · " + errors);
			time.Foreground = AppTheme.Brush(AppTheme.RiskText);
			time.ToolTip = errors;
			ToolTipService.SetShowDuration(time, 30000);
			bubble.BorderBrush = AppTheme.Token("Slash");
			var resend = new MenuItem { Header = "Отправить повторно" };
			resend.Click += async (_, _) => { input.Text = raw; input.CaretIndex = raw.Length; await Send(); };
			var discard = new MenuItem { Header = "Удалить черновик" };
			discard.Click += (_, _) =>
			{
				// Discard drops the entry with the same id from `failed`, persists that through
				// `SaveRoute`, removes it from `messages` and repaints.
				failed.RemoveAll(item => item.TryGetProperty("id", out var value) && value.GetString() == message.GetProperty("id").GetString());
				SaveRoute();
				messages.Remove(message);
				Paint();
				status.Text = "Черновик удалён";
			};
			var failureMenu = new ContextMenu();
			failureMenu.Items.Add(resend);
			failureMenu.Items.Add(discard);
			bubble.ContextMenu = failureMenu;
		}
		column.Children.Add(time);
		if (message.TryGetProperty("telemetry", out var telemetry))
		{
			var offer = telemetry.GetProperty("offerId").GetString()!;
			var accepted = telemetry.GetProperty("accepted").ValueKind == JsonValueKind.True;
			var open = new Button
			{
				Content = accepted ? "+ Получен" : "+ Получить",
				IsEnabled = !accepted && Settings.Current.Authorized,
				Width = 100,
				Height = 24,
				Cursor = System.Windows.Input.Cursors.Hand,
				Margin = new Thickness(0, 5, 0, 0),
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left
			};
			if (accepted)
			{
				open.Background = AppTheme.Token("AcceptedBadgeBg");
				open.Foreground = AppTheme.Token("AcceptedBadgeText");
			}
			open.Click += async (_, _) =>
			{
				// Disabling first prevents a second accept while the request is pending; both
				// catch blocks re-enable it.
				open.IsEnabled = false;
				try
				{
					var result = await session!.AcceptTelemetryOffer(offer);
					open.Content = "+ Получен";
					open.Background = AppTheme.Token("AcceptedBadgeBg");
					open.Foreground = AppTheme.Token("AcceptedBadgeText");
					var name = result.GetProperty("name").GetString()!;
					// Only "applied" and "pending" have their own labels; any other status reads
					// as added to the library.
					var telemetryStatus = result.GetProperty("status").GetString() == "applied" ? "Действующая телеметрия"
						: result.GetProperty("status").GetString() == "pending" ? "Ожидает запуска в приложении" : "Добавлена в библиотеку";
					var sourceId = result.GetProperty("sourceId").GetString();
					// An embedded source with the returned id gets its URL and checksum updated,
					// each defaulting to empty, and is saved.
					var source = sourceId is null ? null : AircraftDatabase.EmbeddedSources().FirstOrDefault(item => item.Id == sourceId);
					if (source is not null)
					{
						source.SourceUrl = result.TryGetProperty("sourceUrl", out var sourceUrl) ? sourceUrl.GetString() ?? "" : "";
						source.Checksum = result.TryGetProperty("checksum", out var checksum) ? checksum.GetString() ?? "" : "";
						AircraftDatabase.SaveSource(source);
					}
					await system.AppendSystem($"{account!.Callsign} получил файл телеметрии «{name}». Проверка выполнена АСП. {telemetryStatus}. Исходный автор будет указан в лицензии до установки.");
					// The status says "applied" when the returned path matches the current
					// aircraft source; otherwise it depends on whether the signature equals
					// `ExpectedSignature`.
					status.Text = TelemetryIntegrity.SamePath(result.GetProperty("path").GetString()!,
						Models.CurrentAircraftSource(Settings.Current.Path)?.Path ?? "")
						? "Действующая телеметрия применена"
						: result.GetProperty("signature").GetString() == AircraftDatabase.ExpectedSignature
							? "Телеметрия загружена и ожидает запуска"
							: "Телеметрия сохранена — ожидает установки";
				}
				catch (HttpRequestException error)
				{
					open.IsEnabled = true;
					status.Text = Runtime.Message(error, "ответ сервера не получен");
				}
				catch (Exception error)
				{
					open.IsEnabled = true;
					status.Text = Runtime.Message(error, $"{Host.Desktop} не ответил на запрос");
				}
			};
			column.Children.Add(open);
		}
		if (message.TryGetProperty("screen", out var screen))
		{
			var container = new StackPanel();
			// The container is added before the button, so a loaded image appears above it.
			column.Children.Add(container);
			var open = new Button
			{
				Content = "📷 " + screen.GetProperty("name").GetString(),
				IsEnabled = session != null,
				MaxWidth = 260,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
				Cursor = System.Windows.Input.Cursors.Hand,
				Margin = new Thickness(0, 2, 0, 0)
			};
			var loading = false;
			open.Click += async (_, _) =>
			{
				// `loading` blocks overlapping clicks; with no `lifetime` token, nothing is
				// fetched.
				if (loading || lifetime == null)
				{
					return;
				}
				loading = true;
				open.IsEnabled = false;
				try
				{
					var key = screen.GetProperty("id").GetString()!;
					if (!screenCache.TryGetValue(key, out var bytes))
					{
						bytes = await session!.ChatScreen(key, lifetime.Token);
						// When cached bytes plus the new image would exceed 32 MiB (33,554,432),
						// the whole cache is emptied first. For example, 30 MiB cached plus 3 MiB
						// new clears everything and then stores the 3 MiB.
						if (screenCache.Values.Sum(item => item.LongLength) + bytes.Length > 32L * 1024 * 1024)
						{
							screenCache.Clear();
						}
						screenCache[key] = bytes;
					}
					// Remembering the key makes later re-renders of this message open the
					// screenshot automatically.
					expandedScreens.Add(key);
					using var memory = new MemoryStream(bytes);
					var bitmap = new BitmapImage();
					bitmap.BeginInit();
					// OnLoad decodes the whole stream during `EndInit`, so disposing `memory` at
					// the end of this block does not affect the bitmap.
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					// Decoding at 640 px wide limits memory use; the full bytes are still passed
					// to the viewer.
					bitmap.DecodePixelWidth = 640;
					bitmap.StreamSource = memory;
					bitmap.EndInit();
					bitmap.Freeze();
					var image = new Image
					{
						Source = bitmap,
						Stretch = System.Windows.Media.Stretch.Uniform,
						MaxWidth = 480,
						MaxHeight = 320,
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
						Margin = new Thickness(0, 6, 0, 6),
						Cursor = System.Windows.Input.Cursors.Hand,
						ToolTip = "Открыть и увеличить"
					};
					image.MouseLeftButtonUp += (_, _) => ChatImageViewer.Open(
						bytes, screen.GetProperty("name").GetString() ?? "Скриншот", this);
					container.Children.Add(image);
					open.Visibility = System.Windows.Visibility.Collapsed;
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception)
				{
					status.Text = "Скриншот недоступен. Повторите попытку.";
				}
				finally
				{
					loading = false;
					open.IsEnabled = true;
				}
			};
			if (expandedScreens.Contains(screen.GetProperty("id").GetString()!))
			{
				// Raising ClickEvent on Loaded reruns the click handler, which uses the cache when
				// the bytes are still held.
				open.Loaded += (_, _) =>
				{
					if (open.Visibility == System.Windows.Visibility.Visible && open.IsEnabled)
					{
						open.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
					}
				};
			}
			column.Children.Add(open);
		}
		bubble.Child = column;
		row.Children.Add(bubble);
		Grid.SetColumn(bubble, right ? 1 : 0);
		var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
		// Buttons appear in call order: more, reaction, reply, report.
		Button action(System.Windows.UIElement icon, string tooltip)
		{
			var button = new Button
			{
				Content = icon,
				ToolTip = tooltip,
				Width = 30,
				Height = 28,
				Padding = new Thickness(5),
				Background = Brushes.Transparent,
				BorderThickness = new Thickness(0)
			};
			actions.Children.Add(button);
			return button;
		}
		var more = action(ChatIcons.More(), "Ещё действия");
		var add = action(ChatIcons.Reaction(), "Добавить реакцию");
		add.Click += (_, _) => PickReaction(add, message, selected);
		var reply = action(ChatIcons.Reply(), "Ответить");
		reply.Click += (_, _) =>
		{
			// A reply is ignored if the room changed since this row was rendered.
			if (room != selected)
			{
				return;
			}
			// `Clone` keeps the element usable after its source JSON document is disposed.
			replyTo = message.Clone();
			UpdateExtras();
			input.Focus();
		};
		var report = action(ChatIcons.Report(), "Пожаловаться");
		report.Click += async (_, _) =>
		{
			try
			{
				await session!.Report(selected, message.GetProperty("id").GetString()!);
				status.Text = "Жалоба отправлена";
			}
			catch (Exception) { status.Text = "Не удалось отправить жалобу"; }
		};
		var commands = new ContextMenu
		{
			PlacementTarget = more,
			Placement = System.Windows.Controls.Primitives.PlacementMode.Top
		};
		var copy = new MenuItem { Header = "Копировать" };
		copy.Click += (_, _) => System.Windows.Clipboard.SetText(message.GetProperty("text").GetString() ?? "");
		commands.Items.Add(copy);
		// Copy is always offered, and Delete only when `rightToDelete` is true.
		if (right)
		{
			var delete = new MenuItem { Header = "Удалить" };
			delete.Click += async (_, _) =>
			{
				await Delete(selected, message.GetProperty("id").GetString()!);
			};
			commands.Items.Add(delete);
		}
		// The "more" button opens whatever menu the row holds, anchored above the button.
		more.Click += (_, _) =>
		{
			var menu = row.ContextMenu;
			if (menu != null)
			{
				menu.PlacementTarget = more;
				menu.IsOpen = true;
			}
		};
		row.ContextMenu = commands;
		// The -17 top margin lifts the toolbar over the bubble's top edge; it starts invisible and
		// ignores the mouse until hovered.
		var toolbar = new Border
		{
			HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
			VerticalAlignment = System.Windows.VerticalAlignment.Top,
			Background = AppTheme.Token("PanelBackground"),
			BorderBrush = AppTheme.Token("PanelBorder"),
			BorderThickness = new Thickness(1),
			Padding = new Thickness(2),
			CornerRadius = new CornerRadius(6),
			Margin = new Thickness(0, -17, 0, 0),
			Opacity = 0,
			IsHitTestVisible = false,
			Child = actions,
			ToolTip = "Для сообщений доступны ответ, реакции, копирование, жалоба и удаление."
		};
		ToolTipService.SetShowDuration(toolbar, 30000);
		void hover(bool active)
		{
			// The hover colour depends on `IsPersonalMention`, while the initial colour came from
			// `mentionsSelf`.
			bubble.Background = IsPersonalMention(message) ? AppTheme.Token(active ? "MentionHover" : "MentionSurface") : active ? AppTheme.Token("ChatHover") : AppTheme.Token("ChatBubble");
			toolbar.Opacity = active ? 1 : 0;
			toolbar.IsHitTestVisible = active;
		}
		row.MouseEnter += (_, _) => hover(true);
		// Leaving with the mouse keeps the toolbar shown while keyboard focus is inside the
		// bubble.
		row.MouseLeave += (_, _) => hover(bubble.IsKeyboardFocusWithin);
		bubble.IsKeyboardFocusWithinChanged += (_, _) => hover(bubble.IsMouseOver || bubble.IsKeyboardFocusWithin);
		row.Children.Add(toolbar);
		Grid.SetColumnSpan(toolbar, 2);
		history.Children.Add(row);
	}
}
