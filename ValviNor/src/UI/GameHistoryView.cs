using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValviNor.UI;

/// <summary>
/// Shell pages 14–19: one kind of <see cref="GameHistory"/> rows. Ads, events, nickname changes and restarts
/// are listed for the server; pavilion sales and robberies for the chosen profile (owner).
/// </summary>
internal sealed class GameHistoryView : StackPanel
{
    internal static readonly (int Page, string Kind)[] Pages =
        [(14, "ads"), (15, "pavilion"), (16, "robbery"), (17, "events"), (18, "nickname"), (19, "restarts")];
    private readonly string kind;
    /// <summary>Rows shown instead of GameHistory.Shared (the --game-history-check preview), all for ROSE/Test_Player.</summary>
    private readonly GameHistory.Entry[]? sample;
    private readonly ComboBox profiles = new() { MinWidth = 220, Margin = new(0, 0, 12, 0), Padding = new(8) };
    private readonly TextBox search = new() { MinWidth = 220, Padding = new(9), ToolTip = "Поиск по тексту" };
    private readonly TextBlock status = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12), Foreground = AppTheme.Token("Muted") };
    private readonly StackPanel list = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string drawn = "";

    /// <summary>The view for a shell page, or null when the page is not a history page.</summary>
    internal static GameHistoryView? ForPage(int page) => Pages.Any(x => x.Page == page) ? new(Pages.First(x => x.Page == page).Kind) : null;

    internal GameHistoryView(string kind, GameHistory.Entry[]? sample = null)
    {
        this.kind = kind;
        this.sample = sample;
        // Pavilion and robbery rows are the ones PersonalNotifications can send to Telegram.
        if (kind is "pavilion" or "robbery") Children.Add(new PersonalNotificationToggle(kind));
        var controls = new WrapPanel { Margin = new(0, 0, 0, 12) };
        if (kind is "pavilion" or "robbery") controls.Children.Add(profiles);
        if (kind is not "restarts") controls.Children.Add(search);
        Children.Add(controls);
        Children.Add(status);
        Children.Add(list);
        profiles.SelectionChanged += (_, _) => Refresh();
        search.TextChanged += (_, _) => Refresh();
        timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
        Refresh();
    }

    private void Refresh()
    {
        var player = sample is null ? GameAccounts.Current ?? GameHistory.Shared.LastPlayer : new("ROSE", "Test_Player", null, "", "");
        // The profile list holds every owner with rows plus the player in game; the player is chosen first.
        var known = (sample is null ? GameHistory.Shared.Profiles() : []).Select(x => $"{x.Server} · {x.Nickname}")
            .Prepend(player is null ? null : $"{player.Server} · {player.Nickname}").OfType<string>().Distinct().ToArray();
        if (!known.SequenceEqual(profiles.Items.Cast<string>()))
        {
            var keep = profiles.SelectedItem as string;
            profiles.ItemsSource = known;
            profiles.SelectedItem = keep is not null && known.Contains(keep) ? keep : known.FirstOrDefault();
        }
        var chosen = (profiles.SelectedItem as string)?.Split(" · ");
        var (server, owner) = kind is "pavilion" or "robbery"
            ? (chosen?[0], chosen?[1] ?? "")
            : (player?.Server ?? (sample is null ? GameAccounts.LastKnownServer : null), "");
        var query = search.Text.Trim();
        var now = DateTimeOffset.UtcNow;
        // Redrawn only when the rows, the scope or the query changed; events also each minute for the phases.
        var key = $"{(sample is null ? GameHistory.Shared.Revision : 0)}:{server}:{owner}:{query}:{(kind == "events" ? now.ToUnixTimeSeconds() / 60 : 0)}";
        if (key == drawn) return;
        drawn = key;
        list.Children.Clear();
        if (server is null)
        {
            status.Text = kind is "pavilion" or "robbery" ? "Войдите в игру: история сохраняется для каждого персонажа." : "Сервер не определён. Запустите игру.";
            return;
        }
        var rows = (sample?.Where(x => x.Kind == kind && x.Server == server).OrderByDescending(x => x.At).ToArray() ?? GameHistory.Shared.History(kind, server, owner))
            .Where(x => query.Length == 0 || x.Text.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        status.Text = $"{server}{(owner.Length > 0 ? " · " + owner : "")} · {(sample is null ? GameHistory.Shared.Status : "Пример")}";
        if (kind == "events")
        {
            list.Children.Add(Heading("Ближайшие мероприятия"));
            var notices = ComputerClubEvent.Notices(rows);
            foreach (var slot in ComputerClubSchedule.Upcoming(now, TimeZoneInfo.Local))
            {
                var state = ComputerClubEvent.Evaluate(slot, now, notices);
                list.Children.Add(Card($"{slot.LocalTime:HH:mm} · {slot.Name} · {state.Phase}",
                    (state.Participants is { } count ? $"Участников: {count}{(state.Capacity is { } capacity ? "/" + capacity : "")}" : "Участники неизвестны")
                    + (state.Reward is { } reward ? $" · {reward.Name}{(reward.FinishRequired ? " за финиш" : "")}" : "")));
            }
            list.Children.Add(Heading("История"));
        }
        if (kind == "restarts")
        {
            foreach (var incident in ServerRestarts.Group(rows).Take(200))
                list.Children.Add(Card(incident.Planned ? "Плановый рестарт" : "Рестарт без объявления",
                    incident.Restart is { } restart ? $"Перезагрузка {restart.At.ToLocalTime():dd.MM HH:mm:ss}"
                    + (incident.Announcement?.RemainingSeconds is { } seconds ? $" · объявлен за {seconds / 60} мин." : "")
                    : $"Ожидается в {incident.Announcement?.ExpectedAt?.ToLocalTime():dd.MM HH:mm}"));
        }
        else
            foreach (var row in rows.Take(200))
                list.Children.Add(Card(row.Text, $"{row.At.ToLocalTime():dd.MM HH:mm}{(row.Clock.Length > 0 ? " · в игре " + row.Clock : "")}"
                    + (row.Mask is { Length: > 0 } mask ? $" · маска №{mask}" : "") + (row.RepeatCount > 1 ? $" · ×{row.RepeatCount}" : "")));
        if (rows.Length == 0)
            list.Children.Add(new TextBlock { Text = "Записей пока нет. Новые события берутся из чатлога игры.", Foreground = AppTheme.Token("Muted"), Margin = new(0, 8, 0, 0) });
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Text"), Margin = new(0, 6, 0, 10) };

    private static Border Card(string title, string details) => new()
    {
        CornerRadius = new(12), Background = AppTheme.Token("Card"), BorderBrush = AppTheme.Token("Line"), BorderThickness = new(1),
        Padding = new(14, 10, 14, 10), Margin = new(0, 0, 0, 8),
        Child = new StackPanel { Children = {
            new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Token("Text") },
            new TextBlock { Text = details, FontSize = 11, Foreground = AppTheme.Token("Muted"), Margin = new(0, 4, 0, 0) } } }
    };

    /// <summary>
    /// --game-history-check: runs the restart and event self-checks and the chat-line kinds, then renders
    /// every history page with sample rows to {theme}-history-{kind}.png in <paramref name="output"/>.
    /// Throws InvalidOperationException on the first broken rule.
    /// </summary>
    internal static void CheckAndPreview(string output)
    {
        void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
        ServerRestarts.Check();
        ComputerClubEvent.Check();
        var now = DateTimeOffset.UtcNow;
        var sample = new List<GameHistory.Entry>(ServerRestarts.Samples());
        foreach (var (kind, line) in new[] {
            ("ads", "[12:00:01] [Разное] Продам удочку, звонить | Отправил: Test_Seller (тел. 12345)"),
            ("pavilion", "[12:01:02] Buyer_One купил в Вашем павильоне Удочка за 1500 руб."),
            ("robbery", "[12:02:03] Ваш дом был ограблен, поэтому некоторые функции дома могут не работать до восстановления"),
            ("events", "[12:03:04] Мероприятие «Паркур» начнется через 5 мин. Участников зарегистрировано: 3/100"),
            ("nickname", "[12:04:05] Old_Name сменил ник на New_Name") })
        {
            Require(GameHistory.Parse(line) is { } parsed && parsed.Kind == kind, $"History line not recognized as {kind}");
            var (_, text, clock) = GameHistory.Parse(line)!.Value;
            sample.Add(new(kind, kind, "ROSE", "Test_Player", text, clock, now.AddMinutes(-sample.Count)));
        }
        Require(GameHistory.Parse("[12:05:06] Test_Player: Ваш дом был ограблен") is null, "Player chat accepted as history");
        Directory.CreateDirectory(output);
        var original = AppTheme.Current.Name;
        try
        {
            foreach (var theme in new[] { "dark", "light" })
                foreach (var (_, kind) in Pages)
                {
                    AppTheme.Current.Set(theme, false);
                    var host = new Border { Background = AppTheme.Token("Canvas"), Padding = new(20), Width = 940, Child = new GameHistoryView(kind, [.. sample]) };
                    host.Measure(new(940, double.PositiveInfinity));
                    host.Arrange(new(host.DesiredSize));
                    host.UpdateLayout();
                    var bitmap = new RenderTargetBitmap(940, Math.Max(1, (int)Math.Ceiling(host.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(host);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var stream = File.Create(Path.Combine(output, $"{theme}-history-{kind}.png"));
                    encoder.Save(stream);
                }
        }
        finally { AppTheme.Current.Set(original, false); }
    }
}
