/*
 * A bordered card row with a switch that mirrors and edits one kind of personal Telegram
 * notification held by PersonalNotifications.Current. Refresh copies the current settings into the
 * switch and caption; it runs at construction, on each load, and every second from a timer that
 * stops on unload. A click saves the new value asynchronously, suspending Refresh meanwhile, and a
 * failure leaves an error caption for ten seconds before status text returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ValviNor.UI;

internal sealed class PersonalNotificationToggle : Border
{
    internal PersonalNotificationToggle(string kind, string? label = null)
    {
        Margin = new Thickness(0, 0, 0, 14);
        Padding = new Thickness(14, 10, 14, 10);
        CornerRadius = new CornerRadius(10);
        Background = AppTheme.Token("Card");
        BorderBrush = AppTheme.Token("Line");
        BorderThickness = new Thickness(1);
        var panel = new DockPanel();
        var toggle = new ToggleButton
        {
            Width = 38,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Отправлять личные уведомления привязанному аккаунту Telegram"
        };
        toggle.SetResourceReference(StyleProperty, "FunctionSwitch");
        DockPanel.SetDock(toggle, Dock.Right);
        panel.Children.Add(toggle);
        var text = new TextBlock
        {
            FontSize = 12,
            Foreground = AppTheme.Token("Text"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 14, 0)
        };
        panel.Children.Add(text);
        Child = panel;
        // changing marks the window in which Refresh writes IsChecked, and clicks during it are
        // ignored; saving keeps Refresh from overwriting the switch while a save is pending.
        bool changing = false, saving = false;
        // A TickCount64 deadline in milliseconds; until it passes, Refresh leaves the caption
        // alone.
        long errorUntil = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Refresh()
        {
            if (saving) return;
            var notifications = PersonalNotifications.Current;
            changing = true;
            toggle.IsChecked = notifications?.Enabled(kind) == true;
            // When the account is not linked the switch stays usable only if this kind is already
            // on, so it can be turned off but not newly turned on.
            toggle.IsEnabled = notifications?.Ready == true && (notifications.Linked || notifications.Enabled(kind));
            // Linked with a label shows just the label; unlinked appends the status, or "Войдите в
            // аккаунт" when there is none.
            if (Environment.TickCount64 >= errorUntil)
                text.Text = label != null
                    ? label + (notifications?.Linked == true ? "" : " · " + (notifications?.Status ?? "Войдите в аккаунт"))
                    : notifications?.Status ?? "Уведомления в Telegram доступны после входа в аккаунт";
            changing = false;
        }
        toggle.Click += async (_, _) =>
        {
            if (changing || PersonalNotifications.Current is not { } notifications) return;
            saving = true; toggle.IsEnabled = false;
            try { await notifications.Set(kind, toggle.IsChecked == true); }
            catch (Exception exception) when (exception is LicenseException or InvalidOperationException or OperationCanceledException)
            {
                text.Text = "Не удалось сохранить настройку Telegram";
                // For example, a failure at tick 50000 keeps the message until 60000, about ten
                // timer ticks.
                errorUntil = Environment.TickCount64 + 10000;
            }
            finally { saving = false; Refresh(); }
        };
        timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
        Refresh();
    }
}
